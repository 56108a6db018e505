/*
 * Reads and writes ApplicationSettings as indented JSON at the path supplied by OblaVoPaths. Loads
 * and saves on one instance share a single SemaphoreSlim, so they never overlap each other. Saving
 * validates first, then writes a uniquely named hidden temporary file beside the target, flushes
 * it to disk and moves it over the target, so the file is replaced in one move rather than
 * rewritten in place. Loading returns defaults for a missing file, runs the same validation, and
 * turns malformed JSON into InvalidDataException.
 */
using OblaVo.Core.Storage;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OblaVo.Core.Settings;

public sealed class JsonSettingsStore
{
    /// <summary>
    /// Case-insensitive binding lets keys with different casing in a hand-edited file still map to
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.General)
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    /// <summary>
    /// An initial and maximum count of one turns this into an async mutex shared by LoadAsync and
    /// SaveAsync.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public JsonSettingsStore(OblaVoPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        SettingsPath = paths.SettingsPath;
    }

    public string SettingsPath { get; }

    public async Task<ApplicationSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!File.Exists(SettingsPath))
            {
                // A missing file is not an error, and these defaults are returned without going
                // through Validate.
                return new ApplicationSettings();
            }

            // FileShare.Read lets other readers open the file at the same time but refuses writers
            // while this stream is open.
            await using var stream = new FileStream(
                SettingsPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 64 * 1024,
                options: FileOptions.Asynchronous | FileOptions.SequentialScan);

            var settings = await JsonSerializer.DeserializeAsync<ApplicationSettings>(
                stream,
                SerializerOptions,
                cancellationToken).ConfigureAwait(false);

            // A JSON literal null deserializes to null and is reported as empty. A zero-length
            // file instead throws JsonException and is handled by the catch below.
            if (settings is null)
            {
                throw new InvalidDataException("O arquivo de configurações está vazio.");
            }

            // Loaded values face the same range checks as saved ones, so an out-of-range file
            // fails to load instead of reaching callers.
            Validate(settings);
            return settings;
        }
        catch (JsonException exception)
        {
            // Only JSON errors are wrapped here. I/O errors and cancellation propagate unchanged.
            throw new InvalidDataException("O arquivo de configurações do OblaVo contém JSON inválido.", exception);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(ApplicationSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Runs before the gate is taken, so invalid settings are rejected without waiting and
        // without touching the disk.
        Validate(settings);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        string directory;
        string temporaryPath;
        try
        {
            // GetDirectoryName returns null for a root path, which leaves no folder to hold the
            // temporary file.
            directory = Path.GetDirectoryName(SettingsPath)
                ?? throw new InvalidOperationException("O caminho das configurações não possui diretório.");

            Directory.CreateDirectory(directory);

            // For settings.json this yields a name like .settings.json.<32 hex digits>.tmp, since
            // the N format drops hyphens. Being in the same directory keeps the later move within
            // one volume.
            temporaryPath = Path.Combine(
                directory,
                $".{Path.GetFileName(SettingsPath)}.{Guid.NewGuid():N}.tmp");
        }
        catch
        {
            // The finally block below only covers the second try, so this release prevents an
            // early exception from leaving the gate held and blocking every later call.
            _gate.Release();
            throw;
        }

        try
        {
            await using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 64 * 1024,
                options: FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await JsonSerializer.SerializeAsync(stream, settings, SerializerOptions, cancellationToken)
                    .ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                // FlushAsync empties the managed buffer. Flush(true) then asks the OS to push the
                // data to the device before the move.
                stream.Flush(flushToDisk: true);
            }

            // Runs only after the stream's using block has disposed it, so no handle on the
            // temporary file is left open during the move.
            File.Move(temporaryPath, SettingsPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary path no longer exists, so this only cleans up
            // after a failure or cancellation.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }

            _gate.Release();
        }
    }

    private static void Validate(ApplicationSettings settings)
    {
        if (settings.Version != 1)
        {
            throw new InvalidDataException($"Versão de configurações não suportada: {settings.Version}.");
        }

        // A size of zero by zero skips the range check. For example, 0x0 and 1920x1080 pass, while
        // 0x1080 fails because a width of 0 is below 160.
        if ((settings.Capture.Width != 0 || settings.Capture.Height != 0) &&
            (settings.Capture.Width is < 160 or > 16384 ||
             settings.Capture.Height is < 120 or > 8640))
        {
            throw new InvalidDataException("A resolução de captura é inválida.");
        }

        if (settings.Capture.FramesPerSecond is < 1 or > 240)
        {
            throw new InvalidDataException("A taxa de quadros é inválida.");
        }

        if (settings.Recording.ConstantRateFactor is < 0 or > 51)
        {
            throw new InvalidDataException("O CRF deve estar entre 0 e 51.");
        }

        if (settings.Recording.SegmentMinutes is < 1 or > 720)
        {
            throw new InvalidDataException("A duração dos segmentos deve estar entre 1 e 720 minutos.");
        }

        if (settings.Storage.DatabaseBackupRetentionDays is < 1 or > 3650)
        {
            throw new InvalidDataException("A retenção dos backups deve estar entre 1 e 3650 dias.");
        }

        if (settings.Cloud.DeleteAfterSuccessfulUploadHours is < 1 or > 87600)
        {
            throw new InvalidDataException("A retenção após upload deve estar entre 1 e 87600 horas.");
        }

        // Automatic deletion depends on automatic upload being on, but upload without deletion is
        // allowed.
        if (settings.Cloud.AutomaticDeletionEnabled && !settings.Cloud.AutomaticUploadEnabled)
        {
            throw new InvalidDataException("A exclusão automática exige upload automático habilitado.");
        }

        // A null endpoint is accepted, and only an endpoint that is set must use HTTPS.
        if (settings.Cloud.ApiEndpoint is not null && settings.Cloud.ApiEndpoint.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidDataException("O endpoint da nuvem deve usar HTTPS.");
        }

        // Environment variables are expanded only for this check and the stored value stays
        // unexpanded, so a value counts as absolute when its expansion is.
        if (!string.IsNullOrWhiteSpace(settings.Storage.MediaRootOverride) &&
            !Path.IsPathFullyQualified(Environment.ExpandEnvironmentVariables(settings.Storage.MediaRootOverride)))
        {
            throw new InvalidDataException("A pasta de mídia personalizada deve ser um caminho absoluto.");
        }
    }
}
