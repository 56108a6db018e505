/*
 * Decides from tick timestamps and UI state whether a recording is visibly advancing, whether
 * preparation has stalled, or whether a recording operation is under way, all against one
 * five-second window.
 */
using OblaVo.Capture.Contracts;

namespace OblaVo.Desktop.Models;

public static class RecordingEvidencePolicy
{
    public static readonly TimeSpan ConfirmationTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Elapsed seconds are the tick gap divided by frequency: a 30,000,000-tick gap at 10,000,000
    /// per second is 3 s, which counts as fresh.
    /// </summary>
    public static bool IsFresh(long frames, long timestamp, long now, long frequency) =>
        frames > 0 && timestamp > 0 && frequency > 0 && now >= timestamp && (double)(now - timestamp) / frequency < ConfirmationTimeout.TotalSeconds;
    /// <summary>
    /// Accepts a last write at most one second after now.
    /// </summary>
    public static bool IsHostWriteRecent(DateTimeOffset? lastWrite, DateTimeOffset now) =>
        lastWrite.HasValue && lastWrite.Value <= now.AddSeconds(1) && now - lastWrite.Value < ConfirmationTimeout;
    public static bool HasPreparationTimedOut(long timestamp, long now, long frequency) =>
        timestamp > 0 && frequency > 0 && now >= timestamp && (double)(now - timestamp) / frequency >= ConfirmationTimeout.TotalSeconds;
    public static bool IsRecordingOperation(CaptureUiState state) => state.RecordingOperationActive || state.CaptureSettingsLocked || state.Status is CaptureUiStatus.Preparing or CaptureUiStatus.Recording or CaptureUiStatus.Stopping or CaptureUiStatus.Finalizing;
}
