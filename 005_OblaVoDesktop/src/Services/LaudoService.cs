/*
 * Stores and reads report data in the local SQLite database: reusable templates and phrases
 * (LaudoModelo rows told apart by Tipo "M" or "F"), one report per procedure, material-tracking
 * rows per report, and voice-correction pairs. Templates arrive from three sources that share one
 * upsert keyed on Nome and Tipo: a JSON seed beside the executable, a library file, and a cloud
 * package. A non-empty Semente marks a row as owned by such a source; user saves, edits and
 * deletions set it to '', which stops later imports from overwriting or reviving that row. Methods
 * that run SQL await the repository's InitializeAsync after their argument checks and open a fresh
 * connection per call. Static helpers fill placeholders, suggest titles and summarize a report
 * without touching the database.
 */
namespace OblaVo.Desktop.Services
{
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using OblaVo.Core.Storage;
using OblaVo.Desktop.Models;

/// <summary>
/// Laudo: modelos (mascara + frase), registro do laudo por procedimento e correcao por voz.
/// </summary>
public sealed class LaudoService
{
    /// <summary>
    /// Relative seed path written with '/' separators; GarantirBibliotecaAsync swaps them for the
    /// platform separator and roots the path at the application base directory.
    /// </summary>
    private const string ArquivoSemente = "Assets/Laudo/modelos.json";
    /// <summary>
    /// pt-BR culture for user-facing text: the row count in the seed result message and the
    /// dd/MM/yyyy dates that AplicarPlaceholders inserts.
    /// </summary>
    private static readonly CultureInfo Brasileira = CultureInfo.GetCultureInfo("pt-BR");

    private readonly OblaVoRepository _repository;
    private readonly OblaVoPaths _paths;

    public LaudoService(OblaVoRepository repository, OblaVoPaths paths)
    {
        // Both dependencies are required, so a null argument fails here at construction rather
        // than at the first database call.
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
    }

