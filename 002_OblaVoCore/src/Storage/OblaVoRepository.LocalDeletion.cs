using OblaVo.Core.Models;

namespace OblaVo.Core.Storage;

/// <summary>
/// Removal of local copies. Only files proven inside the procedure's media folder (mediaFolder, or
/// else the app's media folder) are deleted; cloud
/// data, reports and complementary files are never touched. A file still in the active upload
/// queue is refused unless the cloud is not configured (then that queue can never be sent).
/// </summary>
public sealed partial class OblaVoRepository
{
    private const string UnconfiguredCloudReason =
        "Sem e-mail/ID de nuvem configurado: os envios pendentes deste computador nunca serão feitos e serão descartados da fila local.";

    private const string ActiveQueueReason =
        "Há arquivo(s) na fila ativa ou em envio. Aguarde a confirmação do envio antes de excluir a cópia local.";

    public async Task<ManualMediaRemovalPreview> InspectLocalMediaDeletionAsync(
        ManualMediaRemovalRequest request, bool cloudUnconfigured, string? mediaFolder = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var visible = request.Kind == UploadMediaKind.Image
            ? (await GetVisibleImagesAsync(request.ProcedureId, cancellationToken).ConfigureAwait(false)).Any(m => m.IdProcedimentoImagem == request.MediaRecordId)
            : request.Kind == UploadMediaKind.Video
              && (await GetVisibleVideosAsync(request.ProcedureId, cancellationToken).ConfigureAwait(false)).Any(m => m.IdProcedimentoVideo == request.MediaRecordId);
        if (!visible)
        {
            return new ManualMediaRemovalPreview(false, "A mídia não está mais neste procedimento.", false);
        }

        var (fileExists, outside) = CheckLocalFile(request.FilePath, mediaFolder);
        if (outside)
        {
            return new ManualMediaRemovalPreview(false, "O arquivo não está na pasta de mídia do OblaVo e não será apagado por aqui.", fileExists);
        }

        var items = await GetUploadItemsByProcedureAsync(request.ProcedureId, cancellationToken).ConfigureAwait(false);
        var active = items.Any(item => item.MediaKind == request.Kind && item.MediaRecordId == request.MediaRecordId && IsActive(item.State));
        if (active && !cloudUnconfigured)
        {
            return new ManualMediaRemovalPreview(false, ActiveQueueReason, fileExists);
        }

        return new ManualMediaRemovalPreview(true, cloudUnconfigured ? UnconfiguredCloudReason : string.Empty, fileExists);
    }

