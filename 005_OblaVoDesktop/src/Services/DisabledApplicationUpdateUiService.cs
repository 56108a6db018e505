/*
 * Replaces the update service when updates are unavailable. One shared instance answers every
 * check and download with Success false, the current product version and a message saying the
 * operation is unavailable in this mode. Its installer and attempt members do nothing or return
 * null.
 */
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

internal sealed class DisabledApplicationUpdateUiService : IApplicationUpdateUiService
{
    public static DisabledApplicationUpdateUiService Instance { get; } = new();

    private DisabledApplicationUpdateUiService()
    {
    }

    /// <summary>
    /// A cancelled token throws synchronously here instead of returning a faulted task; otherwise
    /// the returned task is already complete.
    /// </summary>
    public Task<ApplicationUpdateUiModel> CheckAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new ApplicationUpdateUiModel
        {
            Success = false,
            CurrentVersion = ApplicationBuildInfo.Current.ProductVersion,
            Message = "Consulta de atualização indisponível neste modo."
        });
    }

    public Task<ApplicationUpdateUiModel> DownloadAsync(
        ApplicationUpdateUiModel update,
        IProgress<ApplicationUpdateProgressUiModel> progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new ApplicationUpdateUiModel
        {
            Success = false,
            CurrentVersion = ApplicationBuildInfo.Current.ProductVersion,
            Message = "Download de atualização indisponível neste modo."
        });
    }

    /// <summary>
    /// Starts nothing; the method only honours cancellation.
    /// </summary>
    public Task StartInstallerAfterApplicationExitAsync(
        string installerPath,
        bool silentInstall,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }

    public string? FindDownloadedInstaller(string version) => null;

    public void MarkInstallRequested(string version, string installerPath)
    {
    }

    public ApplicationUpdateAttemptUiModel? ReadLastInstallAttempt() => null;

    public void ClearInstallAttempt()
    {
    }
}