    /// <summary>
    /// Garante que a biblioteca embutida esta no banco.
    /// </summary>
    public async Task<string> GarantirBibliotecaAsync(CancellationToken cancellationToken = default)
    {
        // Loads the seed JSON once per seed version and upserts it into LaudoModelo and
        // LaudoCorrecaoVoz in one transaction. The returned string tells the caller which path was
        // taken: "sem semente" for no file, "semente ilegivel" for a read or parse failure,
        // "semente vazia" for no models and no phrases, "biblioteca atual" when this version is
        // already present, or a count of changed template rows.
        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
        var caminhoCompleto = Path.Combine(AppContext.BaseDirectory, ArquivoSemente.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(caminhoCompleto))
        {
            // A missing seed file is not an error; the library in the database stays as it is.
            return "sem semente";
        }

        SementeLaudo semente;
        try
        {
            var texto = await File.ReadAllTextAsync(caminhoCompleto, cancellationToken).ConfigureAwait(false);
            // Property matching ignores case, so "modelos" and "Modelos" both fill SementeLaudo; a
            // JSON literal null yields an empty seed, which then ends at "semente vazia".
            semente = JsonSerializer.Deserialize<SementeLaudo>(
                texto,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new SementeLaudo();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only I/O, permission and JSON errors become a status string; any other exception,
            // cancellation included, propagates to the caller.
            return "semente ilegivel";
        }

        // A seed holding only voice corrections counts as empty here, so those corrections are not
        // applied either.
        if (semente.Modelos.Count == 0 && semente.Frases.Count == 0)
        {
            return "semente vazia";
        }

        await using var connection = await _repository.Database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var comandoExiste = connection.CreateCommand();
        // If any template row already carries this seed version in Semente, the seed was applied
        // before and nothing is written. Rows the user saved carry '' and rows from a file or
        // cloud import carry a prefixed value, so neither counts. When no row carries the version
        // any more, for example after every seeded row was edited, deleted or replaced by an
        // import, the next call applies the seed again, subject to the upsert guard below.
        comandoExiste.CommandText =
            "SELECT COUNT(*) FROM \"LaudoModelo\" WHERE \"Semente\" = @versao;";
        comandoExiste.Parameters.AddWithValue("@versao", semente.Versao ?? string.Empty);
        // COUNT(*) comes back as a 64-bit integer; the invariant-culture conversion narrows it to
        // int.
        var existe = Convert.ToInt32(
            await comandoExiste.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
            CultureInfo.InvariantCulture);
        if (existe > 0)
        {
            return "biblioteca atual";
        }

        // One round-trip ("O") UTC timestamp is shared by every row of this run, so all rows the
        // run inserts get identical CriadoUtc and AtualizadoUtc values.
        var agora = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);

        // The transaction makes the seed all-or-nothing: an exception on any row rolls back every
        // row already written in this run.
        await using var transacao = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Sums the affected-row counts from ExecuteNonQuery; an upsert blocked by the WHERE guard
        // reports 0, so user-owned rows do not add to the total.
        var aplicados = 0;
        try
        {
            // Models keep their own Tipo, normalised to "M" or "F", while every Frases entry is
            // forced to "F". Both lists then run through one loop, models first. Example: a
            // Modelos entry with Tipo "f" is stored as "F", and one with Tipo null is stored as
            // "M".
            var todos = semente.Modelos
                .Select(modelo => (modelo, Tipo: NormalizarTipo(modelo.Tipo)))
                .Concat(semente.Frases.Select(frase => (modelo: frase, Tipo: "F")));

            foreach (var item in todos)
            {
                var modelo = item.modelo;
                // Entries without a name are skipped because Nome is half of the conflict key.
                if (string.IsNullOrWhiteSpace(modelo.Nome))
                {
                    continue;
                }

                await using var comando = connection.CreateCommand();
                // Microsoft.Data.Sqlite requires a command that runs while its connection has an
                // open transaction to carry that transaction. Without this assignment the command
                // would throw instead of joining the batch.
                comando.Transaction = (SqliteTransaction)transacao;
                // ON CONFLICT("Nome", "Tipo") needs a unique constraint over those two columns. On
                // conflict the row's content is replaced and the row is reactivated, but only when
                // the existing row's Semente is non-empty, so rows saved, edited or deleted by the
                // user keep their state. Uso, Favorito and CriadoUtc of an existing row are not
                // touched.
                comando.CommandText = """
INSERT INTO "LaudoModelo"
    ("Nome", "Tipo", "Categoria", "TipoExame", "Secao", "Conteudo", "Indicacao", "Tecnica",
     "Achados", "Conclusao", "Recomendacoes", "Ativo", "Uso", "Semente", "CriadoUtc", "AtualizadoUtc")
VALUES
    (@nome, @tipo, @categoria, @tipoExame, @secao, @conteudo, @indicacao, @tecnica,
     @achados, @conclusao, @recomendacoes, 1, 0, @semente, @criado, @criado)
ON CONFLICT("Nome", "Tipo") DO UPDATE SET
    "Categoria" = excluded."Categoria",
    "TipoExame" = excluded."TipoExame",
    "Secao" = excluded."Secao",
    "Conteudo" = excluded."Conteudo",
    "Indicacao" = excluded."Indicacao",
    "Tecnica" = excluded."Tecnica",
    "Achados" = excluded."Achados",
    "Conclusao" = excluded."Conclusao",
    "Recomendacoes" = excluded."Recomendacoes",
    "Ativo" = 1,
    "Semente" = excluded."Semente",
    "AtualizadoUtc" = excluded."AtualizadoUtc"
WHERE "LaudoModelo"."Semente" <> '';
""";
                // Trimming makes a name with surrounding spaces and the same name without them hit
                // the same (Nome, Tipo) key.
                comando.Parameters.AddWithValue("@nome", modelo.Nome.Trim());
                comando.Parameters.AddWithValue("@tipo", item.Tipo);
                comando.Parameters.AddWithValue("@categoria", modelo.Categoria ?? string.Empty);
                comando.Parameters.AddWithValue("@tipoExame", modelo.TipoExame ?? string.Empty);
                comando.Parameters.AddWithValue("@secao", modelo.Secao ?? string.Empty);
                comando.Parameters.AddWithValue("@conteudo", modelo.Conteudo ?? string.Empty);
                comando.Parameters.AddWithValue("@indicacao", modelo.Indicacao ?? string.Empty);
                comando.Parameters.AddWithValue("@tecnica", modelo.Tecnica ?? string.Empty);
                comando.Parameters.AddWithValue("@achados", modelo.Achados ?? string.Empty);
                comando.Parameters.AddWithValue("@conclusao", modelo.Conclusao ?? string.Empty);
                comando.Parameters.AddWithValue("@recomendacoes", modelo.Recomendacoes ?? string.Empty);
                // Every seeded row records the seed version, which is the value the version check
                // near the top of this method looks for on the next call.
                comando.Parameters.AddWithValue("@semente", semente.Versao ?? string.Empty);
                comando.Parameters.AddWithValue("@criado", agora);
                aplicados += await comando.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            foreach (var correcao in semente.CorrecoesVoz)
            {
                // Pairs with a blank De or Para are skipped, and both sides are trimmed before
                // storage.
                if (string.IsNullOrWhiteSpace(correcao.De) || string.IsNullOrWhiteSpace(correcao.Para))
                {
                    continue;
                }

                await using var comando = connection.CreateCommand();
                comando.Transaction = (SqliteTransaction)transacao;
                // DO NOTHING keeps any correction already stored for that source text, including
                // its Para, Ativo flag and Aplicado counter, so the seed never overrides a user's
                // correction. The cloud import in ImportarBibliotecaAsync updates instead.
                comando.CommandText = """
INSERT INTO "LaudoCorrecaoVoz" ("De", "Para", "Ativo", "Aplicado", "CriadoUtc")
VALUES (@de, @para, 1, 0, @criado)
ON CONFLICT("De") DO NOTHING;
""";
                comando.Parameters.AddWithValue("@de", correcao.De.Trim());
                comando.Parameters.AddWithValue("@para", correcao.Para.Trim());
                comando.Parameters.AddWithValue("@criado", agora);
                await comando.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            await transacao.CommitAsync(cancellationToken).ConfigureAwait(false);
            // The message counts template and phrase rows only; corrections are not included.
            return $"{aplicados.ToString(Brasileira)} itens de biblioteca aplicados";
        }
        catch
        {
            // The catch has no filter, so a cancellation or SQL error also undoes the whole run
            // before the original exception is rethrown to the caller.
            await transacao.RollbackAsync(cancellationToken).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Any Tipo other than "F" in either letter case, including null and blank, becomes "M": "f"
    /// gives "F", "x" gives "M".
    /// </summary>
    private static string NormalizarTipo(string? tipo) =>
        string.Equals(tipo, "F", StringComparison.OrdinalIgnoreCase)
            ? "F"
            : "M";

    /// <summary>
    /// Returns active rows of one kind, templates when somenteFrases is false and phrases when
    /// true, optionally filtered by a substring of Nome, Categoria or TipoExame. Favorites come
    /// first, then the most used, then category and name, with at most 400 rows returned.
    /// </summary>
    public async Task<IReadOnlyList<LaudoModelo>> ListarModelosAsync(
        string? busca,
        bool somenteFrases,
        CancellationToken cancellationToken = default)
    {
        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);

        await using var connection = await _repository.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var comando = connection.CreateCommand();
        // A null or blank search becomes '', and the @busca = '' test in the SQL then disables the
        // filter.
        var filtro = (busca ?? string.Empty).Trim();
        // SQLite LIKE ignores case only for ASCII letters, so accented letters must match in the
        // same case; % and _ typed by the user act as LIKE wildcards.
        comando.CommandText = """
SELECT "Id", "Nome", "Tipo", "Categoria", "TipoExame", "Secao", "Conteudo", "Indicacao",
       "Tecnica", "Achados", "Conclusao", "Recomendacoes", "Ativo", "Uso", "Semente", "Favorito"
  FROM "LaudoModelo"
 WHERE "Ativo" = 1
   AND "Tipo" = @tipo
   AND (@busca = '' OR "Nome" LIKE @like OR "Categoria" LIKE @like OR "TipoExame" LIKE @like)
 ORDER BY "Favorito" DESC, "Uso" DESC, "Categoria", "Nome"
 LIMIT 400;
""";
        comando.Parameters.AddWithValue("@tipo", somenteFrases ? "F" : "M");
        comando.Parameters.AddWithValue("@busca", filtro);
        // Example: the search "mama" becomes the pattern "%mama%", matching that text anywhere in
        // the three columns.
        comando.Parameters.AddWithValue("@like", "%" + filtro + "%");

        var lista = new List<LaudoModelo>();
        await using var leitor = await comando.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await leitor.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            lista.Add(LerModelo(leitor));
        }

        return lista;
    }

    /// <summary>
    /// Maps a row by position, so it fits only SELECTs that list these sixteen columns in exactly
    /// this order, as ListarModelosAsync and ListarBibliotecaCompletaAsync do. GetString throws on
    /// NULL, so the text columns must never hold NULL; every template insert in this class writes
    /// '' in place of null. Integer flags become bool by testing for non-zero.
    /// </summary>
    private static LaudoModelo LerModelo(SqliteDataReader leitor) => new()
    {
        Id = leitor.GetInt64(0),
        Nome = leitor.GetString(1),
        Tipo = leitor.GetString(2),
        Categoria = leitor.GetString(3),
        TipoExame = leitor.GetString(4),
        Secao = leitor.GetString(5),
        Conteudo = leitor.GetString(6),
        Indicacao = leitor.GetString(7),
        Tecnica = leitor.GetString(8),
        Achados = leitor.GetString(9),
        Conclusao = leitor.GetString(10),
        Recomendacoes = leitor.GetString(11),
        Ativo = leitor.GetInt64(12) != 0,
        Uso = (int)leitor.GetInt64(13),
        Semente = leitor.GetString(14),
        Favorito = leitor.GetInt64(15) != 0,
    };

    /// <summary>
    /// Saves a user template or phrase and returns its Id, or 0 when the name is blank. Both paths
    /// set Semente to '', which takes the row out of later seed and cloud updates. The trimmed name
    /// and the kind from EhFrase form the key used when no Id is given.
    /// </summary>
    public async Task<long> SalvarModeloAsync(LaudoModelo modelo, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(modelo);
        var nome = (modelo.Nome ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(nome))
        {
            return 0;
        }

        var tipo = modelo.EhFrase ? "F" : "M";
        var agora = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);

        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await _repository.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);

        // With a positive Id the row is updated in place, Nome and Tipo included; if the new pair
        // already belongs to another row, the unique key rejects the update and the exception
        // propagates.
        if (modelo.Id > 0)
        {
            await using var comando = connection.CreateCommand();
            comando.CommandText = """
UPDATE "LaudoModelo" SET
    "Nome" = @nome, "Tipo" = @tipo, "Categoria" = @categoria, "TipoExame" = @tipoExame,
    "Secao" = @secao, "Conteudo" = @conteudo, "Indicacao" = @indicacao, "Tecnica" = @tecnica,
    "Achados" = @achados, "Conclusao" = @conclusao, "Recomendacoes" = @recomendacoes,
    "Ativo" = @ativo, "Favorito" = @favorito, "Semente" = '', "AtualizadoUtc" = @agora
  WHERE "Id" = @id;
""";
            AdicionarParametros(comando, modelo, nome, tipo, agora);
            comando.Parameters.AddWithValue("@id", modelo.Id);
            await comando.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            // The incoming Id is returned as is, because the affected-row count is not read.
            return modelo.Id;
        }

        await using var insercao = connection.CreateCommand();
        // Without an Id, saving a name and kind that already exist updates that row instead of
        // adding a second one, so re-saving a seeded template under its own name turns it into a
        // user-owned row with Semente ''. Uso keeps its old value on conflict.
        insercao.CommandText = """
INSERT INTO "LaudoModelo"
    ("Nome", "Tipo", "Categoria", "TipoExame", "Secao", "Conteudo", "Indicacao", "Tecnica",
     "Achados", "Conclusao", "Recomendacoes", "Ativo", "Uso", "Semente", "Favorito",
     "CriadoUtc", "AtualizadoUtc")
VALUES
    (@nome, @tipo, @categoria, @tipoExame, @secao, @conteudo, @indicacao, @tecnica,
     @achados, @conclusao, @recomendacoes, @ativo, 0, '', @favorito, @agora, @agora)
ON CONFLICT("Nome", "Tipo") DO UPDATE SET
    "Categoria" = excluded."Categoria",
    "TipoExame" = excluded."TipoExame",
    "Secao" = excluded."Secao",
    "Conteudo" = excluded."Conteudo",
    "Indicacao" = excluded."Indicacao",
    "Tecnica" = excluded."Tecnica",
    "Achados" = excluded."Achados",
    "Conclusao" = excluded."Conclusao",
    "Recomendacoes" = excluded."Recomendacoes",
    "Ativo" = excluded."Ativo",
    "Favorito" = excluded."Favorito",
    "Semente" = '',
    "AtualizadoUtc" = excluded."AtualizadoUtc";
""";
        AdicionarParametros(insercao, modelo, nome, tipo, agora);
        await insercao.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

        // The Id is read back by Nome and Tipo because the upsert may have updated an existing
        // row, and in SQLite an upsert that updates does not set last_insert_rowid to that row.
        await using var busca = connection.CreateCommand();
        busca.CommandText = "SELECT \"Id\" FROM \"LaudoModelo\" WHERE \"Nome\" = @nome AND \"Tipo\" = @tipo LIMIT 1;";
        busca.Parameters.AddWithValue("@nome", nome);
        busca.Parameters.AddWithValue("@tipo", tipo);
        var valor = await busca.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // No matching row, which would need a concurrent delete, gives 0.
        return valor is null or DBNull ? 0 : Convert.ToInt64(valor, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Soft delete: the row stays with Ativo 0, so both listings skip it. Clearing Semente matters,
    /// because otherwise the next seed or cloud upsert of the same name and kind would set Ativo
    /// back to 1. Returns true only when a row with that Id existed.
    /// </summary>
    public async Task<bool> ExcluirModeloAsync(long idModelo, CancellationToken cancellationToken = default)
    {
        if (idModelo <= 0)
        {
            return false;
        }

        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await _repository.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var comando = connection.CreateCommand();
        comando.CommandText = """
UPDATE "LaudoModelo" SET "Ativo" = 0, "Semente" = '',
       "AtualizadoUtc" = @agora
 WHERE "Id" = @id;
""";
        comando.Parameters.AddWithValue("@id", idModelo);
        comando.Parameters.AddWithValue("@agora", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        var linhas = await comando.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        return linhas > 0;
    }

    /// <summary>
    /// Shared by the update and the insert in SalvarModeloAsync, which use the same parameter
    /// names. Categoria, TipoExame and Secao are trimmed, while the long text fields are stored
    /// exactly as typed so their leading spaces and line breaks survive.
    /// </summary>
    private static void AdicionarParametros(
        SqliteCommand comando,
        LaudoModelo modelo,
        string nome,
        string tipo,
        string agora)
    {
        comando.Parameters.AddWithValue("@nome", nome);
        comando.Parameters.AddWithValue("@tipo", tipo);
        comando.Parameters.AddWithValue("@categoria", (modelo.Categoria ?? string.Empty).Trim());
        comando.Parameters.AddWithValue("@tipoExame", (modelo.TipoExame ?? string.Empty).Trim());
        comando.Parameters.AddWithValue("@secao", (modelo.Secao ?? string.Empty).Trim());
        comando.Parameters.AddWithValue("@conteudo", modelo.Conteudo ?? string.Empty);
        comando.Parameters.AddWithValue("@indicacao", modelo.Indicacao ?? string.Empty);
        comando.Parameters.AddWithValue("@tecnica", modelo.Tecnica ?? string.Empty);
        comando.Parameters.AddWithValue("@achados", modelo.Achados ?? string.Empty);
        comando.Parameters.AddWithValue("@conclusao", modelo.Conclusao ?? string.Empty);
        comando.Parameters.AddWithValue("@recomendacoes", modelo.Recomendacoes ?? string.Empty);
        // Booleans are stored as the integers 0 and 1, the form LerModelo reads back with its
        // non-zero test.
        comando.Parameters.AddWithValue("@ativo", modelo.Ativo ? 1 : 0);
        comando.Parameters.AddWithValue("@favorito", modelo.Favorito ? 1 : 0);
        comando.Parameters.AddWithValue("@agora", agora);
    }

    /// <summary>
    /// Adds one to the usage counter that ListarModelosAsync sorts by; ids of zero or less return
    /// at once, and an unknown id changes no row.
    /// </summary>
    public async Task RegistrarUsoModeloAsync(long idModelo, CancellationToken cancellationToken = default)
    {
        if (idModelo <= 0)
        {
            return;
        }

        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await _repository.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var comando = connection.CreateCommand();
        comando.CommandText = "UPDATE \"LaudoModelo\" SET \"Uso\" = \"Uso\" + 1 WHERE \"Id\" = @id;";
        comando.Parameters.AddWithValue("@id", idModelo);
        await comando.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sets or clears the favorite flag that puts a row first in both listings; unlike
    /// SalvarModeloAsync it leaves Semente and AtualizadoUtc untouched.
    /// </summary>
    public async Task MarcarFavoritoAsync(long idModelo, bool favorito, CancellationToken cancellationToken = default)
    {
        if (idModelo <= 0)
        {
            return;
        }

        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await _repository.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var comando = connection.CreateCommand();
        comando.CommandText = "UPDATE \"LaudoModelo\" SET \"Favorito\" = @favorito WHERE \"Id\" = @id;";
        comando.Parameters.AddWithValue("@favorito", favorito ? 1 : 0);
        comando.Parameters.AddWithValue("@id", idModelo);
        await comando.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Passes an image's report settings (include flag, order, caption) to the repository and
    /// returns its result; returns false without touching the database when either id is zero or
    /// negative.
    /// </summary>
    public async Task<bool> SalvarApresentacaoImagemAsync(
        long idProcedimento,
        long idImagem,
        bool incluirNoLaudo,
        int? ordem,
        string? legenda,
        CancellationToken cancellationToken = default)
    {
        if (idProcedimento <= 0 || idImagem <= 0)
        {
            return false;
        }

        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
        return await _repository.UpdateImagePresentationAsync(
            idProcedimento,
            idImagem,
            incluirNoLaudo,
            ordem,
            legenda,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Loads the report of a procedure, or null when none exists. Nullable text columns come back
    /// as '' through LerTexto and dates as null through LerData; Existe is set to true so callers
    /// can tell a stored report from a new blank one.
    /// </summary>
    public async Task<LaudoRegistro?> ObterLaudoAsync(long idProcedimento, CancellationToken cancellationToken = default)
    {
        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);

        await using var connection = await _repository.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var comando = connection.CreateCommand();
        // Without ORDER BY, LIMIT 1 returns whichever row SQLite finds first; SalvarLaudoAsync
        // looks up the same row before writing, so saves through it do not add a second report for
        // the procedure.
        comando.CommandText = """
SELECT "Id", "IdProcedimento", "Status", "Titulo", "Indicacao", "Tecnica", "Achados", "Conclusao",
       "Recomendacoes", "Observacoes", "ProfissionalNome", "ProfissionalCRM", "IdModelo", "Versao",
       "CriadoUtc", "AtualizadoUtc", "FinalizadoUtc", "EntregueUtc", "VisualizadoUtc", "PdfArquivo",
       "EnviadoNuvemUtc", "IdRemoto", "AssinadoUtc", "AssinaturaTitular", "AssinaturaEmissor",
       "AssinaturaThumbprint"
  FROM "Laudo" WHERE "IdProcedimento" = @id LIMIT 1;
""";
        comando.Parameters.AddWithValue("@id", idProcedimento);

        await using var leitor = await comando.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        if (!await leitor.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        // Columns are read by position and must follow the SELECT order above; Id, IdProcedimento,
        // Status and Versao are read without a NULL check.
        return new LaudoRegistro
        {
            Id = leitor.GetInt64(0),
            IdProcedimento = leitor.GetInt64(1),
            Status = leitor.GetString(2),
            Titulo = LerTexto(leitor, 3),
            Indicacao = LerTexto(leitor, 4),
            Tecnica = LerTexto(leitor, 5),
            Achados = LerTexto(leitor, 6),
            Conclusao = LerTexto(leitor, 7),
            Recomendacoes = LerTexto(leitor, 8),
            Observacoes = LerTexto(leitor, 9),
            ProfissionalNome = LerTexto(leitor, 10),
            ProfissionalCRM = LerTexto(leitor, 11),
            IdModelo = leitor.IsDBNull(12) ? null : leitor.GetInt64(12),
            Versao = (int)leitor.GetInt64(13),
            CriadoUtc = LerData(leitor, 14),
            AtualizadoUtc = LerData(leitor, 15),
            FinalizadoUtc = LerData(leitor, 16),
            EntregueUtc = LerData(leitor, 17),
            VisualizadoUtc = LerData(leitor, 18),
            PdfArquivo = LerTexto(leitor, 19),
            EnviadoNuvemUtc = LerData(leitor, 20),
            IdRemoto = leitor.IsDBNull(21) ? null : leitor.GetInt64(21),
            AssinadoUtc = LerData(leitor, 22),
            AssinaturaTitular = LerTexto(leitor, 23),
            AssinaturaEmissor = LerTexto(leitor, 24),
            AssinaturaThumbprint = LerTexto(leitor, 25),
            Existe = true,
        };
    }

    /// <summary>
    /// Creates or updates the report of laudo.IdProcedimento and returns its Id, also writing it
    /// into laudo.Id and setting Existe. Throws when the report is not tied to a procedure.
    /// </summary>
    public async Task<long> SalvarLaudoAsync(LaudoRegistro laudo, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(laudo);
        if (laudo.IdProcedimento <= 0)
        {
            throw new InvalidOperationException("O laudo precisa estar ligado a um procedimento.");
        }

        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await _repository.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var agora = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);

        // Decide update x insert pela linha existente do procedimento, nao pelo Id do formulario.
        await using (var busca = connection.CreateCommand())
        {
            busca.CommandText = "SELECT \"Id\" FROM \"Laudo\" WHERE \"IdProcedimento\" = @id LIMIT 1;";
            busca.Parameters.AddWithValue("@id", laudo.IdProcedimento);
            var existente = await busca.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            if (existente is not null and not DBNull)
            {
                laudo.Id = Convert.ToInt64(existente, CultureInfo.InvariantCulture);
            }
        }

        await using var comando = connection.CreateCommand();
        // On update Versao rises by one on every save, and FinalizadoUtc is stamped only the first
        // time the status is 'finalizado', 'entregue' or 'visualizado'; moving back to draft and
        // finishing again keeps the first date.
        if (laudo.Id > 0)
        {
            comando.CommandText = """
UPDATE "Laudo" SET
    "Status" = @status, "Titulo" = @titulo, "Indicacao" = @indicacao, "Tecnica" = @tecnica,
    "Achados" = @achados, "Conclusao" = @conclusao, "Recomendacoes" = @recomendacoes,
    "Observacoes" = @observacoes, "ProfissionalNome" = @profissional, "ProfissionalCRM" = @crm,
    "IdModelo" = @modelo, "AtualizadoUtc" = @agora,
    "FinalizadoUtc" = CASE WHEN @status IN ('finalizado','entregue','visualizado') AND "FinalizadoUtc" IS NULL
                           THEN @agora ELSE "FinalizadoUtc" END,
    "Versao" = "Versao" + 1
  WHERE "Id" = @id;
""";
        }
        else
        {
            // An insert starts Versao at 1 and stamps FinalizadoUtc only when the report is saved
            // directly in a finished status. The trailing SELECT last_insert_rowid() in the same
            // command supplies the new Id through ExecuteScalar.
            comando.CommandText = """
INSERT INTO "Laudo"
    ("IdProcedimento", "Status", "Titulo", "Indicacao", "Tecnica", "Achados", "Conclusao",
     "Recomendacoes", "Observacoes", "ProfissionalNome", "ProfissionalCRM", "IdModelo", "Versao",
     "CriadoUtc", "AtualizadoUtc", "FinalizadoUtc")
VALUES
    (@procedimento, @status, @titulo, @indicacao, @tecnica, @achados, @conclusao,
     @recomendacoes, @observacoes, @profissional, @crm, @modelo, 1,
     @agora, @agora,
     CASE WHEN @status IN ('finalizado','entregue','visualizado') THEN @agora ELSE NULL END);
SELECT last_insert_rowid();
""";
            comando.Parameters.AddWithValue("@procedimento", laudo.IdProcedimento);
        }

        // A blank status becomes "rascunho"; any other value is trimmed and lowercased, so "
        // Finalizado " matches 'finalizado' in the SQL lists above.
        comando.Parameters.AddWithValue("@status", string.IsNullOrWhiteSpace(laudo.Status) ? "rascunho" : laudo.Status.Trim().ToLowerInvariant());
        comando.Parameters.AddWithValue("@titulo", laudo.Titulo ?? string.Empty);
        comando.Parameters.AddWithValue("@indicacao", laudo.Indicacao ?? string.Empty);
        comando.Parameters.AddWithValue("@tecnica", laudo.Tecnica ?? string.Empty);
        comando.Parameters.AddWithValue("@achados", laudo.Achados ?? string.Empty);
        comando.Parameters.AddWithValue("@conclusao", laudo.Conclusao ?? string.Empty);
        comando.Parameters.AddWithValue("@recomendacoes", laudo.Recomendacoes ?? string.Empty);
        comando.Parameters.AddWithValue("@observacoes", laudo.Observacoes ?? string.Empty);
        comando.Parameters.AddWithValue("@profissional", laudo.ProfissionalNome ?? string.Empty);
        comando.Parameters.AddWithValue("@crm", laudo.ProfissionalCRM ?? string.Empty);
        // A missing template id is stored as SQL NULL, which ObterLaudoAsync reads back as null.
        comando.Parameters.AddWithValue("@modelo", (object?)laudo.IdModelo ?? DBNull.Value);
        comando.Parameters.AddWithValue("@agora", agora);

        if (laudo.Id > 0)
        {
            comando.Parameters.AddWithValue("@id", laudo.Id);
            await comando.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        else
        {
            var valor = await comando.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            // Only the insert path reaches here, and its scalar is the id returned by
            // last_insert_rowid().
            laudo.Id = Convert.ToInt64(valor, CultureInfo.InvariantCulture);
        }

        laudo.Existe = true;
        return laudo.Id;
    }

    /// <summary>
    /// Records the generated PDF path on the report and returns it; a non-positive id or blank path
    /// returns '' without writing, and a non-positive id in the table is not checked for.
    /// </summary>
    public async Task<string> MarcarPdfAsync(long idLaudo, string caminhoPdf, CancellationToken cancellationToken = default)
    {
        if (idLaudo <= 0 || string.IsNullOrWhiteSpace(caminhoPdf))
        {
            return string.Empty;
        }

        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await _repository.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var comando = connection.CreateCommand();
        comando.CommandText = "UPDATE \"Laudo\" SET \"PdfArquivo\" = @pdf, \"AtualizadoUtc\" = @agora WHERE \"Id\" = @id;";
        comando.Parameters.AddWithValue("@pdf", caminhoPdf);
        comando.Parameters.AddWithValue("@agora", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        comando.Parameters.AddWithValue("@id", idLaudo);
        await comando.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        return caminhoPdf;
    }

    /// <summary>Carimba a assinatura no laudo e grava o caminho do PDF assinado.</summary>
    public async Task MarcarAssinaturaAsync(
        long idLaudo,
        DateTimeOffset assinadoEm,
        string titular,
        string emissor,
        string thumbprint,
        string caminhoPdfAssinado,
        CancellationToken cancellationToken = default)
    {
        // Unlike most id checks in this class, signing without a saved report throws instead of
        // returning quietly.
        if (idLaudo <= 0)
        {
            throw new InvalidOperationException("Salve o laudo antes de assinar.");
        }

        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await _repository.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var comando = connection.CreateCommand();
        // The signed PDF path replaces PdfArquivo, so after signing the report points at the
        // signed file rather than the one MarcarPdfAsync recorded. The signing time keeps its
        // original offset in round-trip format.
        comando.CommandText = """
UPDATE "Laudo" SET "AssinadoUtc" = @quando, "AssinaturaTitular" = @titular,
       "AssinaturaEmissor" = @emissor, "AssinaturaThumbprint" = @thumbprint,
       "PdfArquivo" = @pdf, "AtualizadoUtc" = @agora
 WHERE "Id" = @id;
""";
        comando.Parameters.AddWithValue("@quando", assinadoEm.ToString("O", CultureInfo.InvariantCulture));
        comando.Parameters.AddWithValue("@titular", titular ?? string.Empty);
        comando.Parameters.AddWithValue("@emissor", emissor ?? string.Empty);
        comando.Parameters.AddWithValue("@thumbprint", thumbprint ?? string.Empty);
        comando.Parameters.AddWithValue("@pdf", caminhoPdfAssinado ?? string.Empty);
        comando.Parameters.AddWithValue("@agora", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        comando.Parameters.AddWithValue("@id", idLaudo);
        await comando.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Clears the four signature columns but leaves PdfArquivo, so the path written by
    /// MarcarAssinaturaAsync stays on the report.
    /// </summary>
    public async Task LimparAssinaturaAsync(long idLaudo, CancellationToken cancellationToken = default)
    {
        if (idLaudo <= 0)
        {
            return;
        }

        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await _repository.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var comando = connection.CreateCommand();
        comando.CommandText = """
UPDATE "Laudo" SET "AssinadoUtc" = NULL, "AssinaturaTitular" = NULL, "AssinaturaEmissor" = NULL,
       "AssinaturaThumbprint" = NULL, "AtualizadoUtc" = @agora
 WHERE "Id" = @id;
""";
        comando.Parameters.AddWithValue("@agora", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        comando.Parameters.AddWithValue("@id", idLaudo);
        await comando.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Lists the material-tracking rows of one report in ascending Id order; Frascos may be NULL
    /// and maps to null, while Tipo and Status are read as non-null text, which SalvarRastreioAsync
    /// guarantees through its defaults.
    /// </summary>
    public async Task<IReadOnlyList<LaudoRastreio>> ListarRastreiosAsync(long idLaudo, CancellationToken cancellationToken = default)
    {
        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await _repository.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var comando = connection.CreateCommand();
        comando.CommandText = """
SELECT "Id", "IdLaudo", "Tipo", "Local", "Frascos", "Status", "Resultado",
       "DataColetaUtc", "DataEnvioUtc", "DataResultadoUtc", "Observacao"
  FROM "LaudoRastreio" WHERE "IdLaudo" = @id ORDER BY "Id";
""";
        comando.Parameters.AddWithValue("@id", idLaudo);

        var lista = new List<LaudoRastreio>();
        await using var leitor = await comando.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await leitor.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            lista.Add(new LaudoRastreio
            {
                Id = leitor.GetInt64(0),
                IdLaudo = leitor.GetInt64(1),
                Tipo = leitor.GetString(2),
                Local = LerTexto(leitor, 3),
                Frascos = leitor.IsDBNull(4) ? null : (int)leitor.GetInt64(4),
                Status = leitor.GetString(5),
                Resultado = LerTexto(leitor, 6),
                DataColetaUtc = LerData(leitor, 7),
                DataEnvioUtc = LerData(leitor, 8),
                DataResultadoUtc = LerData(leitor, 9),
                Observacao = LerTexto(leitor, 10),
            });
        }

        return lista;
    }

    /// <summary>
    /// Inserts or updates a tracking row and returns its Id; a positive rastreio.Id selects the
    /// update. IdLaudo must be positive or it throws, and it is written only on insert, so an
    /// update never moves a row to another report.
    /// </summary>
    public async Task<long> SalvarRastreioAsync(LaudoRastreio rastreio, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(rastreio);
        if (rastreio.IdLaudo <= 0)
        {
            throw new InvalidOperationException("Salve o laudo antes de registrar o material.");
        }

        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await _repository.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var comando = connection.CreateCommand();

        var agora = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        if (rastreio.Id > 0)
        {
            comando.CommandText = """
UPDATE "LaudoRastreio" SET "Tipo" = @tipo, "Local" = @local, "Frascos" = @frascos,
    "Status" = @status, "Resultado" = @resultado, "DataColetaUtc" = @coleta,
    "DataEnvioUtc" = @envio, "DataResultadoUtc" = @resultadoData, "Observacao" = @observacao,
    "AtualizadoUtc" = @agora
  WHERE "Id" = @id;
""";
            comando.Parameters.AddWithValue("@id", rastreio.Id);
        }
        else
        {
            comando.CommandText = """
INSERT INTO "LaudoRastreio"
    ("IdLaudo", "Tipo", "Local", "Frascos", "Status", "Resultado", "DataColetaUtc",
     "DataEnvioUtc", "DataResultadoUtc", "Observacao", "CriadoUtc", "AtualizadoUtc")
VALUES (@laudo, @tipo, @local, @frascos, @status, @resultado, @coleta,
        @envio, @resultadoData, @observacao, @agora, @agora);
SELECT last_insert_rowid();
""";
            comando.Parameters.AddWithValue("@laudo", rastreio.IdLaudo);
        }

        // A blank Tipo becomes "biopsia" and a blank Status "solicitado"; other values are trimmed
        // and lowercased, so "Citologia " is stored as "citologia".
        comando.Parameters.AddWithValue("@tipo", string.IsNullOrWhiteSpace(rastreio.Tipo) ? "biopsia" : rastreio.Tipo.Trim().ToLowerInvariant());
        comando.Parameters.AddWithValue("@local", rastreio.Local ?? string.Empty);
        comando.Parameters.AddWithValue("@frascos", (object?)rastreio.Frascos ?? DBNull.Value);
        comando.Parameters.AddWithValue("@status", string.IsNullOrWhiteSpace(rastreio.Status) ? "solicitado" : rastreio.Status.Trim().ToLowerInvariant());
        comando.Parameters.AddWithValue("@resultado", rastreio.Resultado ?? string.Empty);
        // Formatar converts each date to UTC first, so a collection time of 10:00 at -03:00 is
        // stored as 13:00 with offset +00:00, and LerData later returns that UTC value.
        comando.Parameters.AddWithValue("@coleta", (object?)Formatar(rastreio.DataColetaUtc) ?? DBNull.Value);
        comando.Parameters.AddWithValue("@envio", (object?)Formatar(rastreio.DataEnvioUtc) ?? DBNull.Value);
        comando.Parameters.AddWithValue("@resultadoData", (object?)Formatar(rastreio.DataResultadoUtc) ?? DBNull.Value);
        comando.Parameters.AddWithValue("@observacao", rastreio.Observacao ?? string.Empty);
        comando.Parameters.AddWithValue("@agora", agora);

        if (rastreio.Id > 0)
        {
            await comando.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        else
        {
            var valor = await comando.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            rastreio.Id = Convert.ToInt64(valor, CultureInfo.InvariantCulture);
        }

        return rastreio.Id;
    }

    /// <summary>
    /// Hard delete, unlike the soft delete used for templates; ids of zero or less return without a
    /// query.
    /// </summary>
    public async Task RemoverRastreioAsync(long idRastreio, CancellationToken cancellationToken = default)
    {
        if (idRastreio <= 0)
        {
            return;
        }

        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await _repository.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var comando = connection.CreateCommand();
        comando.CommandText = "DELETE FROM \"LaudoRastreio\" WHERE \"Id\" = @id;";
        comando.Parameters.AddWithValue("@id", idRastreio);
        await comando.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns every active template and phrase with no row limit, favorites first, then by kind
    /// ("F" before "M"), category and name; ExportarBibliotecaAsync builds its file from this list.
    /// </summary>
    public async Task<IReadOnlyList<LaudoModelo>> ListarBibliotecaCompletaAsync(CancellationToken cancellationToken = default)
    {
        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);

        await using var connection = await _repository.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var comando = connection.CreateCommand();
        comando.CommandText = """
SELECT "Id", "Nome", "Tipo", "Categoria", "TipoExame", "Secao", "Conteudo", "Indicacao",
       "Tecnica", "Achados", "Conclusao", "Recomendacoes", "Ativo", "Uso", "Semente", "Favorito"
  FROM "LaudoModelo"
 WHERE "Ativo" = 1
 ORDER BY "Favorito" DESC, "Tipo", "Categoria", "Nome";
""";
        var lista = new List<LaudoModelo>();
        await using var leitor = await comando.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await leitor.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            lista.Add(LerModelo(leitor));
        }

        return lista;
    }

    /// <summary>Arquivo intercambiavel da biblioteca.</summary>
    private sealed class PacoteBiblioteca
    {
        /// <summary>
        /// The lower-case JSON names written here are among the keys
        /// ImportarBibliotecaDeArquivoAsync looks up, so an exported file can be imported again.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("versao")]
        public string Versao { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("origem")]
        public string Origem { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("modelos")]
        public List<ModeloBiblioteca> Modelos { get; set; } = new();

        [System.Text.Json.Serialization.JsonPropertyName("correcoesVoz")]
        public List<CorrecaoBiblioteca> CorrecoesVoz { get; set; } = new();
    }

    /// <summary>
    /// Tipo carries "F" or "M" per item, which lets phrases travel inside the "modelos" list and
    /// keep their kind when the file is read back.
    /// </summary>
    private sealed class ModeloBiblioteca
    {
        [System.Text.Json.Serialization.JsonPropertyName("nome")]
        public string Nome { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("tipo")]
        public string Tipo { get; set; } = "M";

        [System.Text.Json.Serialization.JsonPropertyName("categoria")]
        public string Categoria { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("tipoExame")]
        public string TipoExame { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("secao")]
        public string Secao { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("conteudo")]
        public string Conteudo { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("indicacao")]
        public string Indicacao { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("tecnica")]
        public string Tecnica { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("achados")]
        public string Achados { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("conclusao")]
        public string Conclusao { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("recomendacoes")]
        public string Recomendacoes { get; set; } = string.Empty;
    }

    /// <summary>
    /// One voice-correction pair in the exchange file; the importer drops pairs where either side
    /// is blank.
    /// </summary>
    private sealed class CorrecaoBiblioteca
    {
        [System.Text.Json.Serialization.JsonPropertyName("de")]
        public string De { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("para")]
        public string Para { get; set; } = string.Empty;
    }

    /// <summary>Grava a biblioteca atual em arquivo (formato intercambiavel).</summary>
    public async Task<int> ExportarBibliotecaAsync(string caminhoArquivo, CancellationToken cancellationToken = default)
    {
        // Writes active templates and phrases plus all voice corrections, inactive ones included,
        // to an indented JSON file. Returns the number of templates and phrases written; a blank
        // path throws before any database work.
        if (string.IsNullOrWhiteSpace(caminhoArquivo))
        {
            throw new ArgumentException("Informe o arquivo de destino.", nameof(caminhoArquivo));
        }

        var itens = await ListarBibliotecaCompletaAsync(cancellationToken).ConfigureAwait(false);
        var correcoes = await ListarCorrecoesVozAsync(cancellationToken).ConfigureAwait(false);

        // Versao is the export time in UTC; importing the file later tags its rows with Semente
        // "arquivo:" plus this value.
        var pacote = new PacoteBiblioteca
        {
            Versao = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            Origem = "OblaVo - biblioteca de laudos do aplicativo",
            Modelos = itens.Select(modelo => new ModeloBiblioteca
            {
                Nome = modelo.Nome,
                Tipo = modelo.EhFrase ? "F" : "M",
                Categoria = modelo.Categoria,
                TipoExame = modelo.TipoExame,
                Secao = modelo.Secao,
                Conteudo = modelo.Conteudo,
                Indicacao = modelo.Indicacao,
                Tecnica = modelo.Tecnica,
                Achados = modelo.Achados,
                Conclusao = modelo.Conclusao,
                Recomendacoes = modelo.Recomendacoes,
            }).ToList(),
            CorrecoesVoz = correcoes.Select(correcao => new CorrecaoBiblioteca
            {
                De = correcao.De,
                Para = correcao.Para,
            }).ToList(),
        };

        // Missing parent directories are created; a bare file name has no directory part and is
        // written relative to the current directory.
        var destino = Path.GetDirectoryName(caminhoArquivo);
        if (!string.IsNullOrWhiteSpace(destino) && !Directory.Exists(destino))
        {
            Directory.CreateDirectory(destino);
        }

        var json = JsonSerializer.Serialize(pacote, new JsonSerializerOptions { WriteIndented = true });
        // UTF8Encoding(true) puts a byte-order mark at the start of the file.
        await File.WriteAllTextAsync(caminhoArquivo, json, new UTF8Encoding(true), cancellationToken)
            .ConfigureAwait(false);
        return pacote.Modelos.Count;
    }

    /// <summary>Importa a biblioteca de um arquivo local (mesmo formato da nuvem).</summary>
    public async Task<(int Modelos, int Correcoes)> ImportarBibliotecaDeArquivoAsync(
        string caminhoArquivo,
        CancellationToken cancellationToken = default)
    {
        // Reads a library file in the export or seed layout and passes it to
        // ImportarBibliotecaAsync. Keys are tried in camelCase and then PascalCase; items that are
        // not objects or have no name are dropped. Returns the rows changed and the number of
        // valid corrections read, which can exceed the corrections actually changed.
        if (string.IsNullOrWhiteSpace(caminhoArquivo) || !File.Exists(caminhoArquivo))
        {
            throw new FileNotFoundException("Nao encontrei o arquivo da biblioteca de laudos.", caminhoArquivo);
        }

        var texto = await File.ReadAllTextAsync(caminhoArquivo, cancellationToken).ConfigureAwait(false);
        // Text that is not valid JSON makes Parse throw JsonException, which propagates to the
        // caller.
        using var doc = JsonDocument.Parse(texto);
        var raiz = doc.RootElement;

        // A missing or non-string version falls back to the current UTC time, so each import of
        // such a file gets a new Semente value.
        var versao = LerTextoJson(raiz, "versao", "Versao");
        if (string.IsNullOrWhiteSpace(versao))
        {
            versao = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        var modelos = new List<LaudoCloudClient.ModeloRemoto>();
        // Entries under "modelos" default to "M" and under "frases" to "F", but an item's own tipo
        // wins: an item in "frases" with tipo "M" is stored as a template.
        AdicionarModelosJson(raiz, "modelos", "Modelos", "M", modelos);
        AdicionarModelosJson(raiz, "frases", "Frases", "F", modelos);
        // A file with no usable models throws, so a file holding only corrections is rejected
        // here.
        if (modelos.Count == 0)
        {
            throw new InvalidOperationException("O arquivo nao tem modelos no formato esperado (lista \"modelos\").");
        }

        var correcoes = new List<LaudoCloudClient.CorrecaoRemota>();
        // The corrections list may also be named "correcoes"; the first of the three names holding
        // an array is used.
        var listaCorrecoes = ProcurarLista(raiz, "correcoesVoz", "CorrecoesVoz", "correcoes");
        if (listaCorrecoes is not null)
        {
            foreach (var item in listaCorrecoes.Value.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var de = LerTextoJson(item, "de", "De");
                var para = LerTextoJson(item, "para", "Para");
                if (!string.IsNullOrWhiteSpace(de) && !string.IsNullOrWhiteSpace(para))
                {
                    correcoes.Add(new LaudoCloudClient.CorrecaoRemota(de.Trim(), para.Trim()));
                }
            }
        }

        var pacote = new LaudoCloudClient.BibliotecaRemota(versao, modelos, correcoes);
        // The "arquivo:" prefix makes Semente non-empty, so rows from this file remain open to
        // later seed, file and cloud updates.
        var aplicados = await ImportarBibliotecaAsync(pacote, cancellationToken, "arquivo:" + versao).ConfigureAwait(false);
        return (aplicados, correcoes.Count);
    }

    /// <summary>
    /// Appends the object items of one named array to destino, skipping non-objects and items
    /// without a name. Tipo is normalised the same way as NormalizarTipo, and every missing or
    /// non-string field becomes '' through LerTextoJson.
    /// </summary>
    private static void AdicionarModelosJson(
        JsonElement raiz,
        string chave,
        string chavePascal,
        string tipoPadrao,
        List<LaudoCloudClient.ModeloRemoto> destino)
    {
        var lista = ProcurarLista(raiz, chave, chavePascal);
        if (lista is null)
        {
            return;
        }

        foreach (var item in lista.Value.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var nome = LerTextoJson(item, "nome", "Nome");
            if (string.IsNullOrWhiteSpace(nome))
            {
                continue;
            }

            var tipo = LerTextoJson(item, "tipo", "Tipo");
            if (string.IsNullOrWhiteSpace(tipo))
            {
                tipo = tipoPadrao;
            }

            destino.Add(new LaudoCloudClient.ModeloRemoto(
                nome.Trim(),
                string.Equals(tipo, "F", StringComparison.OrdinalIgnoreCase)
                    ? "F"
                    : "M",
                LerTextoJson(item, "categoria", "Categoria"),
                LerTextoJson(item, "tipoExame", "TipoExame"),
                LerTextoJson(item, "secao", "Secao"),
                LerTextoJson(item, "conteudo", "Conteudo"),
                LerTextoJson(item, "indicacao", "Indicacao"),
                LerTextoJson(item, "tecnica", "Tecnica"),
                LerTextoJson(item, "achados", "Achados"),
                LerTextoJson(item, "conclusao", "Conclusao"),
                LerTextoJson(item, "recomendacoes", "Recomendacoes")));
        }
    }

    /// <summary>
    /// Returns the first of the given property names whose value is an array, checked in argument
    /// order; a property with a matching name but another kind, such as an object or null, is
    /// passed over. Null when the element is not an object or nothing matches.
    /// </summary>
    private static JsonElement? ProcurarLista(JsonElement raiz, params string[] nomes)
    {
        if (raiz.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        foreach (var nome in nomes)
        {
            if (raiz.TryGetProperty(nome, out var candidato) && candidato.ValueKind == JsonValueKind.Array)
            {
                return candidato;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first of the given properties that holds a JSON string; numbers, booleans and
    /// nulls count as absent and give ''.
    /// </summary>
    private static string LerTextoJson(JsonElement item, params string[] nomes)
    {
        if (item.ValueKind != JsonValueKind.Object)
        {
            return string.Empty;
        }

        foreach (var nome in nomes)
        {
            if (item.TryGetProperty(nome, out var candidato) && candidato.ValueKind == JsonValueKind.String)
            {
                return candidato.GetString() ?? string.Empty;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns every correction, active or not, sorted by De; AplicarCorrecoesVozAsync filters the
    /// active ones itself.
    /// </summary>
    public async Task<IReadOnlyList<LaudoCorrecaoVoz>> ListarCorrecoesVozAsync(CancellationToken cancellationToken = default)
    {
        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);

        await using var connection = await _repository.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var comando = connection.CreateCommand();
        comando.CommandText = "SELECT \"Id\", \"De\", \"Para\", \"Ativo\", \"Aplicado\" FROM \"LaudoCorrecaoVoz\" ORDER BY \"De\";";

        var lista = new List<LaudoCorrecaoVoz>();
        await using var leitor = await comando.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await leitor.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            lista.Add(new LaudoCorrecaoVoz
            {
                Id = leitor.GetInt64(0),
                De = leitor.GetString(1),
                Para = leitor.GetString(2),
                Ativo = leitor.GetInt64(3) != 0,
                Aplicado = (int)leitor.GetInt64(4),
            });
        }

        return lista;
    }

    /// <summary>Aplica as correcoes de voz (palavra inteira, sem distinguir maiusculas).</summary>
    public async Task<string> AplicarCorrecoesVozAsync(string? texto, CancellationToken cancellationToken = default)
    {
        // Blank text is returned unchanged, with null becoming '', and no database call is made.
        if (string.IsNullOrWhiteSpace(texto))
        {
            return texto ?? string.Empty;
        }

        var correcoes = await ListarCorrecoesVozAsync(cancellationToken).ConfigureAwait(false);
        var resultado = texto;
        var usadas = new List<long>();
        // Active corrections apply one after another in De order, each to the output of the
        // previous one, so a later correction can act on text an earlier one produced.
        foreach (var correcao in correcoes.Where(item => item.Ativo))
        {
            // The lookarounds make the match whole-word: De must not be preceded or followed by a
            // Unicode letter or digit. With De "ovario", "ovario direito" matches but "ovarios"
            // does not, because the following "s" is a letter. Regex.Escape makes dots or brackets
            // in De literal.
            var padrao = @"(?<![\p{L}\p{N}])" + Regex.Escape(correcao.De) + @"(?![\p{L}\p{N}])";
            var substituto = Regex.Replace(
                resultado,
                padrao,
                correcao.Para,
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // A correction counts as used only if it changed the text, and its counter rises by
            // one per call however many occurrences it replaced.
            if (!string.Equals(substituto, resultado, StringComparison.Ordinal))
            {
                resultado = substituto;
                usadas.Add(correcao.Id);
            }
        }

        if (usadas.Count > 0)
        {
            // Counters are updated after all replacements are done, each in its own statement with
            // no transaction around them.
            await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = await _repository.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            foreach (var id in usadas)
            {
                await using var comando = connection.CreateCommand();
                comando.CommandText = "UPDATE \"LaudoCorrecaoVoz\" SET \"Aplicado\" = \"Aplicado\" + 1 WHERE \"Id\" = @id;";
                comando.Parameters.AddWithValue("@id", id);
                await comando.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        return resultado;
    }

    /// <summary>Identificacao da instalacao usada na nuvem.</summary>
    public string LerInstallationId()
    {
        // Reads the installation identifier from cloud-license/installation-id.txt under the
        // application root and returns it in hyphenated GUID form; a missing file, an I/O or
        // permission error, or content that is not a GUID all give ''.
        try
        {
            var caminho = Path.Combine(_paths.RootDirectory, "cloud-license", "installation-id.txt");
            if (!File.Exists(caminho))
            {
                return string.Empty;
            }

            var valor = File.ReadAllText(caminho).Trim();
            return Guid.TryParse(valor, out var guid) ? guid.ToString("D") : string.Empty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Envia o laudo e baixa as atualizacoes da biblioteca.
    /// </summary>
    public async Task<ResultadoNuvem> SincronizarComNuvemAsync(
        string email,
        string codigoAtivacao,
        long idProcedimentoApp,
        LaudoRegistro laudo,
        IReadOnlyList<LaudoRastreio> rastreios,
        CancellationToken cancellationToken = default)
    {
        // Two steps in order: send the report and its tracking rows, then, only if that succeeded,
        // download the library and import it. Missing credentials or a missing installation id
        // stop it before any network call, each with its own message in the result.
        ArgumentNullException.ThrowIfNull(laudo);
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(codigoAtivacao))
        {
            return new ResultadoNuvem(false, "Ative o aplicativo na nuvem para sincronizar o laudo.", 0, 0);
        }

        var instalacao = LerInstallationId();
        if (instalacao.Length == 0)
        {
            return new ResultadoNuvem(false, "Esta instalacao ainda nao tem identificacao da nuvem.", 0, 0);
        }

        // A blank status is sent as "rascunho"; any other value goes as stored, without the
        // trimming and lowercasing SalvarLaudoAsync applies.
        var envio = await LaudoCloudClient.EnviarLaudoAsync(
            email.Trim(),
            codigoAtivacao.Trim(),
            instalacao,
            idProcedimentoApp,
            string.IsNullOrWhiteSpace(laudo.Status) ? "rascunho" : laudo.Status,
            laudo.Titulo ?? string.Empty,
            laudo.Indicacao ?? string.Empty,
            laudo.Tecnica ?? string.Empty,
            laudo.Achados ?? string.Empty,
            laudo.Conclusao ?? string.Empty,
            laudo.Recomendacoes ?? string.Empty,
            laudo.Observacoes ?? string.Empty,
            laudo.ProfissionalNome ?? string.Empty,
            laudo.ProfissionalCRM ?? string.Empty,
            rastreios,
            cancellationToken).ConfigureAwait(false);
        if (!envio.Ok)
        {
            // The server's message is preferred; when it is empty the status code goes into a
            // generic message instead.
            return new ResultadoNuvem(false, envio.Mensagem.Length > 0 ? envio.Mensagem : "Nao foi possivel sincronizar o laudo agora (" + envio.Status + ").", 0, 0);
        }

        var modelos = 0;
        var correcoes = 0;
        // A null package means nothing to import; the sync still reports success with zero counts.
        var pacote = await LaudoCloudClient.BaixarBibliotecaAsync(email.Trim(), codigoAtivacao.Trim(), instalacao, cancellationToken).ConfigureAwait(false);
        if (pacote is not null)
        {
            modelos = await ImportarBibliotecaAsync(pacote, cancellationToken).ConfigureAwait(false);
            // The count is of corrections received in the package, not of rows changed.
            correcoes = pacote.Correcoes.Count;
        }

        return new ResultadoNuvem(true, "Laudo sincronizado com a nuvem.", modelos, correcoes);
    }

    /// <summary>
    /// Result of a cloud sync: success flag, message for the user, template rows changed and
    /// corrections received.
    /// </summary>
    public sealed record ResultadoNuvem(bool Ok, string Mensagem, int Modelos, int Correcoes);

    /// <summary>Importa o pacote da nuvem no banco local.</summary>
    internal async Task<int> ImportarBibliotecaAsync(
        LaudoCloudClient.BibliotecaRemota biblioteca,
        CancellationToken cancellationToken = default,
        string? origemSemente = null)
    {
        // Upserts a library package into LaudoModelo and LaudoCorrecaoVoz in one transaction and
        // returns the template rows changed. An empty model list returns 0 at once, so corrections
        // in such a package are not stored.
        ArgumentNullException.ThrowIfNull(biblioteca);
        if (biblioteca.Modelos.Count == 0)
        {
            return 0;
        }

        await _repository.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await _repository.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var agora = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        // Semente is "nuvem:" plus the package version unless the caller supplies its own origin,
        // as the file import does with "arquivo:"; either way it is non-empty, so these rows stay
        // open to later updates.
        var semente = string.IsNullOrWhiteSpace(origemSemente)
            ? "nuvem:" + (biblioteca.Versao ?? string.Empty)
            : origemSemente;

        var aplicados = 0;
        await using var transacao = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            foreach (var modelo in biblioteca.Modelos)
            {
                if (string.IsNullOrWhiteSpace(modelo.Nome))
                {
                    continue;
                }

                await using var comando = connection.CreateCommand();
                comando.Transaction = (SqliteTransaction)transacao;
                // Same guarded upsert as the seed: an existing row is replaced and reactivated
                // only when its Semente is non-empty, so user-owned rows stay as the user left
                // them.
                comando.CommandText = """
INSERT INTO "LaudoModelo"
    ("Nome", "Tipo", "Categoria", "TipoExame", "Secao", "Conteudo", "Indicacao", "Tecnica",
     "Achados", "Conclusao", "Recomendacoes", "Ativo", "Uso", "Semente", "CriadoUtc", "AtualizadoUtc")
VALUES
    (@nome, @tipo, @categoria, @tipoExame, @secao, @conteudo, @indicacao, @tecnica,
     @achados, @conclusao, @recomendacoes, 1, 0, @semente, @criado, @criado)
ON CONFLICT("Nome", "Tipo") DO UPDATE SET
    "Categoria" = excluded."Categoria",
    "TipoExame" = excluded."TipoExame",
    "Secao" = excluded."Secao",
    "Conteudo" = excluded."Conteudo",
    "Indicacao" = excluded."Indicacao",
    "Tecnica" = excluded."Tecnica",
    "Achados" = excluded."Achados",
    "Conclusao" = excluded."Conclusao",
    "Recomendacoes" = excluded."Recomendacoes",
    "Ativo" = 1,
    "Semente" = excluded."Semente",
    "AtualizadoUtc" = excluded."AtualizadoUtc"
WHERE "LaudoModelo"."Semente" <> '';
""";
                comando.Parameters.AddWithValue("@nome", modelo.Nome.Trim());
                // Any kind other than "F", in either letter case, is stored as "M".
                comando.Parameters.AddWithValue("@tipo", string.Equals(modelo.Tipo, "F", StringComparison.OrdinalIgnoreCase)
                    ? "F"
                    : "M");
                comando.Parameters.AddWithValue("@categoria", modelo.Categoria ?? string.Empty);
                comando.Parameters.AddWithValue("@tipoExame", modelo.TipoExame ?? string.Empty);
                comando.Parameters.AddWithValue("@secao", modelo.Secao ?? string.Empty);
                comando.Parameters.AddWithValue("@conteudo", modelo.Conteudo ?? string.Empty);
                comando.Parameters.AddWithValue("@indicacao", modelo.Indicacao ?? string.Empty);
                comando.Parameters.AddWithValue("@tecnica", modelo.Tecnica ?? string.Empty);
                comando.Parameters.AddWithValue("@achados", modelo.Achados ?? string.Empty);
                comando.Parameters.AddWithValue("@conclusao", modelo.Conclusao ?? string.Empty);
                comando.Parameters.AddWithValue("@recomendacoes", modelo.Recomendacoes ?? string.Empty);
                comando.Parameters.AddWithValue("@semente", semente);
                comando.Parameters.AddWithValue("@criado", agora);
                aplicados += await comando.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            foreach (var correcao in biblioteca.Correcoes)
            {
                await using var comando = connection.CreateCommand();
                comando.Transaction = (SqliteTransaction)transacao;
                // Unlike the seed, an incoming correction overwrites Para for an existing De and
                // reactivates it, while its Aplicado counter is kept.
                comando.CommandText = """
INSERT INTO "LaudoCorrecaoVoz" ("De", "Para", "Ativo", "Aplicado", "CriadoUtc")
VALUES (@de, @para, 1, 0, @criado)
ON CONFLICT("De") DO UPDATE SET "Para" = excluded."Para", "Ativo" = 1;
""";
                // De and Para are trimmed here; the file import has already dropped blank pairs
                // before building the package.
                comando.Parameters.AddWithValue("@de", correcao.De.Trim());
                comando.Parameters.AddWithValue("@para", correcao.Para.Trim());
                comando.Parameters.AddWithValue("@criado", agora);
                await comando.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            await transacao.CommitAsync(cancellationToken).ConfigureAwait(false);
            return aplicados;
        }
        catch
        {
            await transacao.RollbackAsync(cancellationToken).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Substitui as chaves do modelo pelos dados do paciente. {{chave}} nao distingue
    /// maiusculas; [chave] tambem. Chave desconhecida e mantida, para o medico ver o que faltou.
    /// </summary>
    public static string AplicarPlaceholders(string texto, ProcedureDetailsUiModel? procedimento, string profissional, string registro)
    {
        // Blank text is returned unchanged, with null becoming ''.
        if (string.IsNullOrWhiteSpace(texto))
        {
            return texto ?? string.Empty;
        }

        // The procedure date is shown in local time; with no procedure or no date, today's date is
        // used.
        var data = procedimento?.ProcedureDate?.ToLocalTime().ToString("dd/MM/yyyy", Brasileira)
                   ?? DateTime.Now.ToString("dd/MM/yyyy", Brasileira);

        // The map ignores key case. "nome" and "paciente" both give the patient name, and "crm"
        // prefers the registro argument, falling back to the procedure's Crm.
        var valores = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["paciente"] = procedimento?.PatientName ?? string.Empty,
            ["idade"] = procedimento?.Age ?? string.Empty,
            ["sexo"] = procedimento?.Sex ?? string.Empty,
            ["data"] = data,
            ["nascimento"] = procedimento?.BirthDate?.ToString("dd/MM/yyyy", Brasileira) ?? string.Empty,
            ["local"] = procedimento?.Location ?? string.Empty,
            ["convenio"] = procedimento?.HealthPlan ?? string.Empty,
            ["documento"] = procedimento?.PatientCode ?? string.Empty,
            ["profissional"] = profissional ?? string.Empty,
            ["crm"] = !string.IsNullOrWhiteSpace(registro) ? registro : (procedimento?.Crm ?? string.Empty),
            ["codigo"] = procedimento?.ReportCode ?? string.Empty,
            ["nome"] = procedimento?.PatientName ?? string.Empty,
            ["altura"] = procedimento?.Height ?? string.Empty,
            ["peso"] = procedimento?.Weight ?? string.Empty,
            ["pressao"] = procedimento?.BloodPressure ?? string.Empty,
        };

        var resultado = texto;
        foreach (var par in valores)
        {
            var valor = par.Value;
            // {{key}}, with optional spaces inside the braces, is always replaced, even by '', so
            // "{{ convenio }}" disappears when there is no plan. The MatchEvaluator inserts the
            // value literally, so a '$' in a patient field is not read as a substitution.
            resultado = Regex.Replace(
                resultado,
                @"\{\{\s*" + Regex.Escape(par.Key) + @"\s*\}\}",
                _ => valor,
                RegexOptions.IgnoreCase);
            // [key] is replaced only when the value is non-empty: "[idade]" with Age "42" becomes
            // "42", but with an empty Age it stays visible as "[idade]".
            if (valor.Length > 0)
            {
                resultado = Regex.Replace(
                    resultado,
                    @"\[\s*" + Regex.Escape(par.Key) + @"\s*\]",
                    _ => valor,
                    RegexOptions.IgnoreCase);
            }
        }

        return resultado;
    }

    /// <summary>Titulo sugerido do laudo a partir do exame (ex.: Ultrassonografia da mama).</summary>
    public static string SugerirTitulo(ProcedureDetailsUiModel? procedimento)
    {
        // The exam type wins, then the procedure name, and "Procedimento" when both are blank or
        // there is no procedure.
        var tipo = (procedimento?.ProcedureType ?? string.Empty).Trim();
        if (tipo.Length > 0)
        {
            return tipo;
        }

        var nome = (procedimento?.ProcedureName ?? string.Empty).Trim();
        return nome.Length > 0 ? nome : "Procedimento";
    }

    /// <summary>Resumo curto do laudo para o painel (Conclusao ou Achados).</summary>
    public static string Resumo(LaudoRegistro? laudo)
    {
        // A null report, or one for which Vazio() returns true, gives "Sem laudo".
        if (laudo is null || laudo.Vazio())
        {
            return "Sem laudo";
        }

        // The first non-blank field is used, in priority order conclusion, findings, indication,
        // technique, recommendations; "Laudo registrado" is returned only if all five are blank.
        foreach (var candidato in new[] { laudo.Conclusao, laudo.Achados, laudo.Indicacao, laudo.Tecnica, laudo.Recomendacoes })
        {
            if (string.IsNullOrWhiteSpace(candidato))
            {
                continue;
            }

            var texto = candidato.Replace("\r", " ").Replace("\n", " ").Trim();
            // Line breaks become spaces and longer text is cut: a 150-character conclusion gives
            // its first 120 characters plus "...", 123 characters in all.
            return texto.Length <= 120 ? texto : texto[..120] + "...";
        }

        return "Laudo registrado";
    }

    /// <summary>
    /// Converts to UTC before round-trip formatting so stored dates share one offset; null stays
    /// null and is bound as SQL NULL by the caller.
    /// </summary>
    private static string? Formatar(DateTimeOffset? valor) =>
        valor?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Maps SQL NULL to '' for nullable text columns.
    /// </summary>
    private static string LerTexto(SqliteDataReader leitor, int indice) =>
        leitor.IsDBNull(indice) ? string.Empty : leitor.GetString(indice);

    /// <summary>
    /// RoundtripKind keeps the stored offset; NULL or text that fails to parse gives null instead
    /// of throwing.
    /// </summary>
    private static DateTimeOffset? LerData(SqliteDataReader leitor, int indice)
    {
        if (leitor.IsDBNull(indice))
        {
            return null;
        }

        return DateTimeOffset.TryParse(
                   leitor.GetString(indice),
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.RoundtripKind,
                   out var data)
            ? data
            : null;
    }

    /// <summary>
    /// Shape of the seed JSON; the lists start empty, so a missing key leaves an empty list rather
    /// than null.
    /// </summary>
    private sealed class SementeLaudo
    {
        public string? Versao { get; set; }

        public List<SementeModelo> Modelos { get; set; } = new();

        public List<SementeModelo> Frases { get; set; } = new();

        public List<SementeCorrecaoVoz> CorrecoesVoz { get; set; } = new();
    }

    /// <summary>
    /// Tipo may be absent and is normalised by NormalizarTipo; the other nullable fields are stored
    /// as '' when missing.
    /// </summary>
    private sealed class SementeModelo
    {
        public string Nome { get; set; } = string.Empty;

        public string? Tipo { get; set; }

        public string? Categoria { get; set; }

        public string? TipoExame { get; set; }

        public string? Secao { get; set; }

        public string? Conteudo { get; set; }

        public string? Indicacao { get; set; }

        public string? Tecnica { get; set; }

        public string? Achados { get; set; }

        public string? Conclusao { get; set; }

        public string? Recomendacoes { get; set; }
    }

    /// <summary>
    /// One seed correction pair; pairs where either side is blank are skipped when the seed is
    /// applied.
    /// </summary>
    private sealed class SementeCorrecaoVoz
    {
        public string De { get; set; } = string.Empty;

        public string Para { get; set; } = string.Empty;
    }
}
}
