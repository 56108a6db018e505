/*
 * Finds earlier procedures recorded under the same patient name and turns each row, with its
 * report if any, into a model for the UI. BuscarAsync checks the name, makes sure the repository
 * is initialized, runs one query and maps each row through LerTexto, LerDataDoProcedimento and
 * Resumir. The procedure passed as current is left out of the results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using OblaVo.Core.Storage;
using OblaVo.Desktop.Models;
using Microsoft.Data.Sqlite;

namespace OblaVo.Desktop.Services;

public sealed class HistoricoPacienteService
{
    private static readonly CultureInfo Brasileira = CultureInfo.GetCultureInfo("pt-BR");
    private readonly OblaVoRepository _repository;

    public HistoricoPacienteService(OblaVoRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    public async Task<IReadOnlyList<HistoricoPacienteUiModel>> BuscarAsync(
        string nomePaciente,
        long idProcedimentoAtual = 0,
        int limite = 12,
        CancellationToken cancellationToken = default)
    {
        var nome = (nomePaciente ?? string.Empty).Trim();
        // After trimming, names shorter than three characters return an empty list without
        // touching the database; "  Jo " becomes "Jo", which is too short.
        if (nome.Length < 3)
            return Array.Empty<HistoricoPacienteUiModel>();

        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await _repository.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Deleted rows are skipped, and names match regardless of case and outer spaces. The ORDER
        // BY reads Data as dd/MM/yyyy text and rebuilds it as year, month, day and then the time,
        // so text order follows the calendar: "05/03/2024 14:30" sorts as "2024030514:30".
        command.CommandText = """
            SELECT p."IdProcedimento", COALESCE(p."Nome", ''), COALESCE(p."Tipo", ''), COALESCE(p."NomeProcedimento", ''),
                   COALESCE(p."Data", ''),
                   COALESCE(l."Status", ''), COALESCE(l."Conclusao", ''), COALESCE(l."Achados", '')
              FROM "Procedimento" p
              LEFT JOIN "Laudo" l ON l."IdProcedimento" = p."IdProcedimento"
             WHERE COALESCE(p."Deletado", 0) = 0
               AND p."IdProcedimento" <> @atual
               AND UPPER(TRIM(COALESCE(p."Nome", ''))) = UPPER(TRIM(@paciente))
             ORDER BY SUBSTR(p."Data", 7, 4) || SUBSTR(p."Data", 4, 2) || SUBSTR(p."Data", 1, 2) || SUBSTR(p."Data", 12) DESC
             LIMIT @limite;
            """;
        command.Parameters.AddWithValue("@atual", idProcedimentoAtual);
        command.Parameters.AddWithValue("@paciente", nome);
        // Out-of-range limits are pulled in: 0 becomes 1 and 500 becomes 100.
        command.Parameters.AddWithValue("@limite", Math.Clamp(limite, 1, 100));

        var lista = new List<HistoricoPacienteUiModel>();
        await using var leitor = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await leitor.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // The summary uses the conclusion, or the findings when the conclusion is blank.
            var conclusao = LerTexto(leitor, 6);
            var achados = LerTexto(leitor, 7);
            lista.Add(new HistoricoPacienteUiModel
            {
                IdProcedimento = leitor.GetInt64(0),
                Paciente = LerTexto(leitor, 1),
                Tipo = LerTexto(leitor, 2),
                Procedimento = LerTexto(leitor, 3),
                Data = LerDataDoProcedimento(LerTexto(leitor, 4)),
                StatusLaudo = LaudoStatus.Rotulo(LerTexto(leitor, 5)),
                ConclusaoResumo = Resumir(string.IsNullOrWhiteSpace(conclusao) ? achados : conclusao),
            });
        }
        return lista;
    }

    private static string Resumir(string texto)
    {
        var limpo = (texto ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        // One Replace pass turns four spaces into two, so the loop repeats until no double space
        // is left. Text longer than 160 characters is cut to 160 and gets "..." appended.
        while (limpo.Contains("  ", StringComparison.Ordinal))
            limpo = limpo.Replace("  ", " ", StringComparison.Ordinal);
        return limpo.Length <= 160 ? limpo : limpo[..160] + "...";
    }

    private static DateTimeOffset? LerDataDoProcedimento(string texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
            return null;

        // pt-BR is tried first, so "05/03/2024" reads as 5 March. If that fails, the invariant
        // round-trip parse is tried, and the result is null when both fail.
        if (DateTimeOffset.TryParse(texto, Brasileira, DateTimeStyles.None, out var brasileira))
            return brasileira;

        return DateTimeOffset.TryParse(
            texto,
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind,
            out var universal)
                ? universal
                : null;
    }

    /// <summary>
    /// A NULL column becomes an empty string.
    /// </summary>
    private static string LerTexto(Microsoft.Data.Sqlite.SqliteDataReader leitor, int indice) =>
        leitor.IsDBNull(indice) ? string.Empty : leitor.GetString(indice);
}
