/*
 * Builds the home dashboard's state: the procedure catalog summary and recent list, plus
 * recording-storage capacity for the selected quality preset. A catalog refresh runs the procedure
 * search on a worker thread, drops duplicate Ids, reconciles the six most recent rows into a bound
 * collection and sums the counts. A parallel capacity read combines the settings, disk space of
 * the recording folder and a cached cloud license. After InitializeAsync finishes its first
 * refresh, a polling loop starts live refreshes when the catalog version changes or 30 seconds
 * pass. The fields _refreshCancellation, _refreshVersion, _presetRevision and _lifetime decide
 * which results are still current, and Dispose cancels everything.
 */
namespace OblaVo.Desktop.ViewModels;

using System.Collections.ObjectModel;
using OblaVo.Desktop.Infrastructure;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;

public sealed partial class DashboardViewModel : PageViewModel, IDisposable
{
    private readonly ISettingsUiService? _settingsService;
    private readonly ICloudLicenseUiService? _cloudService;
    /// <summary>
    /// Set while a capacity read is in progress, so overlapping reads return at once instead of
    /// racing each other.
    /// </summary>
    private bool _readingCapacity;
    /// <summary>
    /// Incremented by every preset save, so a capacity read that started before the save can tell
    /// its settings snapshot is stale.
    /// </summary>
    private long _presetRevision;
    private long? _localFree;
    private long? _localTotal;
    private readonly IProcedureUiService _procedureService;
    private readonly TimeSpan _monitorInterval;
    /// <summary>
    /// Non-null while a catalog refresh is running; background refreshes and the monitor loop treat
    /// it as busy and skip.
    /// </summary>
    private System.Threading.CancellationTokenSource? _refreshCancellation;
    /// <summary>
    /// Stamp taken by each catalog refresh; only the newest stamp may publish results, and Dispose
    /// bumps it to void any in-flight refresh.
    /// </summary>
    private long _refreshVersion;
    private bool _initialized;
    private bool _disposed;
    private readonly Func<long, System.Threading.Tasks.Task> _openProcedure;
    private readonly IDemoProcedureUiService? _demoService;
    private readonly Func<long, System.Threading.Tasks.Task>? _openDemoEditor;
    private readonly OblaVo.Desktop.Services.PainelContadoresService? _contadores;
    private string _selectedPreset = "Baixo";
    private string _resolution = "";
    private bool _canChangePreset = true;
    private DashboardStorage _cloudStorage = new();
    private DashboardStorage _localStorage = new();
    private string _localDetail = "Escolha a pasta de gravação em Configurações.";
    private CloudLicenseUiModel _capacityLicense = CloudLicenseUiModel.Unknown;
    private string _presetMessage = "As estimativas acompanham o preset selecionado.";

    public RelayCommand OpenSettingsCommand { get; }

    public RelayCommand OpenLiveCommand { get; }

    public RelayCommand OpenEditorCommand { get; }

    public System.Collections.Generic.IReadOnlyList<string> Presets => OblaVo.Capture.Contracts.RecordingQualityPolicy.Presets;

    public DashboardStorage CloudStorage { get => _cloudStorage; private set => SetProperty(ref _cloudStorage, value); }

    public DashboardStorage LocalStorage { get => _localStorage; private set => SetProperty(ref _localStorage, value); }

    public bool CanChangePreset { get => _canChangePreset; private set => SetProperty(ref _canChangePreset, value); }

    public string PresetMessage { get => _presetMessage; private set => SetProperty(ref _presetMessage, value); }

    /// <summary>
    /// The setter never writes the field directly: it normalizes the value and starts a save, and
    /// the field changes only once the save succeeds.
    /// </summary>
    public string SelectedPreset
    {
        get => _selectedPreset;
        set
        {
            var normalized = OblaVo.Capture.Contracts.RecordingQualityPolicy.Normalize(value);
            // Ignored while a save is running or when the normalized value is already selected;
            // the save is fire-and-forget because SavePresetAsync catches its own failures.
            if (!CanChangePreset || normalized == _selectedPreset) return;
            _ = SavePresetAsync(normalized);
        }
    }

