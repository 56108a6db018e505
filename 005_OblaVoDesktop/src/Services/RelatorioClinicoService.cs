/*
 * Builds an aggregate clinical report for a date range from the SQLite tables Procedimento, Laudo,
 * ProcedimentoImagem and ProcedimentoVideo, and can write a loaded report to a semicolon-separated
 * CSV file. CarregarAsync opens one connection and runs its queries through it one after another.
 * It passes the same @Inicio/@Fim parameter pair to the scalar counters, the top-15 groupings, the
 * average time to report and the per-exam list. Every query skips deleted procedures and tests the
 * procedure's text date, rearranged into yyyyMMdd, against the range. ExportarCsvAsync works only
 * from an already built RelatorioClinicoUiModel and does not touch the database.
 */
using System.Globalization;
using System.Text;
using OblaVo.Core.Storage;
using OblaVo.Desktop.Models;
using Microsoft.Data.Sqlite;

namespace OblaVo.Desktop.Services;

/// <summary>Indicadores clinicos agregados, sem ler o conteudo dos laudos.</summary>
public sealed class RelatorioClinicoService
{
    /// <summary>
    /// Source of the connection used by every query in CarregarAsync; set once in the constructor.
    /// </summary>
    private readonly OblaVoRepository _repository;

    public RelatorioClinicoService(OblaVoRepository repository)
    {
        // Null is rejected here, so the rest of the class uses _repository without checks.
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    public async Task<RelatorioClinicoUiModel> CarregarAsync(
        DateTime de,
        DateTime ate,
        CancellationToken cancellationToken = default)
    {
        // Both bounds become yyyyMMdd text so they can be compared as strings with the rearranged
        // Data column. The time of day is dropped, so the whole end day is included. If de is
        // after ate, BETWEEN matches nothing and every count is zero.
        var inicio = de.Date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        var fim = ate.Date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        // Display text only: unlike the bounds it uses the current culture, whose date separator
        // replaces each '/' in the custom format.
        var periodo = de.Date.ToString("dd/MM/yyyy") + " a " + ate.Date.ToString("dd/MM/yyyy");
        try
        {
            // Awaited before opening the connection. An InvalidOperationException, IOException or
            // SqliteException from here or from any later step leads to the catch below.
            await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = await _repository.Database
                .OpenConnectionAsync(cancellationToken).ConfigureAwait(false);

            // One array is shared by all queries. Each command copies its entries into its own
            // Parameters collection, so the array itself is never modified.
            var parametros = new (string Nome, object Valor)[]
            {
                ("@Inicio", inicio),
                ("@Fim", fim),
            };

            // This WHERE clause repeats across the queries. NULL Deletado counts as not deleted.
            // Data must have at least 10 characters so that dd/MM/yyyy is present. Characters
            // 7-10, 4-5 and 1-2 are then joined as yyyyMMdd for the range test.
            var exames = await ContarAsync(
                connection,
                @"SELECT COUNT(*) FROM ""Procedimento"" p
WHERE COALESCE(p.""Deletado"", 0) = 0
  AND LENGTH(TRIM(COALESCE(p.""Data"", ''))) >= 10
  AND (SUBSTR(p.""Data"", 7, 4) || SUBSTR(p.""Data"", 4, 2) || SUBSTR(p.""Data"", 1, 2)) BETWEEN @Inicio AND @Fim",
                parametros,
                cancellationToken).ConfigureAwait(false);

            // Patients are counted by trimmed, upper-cased name, so the same name with different
            // casing or padding counts once; blank names are excluded.
            var pacientes = await ContarAsync(
                connection,
                @"SELECT COUNT(*) FROM (SELECT DISTINCT UPPER(TRIM(COALESCE(p.""Nome"", ''))) FROM ""Procedimento"" p
WHERE COALESCE(p.""Deletado"", 0) = 0
  AND LENGTH(TRIM(COALESCE(p.""Data"", ''))) >= 10
  AND (SUBSTR(p.""Data"", 7, 4) || SUBSTR(p.""Data"", 4, 2) || SUBSTR(p.""Data"", 1, 2)) BETWEEN @Inicio AND @Fim AND TRIM(COALESCE(p.""Nome"", '')) <> '')",
                parametros,
                cancellationToken).ConfigureAwait(false);

            // An image counts only if both the image and its procedure are undeleted and the
            // procedure falls in range.
            var imagens = await ContarAsync(
                connection,
                @"SELECT COUNT(*) FROM ""ProcedimentoImagem"" i JOIN ""Procedimento"" p ON p.""IdProcedimento"" = i.""IdProcedimento"" WHERE COALESCE(i.""Deletado"", 0) = 0 AND COALESCE(p.""Deletado"", 0) = 0 AND LENGTH(TRIM(COALESCE(p.""Data"", ''))) >= 10 AND (SUBSTR(p.""Data"", 7, 4) || SUBSTR(p.""Data"", 4, 2) || SUBSTR(p.""Data"", 1, 2)) BETWEEN @Inicio AND @Fim",
                parametros,
                cancellationToken).ConfigureAwait(false);

            // Same rules as the image count, applied to ProcedimentoVideo.
            var videos = await ContarAsync(
                connection,
                @"SELECT COUNT(*) FROM ""ProcedimentoVideo"" v JOIN ""Procedimento"" p ON p.""IdProcedimento"" = v.""IdProcedimento"" WHERE COALESCE(v.""Deletado"", 0) = 0 AND COALESCE(p.""Deletado"", 0) = 0 AND LENGTH(TRIM(COALESCE(p.""Data"", ''))) >= 10 AND (SUBSTR(p.""Data"", 7, 4) || SUBSTR(p.""Data"", 4, 2) || SUBSTR(p.""Data"", 1, 2)) BETWEEN @Inicio AND @Fim",
                parametros,
                cancellationToken).ConfigureAwait(false);

            // Status matching is case-insensitive through LOWER. These three statuses also define
            // finalized in TempoMedioAteLaudoAsync and DetalheAsync.
            var finalizados = await ContarSituacaoAsync(
                connection, parametros, @"('finalizado', 'entregue', 'visualizado')", cancellationToken)
                .ConfigureAwait(false);
            var rascunhos = await ContarSituacaoAsync(
                connection, parametros, @"('rascunho')", cancellationToken)
                .ConfigureAwait(false);

            // Signing does not depend on status: any Laudo with AssinadoUtc set counts, so this
            // total can overlap the finalized and draft counts.
            var assinados = await ContarAsync(
                connection,
                @"SELECT COUNT(*) FROM ""Laudo"" l JOIN ""Procedimento"" p ON p.""IdProcedimento"" = l.""IdProcedimento"" WHERE COALESCE(p.""Deletado"", 0) = 0 AND l.""AssinadoUtc"" IS NOT NULL AND LENGTH(TRIM(COALESCE(p.""Data"", ''))) >= 10 AND (SUBSTR(p.""Data"", 7, 4) || SUBSTR(p.""Data"", 4, 2) || SUBSTR(p.""Data"", 1, 2)) BETWEEN @Inicio AND @Fim",
                parametros,
                cancellationToken).ConfigureAwait(false);

            // NULLIF turns a trimmed empty Tipo into NULL so that COALESCE substitutes 'Sem tipo'
            // for both NULL and blank values; the CRM, Convenio and Sexo rankings below use the
            // same pattern.
            var porTipo = await RankingAsync(
                connection,
                @"COALESCE(NULLIF(TRIM(p.""Tipo""), ''), 'Sem tipo')",
                @"FROM ""Procedimento"" p
WHERE COALESCE(p.""Deletado"", 0) = 0
  AND LENGTH(TRIM(COALESCE(p.""Data"", ''))) >= 10
  AND (SUBSTR(p.""Data"", 7, 4) || SUBSTR(p.""Data"", 4, 2) || SUBSTR(p.""Data"", 1, 2)) BETWEEN @Inicio AND @Fim",
                parametros,
                cancellationToken).ConfigureAwait(false);
            var porCrm = await RankingAsync(
                connection,
                @"COALESCE(NULLIF(TRIM(p.""CRM""), ''), 'Sem CRM')",
                @"FROM ""Procedimento"" p
WHERE COALESCE(p.""Deletado"", 0) = 0
  AND LENGTH(TRIM(COALESCE(p.""Data"", ''))) >= 10
  AND (SUBSTR(p.""Data"", 7, 4) || SUBSTR(p.""Data"", 4, 2) || SUBSTR(p.""Data"", 1, 2)) BETWEEN @Inicio AND @Fim",
                parametros,
                cancellationToken).ConfigureAwait(false);
            var porConvenio = await RankingAsync(
                connection,
                @"COALESCE(NULLIF(TRIM(p.""Convenio""), ''), 'Particular')",
                @"FROM ""Procedimento"" p
WHERE COALESCE(p.""Deletado"", 0) = 0
  AND LENGTH(TRIM(COALESCE(p.""Data"", ''))) >= 10
  AND (SUBSTR(p.""Data"", 7, 4) || SUBSTR(p.""Data"", 4, 2) || SUBSTR(p.""Data"", 1, 2)) BETWEEN @Inicio AND @Fim",
                parametros,
                cancellationToken).ConfigureAwait(false);
            var porSexo = await RankingAsync(
                connection,
                @"COALESCE(NULLIF(TRIM(p.""Sexo""), ''), 'Nao informado')",
                @"FROM ""Procedimento"" p
WHERE COALESCE(p.""Deletado"", 0) = 0
  AND LENGTH(TRIM(COALESCE(p.""Data"", ''))) >= 10
  AND (SUBSTR(p.""Data"", 7, 4) || SUBSTR(p.""Data"", 4, 2) || SUBSTR(p.""Data"", 1, 2)) BETWEEN @Inicio AND @Fim",
                parametros,
                cancellationToken).ConfigureAwait(false);
            // Idade is stored as text and bucketed by the first upper bound it passes. For
            // example, '45' fails <= 39 and passes <= 59, giving '40 a 59 anos'. Blank text is
            // caught first as 'Nao informada'.
            var porIdade = await RankingAsync(
                connection,
                @"CASE
    WHEN TRIM(COALESCE(p.""Idade"", '')) = '' THEN 'Nao informada'
    WHEN CAST(TRIM(p.""Idade"") AS INTEGER) <= 12 THEN 'Ate 12 anos'
    WHEN CAST(TRIM(p.""Idade"") AS INTEGER) <= 17 THEN '13 a 17 anos'
    WHEN CAST(TRIM(p.""Idade"") AS INTEGER) <= 39 THEN '18 a 39 anos'
    WHEN CAST(TRIM(p.""Idade"") AS INTEGER) <= 59 THEN '40 a 59 anos'
    ELSE '60 anos ou mais'
END",
                @"FROM ""Procedimento"" p
WHERE COALESCE(p.""Deletado"", 0) = 0
  AND LENGTH(TRIM(COALESCE(p.""Data"", ''))) >= 10
  AND (SUBSTR(p.""Data"", 7, 4) || SUBSTR(p.""Data"", 4, 2) || SUBSTR(p.""Data"", 1, 2)) BETWEEN @Inicio AND @Fim",
                parametros,
                cancellationToken).ConfigureAwait(false);
            var tempoMedio = await TempoMedioAteLaudoAsync(connection, parametros, cancellationToken)
                .ConfigureAwait(false);
            var examesDoPeriodo = await DetalheAsync(
                connection,
                parametros,
                cancellationToken).ConfigureAwait(false);

            // SemLaudo is derived: 10 exams, 6 finalized and 3 drafts give 1. Math.Max keeps it
            // from going negative when the report counts exceed the exam count.
            return new RelatorioClinicoUiModel
            {
                Periodo = periodo,
                Exames = exames,
                Pacientes = pacientes,
                LaudosFinalizados = finalizados,
                LaudosRascunho = rascunhos,
                SemLaudo = Math.Max(0, exames - finalizados - rascunhos),
                LaudosAssinados = assinados,
                Imagens = imagens,
                Videos = videos,
                TempoMedioAteLaudo = tempoMedio,
                PorTipo = porTipo,
                PorCrm = porCrm,
                PorConvenio = porConvenio,
                PorSexo = porSexo,
                PorFaixaDeIdade = porIdade,
                ExamesDoPeriodo = examesDoPeriodo,
            };
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or SqliteException)
        {
            // Only the period label is set; results from queries that had already finished are not
            // kept.
            return new RelatorioClinicoUiModel { Periodo = periodo };
        }
    }

