/*
 * Drives the capture screen and, when built as the adjustment page, the image-adjustment screen.
 * It lists video devices, opens a preview, and starts or stops recordings and image captures
 * through the capture service. It also shows the selected procedure's details and its media
 * gallery. Capture-service events can arrive on any thread: state changes are marshalled to the UI
 * dispatcher and all pass through ApplyState, which derives the status texts and command
 * enablement. Preview frames are coalesced so only the newest pending frame is drawn. Camera image
 * adjustments are read from the driver, debounced, written back and saved as presets in the
 * settings, while gallery edits are sent back through the procedure service.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OblaVo.Capture.Contracts;
using OblaVo.Desktop.Infrastructure;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;
using System.Threading;

namespace OblaVo.Desktop.ViewModels;

/// <summary>
/// Disposable because the constructor subscribes to two capture-service events and starts a
/// repeating timer. Until Dispose runs, both keep this instance reachable and keep delivering
/// updates to it.
/// </summary>
public sealed class CaptureViewModel : PageViewModel, IDisposable
{
    private readonly ICaptureUiService _captureService;
    private readonly ISettingsUiService _settingsService;
    private readonly IUserDialogService _dialogService;
    private readonly IProcedureUiService? _procedureService;
    /// <summary>
    /// Invoked last by FinishAsync with the current procedure id, which may be null, after
    /// recording and preview have been stopped.
    /// </summary>
    private readonly Func<long?, Task> _finishCapture;
    /// <summary>
    /// Optional; while it is null, the predicate of EscreverLaudoCommand keeps that command
    /// disabled.
    /// </summary>
    private readonly Action<long>? _escreverLaudo;
    /// <summary>
    /// Chooses which device list is loaded, the page titles and texts, and whether camera
    /// adjustments are loaded automatically after a preview opens.
    /// </summary>
    private readonly bool _isAdjustmentPage;
    /// <summary>
    /// Dispatcher captured at construction. Both timers run on it, and every state or preview
    /// update coming from the capture service is marshalled onto it before touching bound
    /// properties.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Ticks every second and re-applies the last state, so the freshness checks in ApplyState,
    /// which depend on the current timestamp, are re-evaluated even when the service raises no new
    /// event.
    /// </summary>
    private readonly DispatcherTimer _durationTimer;
    /// <summary>
    /// Debounce timer for slider changes. Each change restarts it, so the driver receives one write
    /// 350 ms after the changes pause.
    /// </summary>
    private readonly DispatcherTimer _cameraAdjustmentTimer;
    /// <summary>
    /// Single-slot hand-off between the thread that raises preview events and the UI thread. A
    /// newer frame replaces an older one that has not been drawn yet.
    /// </summary>
    private PendingPreviewFrame? _latestPreviewFrame;
    /// <summary>
    /// Serialises frame-rate applies, so two quick changes cannot save settings and reopen the
    /// preview at the same time.
    /// </summary>
    private readonly SemaphoreSlim _previewFrameRateGate = new(1, 1);
    /// <summary>
    /// Serialises driver writes coming from the debounce timer, saved-preset application,
    /// improvement, save and reset.
    /// </summary>
    private readonly SemaphoreSlim _cameraAdjustmentGate = new(1, 1);
    /// <summary>
    /// Reused for consecutive raw frames of the same size and format. It is cleared when a JPEG
    /// frame arrives, when the status drops the preview, and on dispose.
    /// </summary>
    private WriteableBitmap? _previewBitmap;
    /// <summary>
    /// Holds 0 or 1; set with CompareExchange so that at most one ProcessLatestPreview call is
    /// queued on the dispatcher at a time.
    /// </summary>
    private int _previewDispatchPending;
    /// <summary>
    /// Moves from 0 to 1 once, inside Dispose. IsDisposed reads it with Volatile.Read because
    /// preview and state events check it from other threads.
    /// </summary>
    private int _disposeState;
    /// <summary>
    /// Last state passed to ApplyState. ShowError and DisposeUiResources set it to null, which
    /// stops the duration tick from re-applying it.
    /// </summary>
    private CaptureUiState? _latestState;
    private CaptureDeviceOption? _selectedDevice;
    private CaptureUiStatus _status;
    private string _statusText = "Fontes de vídeo ainda não verificadas";
    private string _deviceName = "Nenhuma fonte de vídeo confirmada";
    private ImageSource? _previewFrame;
    private TimeSpan _recordingDuration;
    private int _imageCount;
    private int _segmentCount;
    private long _freeDiskBytes;
    private string _currentPatientName = "Nenhum paciente selecionado";
    private string _currentProcedureName = "Abra um procedimento para vincular as mídias";
    private long? _currentProcedureId;
    private string _storageWarningText = string.Empty;
    private string _recordingProgressText = "Nenhum quadro confirmado pelo gravador";
    private string _captureProfileText = "Modo confirmado ao abrir a placa USB";
    private string _inputResolutionText = "Entrada USB: aguardando quadro confirmado";
    private string _recordingResolutionText = "Vídeo: aguardando início da gravação";
    private string _recordingCompressionText = "Compressão: definida ao iniciar a gravação";
    private string _cropStatusText = "Recorte verificado ao abrir a placa USB";
    private string _selectedPreviewFrameRate = "24";
    private string _cameraAdjustmentStatusText = "Selecione e teste a fonte para carregar os ajustes do driver.";
    /// <summary>
    /// Copied from each applied state. While true, CanChangeDevice is false, which blocks device,
    /// frame-rate and adjustment changes.
    /// </summary>
    private bool _captureSettingsLocked;
    /// <summary>
    /// Cached result of RecordingEvidencePolicy.IsRecordingOperation for the last applied state. It
    /// is set at the start of ApplyState, before the texts that depend on it are computed.
    /// </summary>
    private bool _recordingOperationActive;
    /// <summary>
    /// False while the saved frame rate is being assigned, so the SelectedPreviewFrameRate setter
    /// neither saves it back nor reopens the preview.
    /// </summary>
    private bool _previewFrameRateSettingsLoaded;
    /// <summary>
    /// False while the adjustment view models are rebuilt or updated silently, so
    /// OnCameraAdjustmentValueChanged ignores those changes and does not start the debounce timer.
    /// </summary>
    private bool _cameraAdjustmentsLoaded;
    /// <summary>
    /// Id of the device most recently passed to StartPreviewAsync by this view model.
    /// HasSelectedPreviewSession combines it with Status to avoid reopening a preview that is
    /// already running.
    /// </summary>
    private string? _activePreviewDeviceId;
    /// <summary>
    /// Ticket counter for detail loads, incremented with Interlocked for each request. A finished
    /// load is applied only if its ticket still equals the current value, so slower, older
    /// responses are discarded.
    /// </summary>
    private long _procedureDetailsLoadVersion;


    /// <summary>
    /// Reentrancy flag for frame extraction, touched only on the UI thread. A second request made
    /// while one is running returns without any message.
    /// </summary>
    private bool _galleryFrameExtractionInFlight;
    /// <summary>
    /// Details from the last accepted load. SaveGalleryAsync rewrites their media lists in place
    /// and sends them to the procedure service.
    /// </summary>
    private ProcedureDetailsUiModel? _loadedProcedureDetails;
    /// <summary>
    /// Stays false until the first gallery fill for the current procedure, so images present at the
    /// first load are not auto-marked for the report.
    /// </summary>
    private bool _galeriaJaCarregada;

    public ObservableCollection<CaptureDeviceOption> Devices { get; } = [];

    public ObservableCollection<CameraImageAdjustmentViewModel> CameraAdjustments { get; } = [];

    public ObservableCollection<CaptureProcedureDetailItem> CurrentProcedureDetails { get; } = [];

    /// <summary>
    /// Values offered in the picker. The setter accepts any number from 1 to 60, so a saved value
    /// outside this list is still kept.
    /// </summary>
    public IReadOnlyList<string> PreviewFrameRates { get; } =
    [
        "12",
        "15",
        "24",
        "30",
        "60"
    ];

    public ObservableCollection<CaptureGalleryItem> CurrentProcedureGallery { get; } = [];

    /// <summary>
    /// Ids of media seen since the current procedure was selected. An id missing from this set on a
    /// later reload marks that media as newly arrived.
    /// </summary>
    private readonly HashSet<long> _midiasConhecidas = [];

    /// <summary>
    /// The events are subscribed before the initial ApplyState, so a change raised in between is
    /// still delivered. Command predicates are only re-read when RefreshCommands or
    /// NotifyCanExecuteChanged runs.
    /// </summary>
    public CaptureViewModel(
        ICaptureUiService captureService,
        ISettingsUiService settingsService,
        IUserDialogService dialogService,
        Func<long?, Task> finishCapture,
        bool isAdjustmentPage = false,
        IProcedureUiService? procedureService = null,
        Action<long>? escreverLaudo = null)
        : base(isAdjustmentPage ? "Ajuste de imagem" : "Captura", isAdjustmentPage ? "Fontes de vídeo" : "Placa USB")
    {
        _captureService = captureService;
        _settingsService = settingsService;
        _dialogService = dialogService;
        _procedureService = procedureService;
        _finishCapture = finishCapture;
        _escreverLaudo = escreverLaudo;
        _isAdjustmentPage = isAdjustmentPage;
        _dispatcher = UiDispatchers.CurrentActive();

        // Built from the same settings service; InitializeAsync and RefreshAndOpenPreviewAsync
        // refresh it after the device list is loaded.
        Camera = new CameraControlViewModel(settingsService);

        _captureService.StateChanged += OnCaptureStateChanged;
        _captureService.PreviewFrameReceived += OnPreviewFrameReceived;

        _durationTimer = new DispatcherTimer(DispatcherPriority.Normal, _dispatcher)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _durationTimer.Tick += OnDurationTick;
        // Started here and stopped only in DisposeUiResources, so the status is re-derived once
        // per second for the whole life of the view model.
        _durationTimer.Start();

        _cameraAdjustmentTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(350)
        };
        // Not started here; only OnCameraAdjustmentValueChanged starts it, and its own tick stops
        // it.
        _cameraAdjustmentTimer.Tick += OnCameraAdjustmentTimerTick;

        // Each async command passes ShowError as its failure handler, so an exception thrown by a
        // capture or settings call ends up as a Faulted status or an error dialog.
        RefreshDevicesCommand = new AsyncRelayCommand(LoadDevicesAsync, () => CanChangeDevice, ShowError);
        StartPreviewCommand = new AsyncRelayCommand(StartPreviewAsync, () => SelectedDevice is not null && CanChangeDevice, ShowError);
        ReloadCameraAdjustmentsCommand = new AsyncRelayCommand(LoadCameraAdjustmentsAsync, () => SelectedDevice is not null && CanChangeDevice, ShowError);
        OpenCameraDriverSettingsCommand = new AsyncRelayCommand(OpenCameraDriverSettingsAsync, () => CanOpenCameraDriverSettings, ShowError);
        ImproveCameraImageCommand = new AsyncRelayCommand(ImproveCameraImageAsync, () => CanUseCameraAdjustments, ShowError);
        SaveCameraPresetCommand = new AsyncRelayCommand(SaveCameraPresetAsync, () => CanUseCameraAdjustments, ShowError);
        ResetCameraPresetCommand = new AsyncRelayCommand(ResetCameraPresetAsync, () => CanUseCameraAdjustments, ShowError);
        // Enabled whenever a recording operation is active, regardless of device or procedure, so
        // the same button can still reach the stop path.
        ToggleRecordingCommand = new AsyncRelayCommand(ToggleRecordingAsync, () => RecordingOperationActive || (SelectedDevice is not null && HasCurrentProcedure && CanUseMediaCommands), ShowError);
        // Disabled during finalization, because stopping is already in progress.
        StopRecordingCommand = new AsyncRelayCommand(StopRecordingWithDecisionAsync, () => !IsDisposed && RecordingOperationActive && !IsFinalizing, ShowError);
        CaptureImageCommand = new AsyncRelayCommand(CaptureImageAsync, () => SelectedDevice is not null && HasCurrentProcedure && CanUseMediaCommands, ShowError);
        OpenGalleryItemCommand = new RelayCommand(AbrirMidiaDaGaleria);
        MoveGalleryItemUpCommand = new RelayCommand(parametro => MoverMidiaDaGaleria(parametro, direcao: -1));
        MoveGalleryItemDownCommand = new RelayCommand(parametro => MoverMidiaDaGaleria(parametro, direcao: 1));
        // The returned task is discarded; ExtrairQuadroDoVideoAsync reports its expected failures
        // through the dialog service itself.
        ExtractVideoFrameCommand = new RelayCommand(parametro => _ = ExtrairQuadroDoVideoAsync(parametro));
        ClearGalleryComparisonCommand = new RelayCommand(LimparComparacaoDaGaleria, () => IsGalleryComparisonVisible);
        OpenComparisonCommand = new RelayCommand(AbrirComparacao, () => CanOpenComparison);
        SwapComparisonSidesCommand = new RelayCommand(TrocarLadosDaComparacao, () => IsGalleryComparisonVisible);
        MarcarTodasNoLaudoCommand = new RelayCommand(MarcarTodasNoLaudo, () => HasProcedureGallery);
        LimparMarcacoesDoLaudoCommand = new RelayCommand(LimparMarcacoesDoLaudo, () => HasProcedureGallery);
        FinishCommand = new AsyncRelayCommand(FinishAsync, () => !IsDisposed && Status != CaptureUiStatus.Finalizing, ShowError);
        EscreverLaudoCommand = new RelayCommand(EscreverLaudo, () => HasCurrentProcedure && !IsDisposed && _escreverLaudo is not null);

        // Seeds every bound property from the service's current state, so a page opened during a
        // recording shows that recording immediately.
        ApplyState(_captureService.CurrentState);
    }

    public AsyncRelayCommand RefreshDevicesCommand { get; }

    public AsyncRelayCommand StartPreviewCommand { get; }

    public AsyncRelayCommand ReloadCameraAdjustmentsCommand { get; }

    public AsyncRelayCommand OpenCameraDriverSettingsCommand { get; }

    public AsyncRelayCommand ImproveCameraImageCommand { get; }

    public AsyncRelayCommand SaveCameraPresetCommand { get; }

    public AsyncRelayCommand ResetCameraPresetCommand { get; }

    public AsyncRelayCommand ToggleRecordingCommand { get; }

    public AsyncRelayCommand StopRecordingCommand { get; }

    public AsyncRelayCommand CaptureImageCommand { get; }

    public RelayCommand EscreverLaudoCommand { get; }

    public RelayCommand OpenGalleryItemCommand { get; }

    public RelayCommand MoveGalleryItemUpCommand { get; }

    public RelayCommand MoveGalleryItemDownCommand { get; }

    public RelayCommand ExtractVideoFrameCommand { get; }

    public RelayCommand ClearGalleryComparisonCommand { get; }

    public RelayCommand MarcarTodasNoLaudoCommand { get; }

    public RelayCommand LimparMarcacoesDoLaudoCommand { get; }

    public RelayCommand OpenComparisonCommand { get; }

    public RelayCommand SwapComparisonSidesCommand { get; }

    public AsyncRelayCommand FinishCommand { get; }

    /// <summary>
    /// Passed to ShowCameraDriverSettingsAsync as the owner of the driver's native window; it stays
    /// 0 unless something sets it.
    /// </summary>
    public long DriverSettingsOwnerWindowHandle { get; set; }

    public bool IsAdjustmentPage => _isAdjustmentPage;

    public bool IsOperationalCapturePage => !_isAdjustmentPage;

    /// <summary>
    /// Changing the device drops the adjustment list, because its controls belong to the previous
    /// device. During a recording operation a non-null selection leaves the list as it is.
    /// </summary>
    public CaptureDeviceOption? SelectedDevice
    {
        get => _selectedDevice;
        set
        {
            if (!SetProperty(ref _selectedDevice, value))
            {
                return;
            }

            if (value is null)
            {
                // With no selection, no preview session can match, so the stored preview id is
                // cleared as well.
                _activePreviewDeviceId = null;
                ClearCameraAdjustments(IsAdjustmentPage
                    ? "Selecione uma fonte de vídeo para carregar os ajustes de imagem."
                    : "Selecione uma placa USB para iniciar a prévia.");
            }
            else if (!RecordingOperationActive)
            {
                ClearCameraAdjustments(IsAdjustmentPage
                    ? "Clique em Testar fonte para abrir a prévia e carregar os ajustes desta fonte."
                    : "Clique em Testar para abrir a prévia da placa USB.");
            }

            // CanOpenCameraDriverSettings depends on the selection but is not a stored property,
            // so its change is raised by hand.
            OnPropertyChanged(nameof(CanOpenCameraDriverSettings));

            // Several command predicates test SelectedDevice, so they are re-evaluated after every
            // real change.
            RefreshCommands();
        }
    }

    public CaptureUiStatus Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public string DeviceName
    {
        get => _deviceName;
        private set => SetProperty(ref _deviceName, value);
    }

    public string CaptureProfileText
    {
        get => _captureProfileText;
        private set => SetProperty(ref _captureProfileText, value);
    }

    public string InputResolutionText
    {
        get => _inputResolutionText;
        private set => SetProperty(ref _inputResolutionText, value);
    }

    public string RecordingResolutionText
    {
        get => _recordingResolutionText;
        private set => SetProperty(ref _recordingResolutionText, value);
    }

    public string RecordingCompressionText
    {
        get => _recordingCompressionText;
        private set => SetProperty(ref _recordingCompressionText, value);
    }

    public string CropStatusText
    {
        get => _cropStatusText;
        private set => SetProperty(ref _cropStatusText, value);
    }

    /// <summary>
    /// Normalized before being stored: "120" becomes "60", "abc" becomes "24", and "15.0" becomes
    /// "15".
    /// </summary>
    public string SelectedPreviewFrameRate
    {
        get => _selectedPreviewFrameRate;
        set
        {
            var normalized = NormalizePreviewFrameRate(value);
            if (!SetProperty(ref _selectedPreviewFrameRate, normalized))
            {
                return;
            }

            OnPropertyChanged(nameof(PreviewFrameRateText));
            OnPropertyChanged(nameof(PreviewFrameRateHint));

            // Only changes made after loading are saved and applied. The discarded task reports
            // its own failures through ShowError.
            if (_previewFrameRateSettingsLoaded)
            {
                _ = ApplyPreviewFrameRateAsync(normalized);
            }
        }
    }

    public ImageSource? PreviewFrame
    {
        get => _previewFrame;
        private set => SetProperty(ref _previewFrame, value);
    }

    public TimeSpan RecordingDuration
    {
        get => _recordingDuration;
        private set
        {
            if (SetProperty(ref _recordingDuration, value))
            {
                OnPropertyChanged(nameof(RecordingDurationText));
                OnPropertyChanged(nameof(RecordingDurationAutomationName));
            }
        }
    }

    public int ImageCount
    {
        get => _imageCount;
        private set => SetProperty(ref _imageCount, value);
    }

    public int SegmentCount
    {
        get => _segmentCount;
        private set => SetProperty(ref _segmentCount, value);
    }

    public long FreeDiskBytes
    {
        get => _freeDiskBytes;
        private set
        {
            if (SetProperty(ref _freeDiskBytes, value))
            {
                OnPropertyChanged(nameof(FreeDiskText));
            }
        }
    }

    public string CurrentPatientName
    {
        get => _currentPatientName;
        private set => SetProperty(ref _currentPatientName, value);
    }

    public string CurrentProcedureName
    {
        get => _currentProcedureName;
        private set => SetProperty(ref _currentProcedureName, value);
    }

    /// <summary>
    /// Computed from the collection; PopulateProcedureGallery raises its change after each rebuild.
    /// </summary>
    public bool HasProcedureGallery => CurrentProcedureGallery.Count > 0;

    /// <summary>
    /// Not a stored property, so it is re-raised whenever items are rebuilt or their report marks
    /// change.
    /// </summary>
    public string GallerySummaryText =>
        CurrentProcedureGallery.Count == 0
            ? "As fotos e os vídeos deste procedimento aparecem aqui, sem sair da captura."
            : $"{CurrentProcedureGallery.Count} mídia(s) neste procedimento · {CurrentProcedureGallery.Count(item => item.IncludeInReport)} marcada(s) para o laudo";

    // Mídias escolhidas nos campos "Mídia 1" e "Mídia 2" para a comparação
    // lado a lado.
    private CaptureGalleryItem? _comparisonLeftSelection;
    private CaptureGalleryItem? _comparisonRightSelection;
    private bool _comparisonAberta;

    /// <summary>
    /// The comparison panel's left choice. Each real change refreshes the derived titles, the hint
    /// and the commands.
    /// </summary>
    public CaptureGalleryItem? ComparisonLeftSelection
    {
        get => _comparisonLeftSelection;
        set
        {
            if (SetProperty(ref _comparisonLeftSelection, value))
            {
                NotifyGalleryComparisonChanged();
            }
        }
    }

    /// <summary>
    /// The comparison panel's right choice, with the same notifications as the left one.
    /// </summary>
    public CaptureGalleryItem? ComparisonRightSelection
    {
        get => _comparisonRightSelection;
        set
        {
            if (SetProperty(ref _comparisonRightSelection, value))
            {
                NotifyGalleryComparisonChanged();
            }
        }
    }

    /// <summary>
    /// True only when both sides have a media item. It enables the swap and clear commands.
    /// </summary>
    public bool IsGalleryComparisonVisible =>
        _comparisonLeftSelection is not null && _comparisonRightSelection is not null;

    /// <summary>
    /// Indica se a área de comparação lado a lado está aberta.
    /// </summary>
    public bool IsComparisonOpen
    {
        get => _comparisonAberta;
        private set => SetProperty(ref _comparisonAberta, value);
    }

    /// <summary>
    /// Counts only items whose file exists. For example, three items with one missing file gives 2,
    /// which enables the command.
    /// </summary>
    public bool CanOpenComparison => CurrentProcedureGallery.Count(item => item.Exists) >= 2;

    /// <summary>
    /// The ??= assignments keep sides the user already chose and fill only the empty ones. They
    /// write the fields directly, so the notifications are raised once through
    /// NotifyGalleryComparisonChanged.
    /// </summary>
    private void AbrirComparacao()
    {
        var mediasDisponiveis = CurrentProcedureGallery.Where(item => item.Exists).Take(2).ToList();
        if (mediasDisponiveis.Count < 2)
        {
            StatusText = "São necessárias pelo menos duas mídias no procedimento para comparar.";
            return;
        }

        _comparisonLeftSelection ??= mediasDisponiveis[0];
        _comparisonRightSelection ??= mediasDisponiveis[1];
        IsComparisonOpen = true;
        NotifyGalleryComparisonChanged();
        StatusText = "Comparação aberta: escolha as duas mídias nos campos acima.";
    }

    /// <summary>
    /// Swaps the fields directly, bypassing the setters, so the derived properties are notified
    /// once, after both sides have changed.
    /// </summary>
    private void TrocarLadosDaComparacao()
    {
        if (!IsGalleryComparisonVisible)
        {
            return;
        }

        (_comparisonLeftSelection, _comparisonRightSelection) = (_comparisonRightSelection, _comparisonLeftSelection);
        NotifyGalleryComparisonChanged();
        StatusText = "Lados da comparação trocados.";
    }

    public string ComparisonLeftTitle => _comparisonLeftSelection?.Name ?? string.Empty;

    public string ComparisonRightTitle => _comparisonRightSelection?.Name ?? string.Empty;

    public string ComparisonLeftSubtitle => DescreverMidiaComparada(_comparisonLeftSelection);

    public string ComparisonRightSubtitle => DescreverMidiaComparada(_comparisonRightSelection);

    public string ComparisonHintText =>
        IsGalleryComparisonVisible
            ? "Comparando as duas mídias escolhidas, lado a lado. Troque nos campos, use “Trocar lados” ou feche quando terminar."
            : "Escolha duas mídias nos campos abaixo (Mídia 1 e Mídia 2) para ver as duas imagens lado a lado.";

    /// <summary>
    /// Goes through the setters, so each side raises its own notifications before the panel is
    /// marked as closed.
    /// </summary>
    private void LimparComparacaoDaGaleria()
    {
        if (!IsGalleryComparisonVisible && !IsComparisonOpen)
        {
            return;
        }

        ComparisonLeftSelection = null;
        ComparisonRightSelection = null;
        IsComparisonOpen = false;
        StatusText = "Comparação encerrada; a galeria continua com todas as mídias.";
    }

    /// <summary>
    /// Uses the caption when it has text, and otherwise the item's subtitle.
    /// </summary>
    private static string DescreverMidiaComparada(CaptureGalleryItem? midia)
    {
        if (midia is null)
        {
            return string.Empty;
        }

        return string.IsNullOrWhiteSpace(midia.Caption) ? midia.SubtitleText : midia.Caption;
    }

    /// <summary>
    /// Gathers every property and command that depends on the two selections, because none of them
    /// are stored.
    /// </summary>
    private void NotifyGalleryComparisonChanged()
    {
        OnPropertyChanged(nameof(IsGalleryComparisonVisible));
        OnPropertyChanged(nameof(ComparisonLeftTitle));
        OnPropertyChanged(nameof(ComparisonRightTitle));
        OnPropertyChanged(nameof(ComparisonLeftSubtitle));
        OnPropertyChanged(nameof(ComparisonRightSubtitle));
        OnPropertyChanged(nameof(ComparisonHintText));
        ClearGalleryComparisonCommand.NotifyCanExecuteChanged();
        SwapComparisonSidesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Remembers the compared ids before clearing, because the items are recreated. Afterwards each
    /// side is reselected by id, or set to null if that media is no longer present.
    /// </summary>
    private void PopulateProcedureGallery(ProcedureDetailsUiModel? details)
    {
        var comparadaEsquerda = _comparisonLeftSelection?.Id;
        var comparadaDireita = _comparisonRightSelection?.Id;

        CurrentProcedureGallery.Clear();
        if (details is not null)
        {
            // Ordem de impressão definida primeiro; sem ela, as mídias mais
            // recentes aparecem antes.
            var ordenados = details.Images.Concat(details.Videos)
                .OrderBy(asset => asset.PrintOrder is > 0 ? asset.PrintOrder.Value : int.MaxValue)
                .ThenByDescending(asset => asset.CreatedAt ?? DateTimeOffset.MinValue)
                .ThenByDescending(asset => asset.Id);
            // For example, assets with print orders 2, none, 1 and none come out as 1, 2 and then
            // the two without an order, newest first. Equal creation times are ordered by higher
            // id first.
            foreach (var asset in ordenados)
            {
                var item = new CaptureGalleryItem(asset);

                // Imagem nova descoberta numa recarga da galeria já entra
                // marcada para o laudo. Vídeos ficam de fora de propósito, e
                // mídias já conhecidas não são alteradas.
                if (_galeriaJaCarregada && !_midiasConhecidas.Contains(asset.Id) && !item.IsVideo && item.Exists)
                {
                    item.IncludeInReport = true;
                }
                // Every listed id becomes known, whether or not it was marked, so it is not
                // auto-marked again on later reloads.
                _midiasConhecidas.Add(asset.Id);

                // Caption and report-mark edits on the item reach OnGalleryItemChanged, which
                // saves them.
                item.PropertyChanged += OnGalleryItemChanged;
                CurrentProcedureGallery.Add(item);
                // Runs without being awaited; the thumbnail appears on the item later, and
                // failures leave the item without one.
                _ = LoadGalleryThumbnailAsync(item);
            }
        }

        // Set after the first fill, including a fill with null details, so only later reloads can
        // auto-mark new images.
        _galeriaJaCarregada = true;
        // Numbers the report positions in the new order before the comparison selections are
        // restored.
        AtualizarNumeracaoDoLaudo();
        ComparisonLeftSelection = comparadaEsquerda.HasValue ? CurrentProcedureGallery.FirstOrDefault(item => item.Id == comparadaEsquerda.Value) : null;
        ComparisonRightSelection = comparadaDireita.HasValue ? CurrentProcedureGallery.FirstOrDefault(item => item.Id == comparadaDireita.Value) : null;

        OnPropertyChanged(nameof(HasProcedureGallery));
        OnPropertyChanged(nameof(GallerySummaryText));
        MarcarTodasNoLaudoCommand.NotifyCanExecuteChanged();
        LimparMarcacoesDoLaudoCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanOpenComparison));
        OpenComparisonCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Only report-mark and caption changes are persisted. Each one sends the whole media snapshot
    /// through SaveGalleryAsync.
    /// </summary>
    private void OnGalleryItemChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        if (sender is not CaptureGalleryItem item)
        {
            return;
        }

        if (eventArgs.PropertyName is nameof(CaptureGalleryItem.IncludeInReport) or nameof(CaptureGalleryItem.Caption))
        {
            if (eventArgs.PropertyName == nameof(CaptureGalleryItem.IncludeInReport))
            {
                // The numbering depends on every marked item before this one, so the whole gallery
                // is renumbered.
                AtualizarNumeracaoDoLaudo();
                OnPropertyChanged(nameof(GallerySummaryText));
            }
            _ = SaveGalleryAsync(item);
        }
    }


    /// <summary>
    /// Skips items whose file is gone and counts existing items whether or not they were already
    /// marked. For example, three existing items with one already marked report 3.
    /// </summary>
    private void MarcarTodasNoLaudo()
    {
        var marcadas = 0;
        foreach (var midia in CurrentProcedureGallery)
        {
            if (!midia.Exists)
            {
                continue;
            }

            if (!midia.IncludeInReport)
            {
                midia.IncludeInReport = true;
            }
            marcadas++;
        }

        StatusText = marcadas == 0
            ? "Não há mídia disponível para marcar no laudo."
            : $"{marcadas} mídia(s) marcada(s) para o laudo.";

        AtualizarNumeracaoDoLaudo();
        OnPropertyChanged(nameof(GallerySummaryText));
    }

    /// <summary>
    /// Numbers marked items in gallery order starting at 1 and sets 0 for the rest. For example,
    /// marked, unmarked, marked gives 1, 0, 2.
    /// </summary>
    private void AtualizarNumeracaoDoLaudo()
    {
        var contador = 0;
        foreach (var item in CurrentProcedureGallery)
        {
            if (item.IncludeInReport)
            {
                contador++;
                item.OrdemNoLaudo = contador;
            }
            else
            {
                item.OrdemNoLaudo = 0;
            }
        }
    }

    private void LimparMarcacoesDoLaudo()
    {
        foreach (var midia in CurrentProcedureGallery)
        {
            if (midia.IncludeInReport)
            {
                midia.IncludeInReport = false;
            }
        }

        StatusText = "Marcações do laudo limpas. As mídias continuam no procedimento.";
        AtualizarNumeracaoDoLaudo();
        OnPropertyChanged(nameof(GallerySummaryText));
    }

    /// <summary>
    /// CaptureGalleryOrder.Move returns the new sequence. If the item's index did not change, for
    /// example when the first item is moved up, nothing is rebuilt or saved.
    /// </summary>
    private void MoverMidiaDaGaleria(object? parametro, int direcao)
    {
        if (parametro is not CaptureGalleryItem item)
        {
            return;
        }

        var lista = CurrentProcedureGallery.ToArray();
        var reordenada = CaptureGalleryOrder.Move(lista, item, direcao).ToArray();
        if (Array.IndexOf(reordenada, item) == Array.IndexOf(lista, item))
        {
            return;
        }

        // Rebuilding the collection in the new order is what the view observes. AtualizarDaGaleria
        // later reads the print order from these same items.
        CurrentProcedureGallery.Clear();
        foreach (var atual in reordenada)
        {
            CurrentProcedureGallery.Add(atual);
        }

        StatusText = "Ordem da galeria atualizada (" + item.Name + ").";
        // Saved with a null item, so no per-item status replaces the reorder message set just
        // above.
        _ = SaveGalleryAsync(null);
        AtualizarNumeracaoDoLaudo();
    }

    /// <summary>
    /// Copies each gallery item's mark, caption and print order onto the loaded details through
    /// AtualizarDaGaleria, then sends them with UpdateAsync. It does nothing while no details have
    /// been loaded or no procedure service was given.
    /// </summary>
    private async Task SaveGalleryAsync(CaptureGalleryItem? item)
    {
        var details = _loadedProcedureDetails;
        if (details is null || _procedureService is null)
        {
            return;
        }

        try
        {
            details.ApplyMediaSnapshot(
                details.Images.Select(asset => AtualizarDaGaleria(asset)).ToArray(),
                details.Videos.Select(asset => AtualizarDaGaleria(asset)).ToArray());

            await _procedureService.UpdateAsync(details, CancellationToken.None).ConfigureAwait(true);
            OnPropertyChanged(nameof(GallerySummaryText));
            if (item is not null)
            {
                StatusText = item.IncludeInReport
                    ? $"Mídia marcada para o laudo: {item.Name}"
                    : $"Mídia fora do laudo: {item.Name}";
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or System.ComponentModel.Win32Exception or UnauthorizedAccessException)
        {
            // Only the listed I/O, state, Win32 and access errors become a dialog; the gallery
            // keeps the edited values shown.
            _dialogService.ShowError($"Não foi possível guardar a marcação da mídia: {exception.Message}");
        }
    }

    /// <summary>
    /// Validates item, position and procedure before setting the reentrancy flag, so a rejected
    /// request never leaves extraction blocked. On success the frame is saved into the procedure's
    /// media folder, registered as an image, and the gallery is reloaded.
    /// </summary>
    internal async Task ExtrairQuadroDoVideoAsync(object? parametro)
    {
        if (parametro is not CaptureGalleryItem item)
        {
            return;
        }

        if (!item.IsVideo)
        {
            _dialogService.ShowError("Escolha um vídeo para extrair o quadro.");
            return;
        }

        if (!item.Exists || string.IsNullOrWhiteSpace(item.FilePath))
        {
            _dialogService.ShowError($"O arquivo deste vídeo não está mais nesta pasta: {item.Name}");
            return;
        }

        // The error message lists accepted forms such as 12, 12,5 and 1:30; the parsing itself is
        // done by VideoFrameExtractionService.
        if (!VideoFrameExtractionService.TryParsePosition(item.FrameSecondText, out var position))
        {
            _dialogService.ShowError("Informe o segundo do quadro (exemplos: 12, 12,5 ou 1:30).");
            return;
        }

        var procedureId = _currentProcedureId;
        if (_procedureService is null || !procedureId.HasValue || procedureId.Value <= 0)
        {
            _dialogService.ShowError("Abra um procedimento antes de extrair o quadro.");
            return;
        }

        if (_galleryFrameExtractionInFlight)
        {
            return;
        }

        _galleryFrameExtractionInFlight = true;
        try
        {
            var legenda = VideoFrameExtractionService.DescribeFrame(position);
            // Formatted with the current culture and at most one decimal, so 12.5 seconds appears
            // as 12,5 under a comma-decimal culture.
            StatusText = $"Extraindo o quadro em {position.TotalSeconds.ToString("0.#", CultureInfo.CurrentCulture)} s de {item.Name}...";

            var mediasFolder = await _procedureService
                .GetMediaFolderAsync(procedureId.Value, CancellationToken.None)
                .ConfigureAwait(true);
            if (string.IsNullOrWhiteSpace(mediasFolder))
            {
                _dialogService.ShowError("A pasta do procedimento não está disponível para salvar o quadro.");
                return;
            }

            var quadro = await VideoFrameExtractionService
                .ExtractFrameAsync(item.FilePath, mediasFolder, position, CancellationToken.None)
                .ConfigureAwait(true);

            await _procedureService
                .AddMediaAsync(procedureId.Value, quadro, "Imagem", legenda, CancellationToken.None)
                .ConfigureAwait(true);
            // Taking a fresh ticket makes any older detail load still in flight be ignored, so the
            // reload that includes the new frame is the one applied.
            var ticket = Interlocked.Increment(ref _procedureDetailsLoadVersion);
            // Awaited so that the gallery already shows the new image before the success message
            // is set.
            await LoadCurrentProcedureDetailsAsync(procedureId.Value, ticket).ConfigureAwait(true);

            StatusText = $"{legenda} adicionado à galeria ({Path.GetFileName(quadro)}).";
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or NotSupportedException or ArgumentException)
        {
            _dialogService.ShowError($"Não foi possível extrair o quadro: {exception.Message}");
        }
        finally
        {
            _galleryFrameExtractionInFlight = false;
        }
    }

    /// <summary>
    /// Opens the file with the shell so the program associated with its type handles it. A missing
    /// file is caught before any process is started.
    /// </summary>
    private void AbrirMidiaDaGaleria(object? parametro)
    {
        if (parametro is not CaptureGalleryItem item)
        {
            return;
        }

        if (!item.Exists || string.IsNullOrWhiteSpace(item.FilePath))
        {
            _dialogService.ShowError($"O arquivo desta mídia não está mais nesta pasta: {item.Name}");
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(item.FilePath)
            {
                UseShellExecute = true
            });
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            _dialogService.ShowError($"Não foi possível abrir a mídia: {exception.Message}");
        }
    }

    /// <summary>
    /// Decodes at a width of 200 pixels to keep thumbnails small, loads them fully with OnLoad, and
    /// freezes them before assigning. Videos are decoded from the bytes returned by
    /// IsolatedVideoThumbnailReader, and images straight from their path.
    /// </summary>
    private async Task LoadGalleryThumbnailAsync(CaptureGalleryItem item)
    {
        if (!item.Exists || string.IsNullOrWhiteSpace(item.FilePath))
        {
            return;
        }

        try
        {
            BitmapImage? imagem = null;

            if (item.IsVideo)
            {
                // Vídeo: a miniatura vem do quadro lido pelo leitor isolado.
                var bytesDoQuadro = await IsolatedVideoThumbnailReader.ReadAsync(item.FilePath).ConfigureAwait(true);
                // An empty or null result leaves imagem null, so the item keeps no thumbnail.
                if (bytesDoQuadro is { Length: > 0 })
                {
                    imagem = new BitmapImage();
                    imagem.BeginInit();
                    imagem.CacheOption = BitmapCacheOption.OnLoad;
                    imagem.DecodePixelWidth = 200;
                    imagem.StreamSource = new MemoryStream(bytesDoQuadro);
                    imagem.EndInit();
                }
            }
            else
            {
                imagem = new BitmapImage();
                imagem.BeginInit();
                imagem.CacheOption = BitmapCacheOption.OnLoad;
                imagem.DecodePixelWidth = 200;
                imagem.UriSource = new Uri(item.FilePath, UriKind.Absolute);
                imagem.EndInit();
            }

            if (imagem is not null)
            {
                imagem.Freeze();
                item.Thumbnail = imagem;
            }
        }
        catch (Exception exception) when (exception is IOException or NotSupportedException or InvalidOperationException or ArgumentException or System.ComponentModel.Win32Exception or UriFormatException)
        {
            // thumbnail ausente ou arquivo em uso — o item continua listado sem miniatura
        }
    }

    /// <summary>
    /// For example, id 42 gives "#42"; a null, zero or negative id gives the no-procedure text.
    /// </summary>
    public string CurrentProcedureNumberText =>
        _currentProcedureId is > 0
            ? $"#{_currentProcedureId.Value.ToString(CultureInfo.InvariantCulture)}"
            : "Sem procedimento";

    /// <summary>
    /// Zero stands for no procedure, matching HasCurrentProcedure, which requires a positive id.
    /// </summary>
    public long CurrentProcedureId => _currentProcedureId ?? 0;

    public string CurrentPatientDisplayName => CurrentPatientName;

    public bool HasCurrentProcedureDetails => CurrentProcedureDetails.Count > 0;

    public bool IsRecording => Status == CaptureUiStatus.Recording;

    public bool IsStartingRecording => Status == CaptureUiStatus.StartingRecording;

    public bool IsRecordingUnconfirmed => Status == CaptureUiStatus.StalledRecording;

    /// <summary>
    /// Read from the last applied state, so it becomes false once _latestState is cleared by
    /// ShowError or dispose.
    /// </summary>
    public bool IsRecordingInterrupted => _latestState?.RecordingWasInterrupted == true;

    public bool RecordingOperationActive => _recordingOperationActive;

    public bool IsFinalizing => Status == CaptureUiStatus.Finalizing;

    /// <summary>
    /// True for any recording-related phase, including an interrupted recording that is no longer
    /// running.
    /// </summary>
    public bool ShowRecordingState => IsRecording || IsFinalizing || IsStartingRecording || IsRecordingUnconfirmed || IsRecordingInterrupted;

    public bool HasCurrentProcedure => _currentProcedureId is > 0;

    /// <summary>
    /// Device, frame-rate and adjustment changes are all blocked while the service locks its
    /// settings or a recording operation is active.
    /// </summary>
    public bool CanChangeDevice => !IsDisposed && !_captureSettingsLocked && !RecordingOperationActive;

    public bool CanChangePreviewFrameRate => CanChangeDevice;

    public bool CanAdjustCameraImage => SelectedDevice is not null && CanChangeDevice;

    public bool CanOpenCameraDriverSettings => SelectedDevice is not null && CanChangeDevice;

    public bool HasCameraAdjustments => CameraAdjustments.Count > 0;

    /// <summary>
    /// Shows the notice only when a device is selected, changes are allowed and the driver exposed
    /// no manual controls.
    /// </summary>
    public bool ShowCameraAdjustmentUnavailableNotice => SelectedDevice is not null && CanChangeDevice && !HasCameraAdjustments;

    public bool CanUseCameraAdjustments => CanAdjustCameraImage && HasCameraAdjustments;

    public string CameraAdjustmentStatusText
    {
        get => _cameraAdjustmentStatusText;
        private set => SetProperty(ref _cameraAdjustmentStatusText, value);
    }

    /// <summary>
    /// Media commands stay enabled in every status except finalizing and faulted.
    /// </summary>
    public bool CanUseMediaCommands => !IsDisposed && Status is not (CaptureUiStatus.Finalizing or CaptureUiStatus.Faulted);

    public string PreviewFrameRateText => $"Preview: alvo até {SelectedPreviewFrameRate} fps";

    public string PreviewFrameRateHint => CanChangePreviewFrameRate
        ? "Apenas para esta prévia de ajuste. Use 24 fps para uma imagem fluida sem pesar o computador."
        : "Durante gravação/finalização o sistema mantém a fluidez automaticamente.";

    public string RecordingDurationText => RecordingDuration.ToString(@"hh\:mm\:ss");

    /// <summary>
    /// Prefers the free space reported by the recorder. During an active operation without such a
    /// report it admits the space is unconfirmed, and otherwise it falls back to FreeDiskBytes. For
    /// example, 53,687,091,200 bytes shows as 50.0 GB, formatted for the current culture.
    /// </summary>
    public string FreeDiskText =>
        _latestState?.RecordingFreeDiskBytes is { } freeBytes
            ? $"{freeBytes / 1024d / 1024d / 1024d:N1} GB livres (última consulta)"
            : RecordingOperationActive
                ? "Espaço não confirmado"
                : FreeDiskBytes > 0
            ? $"{FreeDiskBytes / 1024d / 1024d / 1024d:N1} GB livres"
            : "Espaço em disco não informado";

    public string StorageWarningText
    {
        get => _storageWarningText;
        private set
        {
            if (SetProperty(ref _storageWarningText, value))
            {
                OnPropertyChanged(nameof(HasStorageWarning));
            }
        }
    }

    public bool HasStorageWarning => !string.IsNullOrWhiteSpace(StorageWarningText);

    public string RecordingProgressText
    {
        get => _recordingProgressText;
        private set => SetProperty(ref _recordingProgressText, value);
    }

    /// <summary>
    /// The checks run in a fixed order, so finalizing outranks interrupted, which outranks
    /// recording, starting and unconfirmed.
    /// </summary>
    public string RecordingStateText =>
        IsFinalizing ? "SALVANDO VÍDEO" :
        IsRecordingInterrupted ? "GRAVAÇÃO INTERROMPIDA" :
        IsRecording ? "GRAVANDO" :
        IsStartingRecording ? "PREPARANDO" :
        IsRecordingUnconfirmed ? "SEM CONFIRMAÇÃO" :
        string.Empty;

    /// <summary>
    /// The starting-phase text changes depending on whether the last state says it is still waiting
    /// for the first USB frame.
    /// </summary>
    public string RecordingStateDetail =>
        IsFinalizing
            ? "Estamos fechando e validando o MP4. O vídeo entrará na fila da nuvem automaticamente; não feche o programa nem desconecte a placa USB."
            : IsRecordingInterrupted
            ? "A gravação não está em andamento. Verifique o alerta e teste a captura antes de continuar."
            : IsRecording
            ? "Novos quadros confirmados pelo gravador. Arquivo ainda não finalizado."
            : IsStartingRecording
            ? _latestState?.WaitingForFirstUsbFrame == true
                ? "Inicializando a placa USB e aguardando imagem. Ainda não há gravação confirmada."
                : "Aguardando o primeiro quadro confirmado. Ainda não há gravação comprovada."
            : IsRecordingUnconfirmed
            ? "Não há confirmação recente de novos quadros. Verifique a captura e pare se necessário."
            : string.Empty;

    public string RecordingAutomationText =>
        IsFinalizing
            ? "Salvando vídeo. Aguarde a confirmação antes de fechar o programa ou desconectar a placa USB."
            : IsRecordingInterrupted
            ? "Alerta: gravação interrompida. Verifique a mensagem de erro antes de continuar."
            : IsRecording
            ? "Gravando vídeo. Novos quadros confirmados pelo gravador; arquivo ainda não finalizado."
            : IsStartingRecording
            ? "Preparando gravação. Aguardando o primeiro quadro confirmado."
            : IsRecordingUnconfirmed
            ? "Alerta: gravação sem confirmação recente de quadros. Verifique a placa USB."
            : "Gravação parada.";

    public string RecordingDurationLabelText => IsFinalizing ? "SALVANDO" : "SESSÃO";

    public string RecordingDurationAutomationName =>
        IsFinalizing
            ? $"Tempo gravado {RecordingDurationText}; o arquivo está sendo salvo e validado."
            : $"Tempo de sessão {RecordingDurationText}; não é confirmação de duração gravada.";

    /// <summary>
    /// A single button both starts and stops, so its text follows RecordingOperationActive rather
    /// than the Recording status alone.
    /// </summary>
    public string RecordButtonText =>
        IsFinalizing
            ? "Salvando vídeo..."
            : RecordingOperationActive
                ? "Parar gravação"
                : "Iniciar gravação";

    public string RecordButtonGlyph => IsFinalizing ? "\uE72C" : RecordingOperationActive ? "\uE71A" : "\uE714";

    public string RecordButtonAutomationName =>
        IsFinalizing
            ? "Salvando vídeo. Aguarde."
            : RecordingOperationActive
                ? "Parar a operação de gravação."
                : "Iniciar gravação de vídeo.";

    /// <summary>
    /// Colours the derived Status, so a stalled recording is shown in the same colour as a fault
    /// rather than as recording.
    /// </summary>
    public Brush StatusBrush => Status switch
    {
        CaptureUiStatus.Ready or CaptureUiStatus.Previewing => Brushes.MediumSeaGreen,
        CaptureUiStatus.Recording => Brushes.OrangeRed,
        CaptureUiStatus.StartingRecording => Brushes.Goldenrod,
        CaptureUiStatus.StalledRecording => Brushes.Firebrick,
        CaptureUiStatus.Finalizing => Brushes.Goldenrod,
        CaptureUiStatus.Faulted => Brushes.Firebrick,
        _ => Brushes.SlateGray
    };

    /// <summary>
    /// The frame rate is loaded first, while the setter is still muted, so loading it does not
    /// reopen a preview. Devices and camera controls follow. Adjustments are loaded only on the
    /// adjustment page, and no preview is opened here.
    /// </summary>
    public async Task InitializeAsync()
    {
        await LoadPreviewFrameRateAsync().ConfigureAwait(true);
        await LoadDevicesAsync().ConfigureAwait(true);
        await Camera.AtualizarAsync();

        if (_isAdjustmentPage)
        {
            await LoadCameraAdjustmentsAsync().ConfigureAwait(true);
        }
    }

    public CameraControlViewModel Camera { get; }

    /// <summary>
    /// Same sequence as InitializeAsync, plus an automatic preview start once the devices are
    /// known. It returns at once after dispose.
    /// </summary>
    public async Task RefreshAndOpenPreviewAsync()
    {
        if (IsDisposed)
        {
            return;
        }

        await LoadPreviewFrameRateAsync().ConfigureAwait(true);
        await LoadDevicesAsync().ConfigureAwait(true);
        await StartPreviewAutomaticallyAsync().ConfigureAwait(true);
        await Camera.AtualizarAsync();

        if (_isAdjustmentPage)
        {
            await LoadCameraAdjustmentsAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Refuses to switch procedures during a recording operation, but reselecting the same id is
    /// allowed and reloads its details. The gallery and known-media set are reset only when the id
    /// actually changes.
    /// </summary>
    public void SelectProcedure(long procedureId, string patientName, string procedureName)
    {
        if (IsDisposed)
        {
            return;
        }

        if (RecordingEvidencePolicy.IsRecordingOperation(_captureService.CurrentState) && _currentProcedureId != procedureId)
        {
            _dialogService.ShowError("Pare a gravação e aguarde a finalização antes de trocar o paciente ou procedimento.");
            return;
        }

        var procedureChanged = _currentProcedureId != procedureId;
        _currentProcedureId = procedureId;
        CurrentPatientName = string.IsNullOrWhiteSpace(patientName) ? "Não informado" : patientName;
        CurrentProcedureName = string.IsNullOrWhiteSpace(procedureName) ? "Procedimento sem nome" : procedureName;
        OnPropertyChanged(nameof(CurrentProcedureNumberText));
        OnPropertyChanged(nameof(HasCurrentProcedure));
        // Clears the detail list at once, leaving only the registration line, until the
        // asynchronous load fills in the rest.
        PopulateCurrentProcedureDetails(null);
        if (procedureChanged)
        {
            _loadedProcedureDetails = null;
            PopulateProcedureGallery(null);
            _midiasConhecidas.Clear();
            _galeriaJaCarregada = false;
        }

        // The ticket is taken even without a procedure service, so any earlier load still pending
        // is invalidated.
        var loadVersion = Interlocked.Increment(ref _procedureDetailsLoadVersion);
        if (_procedureService is not null)
        {
            _ = LoadCurrentProcedureDetailsAsync(procedureId, loadVersion);
        }

        RefreshCommands();
    }

    // Nome da fonte de captura usado nos textos de modo, entrada e recorte,
    // deduzido do nome do dispositivo selecionado.
    private string NomeDaFonteDaCaptura()
    {
        // Checks fixed substrings in order with case-insensitive matching, and the first match
        // wins. Any other name gets the generic USB board label.
        var nomeDispositivo = SelectedDevice?.Name ?? string.Empty;
        if (nomeDispositivo.Contains("dentalPRO", StringComparison.OrdinalIgnoreCase))
        {
            return "camera OblaVo dentalPRO";
        }

        if (nomeDispositivo.Contains("OblaVo POV", StringComparison.OrdinalIgnoreCase))
        {
            return "camera OblaVo POV";
        }

        return nomeDispositivo.Contains("teste", StringComparison.OrdinalIgnoreCase) ? "camera de teste" : "placa USB";
    }

    /// <summary>
    /// Fetches the details on whatever thread the service completes on, then applies them on the
    /// dispatcher only if the view model is alive, the procedure is unchanged and no newer ticket
    /// exists. A null result changes nothing, and a failure leaves only the registration line.
    /// </summary>
    private async Task LoadCurrentProcedureDetailsAsync(long procedureId, long loadVersion)
    {
        try
        {
            var details = await _procedureService!
                .GetByIdAsync(procedureId, CancellationToken.None)
                .ConfigureAwait(false);

            if (details is null)
            {
                return;
            }

            await _dispatcher.InvokeAsync(() =>
            {
                if (IsDisposed || _currentProcedureId != procedureId || loadVersion != Volatile.Read(ref _procedureDetailsLoadVersion))
                {
                    return;
                }

                // Blank names from the service do not overwrite the names passed to
                // SelectProcedure.
                CurrentPatientName = string.IsNullOrWhiteSpace(details.PatientName) ? CurrentPatientName : details.PatientName;
                CurrentProcedureName = string.IsNullOrWhiteSpace(details.ProcedureName) ? CurrentProcedureName : details.ProcedureName;
                _loadedProcedureDetails = details;
                PopulateProcedureGallery(details);
                PopulateCurrentProcedureDetails(details);
            }, DispatcherPriority.Background);
        }
        catch
        {
            await _dispatcher.InvokeAsync(() =>
            {
                if (IsDisposed || _currentProcedureId != procedureId || loadVersion != Volatile.Read(ref _procedureDetailsLoadVersion))
                {
                    return;
                }

                PopulateCurrentProcedureDetails(null);
            }, DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Rebuilds the label-value list from scratch. Blank fields are left out by
    /// AddCurrentProcedureDetail, so the list length varies per procedure.
    /// </summary>
    private void PopulateCurrentProcedureDetails(ProcedureDetailsUiModel? details)
    {
        CurrentProcedureDetails.Clear();

        if (_currentProcedureId is > 0)
        {
            AddCurrentProcedureDetail("Registro", CurrentProcedureNumberText);
        }

        if (details is not null)
        {
            AddCurrentProcedureDetail("Tipo", details.ProcedureType);
            // Shows local day/month/year and 24-hour time with pt-BR formatting; a missing date
            // yields null, and that line is skipped.
            AddCurrentProcedureDetail("Data", details.ProcedureDate?.LocalDateTime.ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("pt-BR")));
            AddCurrentProcedureDetail("CRM", details.Crm);
            AddCurrentProcedureDetail("Convênio", details.HealthPlan);
            AddCurrentProcedureDetail("Código paciente", details.PatientCode);
            AddCurrentProcedureDetail("Atendimento", details.AttendanceCode);
            AddCurrentProcedureDetail("Local", details.Location);
            AddCurrentProcedureDetail("Idade", details.Age);
            AddCurrentProcedureDetail("Sexo", FormatSex(details.Sex));
            AddCurrentProcedureDetail("E-mail", details.Email);
            // Observations get a longer limit of 140 characters; every other field uses the
            // default of 90.
            AddCurrentProcedureDetail("Observação", details.Observations, maxLength: 140);
        }

        OnPropertyChanged(nameof(HasCurrentProcedureDetails));
    }

    private void AddCurrentProcedureDetail(string label, string? value, int maxLength = 90)
    {
        var normalized = NormalizeCurrentProcedureDetail(value, maxLength);
        if (!string.IsNullOrWhiteSpace(normalized))
        {
            CurrentProcedureDetails.Add(new CaptureProcedureDetailItem(label, normalized));
        }
    }

    /// <summary>
    /// Null characters become spaces, then the text is trimmed. For example, a 100-character value
    /// with a limit of 90 keeps its first 89 characters, trims trailing spaces and adds an
    /// ellipsis, so the result has at most 90 characters.
    /// </summary>
    private static string NormalizeCurrentProcedureDetail(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = value.Replace('\0', ' ').Trim();
        return normalized.Length <= maxLength ? normalized : normalized[..Math.Max(1, maxLength - 1)].TrimEnd() + "…";
    }

    /// <summary>
    /// Maps M and F case-insensitively to the Portuguese words and passes any other non-blank value
    /// through, trimmed.
    /// </summary>
    private static string FormatSex(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = value.Trim();
        if (normalized.Equals("M", StringComparison.OrdinalIgnoreCase))
        {
            return "Masculino";
        }

        if (normalized.Equals("F", StringComparison.OrdinalIgnoreCase))
        {
            return "Feminino";
        }

        return normalized;
    }

    /// <summary>
    /// Keeps the current selection's id, or the saved device id when nothing is selected. The
    /// adjustment page picks that device or the first one; the capture page asks
    /// CaptureDeviceSelectionPolicy for the preferred device. Status text is updated only when the
    /// list is empty or the status is Disconnected.
    /// </summary>
    private async Task LoadDevicesAsync()
    {
        var settings = await _settingsService.LoadAsync().ConfigureAwait(true);
        IReadOnlyList<CaptureDeviceOption> devices;

        if (_isAdjustmentPage)
        {
            devices = await _captureService.GetVideoSourcesAsync().ConfigureAwait(true);
        }
        else
        {
            devices = await _captureService.GetVideoDevicesAsync().ConfigureAwait(true);
        }

        var selectedId = string.IsNullOrWhiteSpace(SelectedDevice?.Id)
            ? settings.CaptureDeviceId
            : SelectedDevice.Id;

        // The list is refilled before reselecting, so the selection becomes the matching new
        // instance rather than the stale object.
        Devices.Clear();
        foreach (var device in devices)
        {
            Devices.Add(device);
        }

        var settingsDevice = string.IsNullOrWhiteSpace(selectedId)
            ? null
            : Devices.FirstOrDefault(device => string.Equals(device.Id, selectedId, StringComparison.Ordinal));
        var selectedDevice = _isAdjustmentPage
            ? settingsDevice ?? Devices.FirstOrDefault()
            : CaptureDeviceSelectionPolicy.SelectPreferred(Devices, selectedId);
        // True when the policy replaced the saved device with a different preferred one; it
        // selects the message that reports this automatic choice.
        var promotedFromIntegratedCamera = !_isAdjustmentPage &&
            settingsDevice is not null && selectedDevice is not null &&
            CaptureDeviceSelectionPolicy.ShouldReplaceWithPreferred(settingsDevice, selectedDevice);

        // Assigning through the setter may clear the adjustment list and refresh the commands.
        SelectedDevice = selectedDevice;
        // An empty list marks the page as Disconnected only when no recording is active, so a
        // recording in progress keeps its status.
        if (Devices.Count == 0 && !RecordingOperationActive)
        {
            _activePreviewDeviceId = null;
            Status = CaptureUiStatus.Disconnected;
            StatusText = _isAdjustmentPage
                ? "Nenhuma fonte de vídeo detectada"
                : "Nenhuma placa USB detectada";
            DeviceName = StatusText;
            PreviewFrame = null;
            OnPropertyChanged(nameof(StatusBrush));
        }
        else if (SelectedDevice is not null && Status == CaptureUiStatus.Disconnected)
        {
            StatusText = promotedFromIntegratedCamera
                ? $"Fonte de captura selecionada automaticamente: {SelectedDevice.Name}."
                : IsSelectedIntegratedCameraWithoutPreferredAlternative()
                    ? $"Webcam pronta para testar: {SelectedDevice.Name}. Inicie a prévia e depois clique em Gravar."
                    : _isAdjustmentPage
                    ? Devices.Count == 1 ? "1 fonte de vídeo detectada" : $"{Devices.Count} fontes de vídeo detectadas"
                    : Devices.Count == 1 ? "1 placa USB detectada" : $"{Devices.Count} placas USB detectadas";
            DeviceName = SelectedDevice.Name;
        }

    }

    /// <summary>
    /// The flag is restored in finally, so later user changes are applied even if assigning the
    /// saved value throws.
    /// </summary>
    private async Task LoadPreviewFrameRateAsync()
    {
        var settings = await _settingsService.LoadAsync().ConfigureAwait(true);
        _previewFrameRateSettingsLoaded = false;
        try
        {
            SelectedPreviewFrameRate = settings.PreviewFramesPerSecond;
        }
        finally
        {
            _previewFrameRateSettingsLoaded = true;
        }
    }

    /// <summary>
    /// Rechecks disposal after waiting on the gate, because Dispose may have run meanwhile. While
    /// changes are locked the value stays selected but is neither saved nor applied. Otherwise it
    /// saves the setting and reopens an open preview; failures go to ShowError.
    /// </summary>
    private async Task ApplyPreviewFrameRateAsync(string framesPerSecond)
    {
        if (IsDisposed)
        {
            return;
        }

        await _previewFrameRateGate.WaitAsync().ConfigureAwait(true);
        try
        {
            if (IsDisposed)
            {
                return;
            }

            if (!CanChangePreviewFrameRate)
            {
                StatusText = "FPS da prévia será aplicado depois que a gravação/finalização terminar.";
                return;
            }

            var settings = await _settingsService.LoadAsync().ConfigureAwait(true);
            settings.PreviewFramesPerSecond = framesPerSecond;
            await _settingsService.SaveAsync(settings).ConfigureAwait(true);

            // The preview is reopened only from Ready or Previewing; in other states only the
            // setting is saved.
            var canReopenPreview = SelectedDevice is not null &&
                                   Status is CaptureUiStatus.Ready or CaptureUiStatus.Previewing;
            if (canReopenPreview)
            {
                StatusText = $"Reabrindo prévia em {framesPerSecond} fps...";
                await _captureService.StartPreviewAsync(SelectedDevice!.Id).ConfigureAwait(true);
                _activePreviewDeviceId = SelectedDevice.Id;
                StatusText = $"Prévia ajustada para {framesPerSecond} fps.";
            }
            else
            {
                StatusText = $"Prévia configurada para {framesPerSecond} fps.";
            }
        }
        catch (Exception exception)
        {
            ShowError(exception);
        }
        finally
        {
            _previewFrameRateGate.Release();
        }
    }

    /// <summary>
    /// On the adjustment page the driver controls are reloaded after the preview opens. Exceptions
    /// reach the command's handler, ShowError.
    /// </summary>
    private async Task StartPreviewAsync()
    {
        if (SelectedDevice is not null)
        {
            StatusText = _isAdjustmentPage
                ? $"Abrindo prévia de ajuste: {SelectedDevice.Name}..."
                : $"Abrindo prévia da placa USB: {SelectedDevice.Name}...";
            await _captureService.StartPreviewAsync(SelectedDevice.Id).ConfigureAwait(true);
            _activePreviewDeviceId = SelectedDevice.Id;
            StatusText = _isAdjustmentPage
                ? $"Prévia de ajuste ativa: {SelectedDevice.Name}."
                : $"Prévia da placa USB ativa: {SelectedDevice.Name}.";

            if (_isAdjustmentPage)
            {
                await LoadCameraAdjustmentsAsync().ConfigureAwait(true);
            }
        }
    }

    /// <summary>
    /// Returns early when changes are blocked, nothing is selected, or the selected device already
    /// has an open preview, so refreshing does not restart a running preview.
    /// </summary>
    private async Task StartPreviewAutomaticallyAsync()
    {
        if (!CanChangeDevice || SelectedDevice is null)
        {
            return;
        }

        if (SelectedDevice is null || HasSelectedPreviewSession())
        {
            return;
        }

        StatusText = _isAdjustmentPage
            ? $"Abrindo prévia de ajuste automaticamente em {SelectedPreviewFrameRate} fps..."
            : $"Abrindo prévia da placa USB automaticamente em {SelectedPreviewFrameRate} fps...";
        await _captureService.StartPreviewAsync(SelectedDevice.Id).ConfigureAwait(true);
        _activePreviewDeviceId = SelectedDevice.Id;
        StatusText = _isAdjustmentPage
            ? $"Prévia de ajuste ativa: {SelectedDevice.Name}."
            : $"Prévia da placa USB ativa: {SelectedDevice.Name}.";

        if (_isAdjustmentPage)
        {
            await LoadCameraAdjustmentsAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// True only when this view model opened the preview for the currently selected device and the
    /// status is Ready or Previewing. After switching devices the ids differ, so the preview is
    /// reopened.
    /// </summary>
    private bool HasSelectedPreviewSession()
    {
        if (SelectedDevice is null || string.IsNullOrWhiteSpace(_activePreviewDeviceId))
        {
            return false;
        }

        if (!string.Equals(_activePreviewDeviceId, SelectedDevice.Id, StringComparison.Ordinal))
        {
            return false;
        }

        return Status is CaptureUiStatus.Ready or CaptureUiStatus.Previewing;
    }

    /// <summary>
    /// Returns false only when no device is selected. A failure to start the preview throws to the
    /// calling command instead.
    /// </summary>
    private async Task<bool> EnsureSelectedPreviewAsync()
    {
        if (SelectedDevice is null)
        {
            _dialogService.ShowError("Nenhuma placa USB foi selecionada. Atualize a lista ou teste a placa nas configurações.");
            return false;
        }

        if (HasSelectedPreviewSession())
        {
            return true;
        }

        await _captureService.StartPreviewAsync(SelectedDevice.Id).ConfigureAwait(true);
        _activePreviewDeviceId = SelectedDevice.Id;
        return true;
    }

    /// <summary>
    /// With an active operation it goes to the stop path and its dialog. Otherwise it needs a
    /// procedure and a device, makes sure the selected preview is open, and then asks the service
    /// to record.
    /// </summary>
    private async Task ToggleRecordingAsync()
    {
        if (RecordingOperationActive)
        {
            await StopRecordingWithDecisionAsync().ConfigureAwait(true);
            return;
        }

        if (!_currentProcedureId.HasValue)
        {
            _dialogService.ShowError("Abra ou cadastre um procedimento antes de gravar.");
            return;
        }

        if (SelectedDevice is null)
        {
            _dialogService.ShowError("Nenhuma placa USB foi selecionada. Atualize a lista ou teste a placa nas configurações.");
            return;
        }

        if (!await EnsureSelectedPreviewAsync().ConfigureAwait(true))
        {
            return;
        }

        await _captureService.StartRecordingAsync(_currentProcedureId).ConfigureAwait(true);
    }

    /// <summary>
    /// Makes sure the selected preview is open before capturing, because the capture service is
    /// asked for an image from the current session.
    /// </summary>
    private async Task CaptureImageAsync()
    {
        if (_currentProcedureId is null)
        {
            _dialogService.ShowError("Abra ou cadastre um procedimento antes de capturar uma imagem.");
            return;
        }

        if (!await EnsureSelectedPreviewAsync().ConfigureAwait(true))
        {
            return;
        }

        await _captureService.CaptureImageAsync(_currentProcedureId).ConfigureAwait(true);
    }
    /// <summary>
    /// Loads the saved settings and the driver's current controls, then rebuilds the list and
    /// reapplies a saved preset. Any failure clears the list with a message that the source exposed
    /// no manual adjustments.
    /// </summary>
    private async Task LoadCameraAdjustmentsAsync()
    {
        if (IsDisposed || SelectedDevice is null)
        {
            ClearCameraAdjustments("Selecione uma fonte de vídeo para carregar os ajustes de imagem.");
            return;
        }

        if (!CanChangeDevice)
        {
            CameraAdjustmentStatusText = "Ajustes bloqueados durante gravação ou finalização.";
            return;
        }

        try
        {
            CameraAdjustmentStatusText = "Carregando ajustes de imagem da fonte...";
            var settings = await _settingsService.LoadAsync().ConfigureAwait(true);
            var snapshot = await _captureService.GetCameraImageSettingsAsync(SelectedDevice.Id).ConfigureAwait(true);
            ApplyCameraAdjustmentSnapshot(snapshot, settings, preferSavedPreset: true, applySavedPreset: true);
        }
        catch
        {
            ClearCameraAdjustments("Esta fonte não liberou ajustes manuais de imagem para o OblaVo.");
        }
    }

    /// <summary>
    /// Keeps only controls that support manual values. A saved value is clamped into the control's
    /// range, for example a saved 300 on a 0 to 255 control becomes 255. The flag stays off during
    /// the rebuild so filling the list does not trigger writes.
    /// </summary>
    private void ApplyCameraAdjustmentSnapshot(
        CameraImageSettingsSnapshot snapshot,
        DesktopSettingsUiModel settings,
        bool preferSavedPreset = true,
        bool applySavedPreset = true)
    {
        _cameraAdjustmentsLoaded = false;
        try
        {
            CameraAdjustments.Clear();
            if (SelectedDevice is null)
            {
                CameraAdjustmentStatusText = "Selecione uma fonte de vídeo para carregar os ajustes de imagem.";
                return;
            }

            var preset = FindCameraImagePreset(settings, SelectedDevice);
            foreach (var control in snapshot.Controls.Where(item => item.SupportsManual))
            {
                var savedValue = preferSavedPreset ? preset?.Adjustments.GetValue(control.Key) : null;
                var value = savedValue is null
                    ? control.CurrentValue
                    : Math.Clamp(savedValue.Value, control.Minimum, control.Maximum);
                CameraAdjustments.Add(new CameraImageAdjustmentViewModel(control, value, OnCameraAdjustmentValueChanged));
            }

            OnPropertyChanged(nameof(HasCameraAdjustments));
            OnPropertyChanged(nameof(ShowCameraAdjustmentUnavailableNotice));
            OnPropertyChanged(nameof(CanUseCameraAdjustments));
            RefreshCommands();
            // Reports the driver's message unless both controls and a saved preset were found.
            CameraAdjustmentStatusText = CameraAdjustments.Count == 0
                ? snapshot.Message
                : (preset is null ? snapshot.Message : "Ajuste salvo carregado para esta fonte e resolução.");

            if (applySavedPreset && preset is not null && !preset.Adjustments.IsEmpty)
            {
                // The saved values are pushed to the driver without saving them again; the
                // discarded task waits its turn on the adjustment gate.
                _ = ApplyCameraAdjustmentsToDriverAsync(BuildCameraImageAdjustmentValues(), savePreset: false, "Ajuste salvo aplicado nesta fonte.");
            }
        }
        finally
        {
            _cameraAdjustmentsLoaded = true;
        }
    }

    /// <summary>
    /// Stops a pending debounce first, so a write meant for the previous device cannot fire after
    /// the list changes.
    /// </summary>
    private void ClearCameraAdjustments(string statusText)
    {
        _cameraAdjustmentTimer.Stop();
        _cameraAdjustmentsLoaded = false;
        CameraAdjustments.Clear();
        CameraAdjustmentStatusText = statusText;
        OnPropertyChanged(nameof(HasCameraAdjustments));
        OnPropertyChanged(nameof(ShowCameraAdjustmentUnavailableNotice));
        OnPropertyChanged(nameof(CanUseCameraAdjustments));
        RefreshCommands();
    }

    /// <summary>
    /// Each change restarts the 350 ms timer. For example, three changes 100 ms apart produce a
    /// single driver write 350 ms after the last one.
    /// </summary>
    private void OnCameraAdjustmentValueChanged(CameraImageAdjustmentViewModel adjustment)
    {
        if (!_cameraAdjustmentsLoaded || IsDisposed)
        {
            return;
        }

        if (!CanAdjustCameraImage)
        {
            CameraAdjustmentStatusText = "Ajustes bloqueados durante gravação ou finalização.";
            return;
        }

        CameraAdjustmentStatusText = $"Aplicando {adjustment.Label.ToLower(CultureInfo.CurrentCulture)}...";
        _cameraAdjustmentTimer.Stop();
        _cameraAdjustmentTimer.Start();
    }

    /// <summary>
    /// One-shot: stops itself and sends every current value, saving them as the device's preset.
    /// </summary>
    private void OnCameraAdjustmentTimerTick(object? sender, EventArgs eventArgs)
    {
        _cameraAdjustmentTimer.Stop();
        _ = ApplyCameraAdjustmentsToDriverAsync(
            BuildCameraImageAdjustmentValues(),
            savePreset: true,
            "Ajuste aplicado e preset salvo automaticamente.");
    }

    /// <summary>
    /// Loads the controls if none are listed, analyses the current preview frame when possible,
    /// derives new brightness, contrast, saturation and sharpness values, and applies and saves
    /// them. Without an analysis, the Improve helpers use fixed increments.
    /// </summary>
    private async Task ImproveCameraImageAsync()
    {
        if (SelectedDevice is null)
        {
            CameraAdjustmentStatusText = "Selecione uma fonte de vídeo antes de melhorar a imagem.";
            return;
        }

        if (!CanAdjustCameraImage)
        {
            CameraAdjustmentStatusText = "A melhoria de imagem fica bloqueada durante gravação ou finalização.";
            return;
        }

        if (CameraAdjustments.Count == 0)
        {
            await LoadCameraAdjustmentsAsync().ConfigureAwait(true);
            if (CameraAdjustments.Count == 0)
            {
                CameraAdjustmentStatusText = "Esta fonte não liberou controles manuais para melhoria automática.";
                return;
            }
        }

        // Cancels a pending debounced write so it cannot overwrite the improved values afterwards.
        _cameraAdjustmentTimer.Stop();
        var analysis = AnalyzeCurrentPreviewFrame();
        var improvedValues = BuildImprovedCameraImageAdjustmentValues(analysis);
        if (improvedValues.IsEmpty)
        {
            CameraAdjustmentStatusText = "Nenhum controle de brilho, contraste, cor ou nitidez foi liberado por esta placa.";
            return;
        }

        CameraAdjustmentStatusText = analysis is null
            ? "Aplicando melhoria automática segura..."
            : "Calibrando pelo quadro atual da prévia...";

        await ApplyCameraAdjustmentsToDriverAsync(
                improvedValues,
                savePreset: true,
                "Imagem melhorada e ajuste salvo para esta fonte. Confira a prévia e ajuste fino se quiser.")
            .ConfigureAwait(true);
    }

    /// <summary>
    /// Remembers the device before the blocking driver window opens. Afterwards it applies the
    /// returned values only if the same device is still selected. The driver's values take
    /// precedence over the preset and are saved as the new preset, and the preview is reopened when
    /// changes are allowed.
    /// </summary>
    private async Task OpenCameraDriverSettingsAsync()
    {
        if (SelectedDevice is null)
        {
            CameraAdjustmentStatusText = "Selecione uma fonte de vídeo antes de abrir os ajustes do driver.";
            return;
        }

        if (!CanOpenCameraDriverSettings)
        {
            CameraAdjustmentStatusText = "Ajustes do driver bloqueados durante gravação ou finalização.";
            return;
        }

        _cameraAdjustmentTimer.Stop();
        var selectedDevice = SelectedDevice;
        CameraAdjustmentStatusText = "Abrindo a janela nativa do driver. Feche essa janela para voltar ao OblaVo.";
        StatusText = $"Abrindo ajustes do driver: {selectedDevice.Name}...";

        var settings = await _settingsService.LoadAsync().ConfigureAwait(true);
        var snapshot = await _captureService.ShowCameraDriverSettingsAsync(selectedDevice.Id, DriverSettingsOwnerWindowHandle).ConfigureAwait(true);

        if (SelectedDevice is not null && string.Equals(SelectedDevice.Id, selectedDevice.Id, StringComparison.Ordinal))
        {
            ApplyCameraAdjustmentSnapshot(snapshot, settings, preferSavedPreset: false, applySavedPreset: false);
            if (CameraAdjustments.Count > 0)
            {
                await PersistCameraPresetAsync(BuildCameraImageAdjustmentValues()).ConfigureAwait(true);
                CameraAdjustmentStatusText = "Ajustes do driver carregados e salvos para esta fonte.";
            }
            else
            {
                CameraAdjustmentStatusText = snapshot.Message;
            }

            if (CanChangeDevice)
            {
                StatusText = $"Reabrindo prévia de ajuste: {selectedDevice.Name}...";
                await _captureService.StartPreviewAsync(selectedDevice.Id).ConfigureAwait(true);
                _activePreviewDeviceId = selectedDevice.Id;
                StatusText = $"Prévia de ajuste ativa: {selectedDevice.Name}.";
            }
        }
    }

    /// <summary>
    /// Saves first and then applies without saving again, so the preset is kept even if the driver
    /// rejects the write.
    /// </summary>
    private async Task SaveCameraPresetAsync()
    {
        if (SelectedDevice is null || CameraAdjustments.Count == 0)
        {
            CameraAdjustmentStatusText = "Carregue uma placa com ajustes suportados antes de salvar.";
            return;
        }

        var values = BuildCameraImageAdjustmentValues();
        if (values.IsEmpty)
        {
            CameraAdjustmentStatusText = "Nenhum ajuste disponível para salvar.";
            return;
        }

        await PersistCameraPresetAsync(values).ConfigureAwait(true);
        await ApplyCameraAdjustmentsToDriverAsync(
                values,
                savePreset: false,
                "Ajuste salvo e aplicado. Nas próximas aberturas desta fonte, o OblaVo usará estes valores.")
            .ConfigureAwait(true);
    }

    /// <summary>
    /// Resets the controls silently to the driver's defaults, removes this device's preset for the
    /// current resolution, and then writes the defaults to the driver without saving a new preset.
    /// </summary>
    private async Task ResetCameraPresetAsync()
    {
        if (SelectedDevice is null || CameraAdjustments.Count == 0)
        {
            CameraAdjustmentStatusText = "Nenhum ajuste carregado para restaurar.";
            return;
        }

        foreach (var adjustment in CameraAdjustments)
        {
            adjustment.SetValueSilently(adjustment.DefaultValue);
        }

        var settings = await _settingsService.LoadAsync().ConfigureAwait(true);
        var deviceKey = CameraImagePresetPolicy.BuildKey(SelectedDevice, settings.Resolution);
        settings.CameraImagePresets.RemoveAll(item => string.Equals(item.DeviceKey, deviceKey, StringComparison.OrdinalIgnoreCase));
        await _settingsService.SaveAsync(settings).ConfigureAwait(true);
        await ApplyCameraAdjustmentsToDriverAsync(
                BuildCameraImageAdjustmentValues(),
                savePreset: false,
                "Ajuste salvo removido. Valores restaurados para o padrão informado pelo driver.")
            .ConfigureAwait(true);
        OnPropertyChanged(nameof(HasCameraAdjustments));
        OnPropertyChanged(nameof(ShowCameraAdjustmentUnavailableNotice));
        OnPropertyChanged(nameof(CanUseCameraAdjustments));
        RefreshCommands();
    }

    /// <summary>
    /// Conditions are checked again after waiting on the gate, because selection, disposal or
    /// locking may have changed meanwhile. The driver's reported current values are copied back
    /// into the controls, and a failed write can still save the preset for the next preview.
    /// </summary>
    private async Task ApplyCameraAdjustmentsToDriverAsync(CameraImageAdjustmentValues values, bool savePreset, string successMessage)
    {
        if (SelectedDevice is null || values.IsEmpty || IsDisposed)
        {
            return;
        }

        await _cameraAdjustmentGate.WaitAsync().ConfigureAwait(true);
        try
        {
            if (SelectedDevice is null || IsDisposed)
            {
                return;
            }

            if (!CanAdjustCameraImage)
            {
                CameraAdjustmentStatusText = "Ajustes bloqueados durante gravação ou finalização.";
                return;
            }

            var snapshot = await _captureService.ApplyCameraImageSettingsAsync(SelectedDevice.Id, values).ConfigureAwait(true);
            if (!snapshot.AppliedValues.IsEmpty)
            {
                UpdateCameraAdjustmentValues(snapshot.CurrentValues);
            }

            if (savePreset)
            {
                await PersistCameraPresetAsync(values).ConfigureAwait(true);
            }

            var applied = !snapshot.AppliedValues.IsEmpty;
            // For example, when a save was requested but the driver applied nothing, the message
            // says the value will be reused later. A driver message containing "aplic" is replaced
            // by the caller's success text; any other driver message is shown as it is.
            CameraAdjustmentStatusText = savePreset && !applied
                ? "Ajuste salvo. O driver não aceitou aplicar agora; será reaplicado na próxima abertura da prévia."
                : string.IsNullOrWhiteSpace(snapshot.Message)
                    ? successMessage
                    : snapshot.Message.Contains("aplic", StringComparison.CurrentCultureIgnoreCase)
                        ? successMessage
                        : snapshot.Message;
        }
        catch
        {
            if (savePreset)
            {
                try
                {
                    await PersistCameraPresetAsync(values).ConfigureAwait(true);
                }
                catch
                {
                    // O preset pode ser gravado novamente quando a prévia abrir.
                }
            }

            CameraAdjustmentStatusText = "Não foi possível aplicar agora. O ajuste foi salvo e será usado na próxima abertura da prévia.";
        }
        finally
        {
            _cameraAdjustmentGate.Release();
        }
    }

    /// <summary>
    /// Sets values silently with the loaded flag off, so driver feedback does not restart the
    /// debounce timer and cause another write.
    /// </summary>
    private void UpdateCameraAdjustmentValues(CameraImageAdjustmentValues values)
    {
        if (values.IsEmpty || CameraAdjustments.Count == 0)
        {
            return;
        }

        _cameraAdjustmentsLoaded = false;
        try
        {
            foreach (var adjustment in CameraAdjustments)
            {
                var value = values.GetValue(adjustment.Key);
                if (value is not null)
                {
                    adjustment.SetValueSilently(value.Value);
                }
            }
        }
        finally
        {
            _cameraAdjustmentsLoaded = true;
        }
    }

    /// <summary>
    /// Reloads the settings, replaces any preset whose key matches case-insensitively, and saves.
    /// The key is built from the device and the current resolution setting, so each resolution
    /// keeps its own preset.
    /// </summary>
    private async Task PersistCameraPresetAsync(CameraImageAdjustmentValues values)
    {
        if (SelectedDevice is null || values.IsEmpty)
        {
            return;
        }

        var settings = await _settingsService.LoadAsync().ConfigureAwait(true);
        var deviceKey = CameraImagePresetPolicy.BuildKey(SelectedDevice, settings.Resolution);
        settings.CameraImagePresets.RemoveAll(item => string.Equals(item.DeviceKey, deviceKey, StringComparison.OrdinalIgnoreCase));
        settings.CameraImagePresets.Add(new CameraImagePresetSettings
        {
            DeviceKey = deviceKey,
            DeviceId = SelectedDevice.Id,
            DeviceName = SelectedDevice.Name,
            Resolution = settings.Resolution,
            Adjustments = values,
            SavedUtc = DateTimeOffset.UtcNow
        });
        await _settingsService.SaveAsync(settings).ConfigureAwait(true);
    }

    /// <summary>
    /// WithValue's result is reassigned on each step, so the returned set holds one entry per
    /// listed control.
    /// </summary>
    private CameraImageAdjustmentValues BuildCameraImageAdjustmentValues()
    {
        var values = new CameraImageAdjustmentValues();
        foreach (var adjustment in CameraAdjustments)
        {
            values = values.WithValue(adjustment.Key, adjustment.Value);
        }
        return values;
    }

    /// <summary>
    /// Starts from the current values and lets each Improve step replace one key. A step whose
    /// control is not listed leaves the values unchanged.
    /// </summary>
    private CameraImageAdjustmentValues BuildImprovedCameraImageAdjustmentValues(PreviewImageAnalysis? analysis)
    {
        var values = BuildCameraImageAdjustmentValues();
        values = ImproveBrightness(values, analysis);
        values = ImproveContrast(values, analysis);
        values = ImproveSaturation(values, analysis);
        values = ImproveSharpness(values);
        return values;
    }

    /// <summary>
    /// Moves the value toward a mean luma of 122. For example, a range of 0 to 255, a mean luma of
    /// 80 and a current value of 128 gives 128 + 42/255 × 255 × 0.85 = 163.7, within the ±71.4
    /// limit, normalized to 164. Without an analysis it adds 4% of the range.
    /// </summary>
    private CameraImageAdjustmentValues ImproveBrightness(CameraImageAdjustmentValues values, PreviewImageAnalysis? analysis)
    {
        var adjustment = FindCameraAdjustment("brightness");
        if (adjustment is null)
        {
            return values;
        }

        var range = Math.Max(1, adjustment.Maximum - adjustment.Minimum);
        var target = analysis is null
            ? adjustment.Value + (range * 0.04)
            : adjustment.Value + Math.Clamp((122 - analysis.MeanLuma) / 255 * range * 0.85, -range * 0.28, range * 0.28);
        return values.WithValue(adjustment.Key, NormalizeCameraAdjustmentValue(adjustment, target));
    }

    /// <summary>
    /// Aims for a 5th-to-95th percentile luma span of 168, limited to −12% and +22% of the range.
    /// For example, on a range of 100 a span of 120 adds 14.1, while a span of 230 would subtract
    /// 18.2 but is limited to −12.
    /// </summary>
    private CameraImageAdjustmentValues ImproveContrast(CameraImageAdjustmentValues values, PreviewImageAnalysis? analysis)
    {
        var adjustment = FindCameraAdjustment("contrast");
        if (adjustment is null)
        {
            return values;
        }

        var range = Math.Max(1, adjustment.Maximum - adjustment.Minimum);
        var target = analysis is null
            ? adjustment.Value + (range * 0.10)
            : adjustment.Value + Math.Clamp((168d - analysis.LumaSpan) / 255d * range * 0.75, -range * 0.12, range * 0.22);
        return values.WithValue(adjustment.Key, NormalizeCameraAdjustmentValue(adjustment, target));
    }

    /// <summary>
    /// Only raises saturation: by 10% of the range when the mean saturation is below 0.28, 6% below
    /// 0.45 or without an analysis, and 2.5% otherwise.
    /// </summary>
    private CameraImageAdjustmentValues ImproveSaturation(CameraImageAdjustmentValues values, PreviewImageAnalysis? analysis)
    {
        var adjustment = FindCameraAdjustment("saturation");
        if (adjustment is null)
        {
            return values;
        }

        var range = Math.Max(1, adjustment.Maximum - adjustment.Minimum);
        var factor = analysis is null ? 0.06 : analysis.MeanSaturation < 0.28 ? 0.10 : analysis.MeanSaturation < 0.45 ? 0.06 : 0.025;
        return values.WithValue(adjustment.Key, NormalizeCameraAdjustmentValue(adjustment, adjustment.Value + (range * factor)));
    }

    /// <summary>
    /// Adds 8% of the range whether or not a frame analysis exists.
    /// </summary>
    private CameraImageAdjustmentValues ImproveSharpness(CameraImageAdjustmentValues values)
    {
        var adjustment = FindCameraAdjustment("sharpness");
        if (adjustment is null)
        {
            return values;
        }

        var range = Math.Max(1, adjustment.Maximum - adjustment.Minimum);
        return values.WithValue(adjustment.Key, NormalizeCameraAdjustmentValue(adjustment, adjustment.Value + (range * 0.08)));
    }

    /// <summary>
    /// Keys are matched ordinally and case-sensitively, so the Improve helpers find only controls
    /// whose keys are exactly these lower-case names.
    /// </summary>
    private CameraImageAdjustmentViewModel? FindCameraAdjustment(string key)
    {
        return CameraAdjustments.FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.Ordinal));
    }

    /// <summary>
    /// A non-finite target falls back to the current value; the value is then clamped and snapped
    /// to steps counted from Minimum. For example, with minimum 0, maximum 100 and step 5, a value
    /// of 23.4 gives 23.4/5 = 4.68, rounded to 5, so 25. With step 1 or less, 2.5 rounds away from
    /// zero to 3.
    /// </summary>
    private static int NormalizeCameraAdjustmentValue(CameraImageAdjustmentViewModel adjustment, double value)
    {
        if (!double.IsFinite(value))
        {
            value = adjustment.Value;
        }

        var bounded = Math.Min(Math.Max(value, adjustment.Minimum), adjustment.Maximum);
        if (adjustment.Step <= 1)
        {
            return (int)Math.Round(bounded, MidpointRounding.AwayFromZero);
        }

        var stepped = Math.Round((bounded - adjustment.Minimum) / adjustment.Step, MidpointRounding.AwayFromZero) * adjustment.Step;
        return Math.Min(Math.Max((int)(adjustment.Minimum + stepped), adjustment.Minimum), adjustment.Maximum);
    }

    /// <summary>
    /// Returns null when there is no bitmap preview or the pixels cannot be read, which makes the
    /// Improve helpers use fixed increments. The frame is converted to Bgra32 so every pixel is
    /// four bytes.
    /// </summary>
    private PreviewImageAnalysis? AnalyzeCurrentPreviewFrame()
    {
        if (PreviewFrame is not BitmapSource source || source.PixelWidth <= 0 || source.PixelHeight <= 0)
        {
            return null;
        }

        try
        {
            var workingSource = source.Format == PixelFormats.Bgra32
                ? source
                : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);

            var width = workingSource.PixelWidth;
            var height = workingSource.PixelHeight;
            var stride = checked(width * 4);
            var pixels = new byte[checked(stride * height)];
            workingSource.CopyPixels(pixels, stride, 0);

            // Targets about 20,000 samples. For example, 1920 × 1080 gives a step of 10 (the
            // square root of 103.68, truncated), so 192 × 108 = 20,736 pixels are sampled.
            var sampleStep = Math.Max(1, (int)Math.Sqrt((double)width * height / 20_000));
            var histogram = new int[256];
            long sampledPixels = 0;
            double lumaSum = 0;
            double saturationSum = 0;

            for (var y = 0; y < height; y += sampleStep)
            {
                var rowOffset = y * stride;
                for (var x = 0; x < width; x += sampleStep)
                {
                    var offset = rowOffset + (x * 4);
                    var blue = pixels[offset];
                    var green = pixels[offset + 1];
                    var red = pixels[offset + 2];
                    // Integer weights 77, 150 and 29 sum to 256 and approximate the common
                    // 0.299/0.587/0.114 luma weights; the shift keeps the result between 0 and
                    // 255, so it can index the histogram.
                    var luma = ((77 * red) + (150 * green) + (29 * blue)) >> 8;
                    histogram[luma]++;
                    lumaSum += luma;

                    var max = Math.Max(red, Math.Max(green, blue));
                    var min = Math.Min(red, Math.Min(green, blue));
                    // Saturation is (max − min)/max, from 0 to 1, and 0 is used for black pixels
                    // to avoid dividing by zero.
                    saturationSum += max == 0 ? 0 : (double)(max - min) / max;
                    sampledPixels++;
                }
            }

            if (sampledPixels == 0)
            {
                return null;
            }

            var low = FindHistogramPercentile(histogram, sampledPixels, 0.05);
            var high = FindHistogramPercentile(histogram, sampledPixels, 0.95);
            return new PreviewImageAnalysis(
                MeanLuma: lumaSum / sampledPixels,
                LowLuma: low,
                HighLuma: high,
                LumaSpan: Math.Max(0, high - low),
                MeanSaturation: saturationSum / sampledPixels);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the first luma bin whose running count reaches the ceiling of count × percentile, at
    /// least 1. For example, 20,736 samples at 0.05 needs 1,037 samples.
    /// </summary>
    private static int FindHistogramPercentile(int[] histogram, long count, double percentile)
    {
        var target = Math.Max(1L, (long)Math.Ceiling(count * percentile));
        long cumulative = 0;
        for (var index = 0; index < histogram.Length; index++)
        {
            cumulative += histogram[index];
            if (cumulative >= target)
            {
                return index;
            }
        }

        return histogram.Length - 1;
    }

    /// <summary>
    /// Uses the same key as PersistCameraPresetAsync, so a preset is found only for the device
    /// together with the current resolution setting.
    /// </summary>
    private CameraImagePresetSettings? FindCameraImagePreset(DesktopSettingsUiModel settings, CaptureDeviceOption device)
    {
        var deviceKey = CameraImagePresetPolicy.BuildKey(device, settings.Resolution);
        return settings.CameraImagePresets.FirstOrDefault(item => string.Equals(item.DeviceKey, deviceKey, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A lower DevicePriority value counts as preferred here. It returns true only when the
    /// selection looks like an integrated camera and no listed device has a lower priority.
    /// </summary>
    private bool IsSelectedIntegratedCameraWithoutPreferredAlternative()
    {
        if (SelectedDevice is null || !CaptureDeviceSelectionPolicy.IsLikelyIntegratedCamera(SelectedDevice))
        {
            return false;
        }

        var selectedPriority = CaptureDeviceSelectionPolicy.DevicePriority(SelectedDevice);
        return !Devices.Any(device => CaptureDeviceSelectionPolicy.DevicePriority(device) < selectedPriority);
    }

    /// <summary>
    /// Stops recording if either the cached flag or the service's current state shows an operation,
    /// then stops the preview, then calls the finish callback. A reported finalization failure is
    /// checked between the steps and thrown as an IOException, which reaches ShowError through the
    /// command.
    /// </summary>
    private async Task FinishAsync()
    {
        ThrowIfFinalizationFailed();
        if (RecordingOperationActive || RecordingEvidencePolicy.IsRecordingOperation(_captureService.CurrentState))
        {
            await _captureService.StopRecordingAsync().ConfigureAwait(true);
        }

        ThrowIfFinalizationFailed();
        await _captureService.StopPreviewAsync().ConfigureAwait(true);
        _activePreviewDeviceId = null;
        ThrowIfFinalizationFailed();

        await _finishCapture(_currentProcedureId).ConfigureAwait(true);
    }

    private void ThrowIfFinalizationFailed()
    {
        var state = _captureService.CurrentState;
        if (state.RecordingFinalizationFailed)
        {
            throw new IOException(state.Message);
        }
    }

    /// <summary>
    /// Asks the dialog service for a decision only if it implements IRecordingStopDialogService;
    /// otherwise it just stops. Finishing the procedure goes through FinishAsync, and cancelling
    /// leaves the recording running.
    /// </summary>
    private async Task StopRecordingWithDecisionAsync()
    {
        if (!RecordingOperationActive)
        {
            return;
        }

        var decision = _dialogService is IRecordingStopDialogService stopDialogService
            ? stopDialogService.AskRecordingStopDecision(CurrentPatientName, CurrentProcedureName)
            : RecordingStopDecision.StopOnly;

        switch (decision)
        {
            case RecordingStopDecision.Cancel:
                StatusText = "Gravação mantida em andamento.";
                return;

            case RecordingStopDecision.FinishProcedure:
                await FinishAsync().ConfigureAwait(true);
                return;

            default:
                await _captureService.StopRecordingAsync().ConfigureAwait(true);
                StatusText = "Gravação parada. Procedimento continua aberto para novas capturas.";
                return;
        }
    }
    /// <summary>
    /// Calls from other threads are queued at DataBind priority and recheck disposal when they run.
    /// Calls already on the dispatcher thread apply the state synchronously.
    /// </summary>
    private void OnCaptureStateChanged(object? sender, CaptureStateChangedEventArgs eventArgs)
    {
        if (IsDisposed || IsDispatcherShuttingDown())
        {
            return;
        }

        if (!_dispatcher.CheckAccess())
        {
            try
            {
                _ = _dispatcher.InvokeAsync(() =>
                {
                    if (!IsDisposed && !IsDispatcherShuttingDown())
                    {
                        ApplyState(eventArgs.State);
                    }
                }, DispatcherPriority.DataBind);
            }
            catch (InvalidOperationException)
            {
                // O processo está fechando após o dispose protegido ser concluído.
            }

            return;
        }

        ApplyState(eventArgs.State);
    }

    /// <summary>
    /// The displayed status can differ from the service's status. For example, Recording with 500
    /// frames written but no fresh progress becomes StalledRecording; with no frames yet it becomes
    /// StartingRecording. A start that is not waiting for the USB frame and has passed the
    /// preparation timeout is also shown as stalled.
    /// </summary>
    private void ApplyState(CaptureUiState state)
    {
        _latestState = state;
        _recordingOperationActive = RecordingEvidencePolicy.IsRecordingOperation(state);
        var isFreshRecording = RecordingEvidencePolicy.IsFresh(
            state.RecordingFramesWritten,
            state.RecordingProgressTimestamp,
            Stopwatch.GetTimestamp(),
            Stopwatch.Frequency);

        Status = state.Status == CaptureUiStatus.Recording && !isFreshRecording
            ? state.RecordingFramesWritten > 0 ? CaptureUiStatus.StalledRecording : CaptureUiStatus.StartingRecording
            : state.Status;
        if (Status == CaptureUiStatus.StartingRecording && !state.WaitingForFirstUsbFrame &&
            RecordingEvidencePolicy.HasPreparationTimedOut(state.RecordingRequestTimestamp, Stopwatch.GetTimestamp(), Stopwatch.Frequency))
        {
            Status = CaptureUiStatus.StalledRecording;
        }
        // The service's message is replaced only when the derived status differs, so the text
        // matches the status actually shown.
        StatusText = Status != state.Status
            ? Status == CaptureUiStatus.StalledRecording
                ? "SEM CONFIRMAÇÃO: o gravador não confirmou novos quadros recentemente."
                : "Preparando: aguardando o primeiro quadro confirmado pelo gravador."
            : state.Message;
        DeviceName = state.DeviceName;
        RecordingDuration = state.RecordingDuration;
        ImageCount = state.ImageCount;
        SegmentCount = state.SegmentCount;
        FreeDiskBytes = state.FreeDiskBytes;
        _captureSettingsLocked = state.CaptureSettingsLocked;
        RecordingProgressText = state.RecordingFramesWritten > 0
            ? $"{state.RecordingFramesWritten:N0} quadros confirmados pelo gravador nesta sessão"
            : "Nenhum quadro confirmado pelo gravador nesta sessão";

        // An unknown storage state warns only during an active recording operation, which is why
        // the cached operation flag is set before this point.
        StorageWarningText = state.RecordingStorageState switch
        {
            RecordingStorageState.Warning => "POUCO ESPAÇO: interrompa com segurança e libere armazenamento antes de continuar.",
            RecordingStorageState.Critical => "ESPAÇO INSUFICIENTE: gravação bloqueada ou interrompida para proteger os arquivos existentes.",
            RecordingStorageState.Unavailable => "Não foi possível consultar o espaço da pasta de gravação. Verifique o disco e as permissões.",
            RecordingStorageState.Unknown when RecordingOperationActive => "Espaço disponível ainda não confirmado pelo gravador.",
            _ => string.Empty
        };

        var fonteDaCaptura = NomeDaFonteDaCaptura();
        CaptureProfileText = !state.HasCaptureProfile
            ? $"Modo confirmado ao abrir a {fonteDaCaptura}"
            : state.RequestedWidth > 0 && state.RequestedHeight > 0
            ? $"Manual solicitado: {state.RequestedWidth} × {state.RequestedHeight}"
            : $"Automático — tamanho entregue pela {fonteDaCaptura}";
        // Both dimensions must be positive; otherwise the text still waits for a confirmed frame.
        InputResolutionText = state.InputWidth > 0 && state.InputHeight > 0
            ? $"Entrada confirmada ({fonteDaCaptura}): {state.InputWidth} × {state.InputHeight}"
            : "Entrada: aguardando quadro confirmado";
        // The label follows the same precedence as the recording texts: finalizing, recording,
        // unconfirmed operation, and otherwise the last video.
        RecordingResolutionText = state.RecordingWidth > 0 && state.RecordingHeight > 0
            ? $"{(IsFinalizing ? "Vídeo em finalização" : IsRecording ? "Vídeo em gravação" : RecordingOperationActive ? "Vídeo sem confirmação" : "Último vídeo")}: {state.RecordingWidth} × {state.RecordingHeight}"
            : "Vídeo: aguardando tamanho confirmado pelo gravador";
        RecordingCompressionText = string.IsNullOrWhiteSpace(state.RecordingCompressionProfile)
            ? "Compressão: definida ao iniciar a gravação"
            : state.RecordingCompressionFallback
                ? $"Compressão: {state.RecordingCompressionProfile} (fallback)"
                : $"Compressão: {state.RecordingCompressionProfile}";
        CropStatusText = !state.HasCaptureProfile
            ? $"Recorte verificado ao abrir a {fonteDaCaptura}"
            : state.CropRequested
            ? "Recorte configurado: o arquivo registra a região escolhida."
            : "Sem recorte configurado.";

        // Drops the shown frame and the reusable bitmap in these states, so no stale image remains
        // and the next raw frame allocates a new bitmap.
        if (Status is CaptureUiStatus.Disconnected or CaptureUiStatus.Ready or CaptureUiStatus.Faulted)
        {
            PreviewFrame = null;
            _previewBitmap = null;
        }

        // A fault during an active recording keeps the preview id, so the session is not treated
        // as closed while the recording continues.
        if (Status == CaptureUiStatus.Disconnected || (Status == CaptureUiStatus.Faulted && !RecordingOperationActive))
        {
            _activePreviewDeviceId = null;
        }

        NotifyRecordingProperties();
        OnPropertyChanged(nameof(FreeDiskText));
        OnPropertyChanged(nameof(CanChangeDevice));
        OnPropertyChanged(nameof(CanChangePreviewFrameRate));
        OnPropertyChanged(nameof(CanAdjustCameraImage));
        OnPropertyChanged(nameof(CanOpenCameraDriverSettings));
        OnPropertyChanged(nameof(ShowCameraAdjustmentUnavailableNotice));
        OnPropertyChanged(nameof(CanUseCameraAdjustments));
        OnPropertyChanged(nameof(PreviewFrameRateHint));
        OnPropertyChanged(nameof(CanUseMediaCommands));
        OnPropertyChanged(nameof(StatusBrush));
        RefreshCommands();
    }

    /// <summary>
    /// Runs on the thread that raises the event. Raw pixels are preferred over JPEG; the buffer is
    /// checked to hold stride × height bytes and copied into an array owned by the pending frame
    /// before it is handed to the UI thread.
    /// </summary>
    private void OnPreviewFrameReceived(object? sender, PreviewFrameEventArgs eventArgs)
    {
        if (IsDisposed || IsDispatcherShuttingDown())
        {
            return;
        }

        PendingPreviewFrame? pendingFrame = null;

        if (eventArgs.HasPixelFrame)
        {
            var requiredBytes = (long)eventArgs.Stride * eventArgs.Height;
            if (requiredBytes <= 0 || requiredBytes > int.MaxValue || eventArgs.PixelBytes.Length < requiredBytes)
            {
                return;
            }

            pendingFrame = PendingPreviewFrame.Raw(
                eventArgs.PixelBytes.ToArray(),
                eventArgs.Width,
                eventArgs.Height,
                eventArgs.Stride,
                eventArgs.PixelFormat);
        }
        else if (!eventArgs.JpegBytes.IsEmpty)
        {
            pendingFrame = PendingPreviewFrame.Jpeg(eventArgs.JpegBytes.ToArray());
        }

        if (pendingFrame is null)
        {
            return;
        }

        // Checked again after the copy, because Dispose may have run meanwhile.
        if (IsDisposed || IsDispatcherShuttingDown())
        {
            return;
        }

        Interlocked.Exchange(ref _latestPreviewFrame, pendingFrame);
        ScheduleLatestPreview();
    }

    /// <summary>
    /// The CompareExchange lets only one caller queue work while a dispatch is pending. If queuing
    /// fails the flag is reset and the frame is dropped, so later frames can schedule again.
    /// </summary>
    private void ScheduleLatestPreview()
    {
        if (IsDisposed || IsDispatcherShuttingDown())
        {
            Interlocked.Exchange(ref _latestPreviewFrame, null);
            return;
        }

        if (Interlocked.CompareExchange(ref _previewDispatchPending, 1, 0) != 0)
        {
            return;
        }

        try
        {
            _ = _dispatcher.InvokeAsync(ProcessLatestPreview, DispatcherPriority.Render);
        }
        catch (InvalidOperationException)
        {
            Interlocked.Exchange(ref _previewDispatchPending, 0);
            Interlocked.Exchange(ref _latestPreviewFrame, null);
        }
    }
    /// <summary>
    /// Draws only the newest frame, so when frames arrive faster than the UI draws them, the
    /// intermediate ones are overwritten unseen. The flag is cleared in finally and the method
    /// reschedules itself if a frame arrived during drawing, so that frame is not left waiting.
    /// </summary>
    private void ProcessLatestPreview()
    {
        try
        {
            if (IsDisposed || IsDispatcherShuttingDown())
            {
                Interlocked.Exchange(ref _latestPreviewFrame, null);
                return;
            }

            var pendingFrame = Interlocked.Exchange(ref _latestPreviewFrame, null);
            if (pendingFrame is not null)
            {
                SetPreviewFrame(pendingFrame);
            }
        }
        finally
        {
            Interlocked.Exchange(ref _previewDispatchPending, 0);
            if (!IsDisposed && !IsDispatcherShuttingDown() && Volatile.Read(ref _latestPreviewFrame) is not null)
            {
                ScheduleLatestPreview();
            }
        }
    }

    private void SetPreviewFrame(PendingPreviewFrame frame)
    {
        if (frame.IsRaw)
        {
            SetRawPreviewFrame(frame);
            return;
        }

        SetJpegPreviewFrame(frame.Bytes);
    }

    /// <summary>
    /// Accepts only bgr24 with positive sizes and enough bytes. The bitmap is recreated, and
    /// PreviewFrame reassigned, only when the size or format changes; otherwise WritePixels updates
    /// the displayed bitmap in place.
    /// </summary>
    private void SetRawPreviewFrame(PendingPreviewFrame frame)
    {
        if (!string.Equals(frame.PixelFormat, "bgr24", StringComparison.OrdinalIgnoreCase) ||
            frame.Width <= 0 ||
            frame.Height <= 0 ||
            frame.Stride <= 0)
        {
            return;
        }

        var expectedBytes = (long)frame.Stride * frame.Height;
        if (expectedBytes <= 0 || expectedBytes > int.MaxValue || frame.Bytes.Length < expectedBytes)
        {
            return;
        }

        if (_previewBitmap is null ||
            _previewBitmap.PixelWidth != frame.Width ||
            _previewBitmap.PixelHeight != frame.Height ||
            _previewBitmap.Format != PixelFormats.Bgr24)
        {
            _previewBitmap = new WriteableBitmap(frame.Width, frame.Height, 96, 96, PixelFormats.Bgr24, null);
            PreviewFrame = _previewBitmap;
        }

        _previewBitmap.WritePixels(new Int32Rect(0, 0, frame.Width, frame.Height), frame.Bytes, frame.Stride, 0);
    }

    /// <summary>
    /// OnLoad decodes during EndInit, so the stream can be disposed by the using statement;
    /// freezing makes the bitmap immutable before it is bound.
    /// </summary>
    private void SetJpegPreviewFrame(byte[] bytes)
    {
        _previewBitmap = null;
        using var stream = new MemoryStream(bytes, writable: false);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        PreviewFrame = bitmap;
    }

    /// <summary>
    /// Re-derives the status from the last state, so a recording without fresh progress becomes
    /// stalled without a new event.
    /// </summary>
    private void OnDurationTick(object? sender, EventArgs eventArgs)
    {
        if (_latestState is not null && !IsDisposed)
        {
            ApplyState(_latestState);
        }
    }

    /// <summary>
    /// Covers the device, adjustment, recording, capture, finish and report commands; gallery and
    /// comparison commands are notified where their own data changes.
    /// </summary>
    private void RefreshCommands()
    {
        RefreshDevicesCommand.NotifyCanExecuteChanged();
        StartPreviewCommand.NotifyCanExecuteChanged();
        ReloadCameraAdjustmentsCommand.NotifyCanExecuteChanged();
        OpenCameraDriverSettingsCommand.NotifyCanExecuteChanged();
        ImproveCameraImageCommand.NotifyCanExecuteChanged();
        SaveCameraPresetCommand.NotifyCanExecuteChanged();
        ResetCameraPresetCommand.NotifyCanExecuteChanged();
        ToggleRecordingCommand.NotifyCanExecuteChanged();
        StopRecordingCommand.NotifyCanExecuteChanged();
        CaptureImageCommand.NotifyCanExecuteChanged();
        FinishCommand.NotifyCanExecuteChanged();
        EscreverLaudoCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Exceptions other than InvalidOperationException propagate to the caller of the command.
    /// </summary>
    private void EscreverLaudo()
    {
        if (_currentProcedureId is null or <= 0 || _escreverLaudo is null)
        {
            return;
        }

        try
        {
            _escreverLaudo(_currentProcedureId.Value);
        }
        catch (InvalidOperationException exception)
        {
            ShowError(exception);
        }
    }

    /// <summary>
    /// If the service reports a recording operation, an interruption or a failed finalization, the
    /// real state is re-applied and a dialog is shown, so the recording status is not hidden.
    /// Otherwise the page is marked Faulted locally, and clearing _latestState stops the duration
    /// tick from overwriting that fault.
    /// </summary>
    private void ShowError(Exception exception)
    {
        if (IsDisposed || IsDispatcherShuttingDown())
        {
            return;
        }

        var state = _captureService.CurrentState;
        if (RecordingEvidencePolicy.IsRecordingOperation(state) || state.RecordingWasInterrupted || state.RecordingFinalizationFailed)
        {
            ApplyState(state);
            _dialogService.ShowError(exception.Message);
            return;
        }

        _latestState = null;
        Status = CaptureUiStatus.Faulted;
        StatusText = exception.Message;
        NotifyRecordingProperties();
        OnPropertyChanged(nameof(CanChangeDevice));
        OnPropertyChanged(nameof(CanChangePreviewFrameRate));
        OnPropertyChanged(nameof(CanAdjustCameraImage));
        OnPropertyChanged(nameof(CanOpenCameraDriverSettings));
        OnPropertyChanged(nameof(ShowCameraAdjustmentUnavailableNotice));
        OnPropertyChanged(nameof(CanUseCameraAdjustments));
        OnPropertyChanged(nameof(PreviewFrameRateHint));
        OnPropertyChanged(nameof(CanUseMediaCommands));
        OnPropertyChanged(nameof(StatusBrush));
        RefreshCommands();
    }
    /// <summary>
    /// These properties are all derived from Status or from the cached flags, so they are raised
    /// together after each state change.
    /// </summary>
    private void NotifyRecordingProperties()
    {
        OnPropertyChanged(nameof(IsRecording));
        OnPropertyChanged(nameof(IsStartingRecording));
        OnPropertyChanged(nameof(IsRecordingUnconfirmed));
        OnPropertyChanged(nameof(IsRecordingInterrupted));
        OnPropertyChanged(nameof(RecordingOperationActive));
        OnPropertyChanged(nameof(IsFinalizing));
        OnPropertyChanged(nameof(ShowRecordingState));
        OnPropertyChanged(nameof(RecordingStateText));
        OnPropertyChanged(nameof(RecordingStateDetail));
        OnPropertyChanged(nameof(RecordingAutomationText));
        OnPropertyChanged(nameof(RecordingDurationLabelText));
        OnPropertyChanged(nameof(RecordingDurationAutomationName));
        OnPropertyChanged(nameof(RecordButtonText));
        OnPropertyChanged(nameof(RecordButtonGlyph));
        OnPropertyChanged(nameof(RecordButtonAutomationName));
    }

    /// <summary>
    /// Runs only once, even if called again or concurrently. The events are detached first so no
    /// new work arrives; UI resources are then released on the dispatcher, synchronously at Send
    /// priority, unless it is shutting down.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposeState, 1) != 0)
        {
            return;
        }

        _captureService.StateChanged -= OnCaptureStateChanged;
        _captureService.PreviewFrameReceived -= OnPreviewFrameReceived;
        Interlocked.Exchange(ref _latestPreviewFrame, null);

        if (_dispatcher.CheckAccess())
        {
            DisposeUiResources();
        }
        else if (!IsDispatcherShuttingDown())
        {
            try
            {
                _dispatcher.Invoke(DisposeUiResources, DispatcherPriority.Send);
            }
            catch (InvalidOperationException)
            {
                // A janela fechou durante a troca de página; a captura continua independente desta tela.
            }
            catch (TaskCanceledException)
            {
                // A troca de página cancelou a invocação síncrona, mas o dispose já liberou a tela.
            }
        }
    }

    /// <summary>
    /// Must run on the dispatcher thread because it stops the timers and clears bound properties.
    /// </summary>
    private void DisposeUiResources()
    {
        _durationTimer.Stop();
        _durationTimer.Tick -= OnDurationTick;
        _cameraAdjustmentTimer.Stop();
        _cameraAdjustmentTimer.Tick -= OnCameraAdjustmentTimerTick;
        _latestState = null;
        PreviewFrame = null;
        _previewBitmap = null;
        RefreshCommands();
    }

    /// <summary>
    /// Shutdown counts as soon as it starts, so no more work is queued on a dispatcher that is
    /// closing.
    /// </summary>
    private bool IsDispatcherShuttingDown()
    {
        return _dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished;
    }

    /// <summary>
    /// Parses with the invariant culture and clamps the result to 1..60. For example, "0" gives
    /// "1", "29.970" gives "29.97", and "29,97" fails to parse and gives "24".
    /// </summary>
    private static string NormalizePreviewFrameRate(string? value)
    {
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) || !double.IsFinite(parsed))
        {
            return "24";
        }

        parsed = Math.Clamp(parsed, 1, 60);
        return parsed.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Read with Volatile.Read because event handlers on other threads check it.
    /// </summary>
    private bool IsDisposed => Volatile.Read(ref _disposeState) != 0;

    /// <summary>
    /// The IsRaw flag tells SetPreviewFrame which decoding path to use; JPEG frames carry zero
    /// sizes and an empty format, because their dimensions come from decoding.
    /// </summary>
    private sealed record PendingPreviewFrame(byte[] Bytes, int Width, int Height, int Stride, string PixelFormat, bool IsRaw)
    {
        public static PendingPreviewFrame Raw(byte[] bytes, int width, int height, int stride, string pixelFormat)
        {
            return new PendingPreviewFrame(bytes, width, height, stride, pixelFormat, IsRaw: true);
        }

        public static PendingPreviewFrame Jpeg(byte[] bytes)
        {
            return new PendingPreviewFrame(bytes, 0, 0, 0, string.Empty, IsRaw: false);
        }
    }

    /// <summary>
    /// Lumas are from 0 to 255, MeanSaturation is from 0 to 1, and LumaSpan is the 95th minus the
    /// 5th percentile, never negative.
    /// </summary>
    private sealed record PreviewImageAnalysis(
        double MeanLuma,
        int LowLuma,
        int HighLuma,
        int LumaSpan,
        double MeanSaturation);

    /// <summary>
    /// Returns a copy carrying the gallery's mark, caption and, when positive, print order. An
    /// asset without a matching gallery item is returned unchanged.
    /// </summary>
    private MediaAssetUiModel AtualizarDaGaleria(MediaAssetUiModel asset)
    {
        var item = CurrentProcedureGallery.FirstOrDefault(midia => midia.Id == asset.Id);
        if (item is null)
        {
            return asset;
        }

        return asset with
        {
            IncludeInReport = item.IncludeInReport,
            Caption = item.Caption,
            PrintOrder = item.PrintOrder > 0 ? item.PrintOrder : asset.PrintOrder
        };
    }
}