    /// <summary>Checks again, deletes the file when present, hides the record and drops its unsent queue items.</summary>
    public async Task<LocalMediaDeletionResult> DeleteMediaLocallyAsync(
        ManualMediaRemovalRequest request, bool cloudUnconfigured, string? mediaFolder = null, CancellationToken cancellationToken = default)
    {
        var preview = await InspectLocalMediaDeletionAsync(request, cloudUnconfigured, mediaFolder, cancellationToken).ConfigureAwait(false);
        if (!preview.Allowed)
        {
            throw new InvalidOperationException(preview.Reason);
        }

        if (preview.FileExists)
        {
            File.Delete(OblaVoPaths.EnsureWithin(mediaFolder ?? _database.Paths.MediaDirectory, request.FilePath));
        }

        var (table, column) = request.Kind == UploadMediaKind.Image
            ? ("ProcedimentoImagem", "IdProcedimentoImagem")
            : ("ProcedimentoVideo", "IdProcedimentoVideo");
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await ExecuteAsync(connection, transaction, $"""
            UPDATE "{table}" SET "Deletado" = 1 WHERE "{column}" = @media AND "IdProcedimento" = @procedure;
            DELETE FROM "UploadQueueItem" WHERE "ProcedureId" = @procedure AND "MediaKind" = @kind AND "MediaRecordId" = @media AND "State" <> @succeeded;
            """, request, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new LocalMediaDeletionResult(!preview.FileExists);
    }

    public async Task<LocalProcedureDeletionPreview> InspectProcedureLocalDeletionAsync(
        long procedureId, IReadOnlyList<ManualMediaRemovalRequest> media, bool cloudUnconfigured, string? mediaFolder = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(media);
        if (await GetProcedureAsync(procedureId, cancellationToken: cancellationToken).ConfigureAwait(false) is null)
        {
            return new LocalProcedureDeletionPreview { ProcedureId = procedureId, Reason = "O procedimento não existe mais." };
        }

        var items = await GetUploadItemsByProcedureAsync(procedureId, cancellationToken).ConfigureAwait(false);
        var files = new List<string>();
        int missing = 0, unconfirmed = 0;
        foreach (var request in media)
        {
            var (exists, outside) = CheckLocalFile(request.FilePath, mediaFolder);
            if (outside)
            {
                return new LocalProcedureDeletionPreview
                {
                    ProcedureId = procedureId,
                    Reason = $"O arquivo {Path.GetFileName(request.FilePath)} não está na pasta de mídia do OblaVo; nada foi excluído.",
                };
            }

            if (exists) files.Add(Path.GetFullPath(request.FilePath));
            else missing++;
            if (!items.Any(item => item.MediaKind == request.Kind && item.MediaRecordId == request.MediaRecordId && item.State == UploadQueueState.Confirmed))
            {
                unconfirmed++;
            }
        }

        var active = items.Any(item => IsActive(item.State));
        return new LocalProcedureDeletionPreview
        {
            ProcedureId = procedureId,
            Allowed = !active || cloudUnconfigured,
            Reason = !active ? string.Empty : cloudUnconfigured ? UnconfiguredCloudReason : ActiveQueueReason,
            AllowUnconfiguredCloudQueue = active && cloudUnconfigured,
            LocalFiles = files.Count,
            MissingFiles = missing,
            UnconfirmedFiles = unconfirmed,
            Files = files,
        };
    }

    /// <summary>Deletes the plan's files (each checked again) and then the procedure, its media and its queue rows.</summary>
    public async Task<LocalProcedureDeletionResult> DeleteProcedureLocallyAsync(
        LocalProcedureDeletionPreview plan, string? mediaFolder = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if (!plan.Allowed)
        {
            throw new InvalidOperationException(plan.Reason);
        }

        int deleted = 0, absent = 0;
        foreach (var file in plan.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var path = OblaVoPaths.EnsureWithin(mediaFolder ?? _database.Paths.MediaDirectory, file);
            if (File.Exists(path))
            {
                File.Delete(path);
                deleted++;
            }
            else
            {
                absent++;
            }
        }

        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await ExecuteAsync(connection, transaction, """
            DELETE FROM "UploadQueueItem" WHERE "ProcedureId" = @procedure;
            DELETE FROM "UploadQueueJob" WHERE "ProcedureId" = @procedure;
            DELETE FROM "ProcedimentoImagem" WHERE "IdProcedimento" = @procedure;
            DELETE FROM "ProcedimentoVideo" WHERE "IdProcedimento" = @procedure;
            DELETE FROM "Procedimento" WHERE "IdProcedimento" = @procedure;
            """, new ManualMediaRemovalRequest(plan.ProcedureId, default, 0, string.Empty), cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new LocalProcedureDeletionResult(deleted, absent + plan.MissingFiles);
    }

    private static bool IsActive(UploadQueueState state) =>
        state is UploadQueueState.Preparing or UploadQueueState.Queued or UploadQueueState.Uploading or UploadQueueState.Retry;

    /// <summary>Whether the file exists, and whether it exists outside the media folder (so it may not be deleted here).</summary>
    private (bool Exists, bool Outside) CheckLocalFile(string? path, string? mediaFolder)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return (false, false);
        try
        {
            OblaVoPaths.EnsureWithin(mediaFolder ?? _database.Paths.MediaDirectory, path);
            return (true, false);
        }
        catch (ArgumentException)
        {
            return (true, true);
        }
    }

    private static async Task ExecuteAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection, Microsoft.Data.Sqlite.SqliteTransaction transaction,
        string sql, ManualMediaRemovalRequest request, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.Parameters.AddWithValue("@procedure", request.ProcedureId);
        command.Parameters.AddWithValue("@kind", (int)request.Kind);
        command.Parameters.AddWithValue("@media", request.MediaRecordId);
        command.Parameters.AddWithValue("@succeeded", (int)UploadQueueState.Succeeded);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
