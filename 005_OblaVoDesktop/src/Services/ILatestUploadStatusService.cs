/*
 * A single async query returning one snapshot, cancellable through the passed token.
 */
namespace OblaVo.Desktop.Services;

public interface ILatestUploadStatusService
{
    Task<LatestUploadStatusSnapshot> GetLatestAsync(CancellationToken cancellationToken);
}
