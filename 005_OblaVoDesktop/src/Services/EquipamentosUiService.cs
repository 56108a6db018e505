/*
 * Keeps a register of equipment (generators) and a log of their cleanings in SQLite, and links
 * procedures to the equipment used and to the cleanings done. Every public method awaits the
 * repository's InitializeAsync, opens its own connection and runs one or two parameterized
 * commands, so no connection or transaction is shared between calls. Cleanings are never
 * physically deleted: a Deletado flag hides them, and every read filters on it. Listing queries
 * return the same fixed column order, which LerEquipamento reads by position, together with the
 * latest non-deleted cleaning start per equipment. ListarComLimpezaVencidaAsync builds on
 * ListarAsync.
 */
using System.Data.Common;
using System.Globalization;
using OblaVo.Core.Storage;
using OblaVo.Desktop.Models;
using Microsoft.Data.Sqlite;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Cadastro de equipamentos/geradores e o registro de cada limpeza ou desinfecção, com a validade da ANVISA.
/// Usa as tabelas `Equipamento` e `EquipamentoLimpeza` do core.
/// </summary>
public sealed class EquipamentosUiService
{
    private static readonly CultureInfo Brasileira = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Repository owning the database; each method asks it for a fresh connection and disposes that
    /// connection before returning.
    /// </summary>
    private readonly OblaVoRepository _repository;

    /// <summary>
    /// Fails fast with ArgumentNullException so no method ever has to check for a missing
    /// repository.
    /// </summary>
    public EquipamentosUiService(OblaVoRepository repository) => _repository = repository ?? throw new ArgumentNullException(nameof(repository));

    /// <summary>Lista os equipamentos, com a data da última limpeza e a validade (periodicidade em dias).</summary>
    public async Task<IReadOnlyList<EquipamentoUiModel>> ListarAsync(bool incluirInativos = false, CancellationToken cancellationToken = default)
    {
        // Awaited before opening the connection, as in every public method here, so the tables are
        // in place before the query runs.
        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await _repository.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var comando = connection.CreateCommand();
        // The subquery takes the latest InicioUtc among non-deleted cleanings. Dates are stored as
        // round-trip "O" strings of UTC instants, all with the same offset and fixed width, so
        // text MAX and ORDER BY match chronological order. When the flag is 0, only active rows
        // are returned. Active rows come first, then rows are sorted by name. The column order
        // must stay in sync with the indices in LerEquipamento.
        comando.CommandText = """
                              SELECT e."Id", e."Nome", e."Tipo", e."Marca", e."Modelo", e."NumeroSerie", e."RegistroAnvisa",
                                     e."PeriodicidadeDias", e."Ativo", e."Observacao", e."CriadoUtc", e."AtualizadoUtc",
                                     (SELECT MAX(l."InicioUtc") FROM "EquipamentoLimpeza" l
                                       WHERE l."IdEquipamento" = e."Id" AND l."Deletado" = 0) AS "UltimaLimpeza"
                                FROM "Equipamento" e
                               WHERE (@todos = 1 OR e."Ativo" = 1)
                               ORDER BY e."Ativo" DESC, e."Nome";
                              """;
        comando.Parameters.AddWithValue("@todos", incluirInativos ? 1 : 0);
        var lista = new List<EquipamentoUiModel>();
        await using var leitor = await comando.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await leitor.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            lista.Add(LerEquipamento(leitor));
        }

