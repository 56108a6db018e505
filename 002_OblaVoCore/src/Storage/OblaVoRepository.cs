/*
 * Provides SQLite reads and writes for procedures, a queue of pending suggestions, local media
 * paths and an upload queue. Each public method opens its own connection through _database, runs
 * parameterized SQL and disposes the command and connection when it returns. The suggestion
 * methods work as a retry queue: AddSuggestionAsync inserts a row, ListPendingSuggestionsAsync
 * reads rows in ascending Id order, RegisterSuggestionAttemptAsync records each failed try and
 * RemoveSuggestionAsync drops a row once it is handled. EnqueueUploadAsync does all of its writes
 * in one transaction. It creates or reuses a job by idempotency key, binds the job to a procedure,
 * upserts an item keyed by job and canonical path, may promote that item or request deletion,
 * refreshes the job state and commits; any exception rolls the whole transaction back.
 */
using System.Globalization;
using OblaVo.Core.Models;
using Microsoft.Data.Sqlite;

namespace OblaVo.Core.Storage;

public sealed partial class OblaVoRepository
{
    /// <summary>
    /// Sets the soft-delete flag on one procedure row. Returns true only when exactly one row was
    /// updated, so an id with no row gives false instead of an error; SQLite counts a matched row
    /// as changed even when its flag already had the requested value.
    /// </summary>
    public async Task<bool> SetProcedureDeletedAsync(
        long procedureId,
        bool deleted,
        CancellationToken cancellationToken = default)
    {
        // Zero and negative ids are rejected before any connection is opened.
        if (procedureId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(procedureId));
        }

