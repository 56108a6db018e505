using System.Text.Json.Serialization;

namespace OblaVo.Capture.Contracts;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(HostReadyEvent), "hostReady")]
[JsonDerivedType(typeof(CommandResultEvent), "commandResult")]
[JsonDerivedType(typeof(CaptureStateChangedEvent), "captureStateChanged")]
[JsonDerivedType(typeof(PreviewFrameEvent), "previewFrame")]
[JsonDerivedType(typeof(PhotoCapturedEvent), "photoCaptured")]
[JsonDerivedType(typeof(RecordingSegmentEvent), "recordingSegment")]
[JsonDerivedType(typeof(HeartbeatEvent), "heartbeat")]
[JsonDerivedType(typeof(CaptureFailureEvent), "captureFailure")]
[JsonDerivedType(typeof(HostStoppingEvent), "hostStopping")]
public abstract record CaptureEvent
{
    public int ProtocolVersion { get; init; } = CaptureProtocol.Version;

    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;
}

public sealed record HostReadyEvent : CaptureEvent
{
    public required string PipeName { get; init; }

    public required string HostVersion { get; init; }

    public required string Architecture { get; init; }

    public int ProcessId { get; init; }
}

public sealed record CommandResultEvent : CaptureEvent
{
    public required string CommandId { get; init; }

    public required string CommandType { get; init; }

    public bool Success { get; init; }

    public string? ErrorCode { get; init; }

    public string? Message { get; init; }

    public CameraImageSettingsSnapshot? CameraImageSettings { get; init; }
}

public sealed record CaptureStateChangedEvent : CaptureEvent
{
    public CaptureState State { get; init; }

    public int? DeviceIndex { get; init; }

    public int Width { get; init; }

    public int Height { get; init; }

    public double FramesPerSecond { get; init; }

    public string? BackendName { get; init; }

    public string? Reason { get; init; }
}
