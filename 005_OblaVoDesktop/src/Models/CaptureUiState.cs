/*
 * Immutable snapshot of capture and recording status for the UI. The positional values cover the
 * status, message, device, duration, image and segment counts, and free disk bytes. The init-only
 * properties add input, recording and requested resolutions, the compression profile, lock and
 * activity flags, and recording progress details. Because every member is positional or init-only,
 * an updated state is made by copying, for example with a `with` expression.
 */
using OblaVo.Capture.Contracts;

namespace OblaVo.Desktop.Models;

public sealed record CaptureUiState(
    CaptureUiStatus Status,
    string Message,
    string DeviceName,
    TimeSpan RecordingDuration,
    int ImageCount,
    int SegmentCount,
    long FreeDiskBytes)
{
    public int InputWidth { get; init; }
    public int InputHeight { get; init; }
    public int RecordingWidth { get; init; }
    public int RecordingHeight { get; init; }
    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    public string RecordingCompressionProfile { get; init; } = string.Empty;
    public bool RecordingCompressionFallback { get; init; }
    public int RequestedWidth { get; init; }
    public int RequestedHeight { get; init; }
    public bool HasCaptureProfile { get; init; }
    public bool WaitingForFirstUsbFrame { get; init; }
    public bool CropRequested { get; init; }
    public bool CaptureSettingsLocked { get; init; }
    public bool RecordingOperationActive { get; init; }
    public bool RecordingWasInterrupted { get; init; }
    public bool RecordingFinalizationFailed { get; init; }
    public string RecordingSessionId { get; init; }
    public long RecordingFramesWritten { get; init; }
    public DateTimeOffset? LastRecordingFrameUtc { get; init; }
    public long RecordingProgressTimestamp { get; init; }
    public long RecordingRequestTimestamp { get; init; }
    /// <summary>
    /// Nullable, so an unset reading differs from zero, unlike the positional FreeDiskBytes.
    /// </summary>
    public long? RecordingFreeDiskBytes { get; init; }
    public RecordingStorageState RecordingStorageState { get; init; }
}