    /// <summary>
    /// Takes the Consumption text of element 1 of the list RecordingCapacity.Create builds for the
    /// current preset with no license and an empty resolution, and spells out the GB/h unit.
    /// </summary>
    public string ConsumptionSummary =>
        $"Full HD + preset {SelectedPreset} ≈ {RecordingCapacity.Create(null, SelectedPreset, "")[1].Consumption.Replace("GB/h", "GB por hora de vídeo")}.";

    public void UpdateCloudCapacity(CloudLicenseUiModel license)
    {
        // Ignored after disposal; otherwise the license replaces the cached one and the capacity
        // views are rebuilt.
        if (_disposed)
            return;
        _capacityLicense = license;
        RebuildCapacity();
    }

    private async Task SavePresetAsync(string preset)
    {
        // Blocks further preset changes and capacity reads until the finally block; the revision
        // bump makes any capacity read already in flight discard its result.
        CanChangePreset = false;
        _presetRevision++;
        PresetMessage = "Salvando o preset…";
        try
        {
            if (_settingsService == null)
                throw new InvalidOperationException();
            // Loads the whole settings object and changes one field, so the save keeps every other
            // setting as it was.
            var settings = await _settingsService.LoadAsync(_lifetime.Token);
            settings.RecordingQualityProfile = preset;
            await _settingsService.SaveAsync(settings, _lifetime.Token);
            // A save finishing after disposal must not touch the view model's state.
            if (_disposed)
                return;
            _selectedPreset = preset;
            OnPropertyChanged(nameof(SelectedPreset));
            RebuildCapacity();
            PresetMessage = "Salvo. Será usado nas próximas gravações.";
        }
        catch (OperationCanceledException) when (_disposed) { return; }
        catch
        {
            // Any failure, including a missing settings service, leaves _selectedPreset at its old
            // value.
            if (!_disposed)
                PresetMessage = "Não foi possível salvar. O preset anterior foi mantido.";
        }
        finally
        {
            if (!_disposed)
            {
                CanChangePreset = true;
                // Raised even on failure, so a bound selector that already shows the rejected
                // value snaps back to the kept preset.
                OnPropertyChanged(nameof(SelectedPreset));
            }
        }
    }

    private async Task RefreshCapacityAsync()
    {
        // Skipped while disposed, inactive, already reading, during a preset save, or when there
        // is no settings service.
        if (_disposed || !_active || _readingCapacity || !CanChangePreset || _settingsService == null)
            return;
        _readingCapacity = true;
        var presetRevision = _presetRevision;
        try
        {
            (long Free, long Total)? diskInfo;
            DesktopSettingsUiModel settings;
            CloudLicenseUiModel license;
            try
            {
                settings = await _settingsService.LoadAsync(_lifetime.Token);
                // The drive query runs on the thread pool so a slow or disconnected drive does not
                // stall the UI thread.
                diskInfo = await System.Threading.Tasks.Task.Run(() => ReadDisk(settings.ProceduresFolder), _lifetime.Token);
                license = _capacityLicense;
                try
                {
                    // The cloud lookup gets at most 3 seconds; a timeout or any other failure
                    // falls back to Unknown instead of failing the whole read.
                    if (_cloudService != null)
                        license = await _cloudService.GetCachedAsync(settings, _lifetime.Token)
                            .WaitAsync(TimeSpan.FromSeconds(3), _lifetime.Token);
                }
                catch (OperationCanceledException) when (_disposed) { return; }
                catch { license = CloudLicenseUiModel.Unknown; }
                // Discards the results if a save started or finished meanwhile, since the loaded
                // settings may hold the old preset.
                if (_disposed || !CanChangePreset || presetRevision != _presetRevision)
                    return;
                _selectedPreset = OblaVo.Capture.Contracts.RecordingQualityPolicy.Normalize(settings.RecordingQualityProfile);
                // Strips spaces and swaps the multiplication sign, so "1920 × 1080" becomes
                // "1920x1080".
                _resolution = settings.Resolution.Replace(" ", "").Replace("×", "x");
                _localFree = diskInfo?.Free;
                _localTotal = diskInfo?.Total;
                _localDetail = diskInfo == null
                    ? "Pasta de gravação indisponível. Confira em Configurações."
                    : $"Pasta de gravação: {settings.ProceduresFolder}. Atualizado às {DateTime.Now:HH:mm}.";
                _capacityLicense = license;
                OnPropertyChanged(nameof(SelectedPreset));
                RebuildCapacity();
            }
            catch (OperationCanceledException) when (_disposed) { return; }
            catch
            {
                if (_disposed)
                    return;
                // On failure, the local figures and license fall back to unknown instead of
                // showing old numbers as current.
                _localFree = _localTotal = null;
                _capacityLicense = CloudLicenseUiModel.Unknown;
                _localDetail = "Não foi possível atualizar o espaço agora. Nova tentativa automática.";
                RebuildCapacity();
            }
        }
        finally { _readingCapacity = false; }
    }

