/*
 * Both loaders take one media model and return the same MediaPreviewResult type, one for a
 * thumbnail and one for a full image.
 */
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

public interface IMediaPresentationService
{
    Task<MediaPreviewResult> LoadThumbnailAsync(MediaAssetUiModel asset, CancellationToken cancellationToken);

    Task<MediaPreviewResult> LoadImageAsync(MediaAssetUiModel asset, CancellationToken cancellationToken);
}
