/*
 * Takes one media model and returns a repair result, cancellable by token.
 */
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

public interface IMediaRepairService
{
    Task<MediaRepairResult> RepairVideoAsync(MediaAssetUiModel asset, CancellationToken cancellationToken);
}