        return lista;
    }

    /// <summary>Cria ou atualiza um equipamento e devolve o id.</summary>
    public async Task<long> SalvarAsync(EquipamentoUiModel equipamento, CancellationToken cancellationToken = default)
    {
        // A null model throws ArgumentNullException. A null, empty or blank Nome throws before any
        // trimming or database access.
        ArgumentNullException.ThrowIfNull(equipamento);
        if (string.IsNullOrWhiteSpace(equipamento.Nome))
        {
            throw new InvalidOperationException("Informe o nome do equipamento.");
        }

        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await _repository.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var comando = connection.CreateCommand();
        // One timestamp is taken per save. On update it goes only to AtualizadoUtc, so CriadoUtc
        // is left untouched; on insert it goes only to CriadoUtc.
        var agora = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        // An Id greater than zero picks the update path. Zero or a negative Id inserts a new row.
        // An Id that matches no row updates nothing, yet it is still returned as if it were saved.
        if (equipamento.Id > 0)
        {
            comando.CommandText = """
                                  UPDATE "Equipamento" SET "Nome" = @nome, "Tipo" = @tipo, "Marca" = @marca, "Modelo" = @modelo,
                                         "NumeroSerie" = @serie, "RegistroAnvisa" = @anvisa, "PeriodicidadeDias" = @dias,
                                         "Ativo" = @ativo, "Observacao" = @observacao, "AtualizadoUtc" = @agora
                                   WHERE "Id" = @id;
                                  """;
            // Nome is trimmed. Optional text fields turn null into an empty string before
            // trimming, so these columns never receive NULL from this method.
            comando.Parameters.AddWithValue("@nome", equipamento.Nome.Trim());
            comando.Parameters.AddWithValue("@tipo", (equipamento.Tipo ?? string.Empty).Trim());
            comando.Parameters.AddWithValue("@marca", (equipamento.Marca ?? string.Empty).Trim());
            comando.Parameters.AddWithValue("@modelo", (equipamento.Modelo ?? string.Empty).Trim());
            comando.Parameters.AddWithValue("@serie", (equipamento.NumeroSerie ?? string.Empty).Trim());
            comando.Parameters.AddWithValue("@anvisa", (equipamento.RegistroAnvisa ?? string.Empty).Trim());
            // Period is clamped to 0..3650 days. For example, 5000 is stored as 3650 and -3 as 0.
            comando.Parameters.AddWithValue("@dias", Math.Clamp(equipamento.PeriodicidadeDias, 0, 3650));
            comando.Parameters.AddWithValue("@ativo", equipamento.Ativo ? 1 : 0);
            comando.Parameters.AddWithValue("@observacao", (equipamento.Observacao ?? string.Empty).Trim());
            comando.Parameters.AddWithValue("@agora", agora);
            comando.Parameters.AddWithValue("@id", equipamento.Id);
            await comando.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return equipamento.Id;
        }

        // last_insert_rowid() runs in the same batch and on the same connection as the INSERT, so
        // ExecuteScalarAsync returns the new row's Id.
        comando.CommandText = """
                              INSERT INTO "Equipamento"
                                  ("Nome", "Tipo", "Marca", "Modelo", "NumeroSerie", "RegistroAnvisa", "PeriodicidadeDias",
                                   "Ativo", "Observacao", "CriadoUtc")
                              VALUES (@nome, @tipo, @marca, @modelo, @serie, @anvisa, @dias, @ativo, @observacao, @agora);
                              SELECT last_insert_rowid();
                              """;
        comando.Parameters.AddWithValue("@nome", equipamento.Nome.Trim());
        comando.Parameters.AddWithValue("@tipo", (equipamento.Tipo ?? string.Empty).Trim());
        comando.Parameters.AddWithValue("@marca", (equipamento.Marca ?? string.Empty).Trim());
        comando.Parameters.AddWithValue("@modelo", (equipamento.Modelo ?? string.Empty).Trim());
        comando.Parameters.AddWithValue("@serie", (equipamento.NumeroSerie ?? string.Empty).Trim());
        comando.Parameters.AddWithValue("@anvisa", (equipamento.RegistroAnvisa ?? string.Empty).Trim());
        comando.Parameters.AddWithValue("@dias", Math.Clamp(equipamento.PeriodicidadeDias, 0, 3650));
        comando.Parameters.AddWithValue("@ativo", equipamento.Ativo ? 1 : 0);
        comando.Parameters.AddWithValue("@observacao", (equipamento.Observacao ?? string.Empty).Trim());
        comando.Parameters.AddWithValue("@agora", agora);
        var id = Convert.ToInt64(await comando.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);
        // Writes the new Id back to the caller's model, so saving the same object again takes the
        // update path instead of inserting a duplicate.
        equipamento.Id = id;
        return id;
    }

    /// <summary>Marca o equipamento como inativo. O registro não é apagado — o histórico de limpeza fica preservado.</summary>
    public async Task DesativarAsync(long idEquipamento, CancellationToken cancellationToken = default)
    {
        // Ids of zero or less return silently, without opening a connection.
        if (idEquipamento <= 0)
        {
            return;
        }

        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await _repository.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var comando = connection.CreateCommand();
        // Only Ativo and AtualizadoUtc change, so cleanings that point to this equipment remain
        // readable. ListarAsync without inactive rows no longer shows it.
        comando.CommandText = """UPDATE "Equipamento" SET "Ativo" = 0, "AtualizadoUtc" = @agora WHERE "Id" = @id;""";
        comando.Parameters.AddWithValue("@agora", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        comando.Parameters.AddWithValue("@id", idEquipamento);
        await comando.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Registra uma limpeza ou desinfecção. O vínculo com o procedimento é opcional — uma limpeza feita no fim
    /// do dia, sem paciente, também precisa ser registrada, e a regra da ANVISA vale do mesmo jeito.
    /// </summary>
    public async Task<long> RegistrarLimpezaAsync(
        long idEquipamento, long? idProcedimento, string tipo, string produto, string lote, string operador,
        string observacao = "", CancellationToken cancellationToken = default)
    {
        // Unlike the other id checks here, a missing equipment id throws, because the cleaning row
        // needs an owner.
        if (idEquipamento <= 0)
        {
            throw new InvalidOperationException("Escolha o equipamento da limpeza.");
        }

        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await _repository.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var comando = connection.CreateCommand();
        var agora = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        // InicioUtc and FimUtc both receive the same @inicio value, so a cleaning is recorded as a
        // single instant at the moment of saving. That instant becomes the equipment's last
        // cleaning in the listing queries.
        comando.CommandText = """
                              INSERT INTO "EquipamentoLimpeza"
                                  ("IdEquipamento", "IdProcedimento", "Tipo", "Produto", "Lote", "Operador", "InicioUtc",
                                   "FimUtc", "Observacao", "CriadoUtc", "Deletado")
                              VALUES (@equipamento, @procedimento, @tipo, @produto, @lote, @operador, @inicio, @inicio,
                                      @observacao, @agora, 0);
                              SELECT last_insert_rowid();
                              """;
        comando.Parameters.AddWithValue("@equipamento", idEquipamento);
        // A null procedure is written as DBNull, which leaves IdProcedimento NULL for cleanings
        // done without a procedure.
        comando.Parameters.AddWithValue("@procedimento", (object?)idProcedimento ?? DBNull.Value);
        // A blank type defaults to "desinfeccao". Other values are trimmed and lower-cased, so
        // "Limpeza " is stored as "limpeza".
        comando.Parameters.AddWithValue("@tipo", string.IsNullOrWhiteSpace(tipo) ? "desinfeccao" : tipo.Trim().ToLowerInvariant());
        comando.Parameters.AddWithValue("@produto", (produto ?? string.Empty).Trim());
        comando.Parameters.AddWithValue("@lote", (lote ?? string.Empty).Trim());
        comando.Parameters.AddWithValue("@operador", (operador ?? string.Empty).Trim());
        comando.Parameters.AddWithValue("@inicio", agora);
        comando.Parameters.AddWithValue("@observacao", (observacao ?? string.Empty).Trim());
        comando.Parameters.AddWithValue("@agora", agora);
        var id = Convert.ToInt64(await comando.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);
        // Only a positive procedure id is stamped. A zero or negative id is still stored in the
        // cleaning row, but no Procedimento row is marked. The stamp runs as a second command on
        // the same connection after the insert has completed.
        if (idProcedimento is > 0)
        {
            // Marca no procedimento que a limpeza foi registrada.
            await using var marca = connection.CreateCommand();
            // Uses the same timestamp as the cleaning's CriadoUtc and InicioUtc, so the
            // procedure's stamp and the cleaning row carry identical times.
            marca.CommandText = """UPDATE "Procedimento" SET "LimpezaRegistradaUtc" = @agora WHERE "IdProcedimento" = @id;""";
            marca.Parameters.AddWithValue("@agora", agora);
            marca.Parameters.AddWithValue("@id", idProcedimento.Value);
            await marca.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        return id;
    }

    /// <summary>Lista as limpezas registradas, da mais recente para a mais antiga.</summary>
    public async Task<IReadOnlyList<EquipamentoLimpezaUiModel>> ListarLimpezasAsync(
        long? idEquipamento = null, long? idProcedimento = null, int limite = 40, CancellationToken cancellationToken = default)
    {
        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await _repository.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var comando = connection.CreateCommand();
        // Zero acts as "no filter" for both ids, so null and 0 behave the same. The LEFT JOIN
        // keeps cleanings whose equipment row is missing, and COALESCE turns the missing name into
        // an empty string. Newest cleanings come first.
        comando.CommandText = """
                              SELECT l."Id", l."IdEquipamento", l."IdProcedimento", l."Tipo", l."Produto", l."Lote",
                                     l."Operador", l."InicioUtc", l."FimUtc", l."Observacao", COALESCE(e."Nome", '') AS "Equipamento"
                                FROM "EquipamentoLimpeza" l
                                LEFT JOIN "Equipamento" e ON e."Id" = l."IdEquipamento"
                               WHERE l."Deletado" = 0
                                 AND (@equipamento = 0 OR l."IdEquipamento" = @equipamento)
                                 AND (@procedimento = 0 OR l."IdProcedimento" = @procedimento)
                               ORDER BY l."InicioUtc" DESC
                               LIMIT @limite;
                              """;
        comando.Parameters.AddWithValue("@equipamento", idEquipamento ?? 0);
        comando.Parameters.AddWithValue("@procedimento", idProcedimento ?? 0);
        // Row limit is clamped to 1..500. For example, 0 returns at most 1 row and 1000 at most
        // 500.
        comando.Parameters.AddWithValue("@limite", Math.Clamp(limite, 1, 500));
        var lista = new List<EquipamentoLimpezaUiModel>();
        await using var leitor = await comando.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await leitor.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            lista.Add(new EquipamentoLimpezaUiModel
            {
                Id = leitor.GetInt64(0),
                IdEquipamento = leitor.GetInt64(1),
                IdProcedimento = leitor.IsDBNull(2) ? null : leitor.GetInt64(2),
                Tipo = leitor.GetString(3),
                Produto = LerTexto(leitor, 4),
                Lote = LerTexto(leitor, 5),
                Operador = LerTexto(leitor, 6),
                InicioUtc = LerData(leitor, 7),
                FimUtc = LerData(leitor, 8),
                Observacao = LerTexto(leitor, 9),
                NomeEquipamento = LerTexto(leitor, 10),
            });
        }

        return lista;
    }

    /// <summary>
    /// Soft delete: it sets Deletado, so the row disappears from ListarLimpezasAsync and from the
    /// last-cleaning subqueries. Removing the newest cleaning makes the previous one count as the
    /// last, which can make the equipment due again. Ids of zero or less return silently.
    /// </summary>
    public async Task RemoverLimpezaAsync(long idLimpeza, CancellationToken cancellationToken = default)
    {
        if (idLimpeza <= 0)
        {
            return;
        }

        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await _repository.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var comando = connection.CreateCommand();
        comando.CommandText = """UPDATE "EquipamentoLimpeza" SET "Deletado" = 1 WHERE "Id" = @id;""";
        comando.Parameters.AddWithValue("@id", idLimpeza);
        await comando.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Liga um procedimento a um equipamento (o gerador usado na sessão).</summary>
    public async Task DefinirEquipamentoDoProcedimentoAsync(long idProcedimento, long? idEquipamento, CancellationToken cancellationToken = default)
    {
        if (idProcedimento <= 0)
        {
            return;
        }

        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await _repository.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var comando = connection.CreateCommand();
        comando.CommandText = """UPDATE "Procedimento" SET "IdEquipamento" = @equipamento WHERE "IdProcedimento" = @id;""";
        // Passing null writes NULL, which unlinks the procedure from any equipment.
        comando.Parameters.AddWithValue("@equipamento", (object?)idEquipamento ?? DBNull.Value);
        comando.Parameters.AddWithValue("@id", idProcedimento);
        await comando.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>O equipamento usado em um procedimento, se houver — e a data da última limpeza dele.</summary>
    public async Task<EquipamentoUiModel?> ObterEquipamentoDoProcedimentoAsync(long idProcedimento, CancellationToken cancellationToken = default)
    {
        if (idProcedimento <= 0)
        {
            return null;
        }

        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await _repository.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var comando = connection.CreateCommand();
        // The inner JOIN returns no row when the procedure does not exist, has no equipment, or
        // points to an Id missing from Equipamento. Each of these cases gives null. Inactive
        // equipment is still returned here. The column list matches ListarAsync, so LerEquipamento
        // can read it.
        comando.CommandText = """
                              SELECT e."Id", e."Nome", e."Tipo", e."Marca", e."Modelo", e."NumeroSerie", e."RegistroAnvisa",
                                     e."PeriodicidadeDias", e."Ativo", e."Observacao", e."CriadoUtc", e."AtualizadoUtc",
                                     (SELECT MAX(l."InicioUtc") FROM "EquipamentoLimpeza" l
                                       WHERE l."IdEquipamento" = e."Id" AND l."Deletado" = 0) AS "UltimaLimpeza"
                                FROM "Procedimento" p
                                JOIN "Equipamento" e ON e."Id" = p."IdEquipamento"
                               WHERE p."IdProcedimento" = @id;
                              """;
        comando.Parameters.AddWithValue("@id", idProcedimento);
        await using var leitor = await comando.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        return await leitor.ReadAsync(cancellationToken).ConfigureAwait(false) ? LerEquipamento(leitor) : null;
    }

    /// <summary>Os equipamentos ativos com a limpeza vencida ou sem nenhuma limpeza registrada.</summary>
    public async Task<IReadOnlyList<EquipamentoUiModel>> ListarComLimpezaVencidaAsync(CancellationToken cancellationToken = default)
    {
        // Reuses ListarAsync with inactive rows excluded, so only active equipment is checked. The
        // filter keeps rows whose model reports Vencida, and rows that have never had a
        // non-deleted cleaning.
        var lista = await ListarAsync(false, cancellationToken).ConfigureAwait(false);
        return lista.Where(item => item.Vencida || item.UltimaLimpezaUtc is null).ToList();
    }

    /// <summary>
    /// Reads by column position 0..12 in the order of both equipment SELECTs. Nome is read without
    /// a NULL check, and the integers come back from SQLite as Int64. The period is narrowed to
    /// int, and Ativo is true for any non-zero value.
    /// </summary>
    private static EquipamentoUiModel LerEquipamento(SqliteDataReader leitor) => new()
    {
        Id = leitor.GetInt64(0),
        Nome = leitor.GetString(1),
        Tipo = LerTexto(leitor, 2),
        Marca = LerTexto(leitor, 3),
        Modelo = LerTexto(leitor, 4),
        NumeroSerie = LerTexto(leitor, 5),
        RegistroAnvisa = LerTexto(leitor, 6),
        PeriodicidadeDias = (int)leitor.GetInt64(7),
        Ativo = leitor.GetInt64(8) != 0,
        Observacao = LerTexto(leitor, 9),
        CriadoUtc = LerData(leitor, 10),
        AtualizadoUtc = LerData(leitor, 11),
        UltimaLimpezaUtc = LerData(leitor, 12),
    };

    /// <summary>
    /// Turns NULL text columns into an empty string, which matches the empty strings the save
    /// methods write for missing text.
    /// </summary>
    private static string LerTexto(SqliteDataReader leitor, int indice) => leitor.IsDBNull(indice) ? string.Empty : leitor.GetString(indice);

    /// <summary>
    /// NULL and text that fails to parse both give null, so a damaged date shows up as "no date"
    /// instead of throwing. RoundtripKind keeps the offset written by the "O" format.
    /// </summary>
    private static DateTimeOffset? LerData(SqliteDataReader leitor, int indice)
        => leitor.IsDBNull(indice) ? null : DateTimeOffset.TryParse(leitor.GetString(indice), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var valor) ? valor : null;
}
