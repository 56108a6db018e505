using Microsoft.Data.Sqlite;

namespace OblaVo.Core.Storage;

/// <summary>
/// Construction and schema. Every table is created if missing and every column a previous
/// database lacks is added, so InitializeAsync can run at each start. There are no foreign keys:
/// the trash purge deletes a procedure without touching its media rows.
/// </summary>
public sealed partial class OblaVoRepository
{
    private const string Int = "INTEGER";
    private const string Text = "TEXT";

    /// <summary>Tables with their columns; the first column is the primary key.</summary>
    private static readonly (string Table, string Columns)[] Schema =
    [
        ("Procedimento", "IdProcedimento, Data, Nome, Altura, Peso, Sexo, Pressao, DataNascimento, Local, CRM, Tipo, Obs, Deletado INTEGER DEFAULT 0, " +
            "Upload INTEGER DEFAULT 0, Convenio, TipoStream INTEGER, IdProcedimentoCloud INTEGER, NomeProcedimento, RecCode, DataFinal, codOblavo, " +
            "cPaciente, cAtendimento, IMC, Email, Telefone, Idade, DataInicioUpload, DataFimUpload, DeletadoUtc, ExpiracaoLixeiraUtc, DeletadoPor, " +
            "LimpezaRegistradaUtc, IdEquipamento INTEGER"),
        ("ProcedimentoImagem", "IdProcedimentoImagem, IdProcedimento INTEGER, CRM, Cod, Deletado INTEGER DEFAULT 0, Upload INTEGER DEFAULT 0, Data, " +
            "QVideo INTEGER, TipoStream INTEGER, Nome, OrdemImpressao INTEGER, Imprimir INTEGER, Legenda"),
        ("ProcedimentoVideo", "IdProcedimentoVideo, IdProcedimento INTEGER, CRM, Cod, Deletado INTEGER DEFAULT 0, Upload INTEGER DEFAULT 0, Data, " +
            "QVideo INTEGER, TipoStream INTEGER, Nome"),
        ("ProcedimentoComplementar", "IdProcedimentoComplementar, IdProcedimento INTEGER, Nome, CaminhoRelativo, Extensao, Tamanho INTEGER, Hash, " +
            "Deletado INTEGER DEFAULT 0, Data, Upload INTEGER DEFAULT 0"),
        ("Configuracao", "Id, Codigo, IP, Versao, TipoGravador, Video, ImgTopo, ImgRodape, CropX INTEGER, CropY INTEGER, CropWidth INTEGER, " +
            "CropHeight INTEGER, PastaProcedimentos, EmailCloud, UrlPrincipal, UrlSecundaria, ParametrosFfmpeg, UploadAuto INTEGER, ExcluirAuto INTEGER, " +
            "TransmitirAoVivo INTEGER, ParametrosFfmpegAoVivo, TelaPorCima INTEGER, UrlPrincipalSD, UrlSecundariaSD, ParametrosFfmpegSD, " +
            "ParametrosFfmpegAoVivoSD, ReiniciarGravador INTEGER"),
        ("SugestaoPendente", "Id, Tela, Tipo, Texto, Origem, CriadoUtc, Tentativas INTEGER NOT NULL DEFAULT 0, UltimaTentativaUtc, UltimoErro"),
        ("UploadQueueJob", "Id, IdempotencyKey NOT NULL, ProcedureId INTEGER, State INTEGER NOT NULL DEFAULT 0, CreatedUtc, UpdatedUtc, LastError"),
        ("UploadQueueItem", "Id, JobId INTEGER NOT NULL, ProcedureId INTEGER, MediaKind INTEGER NOT NULL, MediaRecordId INTEGER, LocalPath NOT NULL, " +
            "CanonicalPathKey NOT NULL, FileSizeBytes INTEGER, ContentSha256, State INTEGER NOT NULL DEFAULT 0, " +
            "DeleteAfterConfirmation INTEGER NOT NULL DEFAULT 0, CreatedUtc, UpdatedUtc, NextPreparationAttemptUtc, PreparationError, LastError, " +
            "NextAttemptUtc, AttemptCount INTEGER NOT NULL DEFAULT 0, LeaseToken, LeaseOwner, LeaseExpiresUtc, " +
            "DeletionState INTEGER NOT NULL DEFAULT 0, DeletedUtc, NextDeletionAttemptUtc, DeletionError, " +
            "DeletionAttemptCount INTEGER NOT NULL DEFAULT 0, LastDeletionAttemptUtc, ConfirmedUtc, RemoteObjectId, RemoteSizeBytes INTEGER, RemoteSha256"),
        ("Laudo", "Id, IdProcedimento INTEGER, Status, Titulo, Indicacao, Tecnica, Achados, Conclusao, Recomendacoes, Observacoes, ProfissionalNome, " +
            "ProfissionalCRM, IdModelo INTEGER, Versao INTEGER NOT NULL DEFAULT 1, CriadoUtc, AtualizadoUtc, FinalizadoUtc, EntregueUtc, VisualizadoUtc, " +
            "PdfArquivo, EnviadoNuvemUtc, IdRemoto, AssinadoUtc, AssinaturaTitular, AssinaturaEmissor, AssinaturaThumbprint"),
        ("LaudoModelo", "Id, Nome NOT NULL, Tipo NOT NULL, Categoria, TipoExame, Secao, Conteudo, Indicacao, Tecnica, Achados, Conclusao, Recomendacoes, " +
            "Ativo INTEGER NOT NULL DEFAULT 1, Uso INTEGER NOT NULL DEFAULT 0, Semente, Favorito INTEGER NOT NULL DEFAULT 0, CriadoUtc, AtualizadoUtc"),
        ("LaudoRastreio", "Id, IdLaudo INTEGER, Tipo, Local, Frascos INTEGER, Status, Resultado, DataColetaUtc, DataEnvioUtc, DataResultadoUtc, " +
            "Observacao, CriadoUtc, AtualizadoUtc"),
        ("LaudoPrescricao", "Id, IdLaudo INTEGER, Medicamento, Dose, Posologia, Quantidade, Orientacao, Ordem INTEGER NOT NULL DEFAULT 0, CriadoUtc"),
        ("LaudoCorrecaoVoz", "Id, De NOT NULL, Para, Ativo INTEGER NOT NULL DEFAULT 1, Aplicado INTEGER NOT NULL DEFAULT 0, CriadoUtc"),
        ("Equipamento", "Id, Nome, Tipo, Marca, Modelo, NumeroSerie, RegistroAnvisa, PeriodicidadeDias INTEGER, Ativo INTEGER NOT NULL DEFAULT 1, " +
            "Observacao, CriadoUtc, AtualizadoUtc"),
        ("EquipamentoLimpeza", "Id, IdEquipamento INTEGER, IdProcedimento INTEGER, Tipo, Produto, Lote, Operador, InicioUtc, FimUtc, Observacao, " +
            "CriadoUtc, Deletado INTEGER NOT NULL DEFAULT 0"),
        ("AuditoriaEvento", "Id, QuandoUtc, Categoria, Acao, Descricao, IdProcedimento INTEGER, Paciente, Usuario, Nivel, CriadoUtc"),
    ];

