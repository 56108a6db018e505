using System.Globalization;
using Microsoft.Data.Sqlite;

namespace OblaVo.Desktop.Services;

/// <summary>Monitora alterações visíveis do catálogo em um processo de inicialização único.</summary>
internal sealed class SqliteProcedureCatalogChangeMonitor : IProcedureCatalogChangeMonitor, IDisposable
{
    private readonly string _connectionString;
    private readonly Task _initialization;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private SqliteConnection? _connection;
    private long? _lastDataVersion;
    private long _revision;
    private int _disposed;
    private readonly Func<CancellationToken, Task<bool?>>? _readAutomaticDeletionPreference;
    private bool? _lastAutomaticDeletionPreference;

    public SqliteProcedureCatalogChangeMonitor(
        string connectionString,
        Task initialization,
        Func<CancellationToken, Task<bool?>>? readAutomaticDeletionPreference = null)
    {
        // A private read-only connection without pooling keeps its own data_version counter, which
        // only changes when another connection commits to the file.
        var builder = new SqliteConnectionStringBuilder(connectionString)
        {
            Mode = SqliteOpenMode.ReadOnly,
            Cache = SqliteCacheMode.Private,
            Pooling = false,
            DefaultTimeout = 2
        };
        _connectionString = builder.ToString();
        _initialization = initialization;
        _readAutomaticDeletionPreference = readAutomaticDeletionPreference;
    }

    /// <summary>Retorna uma revisão global que muda sempre que qualquer processo do catálogo é alterado.</summary>
    public async Task<long> GetVersionAsync(CancellationToken cancellationToken)
    {
        await _initialization.WaitAsync(cancellationToken).ConfigureAwait(false);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked inside the gate so Dispose, which also takes the gate, cannot free the
            // connection during a query.
            if (Volatile.Read(ref _disposed) != 0)
            {
                throw new ObjectDisposedException(nameof(SqliteProcedureCatalogChangeMonitor));
            }

            // The connection is opened lazily and kept open, since data_version is only comparable
            // across reads on the same connection.
            if (_connection is null)
            {
                _connection = new SqliteConnection(_connectionString);
                await _connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            }

            using var command = _connection.CreateCommand();
            command.CommandText = "PRAGMA main.data_version;";
            command.CommandTimeout = 2;
            var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            if (value is null || value is DBNull)
            {
                throw new InvalidOperationException("Não foi possível consultar a versão do catálogo.");
            }

            var dataVersion = Convert.ToInt64(value, CultureInfo.InvariantCulture);
            var automaticDeletionPreference = _readAutomaticDeletionPreference is null
                ? null
                : await _readAutomaticDeletionPreference(cancellationToken).ConfigureAwait(false);
            // The first call always counts as a change because _lastDataVersion starts null, so
            // the revision moves from 0 to 1.
            bool changed = dataVersion != _lastDataVersion
                           || automaticDeletionPreference != _lastAutomaticDeletionPreference;
            if (changed)
            {
                // O contador monotônico é global da conexão, não global do arquivo. Ele detecta
                // alterações feitas por qualquer processo, sem acoplar a janela ao estado do armazenador.
                // A preferência de exclusão automática persistida é reavaliada para que a inicialização
                // tardia da janela ou uma alteração feita por outro processo publique a consulta correta.
                _revision++;
                _lastDataVersion = dataVersion;
                _lastAutomaticDeletionPreference = automaticDeletionPreference;
            }

            return _revision;
        }
        catch
        {
            // Any failure drops the connection and the last version, so the next call reopens and
            // reports a change rather than comparing against a stale counter.
            _connection?.Dispose();
            _connection = null;
            _lastDataVersion = null;
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose()
    {
        // Exchange makes Dispose run once even when called from several threads.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Waits for any query in progress to finish before disposing the connection it uses.
        _gate.Wait();
        try
        {
            _connection?.Dispose();
            _connection = null;
        }
        finally
        {
            _gate.Release();
        }
    }
}
