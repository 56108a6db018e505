/*
 * Decodes a local video with OpenCV's FFmpeg backend in a child process and writes base64 PNG
 * images to standard output, one per line, each behind a fixed prefix. Run sends a single
 * thumbnail of the first frame, fitted within 320x240. RunFrames sends up to twelve frames, fitted
 * within 160x120, taken at the requested seconds and tagged with their request index. Both read
 * one base64 line from standard input, holding a path and optional comma-separated seconds after a
 * tab, and check it first. Exit codes are 0 for success, 2 for a rejected request, 3 for decode,
 * encode or unexpected failure, and 124 from the watchdog timer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace OblaVo.CaptureHost;

internal static class MediaThumbnailWorker
{
    public const string ResponsePrefix = "OBLAVO_THUMBNAIL_V1:";
    public const string FramesResponsePrefix = "OBLAVO_FRAMES_V1:";
    private const double StripMaximumWidth = 160;
    private const double StripMaximumHeight = 120;
    private const int MaximumFramesPerCall = 12;

    public static int Run()
    {
        // If decoding hangs, the watchdog ends the whole process with code 124 after 15 seconds;
        // disposing it when the method returns cancels it.
        using var timeout = new System.Threading.Timer(_ => Environment.Exit(124), null, 15_000, System.Threading.Timeout.Infinite);
        try
        {
            if (!TryReadRequest(out var request) || !TryResolveLocalVideo(request.Path, out var path)) return 2;
            // The option is set before the capture is constructed so that FFmpeg may open only
            // plain files for this capture.
            Environment.SetEnvironmentVariable("OPENCV_FFMPEG_CAPTURE_OPTIONS", "protocol_whitelist;file");
            using var capture = new OpenCvSharp.VideoCapture(path, OpenCvSharp.VideoCaptureAPIs.FFMPEG);
            using var frame = new OpenCvSharp.Mat();
            if (!capture.IsOpened() || !capture.Read(frame) || frame.Empty() || frame.Width <= 0 || frame.Height <= 0)
            {
                Console.Error.WriteLine("thumbnail_decode_unavailable");
                return 3;
            }
            // For a 1920x1080 frame the scale is min(1, 320/1920, 240/1080) = 0.1667, which gives
            // a 320x180 image.
            if (!TryEncodePng(frame, 320, 240, out var thumbnailBytes)) { Console.Error.WriteLine("thumbnail_encode_unavailable"); return 3; }
            Console.Out.WriteLine(ResponsePrefix + Convert.ToBase64String(thumbnailBytes));
            Console.Out.Flush();
            return 0;
        }
        catch (Exception exception) { Console.Error.WriteLine("thumbnail_failure_" + exception.GetType().Name + "_" + exception.HResult.ToString("X8") + "_" + exception.InnerException?.GetType().Name); return 3; }
    }

    public static int RunFrames()
    {
        using var timeout = new System.Threading.Timer(_ => Environment.Exit(124), null, 25_000, System.Threading.Timeout.Infinite);
        try
        {
            // Unlike Run, this path needs at least one parsed position, so a request with no tab
            // or no valid numbers returns 2.
            if (!TryReadRequest(out var request) || request.Positions.Count == 0 || !TryResolveLocalVideo(request.Path, out var path)) return 2;
            Environment.SetEnvironmentVariable("OPENCV_FFMPEG_CAPTURE_OPTIONS", "protocol_whitelist;file");
            using var capture = new OpenCvSharp.VideoCapture(path, OpenCvSharp.VideoCaptureAPIs.FFMPEG);
            if (!capture.IsOpened()) { Console.Error.WriteLine("frames_decode_unavailable"); return 3; }
            using var frame = new OpenCvSharp.Mat();
            var emitted = 0;
            // Positions after the twelfth are ignored, and each output keeps its request index so
            // the caller can still match lines when some frames are skipped.
            for (var index = 0; index < request.Positions.Count && index < MaximumFramesPerCall; index++)
            {
                // A negative second is clamped to the start of the video.
                var second = Math.Max(0, request.Positions[index]);
                if (TryReadFrameAt(capture, frame, second) && TryEncodePng(frame, StripMaximumWidth, StripMaximumHeight, out var bytes))
                {
                    Console.Out.WriteLine(FramesResponsePrefix + index.ToString(CultureInfo.InvariantCulture) + ":" + Convert.ToBase64String(bytes));
                    emitted++;
                }
            }
            Console.Out.Flush();
            // Partial output counts as success, and only a call that emitted no frame at all
            // fails.
            if (emitted == 0) { Console.Error.WriteLine("frames_decode_unavailable"); return 3; }
            return 0;
        }
        catch (Exception exception) { Console.Error.WriteLine("frames_failure_" + exception.GetType().Name + "_" + exception.HResult.ToString("X8") + "_" + exception.InnerException?.GetType().Name); return 3; }
    }

    private static bool TryReadFrameAt(OpenCvSharp.VideoCapture capture, OpenCvSharp.Mat frame, double seconds)
    {
        // A failed seek is ignored, so the read continues from wherever the capture currently is.
        try { capture.Set(OpenCvSharp.VideoCaptureProperties.PosMsec, Math.Max(0, seconds) * 1000); } catch (OpenCvSharp.OpenCVException) { }
        // A failed read gets one retry, but an OpenCV exception gives up at once.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try { if (capture.Read(frame) && !frame.Empty() && frame.Width > 0 && frame.Height > 0) return true; }
            catch (OpenCvSharp.OpenCVException) { return false; }
        }
        return false;
    }

    private static bool TryEncodePng(OpenCvSharp.Mat frame, double maximumWidth, double maximumHeight, out byte[] bytes)
    {
        // The scale is capped at 1, so small frames are never enlarged, only fitted inside the
        // bounds.
        var scale = Math.Min(1.0, Math.Min(maximumWidth / frame.Width, maximumHeight / frame.Height));
        using var resized = new OpenCvSharp.Mat();
        // Each side is rounded and kept at least one pixel, and area interpolation is used for the
        // downscale.
        OpenCvSharp.Cv2.Resize(frame, resized, new OpenCvSharp.Size(Math.Max(1, (int)Math.Round(frame.Width * scale)), Math.Max(1, (int)Math.Round(frame.Height * scale))), 0, 0, OpenCvSharp.InterpolationFlags.Area);
        // An empty encoding or one larger than 512 KiB counts as failure.
        return OpenCvSharp.Cv2.ImEncode(".png", resized, out bytes) && bytes.Length > 0 && bytes.Length <= 512 * 1024;
    }

    private static bool TryReadRequest(out FrameStripRequest request)
    {
        request = default;
        Console.InputEncoding = new System.Text.UTF8Encoding(false);
        var payload = new System.Text.StringBuilder();
        // Reading stops at the first newline or at end of input, so only the first line is used.
        while (Console.In.Read() is var value && value >= 0 && value != '\n')
        {
            if (payload.Length >= 16 * 1024) return false;
            // Carriage returns are dropped anywhere, and a byte-order mark is dropped only at the
            // start.
            if (value != '\r' && (payload.Length > 0 || value != '\uFEFF')) payload.Append((char)value);
        }
        string json;
        try { json = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(payload.ToString())); }
        catch (FormatException) { return false; }
        // For decoded text "C:\v.mp4\t1.5,x,3" the path is C:\v.mp4 and the positions are [1.5,
        // 3]; entries that do not parse or are not finite are skipped.
        var separator = json.IndexOf('\t');
        var path = separator < 0 ? json : json[..separator];
        var positions = new List<double>();
        if (separator >= 0)
        {
            foreach (var item in json[(separator + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries))
                if (double.TryParse(item, NumberStyles.Float, CultureInfo.InvariantCulture, out var position) && double.IsFinite(position))
                    positions.Add(position);
        }
        request = new FrameStripRequest(path, positions);
        return true;
    }

    private static bool TryResolveLocalVideo(string path, out string resolved)
    {
        resolved = string.Empty;
        // Only drive-letter absolute paths such as C:\ or C:/ are accepted, so UNC and relative
        // paths are rejected.
        if (path.Length < 3 || !char.IsLetter(path[0]) || path[1] != ':' || path[2] is not '\\' and not '/') return false;
        resolved = Path.GetFullPath(path);
        // The path is rejected unless it has a listed video extension, has no ".partial" in its
        // name, exists, and is not on a network drive.
        if (Path.GetExtension(resolved).ToLowerInvariant() is not ".mp4" and not ".avi" and not ".mov" and not ".m4v" and not ".wmv" and not ".mkv" || Path.GetFileName(resolved).IndexOf(".partial", StringComparison.OrdinalIgnoreCase) >= 0 || !File.Exists(resolved) || new DriveInfo(Path.GetPathRoot(resolved)!).DriveType == DriveType.Network) { resolved = string.Empty; return false; }
        return true;
    }

    private readonly record struct FrameStripRequest(string Path, IReadOnlyList<double> Positions);
}