    /// <summary>Unique keys named by ON CONFLICT clauses, plus lookups the lists filter on.</summary>
    private static readonly string[] Indexes =
    [
        """CREATE UNIQUE INDEX IF NOT EXISTS "UX_UploadQueueJob_Key" ON "UploadQueueJob" ("IdempotencyKey");""",
        """CREATE UNIQUE INDEX IF NOT EXISTS "UX_UploadQueueItem_Path" ON "UploadQueueItem" ("JobId", "CanonicalPathKey");""",
        """CREATE UNIQUE INDEX IF NOT EXISTS "UX_LaudoModelo_NomeTipo" ON "LaudoModelo" ("Nome", "Tipo");""",
        """CREATE UNIQUE INDEX IF NOT EXISTS "UX_LaudoCorrecaoVoz_De" ON "LaudoCorrecaoVoz" ("De");""",
        """CREATE INDEX IF NOT EXISTS "IX_UploadQueueItem_Procedure" ON "UploadQueueItem" ("ProcedureId");""",
        """CREATE INDEX IF NOT EXISTS "IX_ProcedimentoImagem_Procedimento" ON "ProcedimentoImagem" ("IdProcedimento");""",
        """CREATE INDEX IF NOT EXISTS "IX_ProcedimentoVideo_Procedimento" ON "ProcedimentoVideo" ("IdProcedimento");""",
    ];

