/*
 * Declares the cloud-license operations the desktop calls. They read a cached or refreshed license
 * view, list plans, start a free trial and request an activation-code email. They also list and
 * remove cloud files, report uploaded files, and answer whether uploads and the application are
 * allowed. The desktop settings are passed into each call that needs them rather than held by the
 * service.
 */
using OblaVo.Core.Models;
using OblaVo.Core.Uploads;
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

public interface ICloudLicenseUiService
{
    Task<CloudLicenseUiModel> GetCachedAsync(DesktopSettingsUiModel settings, CancellationToken cancellationToken = default);
    Task<CloudLicenseUiModel> RefreshAsync(DesktopSettingsUiModel settings, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CloudPlanUiModel>> GetPlansAsync(CancellationToken cancellationToken = default);
    Task<CloudTrialActivationResult> StartFreeTrialAsync(DesktopSettingsUiModel settings, CloudTrialActivationRequest request, CancellationToken cancellationToken = default);
    Task<CloudActivationRecoveryResult> RequestActivationCodeEmailAsync(DesktopSettingsUiModel settings, CloudActivationRecoveryRequest request, CancellationToken cancellationToken = default);
    Task<CloudFileListUiModel> GetCloudFilesAsync(DesktopSettingsUiModel settings, CancellationToken cancellationToken = default);
    /// <summary>
    /// Removing files and reporting an upload both return a license model, so the caller gets an
    /// updated view in the same call.
    /// </summary>
    Task<CloudLicenseUiModel> RemoveCloudFilesAsync(DesktopSettingsUiModel settings, IReadOnlyList<long> fileIds, CancellationToken cancellationToken = default);
    ValueTask<bool> IsUploadAllowedAsync(DesktopSettingsUiModel settings, CancellationToken cancellationToken = default);
    ValueTask<bool> IsApplicationAllowedAsync(DesktopSettingsUiModel settings, CancellationToken cancellationToken = default);
    /// <summary>
    /// An implementation that does not override this reports the service as inactive.
    /// </summary>
    ValueTask<bool> IsServiceActiveAsync(DesktopSettingsUiModel settings, CancellationToken cancellationToken = default) => ValueTask.FromResult(false);
    Task<CloudLicenseUiModel> ReportUploadedFileAsync(DesktopSettingsUiModel settings, UploadTransportRequest request, UploadRemoteConfirmation confirmation, CancellationToken cancellationToken = default);
}
