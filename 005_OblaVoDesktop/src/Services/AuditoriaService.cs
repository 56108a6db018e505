/*
 * Writes critical actions to the AuditoriaEvento SQLite table and reads them back, either as UI
 * models or as a semicolon-separated CSV report. Each public method first awaits the repository's
 * InitializeAsync and then opens its own connection, so no connection is shared between calls. The
 * export reads through ListarAsync, filters by age in memory, writes the file and only then
 * records its own event through RegistrarAsync. Writes swallow storage failures, while reads and
 * exports let them reach the caller.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using OblaVo.Core.Storage;
using OblaVo.Desktop.Models;
using Microsoft.Data.Sqlite;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Registro append-only de ações críticas para inspeção e conformidade.
/// </summary>
public sealed class AuditoriaService
{
    /// <summary>
    /// Category names used by callers and by the export's own event; ListarAsync matches them by
    /// equality after trimming.
    /// </summary>
    public const string CategoriaLaudo = "laudo";
    public const string CategoriaReceita = "receita";
    public const string CategoriaEquipamento = "equipamento";
    public const string CategoriaLixeira = "lixeira";
    public const string CategoriaDocumento = "documento";
    public const string CategoriaEntrega = "entrega";

    private readonly OblaVoRepository _repository;

    public AuditoriaService(OblaVoRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    /// <summary>Auditoria é diagnóstica: uma falha de escrita jamais pode interromper o fluxo clínico real.</summary>
    public async Task RegistrarAsync(
        string categoria,
        string acao,
        string? descricao = null,
        long? idProcedimento = null,
        string? paciente = null,
        string? usuario = null,
        string nivel = "informativo",
        CancellationToken cancellationToken = default)
    {
        // Only IOException, InvalidOperationException and SqliteException are swallowed; other
        // exceptions, including OperationCanceledException from the token, still reach the caller.
        try
        {
            await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
            await using SqliteConnection connection = await _repository.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using SqliteCommand comando = connection.CreateCommand();
            // One timestamp, taken once, fills both QuandoUtc and CriadoUtc in round-trip "O"
            // format with a +00:00 offset, so the text ordering in ListarAsync follows time order.
            string agora = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            comando.CommandText = """
INSERT INTO "AuditoriaEvento"
    ("QuandoUtc", "Categoria", "Acao", "Descricao", "IdProcedimento", "Paciente", "Usuario",
     "Nivel", "CriadoUtc")
VALUES (@quando, @categoria, @acao, @descricao, @procedimento, @paciente, @usuario, @nivel, @criado);
""";
            comando.Parameters.AddWithValue("@quando", agora);
            // Null text arguments become empty strings and all text is trimmed, so this method
            // never writes NULL into the text columns.
            comando.Parameters.AddWithValue("@categoria", (categoria ?? string.Empty).Trim());
            comando.Parameters.AddWithValue("@acao", (acao ?? string.Empty).Trim());
            comando.Parameters.AddWithValue("@descricao", (descricao ?? string.Empty).Trim());
            // A missing procedure id is stored as NULL, unlike the text fields, and ListarAsync
            // reads it back as a null IdProcedimento.
            comando.Parameters.AddWithValue("@procedimento", (object?)idProcedimento ?? DBNull.Value);
            comando.Parameters.AddWithValue("@paciente", (paciente ?? string.Empty).Trim());
            // A blank user falls back to the operating-system account name of the running process.
            comando.Parameters.AddWithValue("@usuario",
                string.IsNullOrWhiteSpace(usuario) ? Environment.UserName : usuario.Trim());
            // The level is lowercased; a blank value yields "informativo", the same as the
            // default.
            comando.Parameters.AddWithValue("@nivel", string.IsNullOrWhiteSpace(nivel) ? "informativo" : nivel.Trim().ToLowerInvariant());
            comando.Parameters.AddWithValue("@criado", agora);
            await comando.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception excecao) when (excecao is IOException or InvalidOperationException or SqliteException)
        {
            // O diário é complementar: preserva o procedimento caso a escrita do diário falhe.
        }
    }

    /// <summary>
    /// Returns the newest events first, optionally filtered. limite is clamped to 1..5000, so 0
    /// returns at most one row and 10000 at most 5000.
    /// </summary>
    public async Task<IReadOnlyList<AuditoriaEventoUiModel>> ListarAsync(
        int limite = 300,
        string? categoria = null,
        long? idProcedimento = null,
        CancellationToken cancellationToken = default)
    {
        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteConnection connection = await _repository.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteCommand comando = connection.CreateCommand();
        // An empty category and procedure 0 mean "no filter", so an idProcedimento of 0 behaves
        // like null. Ties on QuandoUtc are broken by the higher Id.
        comando.CommandText = """
SELECT "Id", "QuandoUtc", "Categoria", "Acao", "Descricao", "IdProcedimento", "Paciente",
       "Usuario", "Nivel"
  FROM "AuditoriaEvento"
 WHERE (@categoria = '' OR "Categoria" = @categoria)
   AND (@procedimento = 0 OR "IdProcedimento" = @procedimento)
 ORDER BY "QuandoUtc" DESC, "Id" DESC
 LIMIT @limite;
""";
        comando.Parameters.AddWithValue("@categoria", (categoria ?? string.Empty).Trim());
        comando.Parameters.AddWithValue("@procedimento", idProcedimento ?? 0);
        comando.Parameters.AddWithValue("@limite", Math.Clamp(limite, 1, 5_000));
        var lista = new List<AuditoriaEventoUiModel>();
        await using SqliteDataReader leitor = await comando.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await leitor.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Categoria and Acao are read without a NULL check, while the other text columns go
            // through LerTexto, which maps NULL to an empty string.
            lista.Add(new AuditoriaEventoUiModel
            {
                Id = leitor.GetInt64(0),
                QuandoUtc = LerData(leitor, 1),
                Categoria = leitor.GetString(2),
                Acao = leitor.GetString(3),
                Descricao = LerTexto(leitor, 4),
                IdProcedimento = leitor.IsDBNull(5) ? null : leitor.GetInt64(5),
                Paciente = LerTexto(leitor, 6),
                Usuario = LerTexto(leitor, 7),
                Nivel = LerTexto(leitor, 8)
            });
        }

        return lista;
    }

    /// <summary>
    /// Exporta o diário como tabela CSV (ponto-e-vírgula e BOM para leitura direta em Excel).
    /// </summary>
    public async Task<string> ExportarRelatorioAsync(
        string pastaDestino,
        int dias = 30,
        CancellationToken cancellationToken = default)
    {
        // Only the newest 5000 events are read, so when more are stored, older ones inside the day
        // window do not reach the report.
        IReadOnlyList<AuditoriaEventoUiModel> eventos = await ListarAsync(5_000, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        // dias is clamped to 1..3650; with the default 30, the cutoff is 30 days before the
        // current moment.
        DateTimeOffset limite = DateTimeOffset.Now.AddDays(-Math.Clamp(dias, 1, 3650));
        // Events whose date could not be parsed (null QuandoUtc) are kept whatever the cutoff.
        var selecionados = eventos.Where(item => item.QuandoUtc is null || item.QuandoUtc >= limite).ToList();
        Directory.CreateDirectory(pastaDestino);
        string caminho = Path.Combine(
            pastaDestino,
            $"OblaVo-relatorio-conformidade-{DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}.csv");
        var csv = new StringBuilder();
        csv.AppendLine("Quando;Categoria;Acao;Paciente;Procedimento;Usuario;Nivel;Descricao");
        foreach (AuditoriaEventoUiModel item in selecionados)
        {
            csv.AppendLine(string.Join(';', new[]
            {
                item.QuandoTexto, item.Categoria, item.Acao, item.Paciente,
                item.IdProcedimento?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                item.Usuario, item.Nivel, item.Descricao
            }.Select(CampoCsv)));
        }

        // UTF8Encoding(true) writes a byte order mark ahead of the text.
        await File.WriteAllTextAsync(caminho, csv.ToString(), new UTF8Encoding(true), cancellationToken)
            .ConfigureAwait(false);
        // This event is logged after the file is written, so a failed write records nothing, and
        // the export event never appears in the report it describes.
        await RegistrarAsync(CategoriaDocumento, "relatorio-conformidade",
                $"{selecionados.Count} evento(s) exportado(s)", cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        return caminho;
    }

    /// <summary>
    /// Replaces CR and LF with spaces and trims, then quotes only when the field contains ';' or
    /// '"', doubling inner quotes. For example, a;b becomes "a;b" and say "hi" becomes "say
    /// ""hi""". Null becomes an empty field.
    /// </summary>
    private static string CampoCsv(string valor)
    {
        string limpo = (valor ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
        return limpo.Contains(';', StringComparison.Ordinal) || limpo.Contains('"', StringComparison.Ordinal)
            ? $"\"{limpo.Replace("\"", "\"\"", StringComparison.Ordinal)}\""
            : limpo;
    }

    private static string LerTexto(SqliteDataReader leitor, int indice) =>
        leitor.IsDBNull(indice) ? string.Empty : leitor.GetString(indice);

    /// <summary>
    /// RoundtripKind keeps the stored offset; NULL or unparseable text yields null instead of
    /// throwing.
    /// </summary>
    private static DateTimeOffset? LerData(SqliteDataReader leitor, int indice) =>
        leitor.IsDBNull(indice) || !DateTimeOffset.TryParse(leitor.GetString(indice), CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out DateTimeOffset data)
            ? null
            : data;
}
