/*
 * Defines three immutable event records that derive from CaptureEvent. A heartbeat is a status
 * snapshot of the capture process, covering capture state, recording progress, storage headroom,
 * frame counters and memory use. A failure event carries an error code, the stage it arose in, and
 * whether it is recoverable. A stopping event gives the host's reason for shutting down.
 */
namespace OblaVo.Capture.Contracts;

public sealed record HeartbeatEvent : CaptureEvent
{
    public int ProcessId { get; init; }
    public long UptimeMilliseconds { get; init; }
    public CaptureState CaptureState { get; init; }
    public bool IsRecording { get; init; }
    public string? RecordingSessionId { get; init; }
    public long RecordingFramesWritten { get; init; }
    public DateTimeOffset? LastRecordingFrameUtc { get; init; }
    public long? RecordingFreeDiskBytes { get; init; }
    /// <summary>
    /// Unknown is also the enum's zero value, so a heartbeat built without setting this member
    /// reports Unknown.
    /// </summary>
    public RecordingStorageState RecordingStorageState { get; init; } = RecordingStorageState.Unknown;
    public bool IsStalled { get; init; }
    public long FramesCaptured { get; init; }
    public long ReadFailures { get; init; }
    public long FailuresReported { get; init; }
    public double MeasuredFramesPerSecond { get; init; }
    public DateTimeOffset? LastFrameUtc { get; init; }
    public string? CurrentSegmentPath { get; init; }
    public long WorkingSetBytes { get; init; }
}

public sealed record CaptureFailureEvent : CaptureEvent
{
    public required string ErrorCode { get; init; }
    public required string Stage { get; init; }
    public required string Message { get; init; }
    public bool Recoverable { get; init; }
    public string? CommandId { get; init; }
    public string? ExceptionType { get; init; }
}

public sealed record HostStoppingEvent : CaptureEvent
{
    public required string Reason { get; init; }
}
