using Microsoft.Data.Sqlite;

namespace OblaVo.Core.Storage;

/// <summary>
/// Abre conexões com o banco SQLite local (chaves estrangeiras ativas e espera em bloqueio).
/// O esquema é criado por <see cref="OblaVoRepository.InitializeAsync"/>.
/// </summary>
public sealed class OblaVoDatabase
{
    public OblaVoDatabase(OblaVoPaths paths)
    {
        Paths = paths ?? throw new ArgumentNullException(nameof(paths));
        ConnectionString = new SqliteConnectionStringBuilder
        {
            DataSource = paths.DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            ForeignKeys = true,
            DefaultTimeout = 30,
        }.ToString();
    }

    public OblaVoPaths Paths { get; }

    public string ConnectionString { get; }

    public async Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Paths.DatabasePath)!);
        var connection = new SqliteConnection(ConnectionString);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var pragma = connection.CreateCommand();
            pragma.CommandText = "PRAGMA busy_timeout = 30000;";
            await pragma.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
