/*
 * A disposable monitor exposing a long version number, read asynchronously.
 */
namespace OblaVo.Desktop.Services;

internal interface IProcedureCatalogChangeMonitor : IDisposable
{
    Task<long> GetVersionAsync(CancellationToken cancellationToken);
}
