/*
 * Carries one numbered preview frame with a required JPEG encoding. Raw pixels are optional and
 * are described by format, stride and size.
 */
namespace OblaVo.Capture.Contracts;

public sealed record PreviewFrameEvent : CaptureEvent
{
    public long Sequence { get; init; }

    public int Width { get; init; }

    public int Height { get; init; }

    public string? PixelBase64 { get; init; }

    public string? PixelFormat { get; init; }

    public int Stride { get; init; }

    public required string JpegBase64 { get; init; }
}
