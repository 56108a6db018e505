/*
 * Defines the ProcedimentoComplementar holder, tied to a Procedimento through a nullable
 * IdProcedimento. It also defines immutable records for a file import: one result per file,
 * progress snapshots, and a summary that derives its totals from the result list.
 */
namespace OblaVo.Core.Models;

public sealed class ProcedimentoComplementar
{
    public long IdProcedimentoComplementar { get; set; }

    public long? IdProcedimento { get; set; }

    public string? Nome { get; set; }

    public string? CaminhoRelativo { get; set; }

    public string? Extensao { get; set; }

    public long? Tamanho { get; set; }

    public string? Hash { get; set; }

    public long? Deletado { get; set; }

    public string? Data { get; set; }

    public long? Upload { get; set; }
}

public sealed record ComplementaryImportItemResult(
    string SourcePath,
    string FileName,
    bool Success,
    string Message,
    string? StoredRelativePath = null,
    long Bytes = 0,
    string? Sha256 = null);

public sealed record ComplementaryImportProgress(
    int Index,
    int Total,
    string FileName,
    long CopiedBytes,
    long TotalBytes,
    string Stage);

public sealed record ComplementaryImportSummary(IReadOnlyList<ComplementaryImportItemResult> Items)
{
    public int SuccessCount => Items.Count(item => item.Success);

    /// <summary>
    /// Derived rather than stored, so it is zero for an empty list, and Items is enumerated again
    /// on every access.
    /// </summary>
    public int FailureCount => Items.Count - SuccessCount;

    /// <summary>
    /// Only successful items count. For example, items of 100 bytes (ok), 50 bytes (ok) and 30
    /// bytes (failed) give 150.
    /// </summary>
    public long TotalBytes => Items.Where(item => item.Success).Sum(item => item.Bytes);
}
