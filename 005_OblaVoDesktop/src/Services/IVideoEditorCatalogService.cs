/*
 * Registers a video file path under one procedure id and returns a result.
 */
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

public interface IVideoEditorCatalogService
{
    Task<EditedVideoRegistrationResult> RegisterEditedVideoAsync(long procedureId, string videoPath, CancellationToken cancellationToken);
}
