/*
 * Reads and maintains the prescription rows of one report in the "LaudoPrescricao" table, and
 * suggests medicine names already in use. Every public method that reaches the database first
 * awaits the repository's initialization, then opens its own connection and disposes it when the
 * call ends, so no connection outlives a call. A non-positive id means the report or row has no
 * saved record yet: listing returns an empty list, removal does nothing, and saving throws.
 * SalvarAsync updates the row when the model already has an Id and inserts it otherwise, writing
 * the generated Id and any computed order back into the same model instance.
 */
using System.Data;
using System.Globalization;
using OblaVo.Core.Storage;
using OblaVo.Desktop.Models;
using Microsoft.Data.Sqlite;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Consulta e mantém as prescrições digitadas em um laudo.
/// </summary>
public sealed class PrescricaoUiService
{
    /// <summary>
    /// Shared database layer; this service keeps no connection or other state of its own between
    /// calls.
    /// </summary>
    private readonly OblaVoRepository _repository;

    /// <summary>Inicializa o serviço.</summary>
    /// <param name="repository">Camada de banco ativa.</param>
    public PrescricaoUiService(OblaVoRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    /// <summary>Retorna os itens de receita de um laudo.</summary>
    public async Task<IReadOnlyList<PrescricaoUiModel>> ListarAsync(long idLaudo, CancellationToken cancellationToken = default)
    {
        // Short-circuits before initialization, so asking for an unsaved report never touches the
        // database.
        if (idLaudo <= 0)
        {
            return Array.Empty<PrescricaoUiModel>();
        }

        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await _repository.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var comando = connection.CreateCommand();
        // Ties in "Ordem" fall back to "Id", so rows that share an order value still come back in
        // the same sequence on every call.
        comando.CommandText = """
SELECT "Id", "IdLaudo", "Medicamento", "Dose", "Posologia", "Quantidade", "Orientacao", "Ordem"
  FROM "LaudoPrescricao"
 WHERE "IdLaudo" = @id
 ORDER BY "Ordem", "Id";
""";
        comando.Parameters.AddWithValue("@id", idLaudo);
        var lista = new List<PrescricaoUiModel>();
        await using var leitor = await comando.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await leitor.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // "Medicamento" is read directly and is expected to be non-null; the other text
            // columns go through LerTexto, which turns NULL into an empty string; the 64-bit
            // "Ordem" is narrowed to int.
            lista.Add(new PrescricaoUiModel
            {
                Id = leitor.GetInt64(0),
                IdLaudo = leitor.GetInt64(1),
                Medicamento = leitor.GetString(2),
                Dose = LerTexto(leitor, 3),
                Posologia = LerTexto(leitor, 4),
                Quantidade = LerTexto(leitor, 5),
                Orientacao = LerTexto(leitor, 6),
                Ordem = (int)leitor.GetInt64(7)
            });
        }
        return lista;
    }

