/*
 * Reads and writes the settings screen's model against one JSON settings file, and adds read-only
 * values from a configuration row held by the repository. LoadAsync builds the model from the
 * file's extra keys, three typed string fields and the two Cloud flags. It then waits for the
 * startup task before it queries the repository. SaveAsync re-reads the file under a one-slot
 * semaphore and sends each serialized model property either to its typed field or to the extra
 * keys, so keys the model does not carry survive.
 */
using System.Text.Json;
using OblaVo.Core.Settings;
using OblaVo.Core.Storage;
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Configurações da tela guardadas no arquivo único de configurações (OblaVoPaths.SettingsPath):
/// os campos do DesktopSettingsUiModel ficam na raiz do arquivo, o envio e a remoção automáticos
/// na seção Cloud, e os campos Legacy* vêm da configuração da versão anterior no banco.
/// </summary>
internal sealed class PersistentSettingsUiService : ISettingsUiService, IAutomaticDeletionPreferenceSource
{
    /// <summary>
    /// Case-insensitive matching lets extra keys stored in any casing bind to model properties.
    /// General defaults apply no naming policy, so serialized names equal the C# property names
    /// that the nameof cases in SaveAsync compare against.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.General) { PropertyNameCaseInsensitive = true };

    private readonly JsonSettingsStore _store;
    private readonly OblaVoRepository _repository;
    /// <summary>
    /// When no task is passed, this starts in the constructor as repository initialization. It is
    /// awaited before every repository read, so a faulted task makes each LoadAsync throw.
    /// </summary>
    private readonly Task _startup;
    /// <summary>
    /// Lets only one SaveAsync run at a time, so two saves cannot both read the file and have the
    /// later write drop the earlier one's changes.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public PersistentSettingsUiService(OblaVoPaths paths, OblaVoRepository repository, Task? startup = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _store = new JsonSettingsStore(paths);
        _startup = startup ?? repository.InitializeAsync();
    }

    public async Task<DesktopSettingsUiModel> LoadAsync(CancellationToken cancellationToken = default)
    {
        var stored = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
        // Each typed field overwrites any extra key with the same name, ignoring case. A null
        // typed field leaves that extra key's value in place.
        var root = new Dictionary<string, JsonElement>(stored.Extra ?? [], StringComparer.OrdinalIgnoreCase);
        Put(root, nameof(DesktopSettingsUiModel.CloudEmail), stored.CloudEmail);
        Put(root, nameof(DesktopSettingsUiModel.CloudActivationCode), stored.CloudActivationCode);
        Put(root, nameof(DesktopSettingsUiModel.NetworkCameraAdapter), stored.NetworkCameraAdapter);
        var settings = JsonSerializer.Deserialize<DesktopSettingsUiModel>(JsonSerializer.SerializeToElement(root), JsonOptions) ?? new();
        // The Cloud section decides the two automatic flags and overrides any same-named extra key
        // just bound.
        settings.AutomaticUpload = stored.Cloud.AutomaticUploadEnabled;
        settings.AutomaticDelete = stored.Cloud.AutomaticDeletionEnabled;

        await _startup.WaitAsync(cancellationToken).ConfigureAwait(false);
        if (await _repository.GetConfigurationAsync(cancellationToken).ConfigureAwait(false) is { } legacy)
        {
            // Only a stored value of exactly 1 turns the restart option on, and any other number
            // reads as off. Null legacy strings become empty.
            settings.LegacyRestartRecorder = legacy.ReiniciarGravador == 1;
            settings.LegacyRecorderType = legacy.TipoGravador ?? string.Empty;
            settings.LegacyPrimaryUrl = legacy.UrlPrincipal ?? string.Empty;
            settings.LegacySecondaryUrl = legacy.UrlSecundaria ?? string.Empty;
            settings.LegacyFfmpegParameters = legacy.ParametrosFfmpeg ?? string.Empty;
            settings.LegacyLiveParameters = legacy.ParametrosFfmpegAoVivo ?? string.Empty;
            settings.LegacyProceduresFolder = legacy.PastaProcedimentos ?? string.Empty;
        }

        return settings;
    }

    public async Task SaveAsync(DesktopSettingsUiModel settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Keys of the file that the screen does not own (Version, Capture, ...) are kept.
            var stored = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
            stored.Extra ??= [];
            // Every property the model serializes is visited, including ones with default values.
            // The five owned by typed fields or the Cloud section go there, and the rest are
            // stored in Extra under the property's name.
            foreach (var property in JsonSerializer.SerializeToElement(settings, JsonOptions).EnumerateObject())
            {
                switch (property.Name)
                {
                    case nameof(DesktopSettingsUiModel.CloudEmail): stored.CloudEmail = settings.CloudEmail; break;
                    case nameof(DesktopSettingsUiModel.CloudActivationCode): stored.CloudActivationCode = settings.CloudActivationCode; break;
                    case nameof(DesktopSettingsUiModel.NetworkCameraAdapter): stored.NetworkCameraAdapter = settings.NetworkCameraAdapter; break;
                    case nameof(DesktopSettingsUiModel.AutomaticUpload): stored.Cloud.AutomaticUploadEnabled = settings.AutomaticUpload; break;
                    case nameof(DesktopSettingsUiModel.AutomaticDelete): stored.Cloud.AutomaticDeletionEnabled = settings.AutomaticDelete; break;
                    // Clone detaches the value from the temporary document created by
                    // SerializeToElement, so Extra holds a self-contained element.
                    default: stored.Extra[property.Name] = property.Value.Clone(); break;
                }
            }

            await _store.SaveAsync(stored, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Null while the settings file does not exist yet.</summary>
    public async Task<bool?> ReadAutomaticDeletionEnabledAsync(CancellationToken cancellationToken)
        => File.Exists(_store.SettingsPath)
            ? (await _store.LoadAsync(cancellationToken).ConfigureAwait(false)).Cloud.AutomaticDeletionEnabled
            : null;

    private static void Put(Dictionary<string, JsonElement> root, string key, string? value)
    {
        if (value is not null)
            root[key] = JsonSerializer.SerializeToElement(value);
    }
}
