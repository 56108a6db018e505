/*
 * Fifteen capture display states numbered 0 to 14 in declared order, so inserting or reordering
 * members shifts those numbers.
 */
namespace OblaVo.Desktop.Models;

public enum CaptureUiStatus
{
    Disconnected,
    Ready,
    Previewing,
    Recording,
    Finalizing,
    Faulted,
    StartingRecording,
    StalledRecording,
    Preparing,
    Stopping,
    Paused,
    Opening,
    RecordingLiveStream,
    PreviewingLiveStream,
    Stopped
}
