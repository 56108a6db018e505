/*
 * Creates catalog change monitors, which are IDisposable, so the caller disposes them.
 */
namespace OblaVo.Desktop.Services;

internal interface IProcedureCatalogChangeSource
{
    IProcedureCatalogChangeMonitor CreateCatalogChangeMonitor();
}
