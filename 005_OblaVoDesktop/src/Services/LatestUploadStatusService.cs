/*
 * Builds the header's view of the newest upload-queue item. It waits for startup, reads the item
 * from the repository, and returns the empty snapshot when there is none. Otherwise it words the
 * item through MediaTransferPresentation, using the automatic-deletion preference, and derives the
 * pending and attention flags from the queue state.
 */
using OblaVo.Core.Models;
using OblaVo.Core.Storage;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Reads the newest item of the SQLite upload queue, whatever procedure it belongs to, and words
/// it as the media lists do.
/// </summary>
internal sealed class LatestUploadStatusService : ILatestUploadStatusService
{
    private readonly OblaVoRepository _repository;
    private readonly ISettingsUiService _settings;
    private readonly Task _startup;

    public LatestUploadStatusService(OblaVoRepository repository, ISettingsUiService settings, Task startup)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _startup = startup ?? throw new ArgumentNullException(nameof(startup));
    }

    public async Task<LatestUploadStatusSnapshot> GetLatestAsync(CancellationToken cancellationToken)
    {
        // Startup work is awaited first; cancelling ends only this wait, not the startup task
        // itself.
        await _startup.WaitAsync(cancellationToken).ConfigureAwait(false);
        var item = await _repository.GetLatestUploadItemAsync(cancellationToken).ConfigureAwait(false);
        if (item is null)
            return LatestUploadStatusSnapshot.Empty;

        var automaticDeletion = await AutomaticDeletionUiPolicy.ReadPreferenceAsync(_settings, cancellationToken).ConfigureAwait(false);
        var transfer = MediaTransferPresentation.Map(item, automaticDeletion);
        var pending = item.State is not (UploadQueueState.Succeeded or UploadQueueState.Failed);
        // Attention is needed for a failed item, or for a finished one whose local removal is
        // blocked; a blocked removal on a still-pending item does not count yet.
        return new LatestUploadStatusSnapshot(
            true,
            transfer.Status,
            transfer.Detail,
            item.CreatedUtc,
            item.ConfirmedUtc,
            item.DeletionState == UploadDeletionState.Deleted ? item.DeletedUtc : null,
            pending,
            item.State == UploadQueueState.Failed || (transfer.LocalRemovalBlocked && !pending));
    }
}
