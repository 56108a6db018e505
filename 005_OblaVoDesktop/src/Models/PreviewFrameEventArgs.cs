/*
 * Preview frame payload that holds either JPEG-encoded bytes or a raw pixel buffer with its
 * geometry. Each constructor fills one form and sets the other's buffer to empty.
 */
namespace OblaVo.Desktop.Models;

public sealed class PreviewFrameEventArgs : EventArgs
{
    /// <summary>
    /// Width, height and stride stay at 0 in this form.
    /// </summary>
    public PreviewFrameEventArgs(ReadOnlyMemory<byte> jpegBytes)
    {
        JpegBytes = jpegBytes;
        PixelBytes = ReadOnlyMemory<byte>.Empty;
        PixelFormat = string.Empty;
    }

    public PreviewFrameEventArgs(
        ReadOnlyMemory<byte> pixelBytes,
        int width,
        int height,
        int stride,
        string pixelFormat)
    {
        JpegBytes = ReadOnlyMemory<byte>.Empty;
        PixelBytes = pixelBytes;
        Width = width;
        Height = height;
        Stride = stride;
        PixelFormat = pixelFormat;
    }

    public ReadOnlyMemory<byte> JpegBytes { get; }

    public ReadOnlyMemory<byte> PixelBytes { get; }

    public int Width { get; }

    public int Height { get; }

    public int Stride { get; }

    public string PixelFormat { get; }

    /// <summary>
    /// True only for the raw-pixel form when the buffer is non-empty and the width, height and
    /// stride are all positive. A JPEG-built frame always gives false.
    /// </summary>
    public bool HasPixelFrame => !PixelBytes.IsEmpty
                                 && Width > 0
                                 && Height > 0
                                 && Stride > 0;
}
