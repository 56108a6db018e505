namespace OblaVo.Core.Models;

/// <summary>
/// Explicit numbers keep stored values stable; Other is 99 so new kinds can be inserted below it.
/// </summary>
public enum UploadMediaKind { Image = 1, Photo = Image, Video = 2, Document = 3, Other = 99 }
/// <summary>
/// Values are persisted as numbers, so existing ones must not be renumbered.
/// </summary>
public enum UploadJobState { Preparing = 0, Pending = 1, Uploading = 2, RetryScheduled = 3, Succeeded = 4, Failed = 5, PartialFailure = 6 }
/// <summary>
/// Preparing, Queued, Retry/Retrying and Confirmed are the names other parts use for the same
/// stored values.
/// </summary>
public enum UploadQueueState
{
    PreparingHash = 0, Preparing = PreparingHash, Pending = 1, Queued = Pending, Uploading = 2,
    RetryScheduled = 3, Retry = RetryScheduled, Retrying = RetryScheduled, Succeeded = 4, Confirmed = Succeeded, Failed = 5
}
/// <summary>
/// Values are persisted as numbers; NotRequested is zero so a default record means no deletion.
/// </summary>
public enum UploadDeletionState { NotRequested = 0, Pending = 1, Deleted = 2, Failed = 3 }
