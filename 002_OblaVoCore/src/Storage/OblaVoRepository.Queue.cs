/*
 * Changes rows in the UploadQueueItem and UploadQueueJob tables for a SQLite-backed upload queue:
 * it marks waiting work as blocked, returns expired or recoverable failures to Retry, requeues
 * single items, and runs the local-deletion steps that follow a confirmed upload. Every public
 * method opens its own connection and transaction, does all its reads and writes on that
 * transaction, and commits only at the end. Any exception rolls everything back, so a caller never
 * sees a partial change. Where item states change in bulk, the affected job IDs are collected
 * first, and RefreshJobStateAsync then recomputes each job inside the same transaction.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using OblaVo.Core.Models;
using OblaVo.Core.Uploads;

namespace OblaVo.Core.Storage;

public sealed partial class OblaVoRepository
{
    /// <summary>
    /// Stamps a blocking reason on every item in Preparing, Pending or Retry and on each job that
    /// owns such an item. It returns how many item rows changed; the job update count is discarded.
    /// </summary>
    public async Task<int> MarkUploadQueueBlockedAsync(
        string reason,
        DateTimeOffset? utcNow = null,
        CancellationToken cancellationToken = default)
    {
        // The reason must be present and is capped at 4096 characters by the shared normalizer
        // before any connection is opened.
        var normalizedReason = NormalizeRequiredText(reason, nameof(reason), 4096);
        var now = NormalizeUtc(utcNow ?? DateTimeOffset.UtcNow);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        // This rollback-and-rethrow shape is used by every method below: the catch undoes all
        // writes, and rollback gets CancellationToken.None so it still runs when the caller's
        // token caused the failure.
        try
        {
            await using (var update = connection.CreateCommand())
            {
                update.Transaction = transaction;
                // The LastError inequality skips rows that already carry this exact reason, so
                // their UpdatedUtc is left alone and they are not counted. For example, with five
                // waiting items of which three already hold the reason, the call returns 2, and an
                // identical second call returns 0.
                update.CommandText =
                    "UPDATE \"UploadQueueItem\"\n" +
                    "SET \"LastError\" = @reason,\n" +
                    "    \"UpdatedUtc\" = @now\n" +
                    "WHERE \"State\" IN (@preparing, @pending, @retry)\n" +
                    "  AND (\"LastError\" IS NULL OR \"LastError\" <> @reason);";
                update.Parameters.AddWithValue("@reason", normalizedReason);
                update.Parameters.AddWithValue("@now", FormatUtc(now));
                update.Parameters.AddWithValue("@preparing", (long)UploadQueueState.Preparing);
                update.Parameters.AddWithValue("@pending", (long)UploadQueueState.Pending);
                update.Parameters.AddWithValue("@retry", (long)UploadQueueState.Retry);
                var affected = await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                // The same command object is reused for the job update, so its parameter
                // collection has to be cleared and rebuilt below.
                update.CommandText =
                    "UPDATE \"UploadQueueJob\"\n" +
                    "SET \"LastError\" = @reason,\n" +
                    "    \"UpdatedUtc\" = @now\n" +
                    "WHERE \"Id\" IN (\n" +
                    "        SELECT DISTINCT \"JobId\" FROM \"UploadQueueItem\"\n" +
                    "        WHERE \"State\" IN (@preparing, @pending, @retry))\n" +
                    "  AND (\"LastError\" IS NULL OR \"LastError\" <> @reason);";
                // Clear drops every binding from the first statement, so all five values are added
                // again even though they are unchanged.
                update.Parameters.Clear();
                update.Parameters.AddWithValue("@reason", normalizedReason);
                update.Parameters.AddWithValue("@now", FormatUtc(now));
                update.Parameters.AddWithValue("@preparing", (long)UploadQueueState.Preparing);
                update.Parameters.AddWithValue("@pending", (long)UploadQueueState.Pending);
                update.Parameters.AddWithValue("@retry", (long)UploadQueueState.Retry);
                await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return affected;
            }
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Returns Uploading items whose lease time has passed to Retry, drops their lease, and
    /// recomputes the owning jobs. It returns the number of items released.
    /// </summary>
    public async Task<int> ReleaseExpiredUploadLeasesAsync(
        DateTimeOffset? utcNow = null,
        CancellationToken cancellationToken = default)
    {
        // The same normalized instant drives the expiry test and every timestamp written, so one
        // call uses a single consistent cutoff.
        var now = NormalizeUtc(utcNow ?? DateTimeOffset.UtcNow);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        try
        {
            // Job IDs are read before the update because afterwards those items are no longer
            // Uploading, and the same filter would find nothing.
            var jobIds = new List<long>();
            await using (var select = connection.CreateCommand())
            {
                select.Transaction = transaction;
                select.CommandText =
                    "SELECT DISTINCT \"JobId\"\n" +
                    "FROM \"UploadQueueItem\"\n" +
                    "WHERE \"State\" = @uploading AND \"LeaseExpiresUtc\" <= @now;";
                select.Parameters.AddWithValue("@uploading", (long)UploadQueueState.Uploading);
                select.Parameters.AddWithValue("@now", FormatUtc(now));
                await using var reader = await select.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    jobIds.Add(reader.GetInt64(0));
                }
            }

            int released;
            await using (var update = connection.CreateCommand())
            {
                update.Transaction = transaction;
                // The item becomes due again at once by setting NextAttemptUtc to now, and the
                // three lease columns are cleared so no worker still appears to hold it.
                // AttemptCount is not changed here.
                update.CommandText =
                    "UPDATE \"UploadQueueItem\"\n" +
                    "SET \"State\" = @retry,\n" +
                    "    \"NextAttemptUtc\" = @now,\n" +
                    "    \"LeaseToken\" = NULL,\n" +
                    "    \"LeaseOwner\" = NULL,\n" +
                    "    \"LeaseExpiresUtc\" = NULL,\n" +
                    "    \"LastError\" = COALESCE(\"LastError\", @expiredMessage),\n" +
                    "    \"UpdatedUtc\" = @now\n" +
                    "WHERE \"State\" = @uploading AND \"LeaseExpiresUtc\" <= @now;";
                update.Parameters.AddWithValue("@retry", (long)UploadQueueState.Retry);
                update.Parameters.AddWithValue("@now", FormatUtc(now));
                update.Parameters.AddWithValue(
                    "@expiredMessage",
                    "Envio interrompido; lease expirado e item devolvido à fila.");
                update.Parameters.AddWithValue("@uploading", (long)UploadQueueState.Uploading);
                released = await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            // Each distinct job is refreshed once, after all of its items have moved, so the job
            // state is computed from the final item states in this transaction.
            foreach (var jobId in jobIds)
            {
                await RefreshJobStateAsync(connection, transaction, jobId, now, cancellationToken).ConfigureAwait(false);
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return released;
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Moves Failed items back to Retry when they still have attempts left and their recorded error
    /// is on a fixed list of recoverable causes, then recomputes the affected jobs. It returns the
    /// number of items moved.
    /// </summary>
    public async Task<int> RescheduleRecoverableFailedUploadsAsync(
        DateTimeOffset? utcNow = null,
        CancellationToken cancellationToken = default)
    {
        var now = NormalizeUtc(utcNow ?? DateTimeOffset.UtcNow);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        try
        {
            // As in the lease release, jobs are collected before the update because afterwards the
            // matching items are no longer Failed.
            var jobIds = new List<long>();
            await using (var select = connection.CreateCommand())
            {
                select.Transaction = transaction;
                select.CommandText =
                    "SELECT DISTINCT \"JobId\"\n" +
                    "FROM \"UploadQueueItem\"\n" +
                    "WHERE \"State\" = @failed\n" +
                    "  AND \"AttemptCount\" < @maxAttempts\n" +
                    "  AND LOWER(TRIM(COALESCE(\"LastError\", ''))) IN (\n" +
                    "      @cloudUploadProcedureMissing,\n" +
                    "      @cloudUploadIdentityMissing,\n" +
                    "      @cloudLicenseMissing,\n" +
                    "      @cloudRegistrationUncertain,\n" +
                    "      @transportTemporarilyUnavailable,\n" +
                    "      @uploadWorkerFailure,\n" +
                    "      @queueStorageBusy,\n" +
                    "      @healthTransportUnavailable,\n" +
                    "      @uploadInterrupted,\n" +
                    "      @ftpTimeout,\n" +
                    "      @ftpIoFailed,\n" +
                    "      @ftpConnectionFailed,\n" +
                    "      @ftpTransferNotCompleted,\n" +
                    "      @ftpTransportFailed,\n" +
                    "      @ftpOperationFailed,\n" +
                    "      @ftpRemoteDirectoryUnavailable,\n" +
                    "      @ftpPathOrPermissionDenied\n" +
                    "  );";
                // AddRecoverableFailureParameters is the only code here that supplies @maxAttempts
                // and the named error values used in the list above.
                AddRecoverableFailureParameters(select);
                select.Parameters.AddWithValue(
                    "@failed",
                    (long)UploadQueueState.Failed);
                await using var reader = await select.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    jobIds.Add(reader.GetInt64(0));
                }
            }

            int rescheduled;
            await using (var update = connection.CreateCommand())
            {
                update.Transaction = transaction;
                // The WHERE clause must stay identical to the SELECT above; if they drift apart,
                // items could move to Retry without their job being refreshed, or jobs could be
                // refreshed for nothing.
                update.CommandText =
                    "UPDATE \"UploadQueueItem\"\n" +
                    "SET \"State\" = @retry,\n" +
                    "    \"NextAttemptUtc\" = @now,\n" +
                    "    \"LeaseToken\" = NULL,\n" +
                    "    \"LeaseOwner\" = NULL,\n" +
                    "    \"LeaseExpiresUtc\" = NULL,\n" +
                    "    \"UpdatedUtc\" = @now\n" +
                    "WHERE \"State\" = @failed\n" +
                    "  AND \"AttemptCount\" < @maxAttempts\n" +
                    "  AND LOWER(TRIM(COALESCE(\"LastError\", ''))) IN (\n" +
                    "      @cloudUploadProcedureMissing,\n" +
                    "      @cloudUploadIdentityMissing,\n" +
                    "      @cloudLicenseMissing,\n" +
                    "      @cloudRegistrationUncertain,\n" +
                    "      @transportTemporarilyUnavailable,\n" +
                    "      @uploadWorkerFailure,\n" +
                    "      @queueStorageBusy,\n" +
                    "      @healthTransportUnavailable,\n" +
                    "      @uploadInterrupted,\n" +
                    "      @ftpTimeout,\n" +
                    "      @ftpIoFailed,\n" +
                    "      @ftpConnectionFailed,\n" +
                    "      @ftpTransferNotCompleted,\n" +
                    "      @ftpTransportFailed,\n" +
                    "      @ftpOperationFailed,\n" +
                    "      @ftpRemoteDirectoryUnavailable,\n" +
                    "      @ftpPathOrPermissionDenied\n" +
                    "  );";
                AddRecoverableFailureParameters(update);
                update.Parameters.AddWithValue("@retry", (long)UploadQueueState.Retry);
                update.Parameters.AddWithValue(
                    "@failed",
                    (long)UploadQueueState.Failed);
                update.Parameters.AddWithValue("@now", FormatUtc(now));
                rescheduled = await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            // Jobs are refreshed here just as after a lease release, so job state reflects the
            // rescheduled items before the commit.
            foreach (var jobId in jobIds)
            {
                await RefreshJobStateAsync(connection, transaction, jobId, now, cancellationToken).ConfigureAwait(false);
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return rescheduled;
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Manually moves one Failed item back to Retry, ignoring its attempt count and error text. It
    /// returns false when no such failed item exists and true once the item and its job are
    /// updated.
    /// </summary>
    public async Task<bool> RequeueFailedUploadAsync(
        long itemId,
        DateTimeOffset? utcNow = null,
        CancellationToken cancellationToken = default)
    {
        // Zero and negative IDs are rejected before any connection is opened.
        if (itemId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(itemId));
        }

        var now = NormalizeUtc(utcNow ?? DateTimeOffset.UtcNow);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        try
        {
            await using (var update = connection.CreateCommand())
            {
                update.Transaction = transaction;
                update.CommandText =
                    "UPDATE \"UploadQueueItem\"\n" +
                    "SET \"State\" = @retry,\n" +
                    "    \"NextAttemptUtc\" = @now,\n" +
                    "    \"LeaseToken\" = NULL,\n" +
                    "    \"LeaseOwner\" = NULL,\n" +
                    "    \"LeaseExpiresUtc\" = NULL,\n" +
                    "    \"UpdatedUtc\" = @now\n" +
                    "WHERE \"Id\" = @id AND \"State\" = @failed;";
                update.Parameters.AddWithValue("@retry", (long)UploadQueueState.Retry);
                update.Parameters.AddWithValue("@failed", (long)UploadQueueState.Failed);
                update.Parameters.AddWithValue("@now", FormatUtc(now));
                update.Parameters.AddWithValue("@id", itemId);
                // Any row count other than one means the item is missing or not Failed; the
                // transaction is rolled back explicitly and false is returned instead of an
                // exception.
                if (await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                {
                    await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                    return false;
                }
            }

            // The item is read back only to learn its JobId, which the job refresh needs; it
            // cannot be missing here unless something inside the transaction removed it, hence the
            // exception.
            var item = await ReadItemByIdAsync(connection, transaction, itemId, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("O item reenfileirado nao pode ser lido.");
            await RefreshJobStateAsync(connection, transaction, item.JobId, now, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Bulk variant that returns recoverable Failed items to Retry and reports how many moved.
    /// Unlike RescheduleRecoverableFailedUploadsAsync, its list omits the FTP-specific errors and
    /// no job rows are refreshed.
    /// </summary>
    public async Task<int> RequeueRecoverableFailedUploadsAsync(
        DateTimeOffset? utcNow = null,
        CancellationToken cancellationToken = default)
    {
        var now = NormalizeUtc(utcNow ?? DateTimeOffset.UtcNow);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        try
        {
            int rescheduled;
            await using (var update = connection.CreateCommand())
            {
                update.Transaction = transaction;
                // Apart from the shorter error list, the filter and the columns written match the
                // reschedule update above, including the attempt-count limit.
                update.CommandText =
                    "UPDATE \"UploadQueueItem\"\n" +
                    "SET \"State\" = @retry,\n" +
                    "    \"NextAttemptUtc\" = @now,\n" +
                    "    \"LeaseToken\" = NULL,\n" +
                    "    \"LeaseOwner\" = NULL,\n" +
                    "    \"LeaseExpiresUtc\" = NULL,\n" +
                    "    \"UpdatedUtc\" = @now\n" +
                    "WHERE \"State\" = @failed\n" +
                    "  AND \"AttemptCount\" < @maxAttempts\n" +
                    "  AND LOWER(TRIM(COALESCE(\"LastError\", ''))) IN (\n" +
                    "      @cloudUploadProcedureMissing,\n" +
                    "      @cloudUploadIdentityMissing,\n" +
                    "      @cloudLicenseMissing,\n" +
                    "      @cloudRegistrationUncertain,\n" +
                    "      @transportTemporarilyUnavailable,\n" +
                    "      @uploadWorkerFailure,\n" +
                    "      @queueStorageBusy,\n" +
                    "      @healthTransportUnavailable,\n" +
                    "      @uploadInterrupted\n" +
                    "  );";
                AddRecoverableFailureParameters(update);
                update.Parameters.AddWithValue("@retry", (long)UploadQueueState.Retry);
                update.Parameters.AddWithValue("@failed", (long)UploadQueueState.Failed);
                update.Parameters.AddWithValue("@now", FormatUtc(now));
                rescheduled = await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return rescheduled;
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Asks for local removal of a file whose upload has succeeded and returns the item as it
    /// stands after the request.
    /// </summary>
    public async Task<UploadQueueItem> RequestUploadedFileDeletionAsync(
        long itemId,
        CancellationToken cancellationToken = default)
    {
        if (itemId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(itemId));
        }

        // Unlike the other methods, this one takes no caller-supplied time; the timestamp always
        // comes from the system clock.
        var now = DateTimeOffset.UtcNow;
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        try
        {
            var item = await ReadItemByIdAsync(connection, transaction, itemId, cancellationToken).ConfigureAwait(false);
            if (item is null)
            {
                throw new KeyNotFoundException($"Item de upload {itemId} não encontrado.");
            }
            // Deletion may only be requested after the upload reached Succeeded; any other state
            // throws, and the transaction is rolled back.
            if (item.State != UploadQueueState.Succeeded)
            {
                throw new InvalidOperationException("A remoção local só pode ser solicitada após confirmação remota.");
            }
            // An item already marked Deleted gets no write, so repeating the request is harmless
            // and just returns the current row.
            if (item.DeletionState != UploadDeletionState.Deleted)
            {
                await SetDeletionPendingAsync(
                        connection,
                        transaction,
                        itemId,
                        now,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            // The item is read again so that the returned object shows whatever
            // SetDeletionPendingAsync wrote.
            var updated = await ReadItemByIdAsync(connection, transaction, itemId, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("O item de remoção não pôde ser lido.");
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return updated;
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Records that the local file has been removed, marks the linked media row as deleted, and
    /// returns the updated item. Every condition is checked before any write, and any failure
    /// leaves both tables untouched.
    /// </summary>
    public async Task<UploadQueueItem> CompleteUploadedFileDeletionAsync(
        long itemId,
        DateTimeOffset? utcNow = null,
        CancellationToken cancellationToken = default)
    {
        if (itemId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(itemId));
        }

        var now = NormalizeUtc(utcNow ?? DateTimeOffset.UtcNow);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        try
        {
            var item = await ReadItemByIdAsync(connection, transaction, itemId, cancellationToken)
                .ConfigureAwait(false) ?? throw new KeyNotFoundException($"Item de upload {itemId} não encontrado.");
            // The item must be Succeeded and waiting for deletion in either Pending or Failed
            // state; Deleted or never-requested items are refused.
            if (item.State != UploadQueueState.Succeeded ||
                item.DeletionState is not UploadDeletionState.Pending and not UploadDeletionState.Failed)
            {
                throw new InvalidOperationException("O item não está aguardando remoção após upload confirmado.");
            }
            // Removal also needs the item's DeleteAfterConfirmation flag and a yes from the
            // retention policy, which judges ConfirmedUtc against the same now used for the write.
            if (!item.DeleteAfterConfirmation ||
                !AutomaticLocalRetentionPolicy.IsEligible(item.ConfirmedUtc, now))
            {
                throw new InvalidOperationException("A remoção automática exige 24 horas completas após a confirmação do envio.");
            }

            await using (var update = connection.CreateCommand())
            {
                update.Transaction = transaction;
                // The WHERE clause repeats the state checks made on the earlier read, so a row
                // changed by another writer between read and update matches nothing.
                update.CommandText =
                    "UPDATE \"UploadQueueItem\"\n" +
                    "SET \"DeletionState\" = @deleted,\n" +
                    "    \"DeletedUtc\" = @now,\n" +
                    "    \"NextDeletionAttemptUtc\" = NULL,\n" +
                    "    \"DeletionError\" = NULL,\n" +
                    "    \"UpdatedUtc\" = @now\n" +
                    "WHERE \"Id\" = @id\n" +
                    "  AND \"State\" = @succeeded\n" +
                    "  AND \"DeletionState\" IN (@pending, @failed);";
                update.Parameters.AddWithValue("@deleted", (long)UploadDeletionState.Deleted);
                update.Parameters.AddWithValue("@now", FormatUtc(now));
                update.Parameters.AddWithValue("@id", itemId);
                update.Parameters.AddWithValue("@succeeded", (long)UploadQueueState.Succeeded);
                update.Parameters.AddWithValue("@pending", (long)UploadDeletionState.Pending);
                update.Parameters.AddWithValue("@failed", (long)UploadDeletionState.Failed);
                // Zero matched rows means the item changed after it was read; throwing here rolls
                // back, so nothing is half-marked.
                if (await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                {
                    throw new InvalidOperationException("O estado da remoção foi alterado por outro worker.");
                }
            }

            // The media row is marked only for Image or Video items with a positive MediaRecordId;
            // other kinds finish after the queue update alone.
            if (item.MediaRecordId is > 0 &&
                item.MediaKind is UploadMediaKind.Image or UploadMediaKind.Video)
            {
                // Table and column names are interpolated into the SQL, but they only ever come
                // from these two pairs of literals, while the IDs stay bound parameters. For
                // example, an Image item with MediaRecordId 42 runs UPDATE "ProcedimentoImagem"
                // SET "Deletado"=1 WHERE "IdProcedimentoImagem"=42 and the item's procedure ID.
                var mediaTable = item.MediaKind == UploadMediaKind.Image
                    ? "ProcedimentoImagem"
                    : "ProcedimentoVideo";
                var mediaIdColumn = item.MediaKind == UploadMediaKind.Image
                    ? "IdProcedimentoImagem"
                    : "IdProcedimentoVideo";
                await using var mark = connection.CreateCommand();
                mark.Transaction = transaction;
                mark.CommandText =
                    $"UPDATE \"{mediaTable}\" SET \"Deletado\"=1 " +
                    $"WHERE \"{mediaIdColumn}\"=@mediaId " +
                    "AND \"IdProcedimento\"=@procedureId;";
                mark.Parameters.AddWithValue("@mediaId", item.MediaRecordId.Value);
                // ProcedureId is bound through SqliteValue.Add instead of AddWithValue, which is
                // also how a possibly null value is bound further down.
                SqliteValue.Add(mark, "@procedureId", item.ProcedureId);
                // The row count of this update is not checked, so finding no matching media row
                // does not fail the call.
                await mark.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            var updated = await ReadItemByIdAsync(connection, transaction, itemId, cancellationToken)
                    .ConfigureAwait(false) ?? throw new InvalidOperationException("O item removido não pôde ser lido.");
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return updated;
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Records a failed local-deletion attempt, optionally with the time of the next try, and
    /// returns the updated item.
    /// </summary>
    public async Task<UploadQueueItem> FailUploadedFileDeletionAsync(
        long itemId,
        string error,
        DateTimeOffset? nextAttemptUtc = null,
        CancellationToken cancellationToken = default)
    {
        if (itemId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(itemId));
        }

        // The error is required and capped at 4096 characters; it is stored in DeletionError, not
        // LastError, so the upload's own error stays as it was.
        var normalizedError = NormalizeRequiredText(error, nameof(error), 4096);
        var now = DateTimeOffset.UtcNow;
        // A missing retry time stays null and is written as such; only a supplied time is
        // normalized to UTC.
        var retryUtc = nextAttemptUtc is null
            ? (DateTimeOffset?)null
            : NormalizeUtc(nextAttemptUtc.Value);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        try
        {
            await using (var update = connection.CreateCommand())
            {
                update.Transaction = transaction;
                update.CommandText =
                    "UPDATE \"UploadQueueItem\"\n" +
                    "SET \"DeletionState\" = @failed,\n" +
                    "    \"DeletionAttemptCount\" = \"DeletionAttemptCount\" + 1,\n" +
                    "    \"LastDeletionAttemptUtc\" = @now,\n" +
                    "    \"NextDeletionAttemptUtc\" = @nextAttemptUtc,\n" +
                    "    \"DeletionError\" = @error,\n" +
                    "    \"UpdatedUtc\" = @now\n" +
                    "WHERE \"Id\" = @id\n" +
                    "  AND \"State\" = @succeeded\n" +
                    "  AND \"DeletionState\" IN (@pending, @alreadyFailed);";
                // @failed and @alreadyFailed carry the same value; one is the new state in SET,
                // the other lets a Failed row match the WHERE clause again.
                update.Parameters.AddWithValue("@failed", (long)UploadDeletionState.Failed);
                update.Parameters.AddWithValue("@now", FormatUtc(now));
                SqliteValue.Add(update, "@nextAttemptUtc", retryUtc.HasValue ? FormatUtc(retryUtc.Value) : null);
                update.Parameters.AddWithValue("@error", normalizedError);
                update.Parameters.AddWithValue("@id", itemId);
                update.Parameters.AddWithValue("@succeeded", (long)UploadQueueState.Succeeded);
                update.Parameters.AddWithValue("@pending", (long)UploadDeletionState.Pending);
                update.Parameters.AddWithValue("@alreadyFailed", (long)UploadDeletionState.Failed);
                // Zero matched rows means the item is missing, not Succeeded, or not waiting for
                // deletion; the exception rolls back the transaction.
                if (await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                {
                    throw new InvalidOperationException("O item não está aguardando remoção local.");
                }
            }

            // The row is read back so the caller gets the new counter, error text and retry time
            // exactly as stored.
            var updated = await ReadItemByIdAsync(connection, transaction, itemId, cancellationToken)
                    .ConfigureAwait(false) ?? throw new InvalidOperationException("O item com falha de remoção não pôde ser lido.");
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return updated;
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}
