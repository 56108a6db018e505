/*
 * Reports the pixel width and height of an image or MP4-family video file, or (null, null) when it
 * cannot. TryRead is the entry point: it picks the image or the video path from the extension or
 * the caller's kind label, and swallows the listed I/O and argument exceptions so that callers get
 * a result tuple instead. Images go through the WPF bitmap decoder. Videos are walked box by box
 * in the ISO base media format, through moov and trak down to each tkhd, and the largest track
 * size wins. The box walk shares one stream, and each method sets its position before reading.
 */
using System.Buffers.Binary;
using System.IO;
using System.Windows.Media.Imaging;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Reads image and video dimensions from file headers without opening the heavyweight preview player.
/// MP4/MOV dimensions are read from the largest track header.
/// </summary>
public static class MediaResolutionReader
{
    /// <summary>
    /// Matched case-insensitively against Path.GetExtension, which keeps the leading dot, so
    /// "photo.PNG" yields ".PNG" and still matches.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".bmp", ".gif", ".jpeg", ".jpg", ".png", ".tif", ".tiff", ".webp"
    };

    private static readonly HashSet<string> Mp4Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".m4v", ".mov", ".mp4"
    };

    /// <summary>
    /// These checks look only at the extension, never at the file itself, and a null or blank path
    /// gives false.
    /// </summary>
    public static bool IsSupportedImageFile(string? path)
    {
        return !string.IsNullOrWhiteSpace(path) && ImageExtensions.Contains(Path.GetExtension(path));
    }

    public static bool IsSupportedVideoFile(string? path)
    {
        return !string.IsNullOrWhiteSpace(path) && Mp4Extensions.Contains(Path.GetExtension(path));
    }

    public static (int? Width, int? Height) TryRead(string? path, string? kind)
    {
        try
        {
            // A missing file returns (null, null) without opening any decoder.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return (null, null);
            }

            var extension = Path.GetExtension(path);
            // The image check runs first and accepts a kind label, so a ".mp4" path with kind
            // "Image" is sent to the bitmap decoder.
            if (IsImage(kind, extension))
            {
                return TryReadImageResolution(path);
            }

            if (IsVideo(kind, extension))
            {
                return TryReadMp4Resolution(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException or InvalidOperationException)
        {
        }

        // Reached when neither check matches, for example ".avi" with no kind, or after one of the
        // filtered exceptions was swallowed.
        return (null, null);
    }

    private static bool IsImage(string? kind, string extension)
    {
        return ImageExtensions.Contains(extension) ||
               string.Equals(kind, "Imagem", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(kind, "Image", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsVideo(string? kind, string extension)
    {
        return Mp4Extensions.Contains(extension) ||
               string.Equals(kind, "Vídeo", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(kind, "Video", StringComparison.OrdinalIgnoreCase);
    }

    private static (int? Width, int? Height) TryReadImageResolution(string path)
    {
        // Sharing ReadWrite and Delete lets the open succeed while another process still holds the
        // file for writing or deletion.
        using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var frame = BitmapDecoder.Create(
            stream,
            BitmapCreateOptions.DelayCreation,
            BitmapCacheOption.None).Frames.FirstOrDefault();

        // A missing first frame or a non-positive size is reported as unknown rather than as zero.
        return frame is not null && frame.PixelWidth > 0 && frame.PixelHeight > 0
            ? (frame.PixelWidth, frame.PixelHeight)
            : (null, null);
    }

    private static (int? Width, int? Height) TryReadMp4Resolution(string path)
    {
        using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

        var candidates = new List<(int Width, int Height)>();
        // The whole file is scanned as the top-level container, and each tkhd found under moov or
        // trak adds one size.
        ReadBoxes(stream, stream.Length, candidates, depth: 0);

        // The largest area wins, so a 1920x1080 track (2,073,600 pixels) beats a 640x360 one
        // (230,400).
        var best = candidates
            .Where(item => item.Width > 0 && item.Height > 0)
            .OrderByDescending(item => item.Width * item.Height)
            .FirstOrDefault();

        // With no candidates, FirstOrDefault gives (0, 0), which maps to (null, null).
        return best.Width > 0 && best.Height > 0 ? (best.Width, best.Height) : (null, null);
    }

    private static void ReadBoxes(Stream stream, long containerEnd, ICollection<(int Width, int Height)> candidates, int depth)
    {
        // Caps recursion depth. The moov, trak, tkhd path needs only two levels.
        if (depth > 5)
        {
            return;
        }

        // Each pass reads one sibling box, and at least 8 bytes must remain for its size and type
        // header.
        while (stream.Position + 8 <= containerEnd)
        {
            var boxStart = stream.Position;
            var header = ReadExactly(stream, 8);
            if (header.Length != 8)
            {
                return;
            }

            // The 32-bit size includes the header. A size of 1 means a 64-bit size follows, and 0
            // means the box runs to the end of its container.
            var size = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(0, 4));
            var type = System.Text.Encoding.ASCII.GetString(header, 4, 4);
            long boxSize = size;

            if (size == 1)
            {
                var extendedSize = ReadExactly(stream, 8);
                if (extendedSize.Length != 8)
                {
                    return;
                }
                // The checked cast makes a size above long.MaxValue throw instead of turning
                // negative.
                boxSize = checked((long)BinaryPrimitives.ReadUInt64BigEndian(extendedSize));
            }
            else if (size == 0)
            {
                boxSize = containerEnd - boxStart;
            }

            // A size smaller than a header, or one that runs past the parent, stops the scan of
            // this level.
            if (boxSize < 8 || boxStart + boxSize > containerEnd)
            {
                return;
            }

            var contentStart = stream.Position;
            var contentEnd = boxStart + boxSize;

            if (type == "tkhd")
            {
                var resolution = TryReadTrackHeaderResolution(stream, contentStart, contentEnd);
                if (resolution.Width > 0 && resolution.Height > 0)
                {
                    candidates.Add(resolution);
                }
            }
            else if (type is "moov" or "trak")
            {
                ReadBoxes(stream, contentEnd, candidates, depth + 1);
            }

            // Jumping to the box end skips unread content and lines up the next sibling, however
            // many bytes the child read consumed.
            stream.Position = contentEnd;
        }
    }

    private static (int Width, int Height) TryReadTrackHeaderResolution(Stream stream, long contentStart, long contentEnd)
    {
        stream.Position = contentStart;
        var versionAndFlags = ReadExactly(stream, 4);
        if (versionAndFlags.Length != 4)
        {
            return (0, 0);
        }

        var version = versionAndFlags[0];
        // The bytes before the matrix add up to 48 in version 1, which has 64-bit times and
        // duration (8+8+4+4+8+16), and 36 in version 0 (5×4+16).
        var matrixOffset = version == 1 ? 8 + 8 + 4 + 4 + 8 + 16 : 4 + 4 + 4 + 4 + 4 + 16;
        // Width and height follow the 36-byte matrix, at 84 or 72 bytes past the version and
        // flags.
        var resolutionOffset = matrixOffset + 36;
        if (stream.Position + resolutionOffset + 8 > contentEnd)
        {
            return (0, 0);
        }

        stream.Position += resolutionOffset;
        var bytes = ReadExactly(stream, 8);
        if (bytes.Length != 8)
        {
            return (0, 0);
        }

        // The values are 16.16 fixed point: 1920 is stored as 125829120, and dividing by 65536
        // rounds back to 1920.
        var width = (int)Math.Round(BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(0, 4)) / 65536d);
        var height = (int)Math.Round(BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(4, 4)) / 65536d);
        return width > 0 && height > 0 ? (width, height) : (0, 0);
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked for. At end of stream it returns
    /// only what was read, so callers compare the length.
    /// </summary>
    private static byte[] ReadExactly(Stream stream, int count)
    {
        var bytes = new byte[count];
        var read = 0;
        while (read < count)
        {
            var value = stream.Read(bytes, read, count - read);
            if (value == 0)
            {
                return bytes[..read];
            }
            read += value;
        }

        return bytes;
    }

}
