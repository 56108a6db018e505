/*
 * Declares the procedure operations the desktop UI relies on. It can create a procedure from a
 * draft and get back its id, search, and load details or the upload queue, which may come back
 * null. It can also update, export reports, find the media folder and queue a cloud upload. Local
 * deletion takes two steps: InspectLocalDeletionAsync builds a preview, and DeleteLocalAsync acts
 * on that preview object instead of a procedure id. Two members have default bodies: PDF export
 * for signature reuses ExportReportAsync, and adding media is refused.
 */
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

public interface IProcedureUiService
{
    Task<long> CreateAsync(ProcedureDraftUiModel draft, CancellationToken cancellationToken = default);
    /// <summary>
    /// The search text is passed through unchanged; matching rules belong to the implementation.
    /// </summary>
    Task<IReadOnlyList<ProcedureListItemUiModel>> SearchAsync(string searchText, CancellationToken cancellationToken = default);
    Task<ProcedureDetailsUiModel?> GetByIdAsync(long procedureId, CancellationToken cancellationToken = default);
    Task<UploadQueueUiModel?> GetUploadQueueAsync(long procedureId, CancellationToken cancellationToken = default);


    Task UpdateAsync(ProcedureDetailsUiModel procedure, CancellationToken cancellationToken = default);

    /// <summary>Prévia segura da remoção local: só apaga pastas/arquivos provados dentro da mídia do app.</summary>
    Task<OblaVo.Core.Storage.LocalProcedureDeletionPreview?> InspectLocalDeletionAsync(long procedureId, CancellationToken cancellationToken = default);

    /// <summary>Remove os registros e arquivos locais do plano aprovado. Faz uma última conferência por caminho.</summary>
    Task<OblaVo.Core.Storage.LocalProcedureDeletionResult> DeleteLocalAsync(OblaVo.Core.Storage.LocalProcedureDeletionPreview plan, CancellationToken cancellationToken = default);

    Task<string> ExportReportAsync(long procedureId, ReportExportFormat format, CancellationToken cancellationToken = default);

    Task<string?> GetMediaFolderAsync(long procedureId, CancellationToken cancellationToken = default);
    Task QueueCloudUploadAsync(long procedureId, CancellationToken cancellationToken = default);

    /// <summary>Gera o relatório deste procedimento em PDF para assinatura.</summary>
    Task<string> ExportReportForSignatureAsync(long procedureId, CancellationToken cancellationToken = default) => ExportReportAsync(procedureId, ReportExportFormat.Pdf, cancellationToken);

    /// <summary>
    /// The default returns a faulted task instead of throwing, so the NotSupportedException
    /// surfaces only when the caller awaits the task.
    /// </summary>
    Task<long> AddMediaAsync(long procedureId, string filePath, string kind, string? caption, CancellationToken cancellationToken = default) =>
        Task.FromException<long>(new NotSupportedException("Este serviço não registra mídia nova no procedimento; nenhum arquivo foi alterado."));
}
