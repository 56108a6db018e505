/*
 * Verifies against one frame bus directory path and returns a browser result.
 */
namespace OblaVo.Desktop.Services;

public interface IVirtualCameraBrowserDiagnostics
{
    Task<VirtualCameraBrowserResult> VerifyAsync(string frameBusDirectory, CancellationToken cancellationToken);
}
