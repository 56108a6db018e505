using OblaVo.Core.Uploads;
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Licence service used when the licence server cannot be reached by this build: it always
/// refuses. The application, uploads, trials and cloud files stay blocked; no setting or key
/// changes its answer.
/// </summary>
internal sealed class DisabledCloudLicenseUiService : ICloudLicenseUiService
{
    private const string Refusal = "Servidor de licenças indisponível nesta versão; o uso do OblaVo continua bloqueado.";

    public static DisabledCloudLicenseUiService Instance { get; } = new();

    private DisabledCloudLicenseUiService()
    {
    }

    private static CloudLicenseUiModel Refused()
        => CloudLicenseUiModel.Unavailable(Refusal) with { AppAllowed = false };

    public Task<CloudLicenseUiModel> GetCachedAsync(DesktopSettingsUiModel settings, CancellationToken cancellationToken = default)
        => Task.FromResult(Refused());

    public Task<CloudLicenseUiModel> RefreshAsync(DesktopSettingsUiModel settings, CancellationToken cancellationToken = default)
        => Task.FromResult(Refused());

    public Task<IReadOnlyList<CloudPlanUiModel>> GetPlansAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<CloudPlanUiModel>>([]);

    public Task<CloudTrialActivationResult> StartFreeTrialAsync(DesktopSettingsUiModel settings, CloudTrialActivationRequest request, CancellationToken cancellationToken = default)
        => Task.FromResult(new CloudTrialActivationResult { Success = false, Message = Refusal, License = Refused() });

    public Task<CloudActivationRecoveryResult> RequestActivationCodeEmailAsync(DesktopSettingsUiModel settings, CloudActivationRecoveryRequest request, CancellationToken cancellationToken = default)
        => Task.FromResult(new CloudActivationRecoveryResult { Success = false, Message = Refusal });

    public Task<CloudFileListUiModel> GetCloudFilesAsync(DesktopSettingsUiModel settings, CancellationToken cancellationToken = default)
        => Task.FromResult(new CloudFileListUiModel { License = Refused(), Message = Refusal });

    public Task<CloudLicenseUiModel> RemoveCloudFilesAsync(DesktopSettingsUiModel settings, IReadOnlyList<long> fileIds, CancellationToken cancellationToken = default)
        => Task.FromResult(Refused());

    public ValueTask<bool> IsUploadAllowedAsync(DesktopSettingsUiModel settings, CancellationToken cancellationToken = default)
        => ValueTask.FromResult(false);

    public ValueTask<bool> IsApplicationAllowedAsync(DesktopSettingsUiModel settings, CancellationToken cancellationToken = default)
        => ValueTask.FromResult(false);

    public Task<CloudLicenseUiModel> ReportUploadedFileAsync(DesktopSettingsUiModel settings, UploadTransportRequest request, UploadRemoteConfirmation confirmation, CancellationToken cancellationToken = default)
        => Task.FromResult(Refused());
}