    /// <summary>
    /// Expands environment variables, resolves the full path and queries the drive at its root, so
    /// "%USERPROFILE%\Videos" is measured on that profile's drive.
    /// </summary>
    private static (long Free, long Total)? ReadDisk(string? folder)
    {
        try
        {
            // A blank folder, a path without a root, a drive that is not ready, or any of the
            // listed I/O and argument exceptions yields null; other exceptions reach the caller's
            // catch.
            if (string.IsNullOrWhiteSpace(folder))
                return null;
            var expanded = Environment.ExpandEnvironmentVariables(folder);
            var root = System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(expanded));
            if (string.IsNullOrEmpty(root))
                return null;
            var drive = new DriveInfo(root);
            return drive.IsReady ? (drive.AvailableFreeSpace, drive.TotalSize) : null;
        }
        catch (Exception exception) when (
            exception is System.IO.IOException or UnauthorizedAccessException or
            ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Cancelled only by Dispose; every async operation here uses this token so disposal stops
    /// saves, reads, the refresh and the monitor loop.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Toggled by SetActive; while false, background refreshes, capacity reads and monitor ticks do
    /// nothing.
    /// </summary>
    private bool _active = true;
    private string _statusMessage = "Tudo pronto para iniciar um procedimento.";
    private OblaVo.Desktop.Services.PainelContadoresUiModel _contadoresUi =
        OblaVo.Desktop.Services.PainelContadoresUiModel.Vazio;

    public ObservableCollection<ProcedureListItemUiModel> RecentProcedures { get; } = new();

    public DashboardViewModel(IProcedureUiService procedureService, Action<PageKey> navigate,
        TimeSpan? monitorIntervalForDiagnostics = null, Func<long, System.Threading.Tasks.Task>? openProcedure = null,
        ISettingsUiService? settingsService = null, ICloudLicenseUiService? cloudService = null,
        IDemoProcedureUiService? demoService = null, Func<long, System.Threading.Tasks.Task>? openDemoEditor = null,
        OblaVo.Desktop.Services.PainelContadoresService? contadores = null)
        : base("Início", "Acompanhe a operação do OblaVo e acesse as tarefas principais.")
    {
        _procedureService = procedureService ?? throw new ArgumentNullException(nameof(procedureService));
        if (navigate == null)
            throw new ArgumentNullException(nameof(navigate));
        // Without an open callback, opening a procedure just navigates to History and ignores the
        // Id.
        _openProcedure = openProcedure ?? (_ => { navigate(PageKey.History); return Task.CompletedTask; });
        // Polling defaults to every 2 seconds; intervals under 100 ms are rejected.
        _monitorInterval = monitorIntervalForDiagnostics ?? TimeSpan.FromSeconds(2);
        if (_monitorInterval < TimeSpan.FromMilliseconds(100))
            throw new ArgumentOutOfRangeException(nameof(monitorIntervalForDiagnostics));
        NewProcedureCommand = new RelayCommand(() => navigate(PageKey.NewProcedure));
        OpenHistoryCommand = new RelayCommand(() => navigate(PageKey.History));
        OpenAdjustmentCommand = new RelayCommand(() => navigate(PageKey.CaptureAdjustment));
        OpenProcedureCommand = new RelayCommand(param => OpenProcedure(param),
            param => param is ProcedureListItemUiModel);
        _settingsService = settingsService;
        _cloudService = cloudService;
        _demoService = demoService;
        _openDemoEditor = openDemoEditor;
        _contadores = contadores;
        OpenSettingsCommand = new RelayCommand(() => navigate(PageKey.Settings));
        OpenLiveCommand = new RelayCommand(() => navigate(PageKey.LiveStreaming));
        OpenEditorCommand = new RelayCommand(() => navigate(PageKey.VideoEditor));
        // Enabled only when both demo dependencies were supplied; exceptions from the demo flow
        // end up in StatusMessage.
        ShowHowItWorksCommand = new AsyncRelayCommand(
            ShowHowItWorksAsync,
            () => CanShowHowItWorks,
            exception => StatusMessage = "Não foi possível abrir a demonstração agora: " + exception.Message);
    }

    public RelayCommand NewProcedureCommand { get; }

    public RelayCommand OpenHistoryCommand { get; }

    public RelayCommand OpenAdjustmentCommand { get; }

    public RelayCommand OpenProcedureCommand { get; }

    public AsyncRelayCommand ShowHowItWorksCommand { get; }

    public bool CanShowHowItWorks => _demoService != null && _openDemoEditor != null;

    public string Greeting => GetGreeting();

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            // Logs only when the text actually changes, so repeated refreshes with the same result
            // do not fill the log.
            if (SetProperty(ref _statusMessage, value))
                OblaVoLog.Info("Tela inicial", value);
        }
    }

    private int _procedureCount;
    public int ProcedureCount { get => _procedureCount; private set => SetProperty(ref _procedureCount, value); }

    private int _imageCount;
    public int ImageCount { get => _imageCount; private set => SetProperty(ref _imageCount, value); }

    private int _videoCount;
    public int VideoCount { get => _videoCount; private set => SetProperty(ref _videoCount, value); }

    public OblaVo.Desktop.Services.PainelContadoresUiModel Contadores
    {
        get => _contadoresUi;
        // A null assignment is stored as the empty Vazio model, so bindings never see null.
        private set => SetProperty(ref _contadoresUi,
            value ?? OblaVo.Desktop.Services.PainelContadoresUiModel.Vazio);
    }

    private System.Threading.Tasks.Task? _monitorTask;
    /// <summary>
    /// Returns a completed task until InitializeAsync has started the monitor.
    /// </summary>
    internal System.Threading.Tasks.Task MonitoringCompletion => _monitorTask ?? System.Threading.Tasks.Task.CompletedTask;

    /// <summary>
    /// Runs once; the first refresh is awaited before the monitor starts, and disposal during that
    /// await prevents the monitor from starting.
    /// </summary>
    public async System.Threading.Tasks.Task InitializeAsync()
    {
        if (_initialized || _disposed)
            return;
        _initialized = true;
        await RefreshAsync().ConfigureAwait(true);
        if (_disposed)
            return;
        _monitorTask = MonitorCatalogAsync(_lifetime.Token);
    }

    public void SetActive(bool active) => _active = active;

    /// <summary>
    /// Foreground refresh: always runs and cancels any catalog refresh in progress, alongside a
    /// capacity read.
    /// </summary>
    public System.Threading.Tasks.Task RefreshAsync()
    {
        return System.Threading.Tasks.Task.WhenAll(RefreshCoreAsync(false), RefreshCapacityAsync());
    }

    /// <summary>
    /// Background variant used by the monitor; its catalog part is skipped when inactive or when a
    /// refresh is already running.
    /// </summary>
    public System.Threading.Tasks.Task RefreshLiveDashboardAsync()
    {
        return System.Threading.Tasks.Task.WhenAll(RefreshCoreAsync(true), RefreshCapacityAsync());
    }

    private async System.Threading.Tasks.Task RefreshCoreAsync(bool background)
    {
        if (_disposed || (background && (!_active || _refreshCancellation != null)))
            return;

        // Linked to _lifetime, so both disposal and a newer refresh cancel this search.
        var cancellation = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var previous = _refreshCancellation;
        _refreshCancellation = cancellation;
        previous?.Cancel();

        var version = System.Threading.Interlocked.Increment(ref _refreshVersion);
        try
        {
            // The search runs on the thread pool, and ConfigureAwait(true) returns to the UI
            // context so the bound collection and properties change there.
            var items = await System.Threading.Tasks.Task.Run(
                () => _procedureService.SearchAsync(string.Empty, cancellation.Token),
                cancellation.Token).ConfigureAwait(true);
            if (!IsCurrent(version, cancellation.Token))
                return;

            // Keeps the first row per Id in service order, so Ids 5, 5, 7 give two procedures.
            var snapshot = items
                .GroupBy(item => item.Id)
                .Select(group => group.First())
                .ToArray();
            ReconcileRecent(snapshot.Take(6).ToArray());
            ProcedureCount = snapshot.Length;
            ImageCount = snapshot.Sum(item => item.ImageCount);
            VideoCount = snapshot.Sum(item => item.VideoCount);
            StatusMessage = snapshot.Length == 0
                ? "Nenhum procedimento disponível na listagem atual."
                : $"{snapshot.Length} procedimento(s) disponível(is).";
            OnPropertyChanged(nameof(Greeting));

            // Melhor esforço só depois que a listagem confirmada aparece.
            if (_contadores != null)
            {
                // A failure here reaches the generic catch below and shows the failure status,
                // even though the list was already updated.
                Contadores = await _contadores.CarregarAsync(cancellation.Token);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Catalog superseded while searching.
        }
        catch
        {
            if (IsCurrent(version, cancellation.Token))
                StatusMessage = "Não foi possível atualizar o resumo. Os valores anteriores não foram reconfirmados; nova tentativa automática em instantes.";
        }
        finally
        {
            // Clears the busy marker only if a newer refresh has not already replaced it.
            if (ReferenceEquals(_refreshCancellation, cancellation))
                _refreshCancellation = null;
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Results count only if not disposed, not cancelled, and no later refresh or Dispose has taken
    /// a newer version.
    /// </summary>
    private bool IsCurrent(long version, System.Threading.CancellationToken token) =>
        !_disposed && !token.IsCancellationRequested &&
        version == System.Threading.Volatile.Read(ref _refreshVersion);

    /// <summary>
    /// Reuses the existing row when every displayed field matches, updating only UploadQueue. It
    /// then moves or inserts rows into order and trims the tail. Example: [A,B,C] with snapshot
    /// [B,D] moves B to 0, giving [B,A,C], inserts D at 1, giving [B,D,A,C], and trims to [B,D].
    /// </summary>
    private void ReconcileRecent(IReadOnlyList<ProcedureListItemUiModel> snapshot)
    {
        var ordered = snapshot.Select(row =>
        {
            var existing = RecentProcedures.FirstOrDefault(item => item.Id == row.Id);
            if (existing is not null &&
                existing.PatientName == row.PatientName &&
                existing.ProcedureDate == row.ProcedureDate &&
                existing.ProcedureName == row.ProcedureName &&
                existing.Crm == row.Crm &&
                existing.Status == row.Status &&
                existing.ImageCount == row.ImageCount &&
                existing.VideoCount == row.VideoCount)
            {
                existing.UploadQueue = row.UploadQueue;
                return existing;
            }
            // A changed row arrives as a new instance; the old instance with the same Id slides
            // toward the end and is removed by the trim.
            return row;
        }).ToArray();
        for (var index = 0; index < ordered.Length; index++)
        {
            if (index >= RecentProcedures.Count || !ReferenceEquals(RecentProcedures[index], ordered[index]))
            {
                var existingIndex = RecentProcedures.IndexOf(ordered[index]);
                if (existingIndex >= 0)
                    RecentProcedures.Move(existingIndex, index);
                else
                    RecentProcedures.Insert(index, ordered[index]);
            }
        }
        while (RecentProcedures.Count > ordered.Length)
            RecentProcedures.RemoveAt(RecentProcedures.Count - 1);
    }

    private async System.Threading.Tasks.Task MonitorCatalogAsync(System.Threading.CancellationToken token)
    {
        IProcedureCatalogChangeMonitor? changes = null;
        long? observed = null;
        var checking = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await System.Threading.Tasks.Task.Delay(_monitorInterval, token).ConfigureAwait(true);
                    if (!_active || _refreshCancellation != null)
                        continue;
                    // Created on first use; if the service offers no change source, the version
                    // stays null, null equals null, and refreshes happen only on the 30-second
                    // revalidation.
                    changes ??= (_procedureService as IProcedureCatalogChangeSource)?.CreateCatalogChangeMonitor();
                    var monitor = changes;
                    long? version = monitor == null
                        ? null
                        : await System.Threading.Tasks.Task.Run(
                            () => monitor.GetVersionAsync(token), token).ConfigureAwait(true);
                    // Rechecked because the page may have gone inactive, or a refresh started,
                    // while the version query was running.
                    if (!_active || _refreshCancellation != null)
                        continue;
                    // Revalida ao menos a cada 30 s, mesmo sem mudança na versão do catálogo.
                    var dueRevalidation = checking.Elapsed.TotalSeconds >= 30;
                    if (version == observed && !dueRevalidation)
                        continue;
                    // The refresh this tick starts should take the next version; if another
                    // refresh took it or this one was skipped, observed is kept and the next tick
                    // retries.
                    var expected = Volatile.Read(ref _refreshVersion) + 1;
                    await RefreshLiveDashboardAsync().ConfigureAwait(true);
                    if (!_disposed && _refreshCancellation == null &&
                        expected == Volatile.Read(ref _refreshVersion))
                    {
                        observed = version;
                        checking.Restart();
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // O dashboard foi encerrado.
                    return;
                }
                catch
                {
                    // Other failures are shown but do not end the loop; polling resumes after the
                    // next delay.
                    if (!_disposed && _active)
                        StatusMessage = "Não foi possível atualizar o resumo. A consulta será tentada novamente; nenhum arquivo foi alterado.";
                }
            }
        }
        finally
        {
            // The change monitor is owned by this loop and released however the loop ends.
            changes?.Dispose();
        }
    }

    /// <summary>
    /// Failures are not caught here; they propagate to the command's handler set in the
    /// constructor.
    /// </summary>
    private async System.Threading.Tasks.Task ShowHowItWorksAsync()
    {
        if (_disposed || _demoService is null || _openDemoEditor is null)
            return;

        StatusMessage = "Preparando a demonstração com o vídeo de exemplo...";
        var id = await _demoService.EnsureDemoAsync(_lifetime.Token).ConfigureAwait(true);
        if (_disposed)
            return;
        // A missing or non-positive Id means no demo could be prepared.
        if (id is null or <= 0)
        {
            StatusMessage = "A demonstração não está disponível neste computador.";
            return;
        }

        StatusMessage = "Demonstração pronta. Abrindo o editor...";
        await _openDemoEditor(id.Value).ConfigureAwait(true);
    }

    /// <summary>
    /// Declared async void as a command target, so every exception from the open callback is caught
    /// here and none escapes to the caller.
    /// </summary>
    private async void OpenProcedure(object? parameter)
    {
        if (_disposed || parameter is not ProcedureListItemUiModel item)
            return;
        try { await _openProcedure(item.Id).ConfigureAwait(true); }
        catch
        {
            if (!_disposed)
                StatusMessage = "Não foi possível abrir este procedimento agora. Use Histórico e tente novamente.";
        }
    }

    /// <summary>
    /// Runs once; the version bump voids in-flight refresh results and the cancellation stops all
    /// pending work.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        System.Threading.Interlocked.Increment(ref _refreshVersion);
        _lifetime.Cancel();
    }

    /// <summary>
    /// Uses the local clock: 11:59 gives Bom dia, 12:00 gives Boa tarde, and 18:00 onward gives Boa
    /// noite; each catalog refresh re-notifies Greeting.
    /// </summary>
    private static string GetGreeting()
    {
        var hour = DateTime.Now.Hour;
        if (hour < 12)
            return "Bom dia";
        if (hour < 18)
            return "Boa tarde";
        return "Boa noite";
    }
}
