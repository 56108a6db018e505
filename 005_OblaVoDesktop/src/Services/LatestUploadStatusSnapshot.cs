namespace OblaVo.Desktop.Services;

/// <summary>
/// Newest item of the upload queue as the header shows it; HasItem false means the queue is empty.
/// </summary>
public sealed record LatestUploadStatusSnapshot(
    bool HasItem,
    string StatusText,
    string Detail,
    DateTimeOffset? QueuedUtc,
    DateTimeOffset? ConfirmedUtc,
    DateTimeOffset? RemovedLocallyUtc,
    bool HasPendingCloudUpload,
    bool NeedsAttention)
{
    public static LatestUploadStatusSnapshot Empty { get; } = new(false, string.Empty, string.Empty, null, null, null, false, false);
}
