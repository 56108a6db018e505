/*
 * Supports a virtual test camera that plays a video file in place of a real device. It recognises
 * the camera by display name, finds the demo video from an ordered list of candidate paths, and
 * opens it through OpenCV's FFmpeg backend. The caller owns the returned capture and must dispose
 * it.
 */
using OpenCvSharp;

namespace OblaVo.CaptureHost;

internal static class CaptureTestCamera
{
    public const string DeviceName = "OblaVo Test Camera";
    public const string VideoFileName = "VIDEO-EXEMPLO-35SEGUNDOS.mp4";
    public const string NoDriverSettingsMessage = "A câmera de teste é um vídeo: não há ajustes de driver para ela.";

    /// <summary>
    /// Matches the trimmed name exactly, ignoring case, or any name that contains either spelling
    /// of the localized label, with or without the accent.
    /// </summary>
    public static bool IsTestCameraName(string? deviceName) =>
        !string.IsNullOrWhiteSpace(deviceName) &&
        (deviceName.Trim().Equals(DeviceName, StringComparison.OrdinalIgnoreCase) ||
         deviceName.Contains("Câmera de teste", StringComparison.OrdinalIgnoreCase) ||
         deviceName.Contains("Camera de teste", StringComparison.OrdinalIgnoreCase));

    public static string? ResolveVideoPath()
    {
        // Candidates are tried in order: the environment variable, the bundled Assets/Demo copy,
        // the copy beside the executable, and then a fixed path.
        var candidates = new[]
        {
            Environment.GetEnvironmentVariable("OBLAVO_TEST_CAMERA_FILE"),
            Path.Combine(AppContext.BaseDirectory, "Assets", "Demo", VideoFileName),
            Path.Combine(AppContext.BaseDirectory, VideoFileName),
            @"D:\WORK\sample\work\VIDEOS\VIDEO-EXEMPLO-35SEGUNDOS.mp4"
        };
        foreach (var candidate in candidates)
        {
            if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
            {
                // The first candidate that exists wins, and it is returned as an absolute path.
                // Null means no candidate exists.
                return Path.GetFullPath(candidate);
            }
        }
        return null;
    }

    public static VideoCapture Open(string path)
    {
        var capture = new VideoCapture(path, VideoCaptureAPIs.FFMPEG);
        // A capture that fails to open is disposed before the exception is thrown, so no native
        // handle leaks.
        if (!capture.IsOpened())
        {
            capture.Dispose();
            throw new InvalidOperationException("Não foi possível abrir o vídeo de demonstração da câmera de teste.");
        }
        try
        {
            // Setting RGB conversion is best-effort. If OpenCV rejects it, the capture is still
            // returned.
            capture.ConvertRgb = true;
        }
        catch (OpenCvSharpException)
        {
        }
        return capture;
    }
}
