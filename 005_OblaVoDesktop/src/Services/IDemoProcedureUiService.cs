/*
 * Returns a nullable long id, so callers must handle a null result.
 */
namespace OblaVo.Desktop.Services;

public interface IDemoProcedureUiService
{
    Task<long?> EnsureDemoAsync(CancellationToken cancellationToken);
}