    /// <summary>Salva ou atualiza uma prescrição.</summary>
    public async Task<long> SalvarAsync(PrescricaoUiModel prescricao, CancellationToken cancellationToken = default)
    {
        // All validation happens before initialization or opening a connection, so invalid input
        // costs no database work; the messages are shown to the user.
        ArgumentNullException.ThrowIfNull(prescricao);
        if (prescricao.IdLaudo <= 0)
        {
            throw new InvalidOperationException("Salve o laudo antes de prescrever.");
        }
        if (string.IsNullOrWhiteSpace(prescricao.Medicamento))
        {
            throw new InvalidOperationException("Informe o medicamento.");
        }
        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await _repository.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var comando = connection.CreateCommand();
        // Round-trip ISO 8601 UTC text, used only by the insert path as "CriadoUtc"; the update
        // path leaves the creation time and "IdLaudo" untouched.
        var agora = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        // A positive Id marks an existing row, so the values are overwritten in place.
        if (prescricao.Id > 0)
        {
            comando.CommandText = """
UPDATE "LaudoPrescricao" SET "Medicamento" = @medicamento, "Dose" = @dose,
       "Posologia" = @posologia, "Quantidade" = @quantidade, "Orientacao" = @orientacao,
       "Ordem" = @ordem
 WHERE "Id" = @id;
""";
            comando.Parameters.AddWithValue("@medicamento", prescricao.Medicamento.Trim());
            // Missing optional fields are stored as empty strings, never NULL; every text field is
            // trimmed.
            comando.Parameters.AddWithValue("@dose", (prescricao.Dose ?? string.Empty).Trim());
            comando.Parameters.AddWithValue("@posologia", (prescricao.Posologia ?? string.Empty).Trim());
            comando.Parameters.AddWithValue("@quantidade", (prescricao.Quantidade ?? string.Empty).Trim());
            comando.Parameters.AddWithValue("@orientacao", (prescricao.Orientacao ?? string.Empty).Trim());
            // On update a non-positive order is stored as 1; unlike the insert path, it does not
            // compute the next free position.
            comando.Parameters.AddWithValue("@ordem", prescricao.Ordem <= 0 ? 1 : prescricao.Ordem);
            comando.Parameters.AddWithValue("@id", prescricao.Id);
            // The affected-row count is not checked: if no row has this Id, nothing changes and
            // the same Id is still returned.
            await comando.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return prescricao.Id;
        }

        // Before an insert, a non-positive order is replaced with the report's highest order plus
        // one (existing 1, 2, 5 gives 6), and the value is written back into the model.
        if (prescricao.Ordem <= 0)
        {
            // Uses the already open connection with a separate command, so the same connection
            // serves both the order query and the insert.
            prescricao.Ordem = await ProximaOrdemAsync(connection, prescricao.IdLaudo, cancellationToken)
                .ConfigureAwait(false);
        }
        // The trailing SELECT in the same batch makes ExecuteScalarAsync return the rowid of the
        // row just inserted.
        comando.CommandText = """
INSERT INTO "LaudoPrescricao"
    ("IdLaudo", "Medicamento", "Dose", "Posologia", "Quantidade", "Orientacao", "Ordem", "CriadoUtc")
VALUES (@laudo, @medicamento, @dose, @posologia, @quantidade, @orientacao, @ordem, @agora);
SELECT last_insert_rowid();
""";
        comando.Parameters.AddWithValue("@laudo", prescricao.IdLaudo);
        comando.Parameters.AddWithValue("@medicamento", prescricao.Medicamento.Trim());
        comando.Parameters.AddWithValue("@dose", (prescricao.Dose ?? string.Empty).Trim());
        comando.Parameters.AddWithValue("@posologia", (prescricao.Posologia ?? string.Empty).Trim());
        comando.Parameters.AddWithValue("@quantidade", (prescricao.Quantidade ?? string.Empty).Trim());
        comando.Parameters.AddWithValue("@orientacao", (prescricao.Orientacao ?? string.Empty).Trim());
        comando.Parameters.AddWithValue("@ordem", prescricao.Ordem);
        comando.Parameters.AddWithValue("@agora", agora);
        var id = Convert.ToInt64(await comando.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);
        // Storing the new Id means a later save of the same model takes the update path instead of
        // inserting a duplicate.
        prescricao.Id = id;
        return id;
    }

    /// <summary>Remove uma prescrição.</summary>
    public async Task RemoverAsync(long idPrescricao, CancellationToken cancellationToken = default)
    {
        if (idPrescricao <= 0)
        {
            return;
        }
        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await _repository.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var comando = connection.CreateCommand();
        // Removes only the row; the other rows keep their order values, so gaps remain, and later
        // inserts still use the highest value plus one.
        comando.CommandText = "DELETE FROM \"LaudoPrescricao\" WHERE \"Id\" = @id;";
        comando.Parameters.AddWithValue("@id", idPrescricao);
        await comando.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Devolve medicamentos já usados, do mais frequente ao menos usado, para sugerir na digitação.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListarMedicamentosRecentesAsync(int limite = 30, CancellationToken cancellationToken = default)
    {
        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await _repository.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var comando = connection.CreateCommand();
        // Groups on the exact stored (trimmed) text, so spellings that differ only in case count
        // as separate medicines; names used equally often are sorted alphabetically.
        comando.CommandText = """
SELECT "Medicamento"
  FROM "LaudoPrescricao"
 GROUP BY "Medicamento"
 ORDER BY COUNT(*) DESC, "Medicamento"
 LIMIT @limite;
""";
        // Keeps the limit between 1 and 200: 0 becomes 1, and 500 becomes 200.
        comando.Parameters.AddWithValue("@limite", Math.Clamp(limite, 1, 200));
        var lista = new List<string>();
        await using var leitor = await comando.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await leitor.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            lista.Add(leitor.GetString(0));
        }
        return lista;
    }

    private static async Task<int> ProximaOrdemAsync(SqliteConnection connection, long idLaudo, CancellationToken cancellationToken)
    {
        await using var comando = connection.CreateCommand();
        // When the report has no rows, MAX returns NULL, COALESCE turns it into 0, and the result
        // is 1.
        comando.CommandText = "SELECT COALESCE(MAX(\"Ordem\"), 0) + 1 FROM \"LaudoPrescricao\" WHERE \"IdLaudo\" = @id;";
        comando.Parameters.AddWithValue("@id", idLaudo);
        var valor = await comando.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt32(valor, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Maps NULL columns to an empty string so the UI model never holds null text.
    /// </summary>
    private static string LerTexto(SqliteDataReader leitor, int indice) =>
        leitor.IsDBNull(indice) ? string.Empty : leitor.GetString(indice);
}