    private readonly OblaVoDatabase _database;
    private readonly object _initializationLock = new();
    private Task? _initialization;

    public OblaVoRepository(OblaVoDatabase database)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
    }

    public OblaVoDatabase Database => _database;

    /// <summary>
    /// Creates the data folders and the schema once per instance; a failed run is retried by the
    /// next call.
    /// </summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        Task task;
        lock (_initializationLock)
        {
            if (_initialization is null || _initialization.IsFaulted || _initialization.IsCanceled)
            {
                _initialization = CreateSchemaAsync();
            }

            task = _initialization;
        }

        return task.WaitAsync(cancellationToken);
    }

    private async Task CreateSchemaAsync()
    {
        _database.Paths.EnsureCreated();
        await using var connection = await _database.OpenConnectionAsync().ConfigureAwait(false);
        await using (var wal = connection.CreateCommand())
        {
            wal.CommandText = "PRAGMA journal_mode = WAL;";
            await wal.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        await using var transaction = connection.BeginTransaction(deferred: false);
        foreach (var (table, columns) in Schema)
        {
            var definitions = columns.Split(", ").Select(ColumnDefinition).ToArray();
            definitions[0] = $"\"{columns.Split(", ")[0]}\" INTEGER PRIMARY KEY AUTOINCREMENT";
            await ExecuteAsync(connection, transaction, $"CREATE TABLE IF NOT EXISTS \"{table}\" ({string.Join(", ", definitions)});")
                .ConfigureAwait(false);

            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            await using (var info = connection.CreateCommand())
            {
                info.Transaction = transaction;
                info.CommandText = $"SELECT name FROM pragma_table_info('{table}');";
                await using var reader = await info.ExecuteReaderAsync().ConfigureAwait(false);
                while (await reader.ReadAsync().ConfigureAwait(false))
                {
                    existing.Add(reader.GetString(0));
                }
            }

            foreach (var definition in definitions.Skip(1))
            {
                var name = definition[1..definition.IndexOf('"', 1)];
                if (!existing.Contains(name))
                {
                    // An added column cannot be NOT NULL without a default for the rows already there.
                    var added = definition.Contains("DEFAULT", StringComparison.Ordinal) ? definition : definition.Replace(" NOT NULL", "", StringComparison.Ordinal);
                    await ExecuteAsync(connection, transaction, $"ALTER TABLE \"{table}\" ADD COLUMN {added};").ConfigureAwait(false);
                }
            }
        }

        foreach (var index in Indexes)
        {
            await ExecuteAsync(connection, transaction, index).ConfigureAwait(false);
        }

        await transaction.CommitAsync().ConfigureAwait(false);
    }

    /// <summary>"Name" gives a TEXT column; "Name INTEGER ..." keeps its type and constraints.</summary>
    private static string ColumnDefinition(string column)
    {
        var space = column.IndexOf(' ');
        if (space < 0) return $"\"{column}\" {Text}";
        var rest = column[(space + 1)..];
        return $"\"{column[..space]}\" {(rest.StartsWith(Int, StringComparison.Ordinal) ? rest : Text + " " + rest)}";
    }

    private static async Task ExecuteAsync(SqliteConnection connection, SqliteTransaction transaction, string sql)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }
}
