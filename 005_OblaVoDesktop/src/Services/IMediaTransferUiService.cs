/*
 * Returns a read-only list of transfer updates for one procedure id.
 */
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

public interface IMediaTransferUiService
{
    Task<IReadOnlyList<MediaTransferUpdate>> GetMediaTransferStatesAsync(long procedureId, CancellationToken cancellationToken);
}
