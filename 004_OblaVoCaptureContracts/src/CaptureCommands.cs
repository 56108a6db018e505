using System.Text.Json.Serialization;

namespace OblaVo.Capture.Contracts;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(StartCaptureCommand), "startCapture")]
[JsonDerivedType(typeof(StopCaptureCommand), "stopCapture")]
[JsonDerivedType(typeof(TakePhotoCommand), "takePhoto")]
[JsonDerivedType(typeof(GetCameraImageSettingsCommand), "getCameraImageSettings")]
[JsonDerivedType(typeof(ApplyCameraImageSettingsCommand), "applyCameraImageSettings")]
[JsonDerivedType(typeof(ShowCameraDriverSettingsCommand), "showCameraDriverSettings")]
[JsonDerivedType(typeof(StartRecordingCommand), "startRecording")]
[JsonDerivedType(typeof(StopRecordingCommand), "stopRecording")]
[JsonDerivedType(typeof(PingCommand), "ping")]
[JsonDerivedType(typeof(ShutdownCommand), "shutdown")]
public abstract record CaptureCommand
{
    public int ProtocolVersion { get; init; } = CaptureProtocol.Version;

    public string CommandId { get; init; } = Guid.NewGuid().ToString("N");
}

public sealed record StartCaptureCommand : CaptureCommand
{
    public int DeviceIndex { get; init; }

    public string DeviceName { get; init; } = string.Empty;

    public int PreferredWidth { get; init; }

    public int PreferredHeight { get; init; }

    public double PreferredFramesPerSecond { get; init; }

    public int PreviewMaximumWidth { get; init; } = 960;

    public int PreviewMaximumHeight { get; init; } = 540;

    public double PreviewFramesPerSecond { get; init; } = 24;

    public int PreviewJpegQuality { get; init; } = 75;

    public bool PreviewHighQuality { get; init; }

    public string AudioDeviceName { get; init; } = string.Empty;

    public CapturePixelFormat PixelFormat { get; init; } = CapturePixelFormat.Nv12;

    public int CropX { get; init; }

    public int CropY { get; init; }

    public int CropWidth { get; init; }

    public int CropHeight { get; init; }

    public CameraImageAdjustmentValues CameraImageAdjustments { get; init; } = new();

    public string NetworkSourceUrl { get; init; } = string.Empty;

    public bool AutoReconnect { get; init; } = true;
}

public sealed record StopCaptureCommand : CaptureCommand;

public sealed record TakePhotoCommand : CaptureCommand
{
    public string OutputPath { get; init; } = string.Empty;

    public int JpegQuality { get; init; } = 95;

    public bool IncludeJpegBase64 { get; init; } = true;

    public CaptureMediaMetadata? Metadata { get; init; }
}
