using OblaVo.Capture.Contracts;
using OpenCvSharp;

namespace OblaVo.CaptureHost;

/// <summary>
/// An opened OpenCV capture for one of the three source kinds the start command can name.
/// </summary>
internal sealed class CaptureSource : IDisposable
{
    private CaptureSource(VideoCapture capture, double framesPerSecond, bool paced, string backendName)
    {
        Capture = capture;
        FramesPerSecond = framesPerSecond;
        Paced = paced;
        BackendName = backendName;
    }

    public VideoCapture Capture { get; }

    public double FramesPerSecond { get; }

    /// <summary>True for the test camera's video file, which is read at its own frame rate and looped.</summary>
    public bool Paced { get; }

    public string BackendName { get; }

    public static CaptureSource Open(StartCaptureCommand command, Action<string, string?> trace)
    {
        if (CaptureTestCamera.IsTestCameraName(command.DeviceName))
        {
            string path = CaptureTestCamera.ResolveVideoPath()
                ?? throw new CaptureCommandException("test_camera_video_missing",
                    $"Vídeo da câmera de teste não encontrado ({CaptureTestCamera.VideoFileName} ou OBLAVO_TEST_CAMERA_FILE).");
            VideoCapture video;
            try
            {
                video = CaptureTestCamera.Open(path);
            }
            catch (InvalidOperationException ex)
            {
                throw new CaptureCommandException("device_open_failed", ex.Message);
            }
            double fps = video.Fps is > 0 and < 1000 ? video.Fps : 30;
            return new CaptureSource(video, fps, paced: true, "test-camera");
        }

        if (!string.IsNullOrWhiteSpace(command.NetworkSourceUrl))
        {
            var network = new VideoCapture(command.NetworkSourceUrl.Trim(), VideoCaptureAPIs.FFMPEG);
            return Opened(network, "Não foi possível abrir a câmera de rede.", command, "network");
        }

        return OpenDirectShow(command, trace);
    }

    /// <summary>
    /// Confirms the index still names the requested device, picks the mode from the device's
    /// capabilities and opens it. Off Windows the probes answer false and the open fails.
    /// </summary>
    private static CaptureSource OpenDirectShow(StartCaptureCommand command, Action<string, string?> trace)
    {
        int index = command.DeviceIndex;
        string requestedName = command.DeviceName.Trim();
        if (requestedName.Length > 0 && DirectShowDeviceNameResolver.TryGetFriendlyName(index, out var friendlyName) &&
            !string.Equals(friendlyName, requestedName, StringComparison.OrdinalIgnoreCase))
        {
            throw new CaptureCommandException("device_changed",
                $"A posição {index} agora é \"{friendlyName}\", não \"{requestedName}\".");
        }

        bool automatic = CaptureResolutionPolicy.IsAutomatic(command.PreferredWidth, command.PreferredHeight);
        int width = command.PreferredWidth, height = command.PreferredHeight;
        double fps = command.PreferredFramesPerSecond;
        if (DirectShowCaptureCapabilities.TryRead(index, trace, out var modes, out var reason) && modes.Count > 0)
        {
            if (!automatic && !DirectShowCaptureCapabilities.Supports(modes, width, height))
            {
                throw new CaptureCommandException("requested_resolution_unavailable",
                    $"A câmera não oferece {width}×{height}. Modos: {DirectShowCaptureCapabilities.DescribeModes(modes)}.");
            }
            var mode = automatic
                ? DirectShowCaptureCapabilities.SelectHighest(modes)
                : DirectShowCaptureCapabilities.SelectForResolution(modes, width, height);
            if (mode is not null)
            {
                (width, height) = (mode.Width, mode.Height);
                if (fps <= 0) fps = mode.FramesPerSecond;
            }
        }
        else if (automatic && DirectShowCurrentFormatProbe.TryRead(index, trace, out var current, out var formatReason) && current is not null)
        {
            (width, height) = (current.Width, current.Height);
            if (fps <= 0) fps = current.FramesPerSecond;
        }
        else
        {
            trace("device.capabilities-unavailable", reason);
        }

        var capture = new VideoCapture(index, VideoCaptureAPIs.DSHOW);
        if (capture.IsOpened())
        {
            string? fourCc = command.PixelFormat switch
            {
                CapturePixelFormat.Mjpg => "MJPG",
                CapturePixelFormat.Yuy2 => "YUY2",
                CapturePixelFormat.Nv12 => "NV12",
                _ => null
            };
            if (fourCc is not null)
                capture.Set(VideoCaptureProperties.FourCC, VideoWriter.FourCC(fourCc[0], fourCc[1], fourCc[2], fourCc[3]));
            if (width > 0 && height > 0)
            {
                capture.Set(VideoCaptureProperties.FrameWidth, width);
                capture.Set(VideoCaptureProperties.FrameHeight, height);
            }
            if (fps > 0)
                capture.Set(VideoCaptureProperties.Fps, fps);
            if (!command.CameraImageAdjustments.IsEmpty)
                trace("device.image-adjustments", DirectShowCameraPropertyController.Apply(index, command.DeviceName, command.CameraImageAdjustments).Message);
        }
        return Opened(capture, $"Não foi possível abrir a câmera na posição {index}.", command, "directshow");
    }

    private static CaptureSource Opened(VideoCapture capture, string failure, StartCaptureCommand command, string backend)
    {
        if (!capture.IsOpened())
        {
            capture.Dispose();
            throw new CaptureCommandException("device_open_failed", failure);
        }
        double fps = capture.Fps is > 0 and < 1000 ? capture.Fps
            : command.PreferredFramesPerSecond > 0 ? command.PreferredFramesPerSecond : 30;
        return new CaptureSource(capture, fps, paced: false, backend);
    }

    /// <summary>
    /// Loops the test camera's video at its end; a live source has no start to return to.
    /// </summary>
    public bool Rewind() => Paced && Capture.Set(VideoCaptureProperties.PosFrames, 0);

    public void Dispose() => Capture.Dispose();
}
