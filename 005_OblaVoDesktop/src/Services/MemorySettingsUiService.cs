using System.Text.Json;
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Settings kept only in memory for the life of the instance; each load returns a fresh copy, so
/// changes count only once saved.
/// </summary>
public sealed class MemorySettingsUiService : ISettingsUiService
{
    private string _saved = JsonSerializer.Serialize(new DesktopSettingsUiModel());

    public Task<DesktopSettingsUiModel> LoadAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(JsonSerializer.Deserialize<DesktopSettingsUiModel>(Volatile.Read(ref _saved))!);

    public Task SaveAsync(DesktopSettingsUiModel settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        Volatile.Write(ref _saved, JsonSerializer.Serialize(settings));
        return Task.CompletedTask;
    }
}