    /// <summary>
    /// Static and independent of the database. It serializes a loaded report to caminho, creating
    /// or overwriting the file, and returns that same path.
    /// </summary>
    public static async Task<string> ExportarCsvAsync(
        RelatorioClinicoUiModel relatorio,
        string caminho,
        CancellationToken cancellationToken = default)
    {
        var csv = new StringBuilder();
        // The first section has one row per exam from ExamesDoPeriodo, with every field quoted
        // through Csv.
        csv.AppendLine("Data;Paciente;Tipo;CRM;Convenio;Situacao do laudo");
        foreach (var exame in relatorio.ExamesDoPeriodo)
            csv.Append(Csv(exame.Data)).Append(';').Append(Csv(exame.Paciente)).Append(';')
                .Append(Csv(exame.Tipo)).Append(';').Append(Csv(exame.Crm)).Append(';')
                .Append(Csv(exame.Convenio)).Append(';').Append(Csv(exame.Situacao)).AppendLine();

        // A blank line separates the exam rows from the indicator section, whose numeric values
        // are written unquoted.
        csv.AppendLine();
        csv.AppendLine("Indicador;Quantidade");
        csv.AppendLine("Exames;" + relatorio.Exames);
        csv.AppendLine("Pacientes;" + relatorio.Pacientes);
        csv.AppendLine("Laudos finalizados;" + relatorio.LaudosFinalizados);
        csv.AppendLine("Laudos em rascunho;" + relatorio.LaudosRascunho);
        csv.AppendLine("Sem laudo;" + relatorio.SemLaudo);
        csv.AppendLine("Laudos assinados;" + relatorio.LaudosAssinados);
        csv.AppendLine("Imagens;" + relatorio.Imagens);
        csv.AppendLine("Videos;" + relatorio.Videos);
        csv.AppendLine("Tempo medio ate o laudo;" + Csv(relatorio.TempoMedioAteLaudo));

        // Of the rankings, only tipo and CRM are exported. A prefix on each line lets both share
        // the Indicador;Quantidade columns.
        foreach (var linha in relatorio.PorTipo)
            csv.AppendLine("Tipo - " + Csv(linha.Rotulo) + ";" + linha.Quantidade);
        foreach (var linha in relatorio.PorCrm)
            csv.AppendLine("Profissional - " + Csv(linha.Rotulo) + ";" + linha.Quantidade);

        // UTF8Encoding(true) writes a UTF-8 byte order mark at the start of the file.
        await File.WriteAllTextAsync(caminho, csv.ToString(), new UTF8Encoding(true), cancellationToken)
            .ConfigureAwait(false);
        return caminho;
    }