        await using var connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE "Procedimento"
            SET "Deletado" = @deleted
            WHERE "IdProcedimento" = @id;
            """;
        // The flag is stored as the integer 1 or 0, not as a boolean.
        command.Parameters.AddWithValue("@deleted", deleted ? 1 : 0);
        command.Parameters.AddWithValue("@id", procedureId);
        var rows = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        return rows == 1;
    }

    /// <summary>
    /// Maps the reader's current row to a Procedimento by column name, so the query must select
    /// every column listed here. A null IdProcedimento becomes 0, while the other integer columns
    /// stay null when empty.
    /// </summary>
    private static Procedimento ReadProcedure(SqliteDataReader reader) => new()
    {
        IdProcedimento = SqliteValue.Int64(reader, "IdProcedimento") ?? 0,
        Data = SqliteValue.String(reader, "Data"),
        Nome = SqliteValue.String(reader, "Nome"),
        Altura = SqliteValue.String(reader, "Altura"),
        Peso = SqliteValue.String(reader, "Peso"),
        Sexo = SqliteValue.String(reader, "Sexo"),
        Pressao = SqliteValue.String(reader, "Pressao"),
        DataNascimento = SqliteValue.String(reader, "DataNascimento"),
        Local = SqliteValue.String(reader, "Local"),
        CRM = SqliteValue.String(reader, "CRM"),
        Tipo = SqliteValue.String(reader, "Tipo"),
        Obs = SqliteValue.String(reader, "Obs"),
        Deletado = SqliteValue.Int64(reader, "Deletado"),
        Upload = SqliteValue.Int64(reader, "Upload"),
        Convenio = SqliteValue.String(reader, "Convenio"),
        TipoStream = SqliteValue.Int64(reader, "TipoStream"),
        IdProcedimentoCloud = SqliteValue.Int64(reader, "IdProcedimentoCloud"),
        NomeProcedimento = SqliteValue.String(reader, "NomeProcedimento"),
        RecCode = SqliteValue.String(reader, "RecCode"),
        DataFinal = SqliteValue.String(reader, "DataFinal"),
        CodOblavo = SqliteValue.String(reader, "codOblavo"),
        CPaciente = SqliteValue.String(reader, "cPaciente"),
        CAtendimento = SqliteValue.String(reader, "cAtendimento"),
        IMC = SqliteValue.String(reader, "IMC"),
        Email = SqliteValue.String(reader, "Email"),
        Telefone = SqliteValue.String(reader, "Telefone"),
        Idade = SqliteValue.String(reader, "Idade"),
        DataInicioUpload = SqliteValue.String(reader, "DataInicioUpload"),
        DataFimUpload = SqliteValue.String(reader, "DataFimUpload")
    };

    /// <summary>
    /// Binds one parameter per Procedimento column. For inserts, null Deletado and Upload are
    /// stored as 0; for updates, a null is passed through unchanged.
    /// </summary>
    private static void AddProcedureParameters(
        SqliteCommand command,
        Procedimento item,
        bool newRecord)
    {
        SqliteValue.Add(command, "@data", item.Data);
        SqliteValue.Add(command, "@nome", item.Nome);
        SqliteValue.Add(command, "@altura", item.Altura);
        SqliteValue.Add(command, "@peso", item.Peso);
        SqliteValue.Add(command, "@sexo", item.Sexo);
        SqliteValue.Add(command, "@pressao", item.Pressao);
        SqliteValue.Add(command, "@dataNascimento", item.DataNascimento);
        SqliteValue.Add(command, "@local", item.Local);
        SqliteValue.Add(command, "@crm", item.CRM);
        SqliteValue.Add(command, "@tipo", item.Tipo);
        SqliteValue.Add(command, "@obs", item.Obs);
        // Example: when Deletado is null, newRecord true binds 0 and newRecord false binds null.
        SqliteValue.Add(command, "@deletado", newRecord ? item.Deletado ?? 0 : item.Deletado);
        SqliteValue.Add(command, "@upload", newRecord ? item.Upload ?? 0 : item.Upload);
        SqliteValue.Add(command, "@convenio", item.Convenio);
        SqliteValue.Add(command, "@tipoStream", item.TipoStream);
        SqliteValue.Add(command, "@idProcedimentoCloud", item.IdProcedimentoCloud);
        SqliteValue.Add(command, "@nomeProcedimento", item.NomeProcedimento);
        SqliteValue.Add(command, "@recCode", item.RecCode);
        SqliteValue.Add(command, "@dataFinal", item.DataFinal);
        SqliteValue.Add(command, "@codOblavo", item.CodOblavo);
        SqliteValue.Add(command, "@cPaciente", item.CPaciente);
        SqliteValue.Add(command, "@cAtendimento", item.CAtendimento);
        SqliteValue.Add(command, "@imc", item.IMC);
        SqliteValue.Add(command, "@email", item.Email);
        SqliteValue.Add(command, "@telefone", item.Telefone);
        SqliteValue.Add(command, "@idade", item.Idade);
        SqliteValue.Add(command, "@dataInicioUpload", item.DataInicioUpload);
        SqliteValue.Add(command, "@dataFimUpload", item.DataFimUpload);
    }

    /// <summary>
    /// Escapes LIKE wildcards so user text matches literally. Backslash is replaced first so that
    /// the escapes added for % and _ are not doubled; "a%b_c" becomes "a\%b\_c". This only works
    /// when the LIKE clause declares backslash as its ESCAPE character.
    /// </summary>
    private static string EscapeLike(string value) =>
        value
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("%", "\\%", StringComparison.Ordinal)
            .Replace("_", "\\_", StringComparison.Ordinal);

    /// <summary>
    /// Queues a suggestion with zero attempts and returns its new row id. The id comes from
    /// last_insert_rowid() in the same command, so it belongs to this connection's insert.
    /// </summary>
    public async Task<long> AddSuggestionAsync(
        string tela, string tipo, string texto, string origem,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO "SugestaoPendente" ("Tela", "Tipo", "Texto", "Origem", "CriadoUtc", "Tentativas")
VALUES (@tela, @tipo, @texto, @origem, @criado, 0);
SELECT last_insert_rowid();
""";
        // Null arguments are stored as empty strings, so the text columns never hold NULL from
        // this path.
        command.Parameters.AddWithValue("@tela", tela ?? string.Empty);
        command.Parameters.AddWithValue("@tipo", tipo ?? string.Empty);
        command.Parameters.AddWithValue("@texto", texto ?? string.Empty);
        command.Parameters.AddWithValue("@origem", origem ?? string.Empty);
        // Uses the round-trip ISO 8601 format with a +00:00 offset, which LerData parses back to
        // the same instant.
        command.Parameters.AddWithValue("@criado", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        var result = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt64(result, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns up to limite pending suggestions in ascending Id order. Null text columns come back
    /// as empty strings, a null Tentativas comes back as 0 and UltimoErro stays null.
    /// </summary>
    public async Task<IReadOnlyList<SugestaoPendente>> ListPendingSuggestionsAsync(
        int limite, CancellationToken cancellationToken = default)
    {
        var lista = new List<SugestaoPendente>();
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT "Id", "Tela", "Tipo", "Texto", "Origem", "CriadoUtc", "Tentativas", "UltimoErro" FROM "SugestaoPendente" ORDER BY "Id" LIMIT @limite;
""";
        // A zero or negative limit falls back to 20 rows rather than returning nothing.
        command.Parameters.AddWithValue("@limite", limite <= 0 ? 20 : limite);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // The reader uses column ordinals, so the order of the SELECT list must stay in step
            // with these indexes.
            lista.Add(new SugestaoPendente
            {
                Id = reader.GetInt64(0),
                Tela = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                Tipo = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                Texto = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                Origem = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                CriadoUtc = LerData(reader, 5),
                Tentativas = reader.IsDBNull(6) ? 0 : reader.GetInt32(6),
                UltimoErro = reader.IsDBNull(7) ? null : reader.GetString(7)
            });
        }
        return lista;
    }

    /// <summary>
    /// Records one delivery attempt by adding 1 to Tentativas, stamping UltimaTentativaUtc and
    /// overwriting UltimoErro. Passing a null erro clears the previous error. An unknown id updates
    /// nothing and raises no error.
    /// </summary>
    public async Task RegisterSuggestionAttemptAsync(
        long id, string? erro, CancellationToken cancellationToken = default)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
UPDATE "SugestaoPendente"
SET "Tentativas" = "Tentativas" + 1, "UltimaTentativaUtc" = @agora, "UltimoErro" = @erro
WHERE "Id" = @id;
""";
        command.Parameters.AddWithValue("@id", id);
        command.Parameters.AddWithValue("@agora", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        // The cast lets a null string and DBNull.Value share one expression; DBNull is what stores
        // SQL NULL.
        command.Parameters.AddWithValue("@erro", (object?)erro ?? DBNull.Value);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes the suggestion with this id; an id with no row is a silent no-op.
    /// </summary>
    public async Task RemoveSuggestionAsync(long id, CancellationToken cancellationToken = default)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM \"SugestaoPendente\" WHERE \"Id\" = @id;";
        command.Parameters.AddWithValue("@id", id);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// SQLite returns COUNT as a 64-bit integer, so the result is converted down to int.
    /// </summary>
    public async Task<int> CountPendingSuggestionsAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(1) FROM \"SugestaoPendente\";";
        var result = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt32(result, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reads a stored timestamp, treating a string without an offset as UTC and returning it with a
    /// zero offset. Both a NULL and an unparseable value yield the current time, so a bad row looks
    /// newly created instead of failing the whole list.
    /// </summary>
    private static DateTimeOffset LerData(SqliteDataReader reader, int coluna)
    {
        if (reader.IsDBNull(coluna)) return DateTimeOffset.UtcNow;
        return DateTimeOffset.TryParse(
            reader.GetString(coluna),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var valor) ? valor : DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Collects media file paths from both the video and image tables. UNION removes names that
    /// appear in both tables, and only fully qualified paths are kept, so relative names and NULLs
    /// are dropped.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetLocalMediaPathsAsync(CancellationToken cancellationToken = default)
    {
        var paths = new List<string>();
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT Nome FROM ProcedimentoVideo UNION SELECT Nome FROM ProcedimentoImagem;";

        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            if (!reader.IsDBNull(0) && Path.IsPathFullyQualified(reader.GetString(0)))
            {
                paths.Add(reader.GetString(0));
            }
        }
        return paths;
    }

    /// <summary>
    /// Adds one media file to an upload job and returns the stored item. Calling it again with the
    /// same key and path gives back the same item instead of a duplicate.
    /// </summary>
    public async Task<UploadQueueItem> EnqueueUploadAsync(
        UploadQueueEnqueueRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ValidateEnqueueRequest(request);

        // The canonical key, not the raw path, is what the item upsert uses to detect a file
        // already queued in the job.
        var localPath = CanonicalizeUploadPath(request.LocalPath);
        var canonicalPathKey = CreateCanonicalPathKey(localPath);
        // The hash is normalized only when supplied; a null hash keeps the item in Preparing.
        var sha256 = request.ContentSha256 is null
            ? null
            : NormalizeSha256(request.ContentSha256);
        var now = DateTimeOffset.UtcNow;

        await using var connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        // A non-deferred transaction takes the write lock at BEGIN, so no other writer can change
        // the job or item between the read-back and the later updates.
        await using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            // Runs before any write, so if it throws, the rollback in the catch block has nothing
            // to undo.
            await RejectRemovedMediaAsync(connection, transaction, request, cancellationToken)
                .ConfigureAwait(false);

            await using (var insertJob = connection.CreateCommand())
            {
                insertJob.Transaction = transaction;
                // DO NOTHING means a repeated key keeps the existing job with its original state
                // and procedure; a new job starts in Preparing with both timestamps equal.
                insertJob.CommandText = """
INSERT INTO "UploadQueueJob" (
    "IdempotencyKey", "ProcedureId", "State", "CreatedUtc", "UpdatedUtc")
VALUES (@key, @procedureId, @state, @now, @now)
ON CONFLICT("IdempotencyKey") DO NOTHING;
""";
                // The key is trimmed both here and in the read-back, so "abc" and " abc " refer to
                // the same job.
                insertJob.Parameters.AddWithValue("@key", request.JobIdempotencyKey.Trim());
                SqliteValue.Add(insertJob, "@procedureId", request.ProcedureId);
                insertJob.Parameters.AddWithValue("@state", (int)UploadQueueState.Preparing);
                insertJob.Parameters.AddWithValue("@now", FormatUtc(now));
                await insertJob.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            // The job is read back because an insert skipped by DO NOTHING yields no row id.
            var job = await ReadJobByKeyAsync(
                connection,
                transaction,
                request.JobIdempotencyKey.Trim(),
                cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("O job de upload não pôde ser criado.");

            // A job already bound to one procedure never moves to another; a request without a
            // ProcedureId is still accepted for a bound job because only a non-null mismatch
            // throws; its item then takes the job's procedure.
            if (job.ProcedureId is not null &&
                request.ProcedureId is not null &&
                job.ProcedureId != request.ProcedureId)
            {
                throw new InvalidOperationException(
                    "A chave idempotente já pertence a outro procedimento.");
            }

            // An unbound job is claimed by the first request that names a procedure. The IS NULL
            // guard keeps the update from overwriting a procedure already stored.
            if (job.ProcedureId is null && request.ProcedureId is not null)
            {
                await using var claimJob = connection.CreateCommand();
                claimJob.Transaction = transaction;
                claimJob.CommandText = """
UPDATE "UploadQueueJob"
SET "ProcedureId" = @procedureId, "UpdatedUtc" = @now
WHERE "Id" = @id AND "ProcedureId" IS NULL;
""";
                claimJob.Parameters.AddWithValue("@procedureId", request.ProcedureId.Value);
                claimJob.Parameters.AddWithValue("@now", FormatUtc(now));
                claimJob.Parameters.AddWithValue("@id", job.Id);
                await claimJob.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            // An item can start as Pending only when both its hash and its size are known;
            // otherwise it waits in Preparing.
            var initialState = sha256 is not null && request.FileSizeBytes is not null
                ? UploadQueueState.Pending
                : UploadQueueState.Preparing;

            await using (var insertItem = connection.CreateCommand())
            {
                insertItem.Transaction = transaction;
                // On a repeat enqueue of the same job and path, only DeleteAfterConfirmation and
                // UpdatedUtc change. MAX keeps the flag at 1 once any request set it (stored 1 and
                // new 0 stay 1), and path, size, hash and state keep their first values.
                insertItem.CommandText = """
INSERT INTO "UploadQueueItem" (
    "JobId", "ProcedureId", "MediaKind", "MediaRecordId", "LocalPath",
    "CanonicalPathKey", "FileSizeBytes", "ContentSha256", "State",
    "DeleteAfterConfirmation", "CreatedUtc", "UpdatedUtc")
VALUES (
    @jobId, @procedureId, @mediaKind, @mediaRecordId, @localPath,
    @canonicalPathKey, @fileSizeBytes, @sha256, @state,
    @deleteAfterConfirmation, @now, @now)
ON CONFLICT("JobId", "CanonicalPathKey") DO UPDATE SET
    "DeleteAfterConfirmation" = MAX(
        "UploadQueueItem"."DeleteAfterConfirmation",
        excluded."DeleteAfterConfirmation"),
    "UpdatedUtc" = excluded."UpdatedUtc";
""";
                insertItem.Parameters.AddWithValue("@jobId", job.Id);
                // The job's procedure takes priority; the request value covers a job that was
                // claimed just above, because job was not reread after the claim.
                SqliteValue.Add(insertItem, "@procedureId", job.ProcedureId ?? request.ProcedureId);
                insertItem.Parameters.AddWithValue("@mediaKind", (int)request.MediaKind);
                SqliteValue.Add(insertItem, "@mediaRecordId", request.MediaRecordId);
                insertItem.Parameters.AddWithValue("@localPath", localPath);
                insertItem.Parameters.AddWithValue("@canonicalPathKey", canonicalPathKey);
                SqliteValue.Add(insertItem, "@fileSizeBytes", request.FileSizeBytes);
                SqliteValue.Add(insertItem, "@sha256", sha256);
                insertItem.Parameters.AddWithValue("@state", (int)initialState);
                insertItem.Parameters.AddWithValue(
                    "@deleteAfterConfirmation",
                    request.DeleteAfterConfirmation ? 1 : 0);
                insertItem.Parameters.AddWithValue("@now", FormatUtc(now));
                await insertItem.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            // The item is read back by job and key so the method returns the same row whether it
            // was just inserted or already existed.
            var item = await ReadItemByIdentityAsync(
                connection,
                transaction,
                job.Id,
                canonicalPathKey,
                cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("O item de upload não pôde ser criado.");

            // Runs on the stored row, which may come from an earlier enqueue, before that row is
            // promoted or otherwise changed.
            ValidateIdempotentItem(item, request, sha256);

            // A later enqueue that now carries a size and a hash promotes an item still in
            // Preparing to Pending, clearing its preparation error and retry time. The State guard
            // in the WHERE clause leaves items in any other state untouched.
            if (item.State == UploadQueueState.Preparing &&
                request.FileSizeBytes is not null &&
                sha256 is not null)
            {
                await using var updateItem = connection.CreateCommand();
                updateItem.Transaction = transaction;
                updateItem.CommandText = """
UPDATE "UploadQueueItem"
SET "FileSizeBytes" = @fileSizeBytes,
    "ContentSha256" = @sha256,
    "NextPreparationAttemptUtc" = NULL,
    "PreparationError" = NULL,
    "State" = @pending,
    "UpdatedUtc" = @now
WHERE "Id" = @id AND "State" = @preparing;
""";
                updateItem.Parameters.AddWithValue(
                    "@fileSizeBytes",
                    request.FileSizeBytes.Value);
                updateItem.Parameters.AddWithValue("@sha256", sha256);
                updateItem.Parameters.AddWithValue(
                    "@pending",
                    (int)UploadQueueState.Pending);
                updateItem.Parameters.AddWithValue("@now", FormatUtc(now));
                updateItem.Parameters.AddWithValue("@id", item.Id);
                updateItem.Parameters.AddWithValue(
                    "@preparing",
                    (int)UploadQueueState.Preparing);
                await updateItem.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                // The item is reread so the returned object shows the promoted state and values.
                item = await ReadItemByIdAsync(
                    connection,
                    transaction,
                    item.Id,
                    cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidOperationException("O item preparado não pôde ser lido.");
            }

            // An item already uploaded that later receives a delete request is marked
            // deletion-pending here. For items not yet succeeded, the stored flag set by the
            // upsert carries the request forward.
            if (request.DeleteAfterConfirmation &&
                item.State == UploadQueueState.Succeeded &&
                item.DeletionState == UploadDeletionState.NotRequested)
            {
                await SetDeletionPendingAsync(
                    connection,
                    transaction,
                    item.Id,
                    now,
                    cancellationToken).ConfigureAwait(false);

                item = await ReadItemByIdAsync(
                    connection,
                    transaction,
                    item.Id,
                    cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidOperationException(
                        "O item de upload desapareceu durante a atualização.");
            }

            // Runs after every item change and inside the same transaction, so the job state
            // reflects this item before commit.
            await RefreshJobStateAsync(
                connection,
                transaction,
                job.Id,
                now,
                cancellationToken).ConfigureAwait(false);

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return item;
        }
        catch
        {
            // Rollback uses CancellationToken.None so that a cancelled token cannot skip it, and
            // the original exception is then rethrown unchanged.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}
