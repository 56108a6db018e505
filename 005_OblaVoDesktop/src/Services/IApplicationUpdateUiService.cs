/*
 * CheckAsync returns an update model that DownloadAsync takes back along with a progress sink. An
 * installer path, such as one from FindDownloadedInstaller for a version string, is passed to
 * StartInstallerAfterApplicationExitAsync and MarkInstallRequested. ReadLastInstallAttempt and
 * ClearInstallAttempt take no arguments.
 */
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

public interface IApplicationUpdateUiService
{
    Task<ApplicationUpdateUiModel> CheckAsync(CancellationToken cancellationToken = default);

    Task<ApplicationUpdateUiModel> DownloadAsync(
        ApplicationUpdateUiModel update,
        IProgress<ApplicationUpdateProgressUiModel> progress,
        CancellationToken cancellationToken = default);

    Task StartInstallerAfterApplicationExitAsync(string installerPath, bool silentInstall, CancellationToken cancellationToken = default);

    string FindDownloadedInstaller(string version);

    void MarkInstallRequested(string version, string installerPath);

    ApplicationUpdateAttemptUiModel ReadLastInstallAttempt();

    void ClearInstallAttempt();
}
