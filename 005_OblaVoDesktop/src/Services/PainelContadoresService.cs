/*
 * Builds the dashboard counters from the SQLite database behind the repository. It initializes the
 * repository, opens one connection and runs six scalar COUNT queries over the Procedimento and
 * Laudo tables through ContarAsync. Rows with Deletado null count as not deleted. An optional
 * equipment service adds the count of overdue cleanings. IO, invalid-operation and SQLite errors
 * turn into an all-zero snapshot rather than an exception.
 */
using OblaVo.Core.Storage;
using OblaVo.Desktop.Models;
using Microsoft.Data.Sqlite;

namespace OblaVo.Desktop.Services;

public sealed class PainelContadoresUiModel
{
    public int Pacientes { get; init; }

    public int Exames { get; init; }

    public int ExamesHoje { get; init; }

    public int LaudosFinalizados { get; init; }

    public int LaudosAssinados { get; init; }

    public int Lixeira { get; init; }

    public int LimpezasPendentes { get; init; }

    /// <summary>
    /// A shared all-zero instance, returned on failure, so a caller cannot tell a failed load from
    /// an empty database.
    /// </summary>
    public static PainelContadoresUiModel Vazio { get; } = new();
}

public sealed class PainelContadoresService
{
    private readonly OblaVoRepository _repository;
    private readonly EquipamentosUiService? _equipamentos;

    public PainelContadoresService(OblaVoRepository repository, EquipamentosUiService? equipamentos = null)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _equipamentos = equipamentos;
    }

    public async Task<PainelContadoresUiModel> CarregarAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Initialization runs before the connection is opened, so the tables the queries read
            // are set up first.
            await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
            // One connection serves every count and is disposed when the method leaves, including
            // on the error path.
            await using var connection = await _repository.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);

            // The day/month/year text is used as a LIKE prefix, so any Data value that starts with
            // today's date matches, including one followed by a time.
            var hoje = DateTime.Now.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));

            // Patients are counted as distinct trimmed, upper-cased names, so " x" and "X" count
            // once and blank names are skipped.
            var pacientes = await ContarAsync(connection,
                """
                SELECT COUNT(*) FROM (
                    SELECT DISTINCT UPPER(TRIM(COALESCE("Nome", '')))
                      FROM "Procedimento"
                     WHERE COALESCE("Deletado", 0) = 0 AND TRIM(COALESCE("Nome", '')) <> '');
                """,
                null,
                cancellationToken).ConfigureAwait(false);

            var exames = await ContarAsync(connection,
                """
                SELECT COUNT(*) FROM "Procedimento" WHERE COALESCE("Deletado", 0) = 0;
                """,
                null,
                cancellationToken).ConfigureAwait(false);

            var examesHoje = await ContarAsync(connection,
                """
                SELECT COUNT(*) FROM "Procedimento" WHERE COALESCE("Deletado", 0) = 0 AND COALESCE("Data", '') LIKE @prefixo;
                """,
                hoje + "%",
                cancellationToken).ConfigureAwait(false);

            // Status is lower-cased before the IN test, so "Finalizado" and "ENTREGUE" both count.
            var finalizados = await ContarAsync(connection,
                """
                SELECT COUNT(*) FROM "Laudo" l
                  JOIN "Procedimento" p ON p."IdProcedimento" = l."IdProcedimento"
                 WHERE COALESCE(p."Deletado", 0) = 0
                   AND LOWER(COALESCE(l."Status", '')) IN ('finalizado', 'entregue', 'visualizado');
                """,
                null,
                cancellationToken).ConfigureAwait(false);

            var assinados = await ContarAsync(connection,
                """
                SELECT COUNT(*) FROM "Laudo" l
                  JOIN "Procedimento" p ON p."IdProcedimento" = l."IdProcedimento"
                 WHERE COALESCE(p."Deletado", 0) = 0 AND l."AssinadoUtc" IS NOT NULL;
                """,
                null,
                cancellationToken).ConfigureAwait(false);

            // Only an explicit 1 counts as trash; a null Deletado falls back to 0 and stays out.
            var lixeira = await ContarAsync(connection,
                """
                SELECT COUNT(*) FROM "Procedimento" WHERE COALESCE("Deletado", 0) = 1;
                """,
                null,
                cancellationToken).ConfigureAwait(false);

            // Without an equipment service this counter is simply 0.
            var limpezasPendentes = _equipamentos == null
                ? 0
                : (await _equipamentos.ListarComLimpezaVencidaAsync(cancellationToken).ConfigureAwait(false)).Count;

            return new PainelContadoresUiModel
            {
                Pacientes = pacientes,
                Exames = exames,
                ExamesHoje = examesHoje,
                LaudosFinalizados = finalizados,
                LaudosAssinados = assinados,
                Lixeira = lixeira,
                LimpezasPendentes = limpezasPendentes,
            };
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or SqliteException)
        {
            // Other exceptions, including cancellation, propagate to the caller.
            return PainelContadoresUiModel.Vazio;
        }
    }

    private static async Task<int> ContarAsync(
        SqliteConnection connection,
        string sql,
        string? prefixo,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        // Only the today query passes a pattern; every other query passes null and binds no
        // parameter.
        if (prefixo != null)
        {
            command.Parameters.AddWithValue("@prefixo", prefixo);
        }

        var valor = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // SQLite returns COUNT as a 64-bit value; the conversion to int throws if it exceeds the
        // int range.
        return Convert.ToInt32(valor, System.Globalization.CultureInfo.InvariantCulture);
    }
}
