/*
 * LoadAsync and SaveAsync share one settings model type, and both give the cancellation token a
 * default.
 */
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

public interface ISettingsUiService
{
    Task<DesktopSettingsUiModel> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(DesktopSettingsUiModel settings, CancellationToken cancellationToken = default);
}
