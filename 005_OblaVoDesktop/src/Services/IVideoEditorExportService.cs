/*
 * A single export call that takes a request, a string progress sink and a token.
 */
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

public interface IVideoEditorExportService
{
    Task<VideoEditorExportResult> ExportAsync(VideoEditorExportRequest request, IProgress<string> progress, CancellationToken cancellationToken);
}
