/*
 * Reads a nullable flag, so callers must handle null besides true and false.
 */
namespace OblaVo.Desktop.Services;

public interface IAutomaticDeletionPreferenceSource
{
    Task<bool?> ReadAutomaticDeletionEnabledAsync(CancellationToken cancellationToken);
}
