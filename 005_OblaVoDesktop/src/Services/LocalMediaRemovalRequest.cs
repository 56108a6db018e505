using OblaVo.Core.Models;
using OblaVo.Core.Storage;
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

/// <summary>Turns a gallery item into the core's request to remove its local copy.</summary>
internal static class LocalMediaRemovalRequest
{
    public static ManualMediaRemovalRequest Create(long procedureId, MediaAssetUiModel media)
    {
        ArgumentNullException.ThrowIfNull(media);
        return new ManualMediaRemovalRequest(
            procedureId,
            media.IsVideo ? UploadMediaKind.Video : UploadMediaKind.Image,
            media.Id,
            media.FilePath);
    }
}
