/*
 * Both methods take the same procedure id and media model, so a caller can inspect a removal
 * before calling DeleteLocalMediaAsync.
 */
using OblaVo.Core.Storage;
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

public interface ILocalMediaRemovalUiService
{
    Task<ManualMediaRemovalPreview> InspectLocalRemovalAsync(long procedureId, MediaAssetUiModel media, CancellationToken token);

    Task<LocalMediaDeletionResult> DeleteLocalMediaAsync(long procedureId, MediaAssetUiModel media, CancellationToken token);
}