    private static string Csv(string valor)
    {
        // Always wraps the value in quotes and doubles any inner quote, so ab"c becomes "ab""c"
        // and semicolons or line breaks stay inside one field; null becomes "".
        return "\"" + (valor ?? string.Empty).Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>
    /// situacoes is spliced into the SQL text as a ready-made IN list, so it must be a
    /// parenthesized list of lower-case quoted statuses like those CarregarAsync passes.
    /// </summary>
    private static async Task<int> ContarSituacaoAsync(
        SqliteConnection connection,
        (string Nome, object Valor)[] parametros,
        string situacoes,
        CancellationToken cancellationToken)
    {
        return await ContarAsync(
            connection,
                @"SELECT COUNT(*) FROM ""Laudo"" l JOIN ""Procedimento"" p ON p.""IdProcedimento"" = l.""IdProcedimento"" WHERE COALESCE(p.""Deletado"", 0) = 0 AND LOWER(COALESCE(l.""Status"", '')) IN " + situacoes + @" AND LENGTH(TRIM(COALESCE(p.""Data"", ''))) >= 10 AND (SUBSTR(p.""Data"", 7, 4) || SUBSTR(p.""Data"", 4, 2) || SUBSTR(p.""Data"", 1, 2)) BETWEEN @Inicio AND @Fim",
            parametros,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Composes SELECT expressao AS Rotulo, COUNT(*) plus doPeriodo as the FROM/WHERE part. It
    /// returns at most 15 groups, largest first, with ties ordered by label. A SqliteException is
    /// swallowed and whatever rows were read so far are returned, possibly none.
    /// </summary>
    private static async Task<IReadOnlyList<RelatorioClinicoLinha>> RankingAsync(
        SqliteConnection connection,
        string expressao,
        string doPeriodo,
        (string Nome, object Valor)[] parametros,
        CancellationToken cancellationToken)
    {
        var linhas = new List<RelatorioClinicoLinha>();
        try
        {
            await using var comando = connection.CreateCommand();
            comando.CommandText = "SELECT " + expressao + " AS Rotulo, COUNT(*) AS Quantidade "
                + doPeriodo + " GROUP BY Rotulo ORDER BY Quantidade DESC, Rotulo LIMIT 15";
            foreach (var parametro in parametros) comando.Parameters.AddWithValue(parametro.Nome, parametro.Valor);
            await using var leitor = await comando.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await leitor.ReadAsync(cancellationToken).ConfigureAwait(false))
                linhas.Add(new RelatorioClinicoLinha(
                    leitor.IsDBNull(0) ? "Nao informado" : leitor.GetString(0),
                    leitor.GetInt32(1)));
        }
        catch (SqliteException)
        {
        }

        return linhas;
    }

    /// <summary>
    /// Averages the minutes from the exam's date and time to the report's finalization for
    /// finalized reports in range, then formats the result. An empty string means no usable pair
    /// was found or the query failed.
    /// </summary>
    private static async Task<string> TempoMedioAteLaudoAsync(
        SqliteConnection connection,
        (string Nome, object Valor)[] parametros,
        CancellationToken cancellationToken)
    {
        var tempos = new List<double>();
        try
        {
            await using var comando = connection.CreateCommand();
            // Requires at least 16 characters of Data so that a time part is present, and a
            // non-blank FinalizadoUtc.
            comando.CommandText = @"SELECT COALESCE(p.""Data"", ''), COALESCE(l.""FinalizadoUtc"", '')
  FROM ""Laudo"" l
  JOIN ""Procedimento"" p ON p.""IdProcedimento"" = l.""IdProcedimento""
 WHERE COALESCE(p.""Deletado"", 0) = 0
   AND LOWER(COALESCE(l.""Status"", '')) IN ('finalizado', 'entregue', 'visualizado')
   AND LENGTH(TRIM(COALESCE(p.""Data"", ''))) >= 16
   AND TRIM(COALESCE(l.""FinalizadoUtc"", '')) <> ''
   AND (SUBSTR(p.""Data"", 7, 4) || SUBSTR(p.""Data"", 4, 2) || SUBSTR(p.""Data"", 1, 2)) BETWEEN @Inicio AND @Fim;";
            foreach (var parametro in parametros)
                comando.Parameters.AddWithValue(parametro.Nome, parametro.Valor);
            await using var leitor = await comando.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await leitor.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Rows whose exam time or finalization time does not parse are skipped rather than
                // failing the report. Data uses pt-BR rules and the listed exact formats;
                // FinalizadoUtc is parsed with invariant rules and keeps any offset it carries.
                if (!DateTime.TryParseExact(
                        leitor.GetString(0).Trim(),
                        new[] { "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm", "dd/MM/yyyy H:mm", "dd/MM/yyyy" },
                        CultureInfo.GetCultureInfo("pt-BR"),
                        DateTimeStyles.None,
                        out var exame)
                    || !DateTimeOffset.TryParse(
                        leitor.GetString(1).Trim(),
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out var dataFinalizacao))
                    continue;

                // The finalization instant is converted to the machine's local time before
                // subtracting, so Data is treated as local wall-clock time.
                var minutos = (dataFinalizacao.LocalDateTime - exame).TotalMinutes;
                // Keeps gaps from 0 to 43200 minutes (30 days); negative or longer gaps are left
                // out of the average.
                if (minutos >= 0 && minutos <= 60 * 24 * 30) tempos.Add(minutos);
            }
        }
        catch (SqliteException)
        {
            return string.Empty;
        }

        if (tempos.Count == 0) return string.Empty;
        var media = tempos.Average();
        // Under an hour the result is rounded minutes, e.g. 44.6 gives "45 minuto(s)". Otherwise
        // it is hours to one decimal with the pt-BR comma, e.g. 150 minutes gives "2,5 hora(s)".
        return media < 60
            ? Math.Round(media) + " minuto(s)"
            : Math.Round(media / 60, 1).ToString(CultureInfo.GetCultureInfo("pt-BR")) + " hora(s)";
    }

    /// <summary>
    /// Lists up to 2000 exams in range, latest date first. The LEFT JOIN keeps exams with no Laudo,
    /// shown as 'Sem laudo'. Any status outside the three finalized ones is shown as 'Rascunho'.
    /// </summary>
    private static async Task<IReadOnlyList<RelatorioClinicoExame>> DetalheAsync(
        SqliteConnection connection,
        (string Nome, object Valor)[] parametros,
        CancellationToken cancellationToken)
    {
        var exames = new List<RelatorioClinicoExame>();
        try
        {
            await using var comando = connection.CreateCommand();
            comando.CommandText = @"SELECT COALESCE(p.""Data"", ''), COALESCE(p.""Nome"", ''), COALESCE(p.""Tipo"", ''),
       COALESCE(p.""CRM"", ''), COALESCE(p.""Convenio"", ''),
       CASE
           WHEN l.""Id"" IS NULL THEN 'Sem laudo'
           WHEN LOWER(COALESCE(l.""Status"", '')) IN ('finalizado', 'entregue', 'visualizado') THEN 'Finalizado'
           ELSE 'Rascunho'
       END
  FROM ""Procedimento"" p
  LEFT JOIN ""Laudo"" l ON l.""IdProcedimento"" = p.""IdProcedimento""
 WHERE COALESCE(p.""Deletado"", 0) = 0
   AND LENGTH(TRIM(COALESCE(p.""Data"", ''))) >= 10
   AND (SUBSTR(p.""Data"", 7, 4) || SUBSTR(p.""Data"", 4, 2) || SUBSTR(p.""Data"", 1, 2)) BETWEEN @Inicio AND @Fim
 ORDER BY (SUBSTR(p.""Data"", 7, 4) || SUBSTR(p.""Data"", 4, 2) || SUBSTR(p.""Data"", 1, 2)) DESC
 LIMIT 2000;";
            foreach (var parametro in parametros)
                comando.Parameters.AddWithValue(parametro.Nome, parametro.Valor);
            await using var leitor = await comando.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await leitor.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // The text columns are trimmed for display; the situation column comes from the
                // CASE and is used as is.
                exames.Add(new RelatorioClinicoExame(
                    leitor.GetString(0).Trim(),
                    leitor.GetString(1).Trim(),
                    leitor.GetString(2).Trim(),
                    leitor.GetString(3).Trim(),
                    leitor.GetString(4).Trim(),
                    leitor.GetString(5)));
            }
        }
        catch (SqliteException)
        {
        }

        return exames;
    }

    /// <summary>
    /// Runs one COUNT-style query and converts the scalar to int, giving 0 when no row or NULL
    /// comes back. Unlike the other helpers it does not catch SqliteException, so a failing count
    /// sends CarregarAsync to its fallback model.
    /// </summary>
    private static async Task<int> ContarAsync(
        SqliteConnection connection,
        string sql,
        (string Nome, object Valor)[] parametros,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        // When parametros is null, no parameters are bound, so the SQL must not reference any.
        if (parametros is not null)
            foreach (var parametro in parametros)
                command.Parameters.AddWithValue(parametro.Nome, parametro.Valor);
        var valor = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return valor is null or DBNull ? 0 : Convert.ToInt32(valor, CultureInfo.InvariantCulture);
    }
}
