/*
 * Keeps a trash bin for exam rows in the Procedimento table. Moving an exam to the bin only flags
 * the row and stamps deletion time, expiry and author, and restoring clears those marks. Listing
 * and counting read the flagged rows, and purging deletes an exam's reports and the exam itself in
 * one transaction. Each method runs the repository's initialization and opens its own connection,
 * so the methods can be called in any order, and every change is sent to the optional audit
 * service when one is present.
 */
using System.Globalization;
using OblaVo.Core.Storage;
using OblaVo.Desktop.Models;
using Microsoft.Data.Sqlite;

namespace OblaVo.Desktop.Services;

/// <summary>Exames apagados vão para a lixeira e, depois da retenção, deixam de
/// aparecer.</summary>
public sealed class LixeiraService
{
    /// <summary>
    /// Default number of days a binned exam stays recoverable before LimparExpiradosAsync may purge
    /// it.
    /// </summary>
    public const int DiasPadrao = 30;

    private readonly OblaVoRepository _repository;
    /// <summary>
    /// Optional. When it is null, every operation still runs and only the audit entries are
    /// skipped.
    /// </summary>
    private readonly AuditoriaService? _auditoria;

    public LixeiraService(OblaVoRepository repository, AuditoriaService? auditoria = null)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _auditoria = auditoria;
    }

    public async Task MoverParaLixeiraAsync(long idProcedimento, string? quem = null,
        int diasRetencao = DiasPadrao, CancellationToken cancellationToken = default)
    {
        // Non-positive ids are ignored without an error or an audit entry.
        if (idProcedimento <= 0)
        {
            return;
        }

        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await _repository.Database
            .OpenConnectionAsync(cancellationToken).ConfigureAwait(false);

        await using var comando = connection.CreateCommand();
        // One timestamp feeds both the deletion time and the expiry, so the expiry is exactly the
        // retention period after the deletion.
        var agora = DateTimeOffset.UtcNow;
        comando.CommandText = """
            UPDATE "Procedimento"
               SET "Deletado" = 1, "DeletadoUtc" = @quando, "ExpiracaoLixeiraUtc" = @expira, "DeletadoPor" = @por
             WHERE "IdProcedimento" = @id;
            """;
        // The round-trip "O" format has a fixed width with the offset included, so ListarAsync can
        // sort these strings as text in time order, and LerData parses them back.
        comando.Parameters.AddWithValue("@quando", agora.ToString("O", CultureInfo.InvariantCulture));
        // Retention is clamped to 1 to 3650 days. Passing 0 gives a 1-day expiry, and 5000 gives
        // 3650.
        comando.Parameters.AddWithValue("@expira", agora.AddDays(Math.Clamp(diasRetencao, 1, 3650))
            .ToString("O", CultureInfo.InvariantCulture));
        // Only null falls back to the OS user name. An empty or blank name is stored as an empty
        // string after Trim.
        comando.Parameters.AddWithValue("@por", (quem ?? Environment.UserName).Trim());
        comando.Parameters.AddWithValue("@id", idProcedimento);
        // The number of affected rows is not checked, so an id with no matching row still produces
        // the audit entry below.
        await comando.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

        if (_auditoria is not null)
        {
            await _auditoria.RegistrarAsync("lixeira", "exame-na-lixeira",
                $"recuperavel por {Math.Clamp(diasRetencao, 1, 3650)} dia(s)",
                idProcedimento, null, quem, "informativo", cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<IReadOnlyList<ProcedimentoLixeiraUiModel>> ListarAsync(
        int limite = 300, CancellationToken cancellationToken = default)
    {
        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await _repository.Database
            .OpenConnectionAsync(cancellationToken).ConfigureAwait(false);

        await using var comando = connection.CreateCommand();
        comando.CommandText = """
            SELECT "IdProcedimento", COALESCE("Nome", ''), COALESCE("Tipo", ''), COALESCE("NomeProcedimento", ''),
                   COALESCE("Data", ''), "DeletadoUtc", "ExpiracaoLixeiraUtc", COALESCE("DeletadoPor", '')
              FROM "Procedimento"
             WHERE COALESCE("Deletado", 0) = 1
             ORDER BY COALESCE("DeletadoUtc", '') DESC, "IdProcedimento" DESC
             LIMIT @limite;
            """;
        // The limit is clamped to 1 to 2000. LimparExpiradosAsync relies on the default of 300, so
        // it never looks at more than 300 binned exams in one call.
        comando.Parameters.AddWithValue("@limite", Math.Clamp(limite, 1, 2000));

        var lista = new List<ProcedimentoLixeiraUiModel>();
        await using var leitor = await comando.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await leitor.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Text columns are coalesced in SQL and also go through LerTexto. Dates that are
            // missing or can't be parsed become null rather than throwing.
            lista.Add(new ProcedimentoLixeiraUiModel
            {
                IdProcedimento = leitor.GetInt64(0),
                Paciente = LerTexto(leitor, 1),
                Tipo = LerTexto(leitor, 2),
                Procedimento = LerTexto(leitor, 3),
                Data = LerTexto(leitor, 4),
                DeletadoUtc = LerData(leitor, 5),
                ExpiracaoUtc = LerData(leitor, 6),
                DeletadoPor = LerTexto(leitor, 7),
            });
        }

        return lista;
    }

    /// <summary>
    /// Counts every binned exam with no limit, so the count can be larger than the number of rows
    /// ListarAsync returns.
    /// </summary>
    public async Task<int> ContarAsync(CancellationToken cancellationToken = default)
    {
        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await _repository.Database
            .OpenConnectionAsync(cancellationToken).ConfigureAwait(false);

        await using var comando = connection.CreateCommand();
        comando.CommandText = """SELECT COUNT(*) FROM "Procedimento" WHERE COALESCE("Deletado", 0) = 1;""";
        var valor = await comando.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // COUNT(*) comes back as a 64-bit integer and is converted to int here.
        return Convert.ToInt32(valor, CultureInfo.InvariantCulture);
    }

    public async Task<bool> RestaurarAsync(long idProcedimento, string? quem = null,
        CancellationToken cancellationToken = default)
    {
        if (idProcedimento <= 0)
        {
            return false;
        }

        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await _repository.Database
            .OpenConnectionAsync(cancellationToken).ConfigureAwait(false);

        await using var comando = connection.CreateCommand();
        // The update matches on the id alone, so any existing row counts as restored and gets its
        // trash marks cleared.
        comando.CommandText = """
            UPDATE "Procedimento"
               SET "Deletado" = 0, "DeletadoUtc" = NULL, "ExpiracaoLixeiraUtc" = NULL, "DeletadoPor" = NULL
             WHERE "IdProcedimento" = @id;
            """;
        comando.Parameters.AddWithValue("@id", idProcedimento);
        var linhas = await comando.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

        if (linhas > 0 && _auditoria is not null)
        {
            await _auditoria.RegistrarAsync("lixeira", "exame-restaurado",
                null, idProcedimento, null, quem, "informativo", cancellationToken).ConfigureAwait(false);
        }

        // Returns false both for invalid ids and for ids with no row. The audit entry is written
        // only when a row changed.
        return linhas > 0;
    }

    public async Task<(bool ok, string texto)> ExcluirDefinitivamenteAsync(
        long idProcedimento, string? quem = null, CancellationToken cancellationToken = default)
    {
        if (idProcedimento <= 0)
        {
            return (false, "Exame invalido.");
        }

        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await _repository.Database
            .OpenConnectionAsync(cancellationToken).ConfigureAwait(false);

        // Não apaga se a fila de envio ainda referencia o exame.
        await using (var cmdFila = connection.CreateCommand())
        {
            // This check runs before the transaction and is the only reason the method refuses on
            // purpose. It counts queue items of any status.
            cmdFila.CommandText = """SELECT COUNT(*) FROM "UploadQueueItem" WHERE "ProcedureId" = @id;""";
            cmdFila.Parameters.AddWithValue("@id", idProcedimento);
            var qtd = Convert.ToInt32(await cmdFila.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);
            if (qtd > 0)
            {
                return (false, $"Este exame tem {qtd} arquivo(s) na fila de envio. Resolva a fila antes de apagar de vez.");
            }
        }

        await using var transacao = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The order matters. Trace and prescription rows go first while their Laudo parent
            // still exists to select them by, and then Laudo goes. The cleaning-equipment link is
            // set to NULL rather than deleted, and the Procedimento row goes last once nothing
            // shown here still points to it.
            string[] comandos =
            [
                """DELETE FROM "LaudoRastreio" WHERE "IdLaudo" IN (SELECT "Id" FROM "Laudo" WHERE "IdProcedimento" = @id);""",
                """DELETE FROM "LaudoPrescricao" WHERE "IdLaudo" IN (SELECT "Id" FROM "Laudo" WHERE "IdProcedimento" = @id);""",
                """DELETE FROM "Laudo" WHERE "IdProcedimento" = @id;""",
                """UPDATE "EquipamentoLimpeza" SET "IdProcedimento" = NULL WHERE "IdProcedimento" = @id;""",
                """DELETE FROM "Procedimento" WHERE "IdProcedimento" = @id;""",
            ];

            foreach (var sql in comandos)
            {
                await using var comando = connection.CreateCommand();
                // Every command has to be enlisted in the open transaction, otherwise the SQLite
                // provider would reject it while the transaction is active.
                comando.Transaction = (SqliteTransaction)transacao;
                comando.CommandText = sql;
                comando.Parameters.AddWithValue("@id", idProcedimento);
                await comando.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            // If any statement fails, none of the deletions stay. Only SqliteException is turned
            // into a message, and other exceptions such as cancellation propagate while the
            // disposed transaction is not committed.
            await transacao.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (SqliteException erro)
        {
            // Ex.: ainda há outro registro ligado a este exame (FK). Mensagem clara em vez de falha silenciosa.
            await transacao.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            // The rollback uses CancellationToken.None so that undoing the work is not skipped by
            // a cancellation requested at the same moment.
            return (false, $"Nao consegui apagar de vez: {erro.Message}");
        }

        if (_auditoria is not null)
        {
            await _auditoria.RegistrarAsync("lixeira", "exame-apagado-definitivamente",
                "registro removido (arquivos preservados)",
                idProcedimento, null, quem, "atencao", cancellationToken).ConfigureAwait(false);
        }

        // Only database rows are removed, and media files on disk are left untouched.
        return (true, "Exame apagado definitivamente (os arquivos de video/imagem continuam no disco).");
    }

    /// <summary>Tira de vez o que o prazo de retenção já mandou embora.</summary>
    public async Task<int> LimparExpiradosAsync(string? quem = null, CancellationToken cancellationToken = default,
        int? diasRetencao = null)
    {
        var agora = DateTimeOffset.UtcNow;
        // The candidates are the newest 300 binned exams from ListarAsync. Older ones are only
        // reached once the newer ones are restored or purged.
        var itens = await ListarAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        // Rows with no expiry date, or with a date that fails to parse, are never cleared here and
        // stay until removed by hand.
        // A retention given by the caller counts from the deletion date instead of the stored expiry.
        var ids = itens.Select(i => (i.IdProcedimento, Expira: diasRetencao is { } dias
                ? i.DeletadoUtc?.AddDays(Math.Clamp(dias, 1, 3650)) : i.ExpiracaoUtc))
            .Where(i => i.Expira is not null && i.Expira <= agora)
            .Select(i => i.IdProcedimento).ToList();
        var removidos = 0;
        foreach (var id in ids)
        {
            // Each purge opens its own connection and transaction, so one failure, such as a
            // pending upload, does not stop the rest.
            var (ok, _) = await ExcluirDefinitivamenteAsync(id, quem, cancellationToken).ConfigureAwait(false);
            if (ok)
            {
                removidos++;
            }
        }

        // Counts only successful purges, so the result can be smaller than the number of expired
        // candidates.
        return removidos;
    }

    private static string LerTexto(SqliteDataReader leitor, int indice)
        => leitor.IsDBNull(indice) ? string.Empty : leitor.GetString(indice);

    private static DateTimeOffset? LerData(SqliteDataReader leitor, int indice)
    {
        if (leitor.IsDBNull(indice))
        {
            return null;
        }

        // RoundtripKind keeps the offset written by MoverParaLixeiraAsync. Text that can't be
        // parsed yields null, which keeps the row out of automatic purging.
        return DateTimeOffset.TryParse(leitor.GetString(indice), CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var data) ? data : null;
    }
}
