/*
 * Runs the live-streaming page: it lists video sources from the capture service, opens a live
 * preview, and starts or stops a virtual-camera session that receives the same frames. Preview
 * frames arrive on a capture callback and are copied into PendingPreviewFrame records. Each frame
 * then follows two latest-frame-wins paths: one is marshalled to the dispatcher to paint the
 * preview bitmap, and the other runs on the thread pool to publish into the active session.
 * _publishGate serialises publishing with stopping, so a stop never overlaps a frame write. When
 * the virtual camera is installed, a start is followed by a browser diagnostic on the session's
 * frame bus, and a two-second timer flags the source as stalled. Dispose unhooks events, cancels
 * the check and stops any session in the background.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OblaVo.Desktop.Infrastructure;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;

namespace OblaVo.Desktop.ViewModels;

/// <summary>
/// Property setters and command handlers run on _dispatcher. The frame callback and the publish
/// loop run on other threads and coordinate with the UI only through Interlocked fields and
/// dispatcher InvokeAsync calls.
/// </summary>
public sealed class LiveStreamingViewModel : PageViewModel, IDisposable
{
    private readonly ICaptureUiService _captureService;
    private readonly IOblaVoVirtualCameraService _virtualCameraService;
    private readonly IUserDialogService _dialogService;
    private readonly IVirtualCameraBrowserDiagnostics _browserDiagnostics;
    /// <summary>
    /// Single-slot lock held around every PublishPreviewFrameAsync and every StopAsync call, so a
    /// session is never written to while it is being stopped.
    /// </summary>
    private readonly SemaphoreSlim _publishGate = new(1, 1);
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Created disabled. It is started only after a transmission starts and stopped by a stop or by
    /// Dispose, and each tick runs CheckSourceHealth on the dispatcher.
    /// </summary>
    private readonly DispatcherTimer _sourceHealthTimer;
    /// <summary>
    /// When null, EscolherFontePadraoAsync returns no default and RegistrarFonteEscolhidaAsync
    /// saves nothing.
    /// </summary>
    private readonly ISettingsUiService? _settingsService;
    private readonly IReadOnlyList<LiveStreamingQualityOption> _qualityOptions;
    /// <summary>
    /// Token source of the browser check currently running. Each new check cancels and replaces it,
    /// and only the check that still owns it clears it when finished.
    /// </summary>
    private CancellationTokenSource? _browserCheckCancellation;
    private bool _isCheckingBrowser;
    private bool _isBrowserImageConfirmed;
    private CaptureDeviceOption? _selectedSource;
    private LiveStreamingQualityOption _selectedQuality;
    private ImageSource? _previewFrame;
    private WriteableBitmap? _previewBitmap;
    private CaptureUiState _latestState;
    /// <summary>
    /// Assigned by RefreshVirtualCameraStatusAsync. Every getter reads it with ?., so before the
    /// first refresh they fall back to placeholder texts and IsOblaVoVirtualCameraInstalled is
    /// false.
    /// </summary>
    private OblaVoVirtualCameraStatus _virtualCameraStatus = null!;
    /// <summary>
    /// Session that frames are published to. It is cleared as soon as a stop or Dispose begins,
    /// which is the signal the publish loop and queued UI updates check against.
    /// </summary>
    private OblaVoVirtualCameraSession? _activeSession;
    /// <summary>
    /// Session whose stop has begun but not yet succeeded. It survives an IOException or
    /// UnauthorizedAccessException from StopAsync so the stop button can retry the same session.
    /// </summary>
    private OblaVoVirtualCameraSession? _pendingStopSession;
    private bool _isStopping;
    /// <summary>
    /// Each slot holds at most one frame. A newer frame replaces one not yet consumed, so a slow UI
    /// or publisher skips frames instead of queueing them.
    /// </summary>
    private PendingPreviewFrame? _latestPreviewFrame;
    private PendingPreviewFrame? _latestPublishFrame;
    private bool _isInitialized;
    /// <summary>
    /// True only while RefreshSourcesAsync assigns SelectedSource, so that assignment is not
    /// written back to settings the way a user's choice is.
    /// </summary>
    private bool _aplicandoSelecaoAutomatica;
    private bool _isBusy;
    private bool _isPreviewActive;
    private bool _isTransmitting;
    private bool _isStartingTransmission;
    private bool _isConnectionGuideOpen;
    private bool _showPatientData;
    /// <summary>
    /// 0 or 1, changed only through Interlocked: 1 means a dispatcher pass for the preview slot is
    /// already scheduled.
    /// </summary>
    private int _previewDispatchPending;
    /// <summary>
    /// 0 or 1: 1 means a publish worker is already running or scheduled on the thread pool.
    /// </summary>
    private int _publishDispatchPending;
    /// <summary>
    /// Goes from 0 to 1 exactly once, in Dispose; IsDisposed reads it with Volatile.
    /// </summary>
    private int _disposeState;
    private string _browserCheckText = "O navegador será testado ao ativar a câmera.";
    private string _browserCheckGuidance = "Teste local e privado. Nenhuma reunião é aberta e nenhuma imagem é enviada pela internet.";
    /// <summary>
    /// Holds the service's FrameNumber from the last published frame rather than a local count;
    /// reset to 0 at each start.
    /// </summary>
    private long _publishedFrameCount;
    private bool _showOblaVoLogo = true;
    private string _statusText = "Escolha a fonte e clique em Conectar imagem.";
    private string _statusDetail = "A transmissão nunca inicia sozinha.";
    private string _publishedFramesText = "Nenhum quadro enviado.";
    private string _lastPublishMessage = string.Empty;
    private Brush _statusBrush = Brushes.Gray;
    /// <summary>
    /// UTC ticks of the last successful publish, written by the publish loop and read by the health
    /// timer. It is seeded when a transmission starts so the five-second window counts from then.
    /// </summary>
    private long _lastFramePublishedTicks;

    public LiveStreamingViewModel(
        ICaptureUiService captureService,
        IOblaVoVirtualCameraService virtualCameraService,
        IUserDialogService dialogService,
        IVirtualCameraBrowserDiagnostics? browserDiagnostics = null,
        ISettingsUiService? settingsService = null)
        : base("Transmissão ao vivo", "Câmera virtual e reuniões")
    {
        _captureService = captureService ?? throw new ArgumentNullException(nameof(captureService));
        _virtualCameraService = virtualCameraService ?? throw new ArgumentNullException(nameof(virtualCameraService));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        // Without an injected diagnostics object, a default VirtualCameraBrowserDiagnostics is
        // created.
        _browserDiagnostics = browserDiagnostics ?? new VirtualCameraBrowserDiagnostics();
        // Captured once here; every UI update coming from a capture or pool thread is marshalled
        // through this dispatcher.
        _dispatcher = UiDispatchers.CurrentActive();
        // An injected settings service wins over the composition-root one; if both are null,
        // Camera stays null and settings-based source handling is skipped.
        var loadedSettings = settingsService ?? DesktopComposition.SettingsUiServiceAtual;
        _settingsService = loadedSettings;
        if (loadedSettings is not null)
        {
            Camera = new CameraControlViewModel(loadedSettings);
        }
        // Two-second interval at Background priority, bound to the captured dispatcher so ticks
        // run on the UI thread.
        _sourceHealthTimer = new DispatcherTimer(
            TimeSpan.FromSeconds(2),
            DispatcherPriority.Background,
            CheckSourceHealth,
            _dispatcher)
        {
            IsEnabled = false
        };
        // Seeded from the service so IsCaptureRecording is correct before the first StateChanged
        // event arrives.
        _latestState = _captureService.CurrentState;
        // Only one quality option exists, so _selectedQuality always starts as that Full HD, 30
        // fps entry.
        _qualityOptions = new[]
        {
            new LiveStreamingQualityOption(
                "Qualidade máxima",
                "Full HD · até 30 fps",
                1920,
                1080,
                30,
                "Preservamos a imagem da fonte até Full HD. A reunião pode ajustar a qualidade conforme a conexão.")
        };
        _selectedQuality = _qualityOptions[0];
        // Each CanExecute lambda is re-read only when RefreshCommands calls
        // NotifyCanExecuteChanged, which is why every setter of a flag these lambdas read calls
        // it. Exceptions from the handlers go to ShowError.
        RefreshSourcesCommand = new AsyncRelayCommand(RefreshSourcesAsync, () => !IsBusy && !IsTransmitting, ShowError);
        StartPreviewCommand = new AsyncRelayCommand(StartPreviewAsync, () => CanStartPreview, ShowError);
        RefreshVirtualCameraStatusCommand = new AsyncRelayCommand(RefreshVirtualCameraStatusAsync, () => !IsBusy, ShowError);
        StartTransmissionCommand = new AsyncRelayCommand(StartTransmissionAsync, () => CanStartTransmission, ShowError);
        StopTransmissionCommand = new AsyncRelayCommand(StopTransmissionAsync, () => CanStopTransmission, ShowError);
        // Enabled only while transmitting with the virtual camera installed and no check already
        // running.
        TestBrowserCommand = new AsyncRelayCommand(CheckBrowserAsync, () => IsTransmitting && IsOblaVoVirtualCameraInstalled && !IsCheckingBrowser, ShowError);
        CameraHelpCommand = new AsyncRelayCommand(ShowCameraHelpAsync, () => true, ShowError);
        // This command has no error handler because it only closes the guide.
        CloseConnectionGuideCommand = new AsyncRelayCommand(() => { IsConnectionGuideOpen = false; return Task.CompletedTask; });
        // Both handlers are removed in Dispose. The frame handler can run off the UI thread, as
        // its Interlocked hand-off shows.
        _captureService.StateChanged += OnCaptureStateChanged;
        _captureService.PreviewFrameReceived += OnPreviewFrameReceived;
    }

    public CameraControlViewModel? Camera { get; }
    public ObservableCollection<CaptureDeviceOption> Sources { get; } = new();
    public IReadOnlyList<LiveStreamingQualityOption> QualityOptions => _qualityOptions;
    public AsyncRelayCommand RefreshSourcesCommand { get; }
    public AsyncRelayCommand StartPreviewCommand { get; }
    public AsyncRelayCommand RefreshVirtualCameraStatusCommand { get; }
    public AsyncRelayCommand StartTransmissionCommand { get; }
    public AsyncRelayCommand StopTransmissionCommand { get; }
    public AsyncRelayCommand TestBrowserCommand { get; }
    public AsyncRelayCommand CameraHelpCommand { get; }
    public AsyncRelayCommand CloseConnectionGuideCommand { get; }
    /// <summary>
    /// _isStartingTransmission is a plain field, so changes to it are announced by calling
    /// RefreshConnectionState by hand.
    /// </summary>
    public bool IsConnecting => _isStartingTransmission || IsCheckingBrowser;
    public bool IsStopping
    {
        get => _isStopping;
        private set
        {
            if (SetProperty(ref _isStopping, value))
            {
                RefreshConnectionState();
            }
        }
    }
    public bool IsConnectionBusy => IsConnecting || IsStopping;
    public string ConnectionProgressText => IsStopping ? "Desconectando sua imagem, aguarde" : "Conectando sua imagem, aguarde";
    /// <summary>
    /// Stays true after a failed stop while _pendingStopSession is set, which keeps Stop enabled
    /// and Start disabled until a retry succeeds.
    /// </summary>
    public bool HasTransmissionSession => IsTransmitting || _pendingStopSession is not null;
    public bool IsConnectionGuideOpen
    {
        get => _isConnectionGuideOpen;
        private set => SetProperty(ref _isConnectionGuideOpen, value);
    }
    public bool IsCheckingBrowser
    {
        get => _isCheckingBrowser;
        private set
        {
            if (SetProperty(ref _isCheckingBrowser, value))
            {
                RefreshConnectionState();
            }
        }
    }
    public bool IsBrowserImageConfirmed
    {
        get => _isBrowserImageConfirmed;
        private set
        {
            if (SetProperty(ref _isBrowserImageConfirmed, value))
            {
                RefreshConnectionState();
            }
        }
    }

    /// <summary>
    /// The connection texts are computed getters with no backing fields, so every flag they depend
    /// on must raise all of them together with the command states.
    /// </summary>
    private void RefreshConnectionState()
    {
        OnPropertyChanged(nameof(IsConnecting));
        OnPropertyChanged(nameof(IsConnectionBusy));
        OnPropertyChanged(nameof(ConnectionProgressText));
        OnPropertyChanged(nameof(StopTransmissionButtonText));
        OnPropertyChanged(nameof(HasTransmissionSession));
        OnPropertyChanged(nameof(StartTransmissionButtonText));
        OnPropertyChanged(nameof(TransmissionStateText));
        OnPropertyChanged(nameof(LiveBadgeText));
        RefreshCommands();
    }

    public string BrowserCheckText
    {
        get => _browserCheckText;
        private set => SetProperty(ref _browserCheckText, value);
    }
    public string BrowserCheckGuidance
    {
        get => _browserCheckGuidance;
        private set => SetProperty(ref _browserCheckGuidance, value);
    }

    /// <summary>
    /// A change made by the user is saved through RegistrarFonteEscolhidaAsync; a change made
    /// during RefreshSourcesAsync is not.
    /// </summary>
    public CaptureDeviceOption? SelectedSource
    {
        get => _selectedSource;
        set
        {
            if (SetProperty(ref _selectedSource, value))
            {
                OnPropertyChanged(nameof(DeviceName));
                OnPropertyChanged(nameof(SourceDescription));
                UpdateIdleText();
                RefreshCommands();

                if (!_aplicandoSelecaoAutomatica)
                {
                    // Not awaited, so the setter stays synchronous; RegistrarFonteEscolhidaAsync
                    // catches and logs its own failures.
                    _ = RegistrarFonteEscolhidaAsync(value);
                }
            }
        }
    }

    public LiveStreamingQualityOption SelectedQuality
    {
        get => _selectedQuality;
        set
        {
            if (SetProperty(ref _selectedQuality, value))
            {
                OnPropertyChanged(nameof(SelectedQualityDescription));
                RefreshCommands();
            }
        }
    }

    public ImageSource? PreviewFrame
    {
        get => _previewFrame;
        private set => SetProperty(ref _previewFrame, value);
    }

    public string DeviceName => SelectedSource?.Name ?? "Nenhuma fonte selecionada";
    public string SourceDescription => SelectedSource?.Description ?? "Escolha uma webcam, placa HDMI USB ou outra fonte de vídeo detectada pelo Windows.";
    public string SelectedQualityDescription => SelectedQuality?.Description ?? string.Empty;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                RefreshCommands();
            }
        }
    }

    public bool IsPreviewActive
    {
        get => _isPreviewActive;
        private set
        {
            if (SetProperty(ref _isPreviewActive, value))
            {
                OnPropertyChanged(nameof(PreviewActionText));
                RefreshCommands();
            }
        }
    }

    public bool IsTransmitting
    {
        get => _isTransmitting;
        private set
        {
            if (SetProperty(ref _isTransmitting, value))
            {
                OnPropertyChanged(nameof(HasTransmissionSession));
                OnPropertyChanged(nameof(TransmissionStateText));
                OnPropertyChanged(nameof(TransmissionStateDetail));
                OnPropertyChanged(nameof(LiveBadgeBackground));
                OnPropertyChanged(nameof(LiveBadgeText));
                RefreshCommands();
            }
        }
    }

    public bool ShowPatientData
    {
        get => _showPatientData;
        set => SetProperty(ref _showPatientData, value);
    }

    public bool ShowOblaVoLogo
    {
        get => _showOblaVoLogo;
        set => SetProperty(ref _showOblaVoLogo, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public string StatusDetail
    {
        get => _statusDetail;
        private set => SetProperty(ref _statusDetail, value);
    }

    public Brush StatusBrush
    {
        get => _statusBrush;
        private set => SetProperty(ref _statusBrush, value);
    }

    public string VirtualCameraStatusText => _virtualCameraStatus?.Message ?? "Verificando câmera OblaVo...";
    public string VirtualCameraInstruction => _virtualCameraStatus?.Instruction ?? "Clique em Verificar câmera OblaVo para atualizar.";
    public string FrameBusDirectory => _virtualCameraStatus?.FrameBusDirectory ?? string.Empty;
    public bool IsOblaVoVirtualCameraInstalled => _virtualCameraStatus?.IsOblaVoVirtualCameraInstalled is true;
    /// <summary>
    /// Empty when no status has loaded or the list is empty; two entries A and B give "A, B".
    /// </summary>
    public string CompatibleVirtualCamerasText =>
        _virtualCameraStatus?.CompatibleVirtualCameras.Count is > 0
            ? string.Join(", ", _virtualCameraStatus.CompatibleVirtualCameras)
            : string.Empty;
    public string PreviewActionText => IsPreviewActive ? "Atualizar prévia" : "Abrir prévia";
    public string StartTransmissionButtonText => IsConnecting ? "Conectando imagem…" : "Conectar imagem";
    /// <summary>
    /// Three states: stopping, no pending session (normal stop), or a pending session left by a
    /// failed stop (retry wording).
    /// </summary>
    public string StopTransmissionButtonText => IsStopping
        ? "Desconectando…"
        : _pendingStopSession is null
            ? "Desconectar imagem"
            : "Tentar desconectar novamente";
    public string MeetingCameraInstructionText => IsOblaVoVirtualCameraInstalled
        ? "Na reunião, escolha OblaVo Virtual Camera."
        : "A Tela limpa já pode ser compartilhada na reunião.";
    /// <summary>
    /// Precedence is stopping, then connecting, then browser-confirmed, then transmitting, then
    /// idle. During the browser check that follows a start, IsConnecting is true, so the connecting
    /// text shows even though IsTransmitting is already true.
    /// </summary>
    public string TransmissionStateText => IsStopping
        ? "Desconectando sua imagem…"
        : IsConnecting
            ? "Conectando sua imagem…"
            : IsBrowserImageConfirmed
                ? "Imagem conectada"
                : IsTransmitting
                    ? "Imagem pronta para conectar"
                    : "Pronto para conectar";
    public string TransmissionStateDetail => IsTransmitting
        ? IsOblaVoVirtualCameraInstalled
            ? "Mantenha esta tela aberta e escolha OblaVo Virtual Camera no aplicativo de reunião."
            : "Compartilhe a janela Tela limpa na reunião."
        : IsOblaVoVirtualCameraInstalled
            ? "A câmera OblaVo só começa quando você clicar em Iniciar transmissão."
            : "Prepare a Tela limpa e compartilhe essa janela na reunião.";
    /// <summary>
    /// When not transmitting, a new dark blue-grey brush is built on every read.
    /// </summary>
    public Brush LiveBadgeBackground => IsTransmitting ? Brushes.DarkRed : new SolidColorBrush(Color.FromRgb(18, 35, 43));
    public string LiveBadgeText => IsStopping
        ? "DESCONECTANDO"
        : IsConnecting
            ? "CONECTANDO"
            : IsBrowserImageConfirmed
                ? "CONECTADA"
                : IsTransmitting
                    ? "IMAGEM ATIVA"
                    : "PRÉVIA";

    public string PublishedFramesText
    {
        get => _publishedFramesText;
        private set => SetProperty(ref _publishedFramesText, value);
    }

    public string LastPublishMessage
    {
        get => _lastPublishMessage;
        private set => SetProperty(ref _lastPublishMessage, value);
    }

    public bool HasSources => Sources.Count > 0;
    /// <summary>
    /// A preview cannot be opened while transmitting, connecting, busy or while the capture service
    /// is in any recording-related state.
    /// </summary>
    public bool CanStartPreview => !IsBusy && !IsConnecting && !IsTransmitting && !IsCaptureRecording && SelectedSource is not null;
    /// <summary>
    /// Uses HasTransmissionSession rather than IsTransmitting, so a session left pending by a
    /// failed stop also blocks a new start.
    /// </summary>
    public bool CanStartTransmission => !IsBusy && !IsConnecting && !HasTransmissionSession && !IsCaptureRecording && SelectedSource is not null;
    public bool CanStopTransmission => HasTransmissionSession && !IsBusy;
    /// <summary>
    /// Opening, Paused and Stopping count as recording too, so live streaming stays locked during
    /// every phase of a clinical capture.
    /// </summary>
    public bool IsCaptureRecording => _latestState.Status is CaptureUiStatus.Recording or CaptureUiStatus.Paused or CaptureUiStatus.Stopping or CaptureUiStatus.Opening;

    public async Task InitializeAsync()
    {
        if (IsDisposed)
        {
            return;
        }

        // Runs first, so IsOblaVoVirtualCameraInstalled and the status texts are set before the
        // sources load.
        await RefreshVirtualCameraStatusAsync().ConfigureAwait(true);
        // Camera exists only when a settings service was found in the constructor.
        if (Camera is not null)
        {
            await Camera.AtualizarAsync().ConfigureAwait(true);
        }
        // Sources are loaded on the first call only; later calls just refresh the camera status
        // and camera settings.
        if (!_isInitialized)
        {
            _isInitialized = true;
            await RefreshSourcesAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Interlocked.Exchange makes the body run once even if Dispose is called twice or from two
    /// threads.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposeState, 1) != 0)
        {
            return;
        }

        _captureService.StateChanged -= OnCaptureStateChanged;
        _captureService.PreviewFrameReceived -= OnPreviewFrameReceived;
        // Any running browser check sees cancellation and discards its result.
        _browserCheckCancellation?.Cancel();
        _sourceHealthTimer.Stop();
        _sourceHealthTimer.Tick -= CheckSourceHealth;

        // A página pode virar base clínica, paciente ou relatório sem estar ativa. O envio e a visão
        // da câmera fornecida pelo Windows precisam ser encerrados explicitamente, sem depender do
        // dispatcher, mas aguardando o gate para não sobrepor a publicação de um último quadro enviada
        // imediatamente antes do fechamento.
        var session = _activeSession ?? _pendingStopSession;
        // Clearing the active session makes the publish loop and any queued UI updates see a
        // different session and stop.
        _activeSession = null;
        if (session is not null)
        {
            // Not awaited, so Dispose returns at once; StopOnDisposeAsync logs any failure itself.
            _ = StopOnDisposeAsync(session);
        }
    }

    /// <summary>
    /// Uses ConfigureAwait(false) because nothing here touches the UI. Waiting on the gate lets a
    /// publish that is already in flight finish before the session is stopped.
    /// </summary>
    private async Task StopOnDisposeAsync(OblaVoVirtualCameraSession session)
    {
        try
        {
            await _publishGate.WaitAsync().ConfigureAwait(false);
            try
            {
                await _virtualCameraService.StopAsync(session, CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                _publishGate.Release();
            }
        }
        catch (Exception ex)
        {
            App.LogFailure("VirtualCamera.StopOnDispose", ex);
        }
    }

    /// <summary>
    /// Throws from GetVideoSourcesAsync reach ShowError through the command; IsBusy is cleared
    /// either way.
    /// </summary>
    private async Task RefreshSourcesAsync()
    {
        if (IsDisposed)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // Remembered so a refresh keeps the user's device selected when it is still detected.
            var previousId = SelectedSource?.Id;
            var detectedSources = await _captureService.GetVideoSourcesAsync(CancellationToken.None).ConfigureAwait(true);

            // OblaVo Virtual Camera is our output device, not a capture source.
            Sources.Clear();
            // A name such as "OblaVo Virtual Camera" is dropped, while "Virtual Webcam" or "OblaVo
            // POV" is kept.
            foreach (var source in detectedSources)
            {
                // A source is excluded only when its name contains both "OblaVo" and "Virtual",
                // ignoring case.
                if (!source.Name.Contains("OblaVo", StringComparison.OrdinalIgnoreCase)
                    || !source.Name.Contains("Virtual", StringComparison.OrdinalIgnoreCase))
                {
                    Sources.Add(source);
                }
            }

            _aplicandoSelecaoAutomatica = true;
            try
            {
                // Order of choice: the same id as before, then the settings-based default, then
                // the first source. With no sources, SelectedSource becomes null.
                SelectedSource = Sources.FirstOrDefault(item => string.Equals(item.Id, previousId, StringComparison.Ordinal))
                    ?? await EscolherFontePadraoAsync().ConfigureAwait(true)
                    ?? Sources.FirstOrDefault();
            }
            finally
            {
                _aplicandoSelecaoAutomatica = false;
            }

            // HasSources is computed from Sources.Count, so it is raised by hand after the list
            // changes.
            OnPropertyChanged(nameof(HasSources));
            UpdateIdleText();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Returns null when there is no settings service or when loading or the policy throws, so the
    /// caller falls through to the first source.
    /// </summary>
    private async Task<CaptureDeviceOption?> EscolherFontePadraoAsync()
    {
        if (_settingsService is null)
        {
            return null;
        }

        try
        {
            var settings = await _settingsService.LoadAsync(CancellationToken.None).ConfigureAwait(true);
            // The last argument tells the policy whether a network camera address is saved at all.
            return CaptureDeviceSelectionPolicy.SelectForLiveStreaming(
                Sources,
                settings.CaptureDeviceId,
                settings.NetworkCameraModel,
                !string.IsNullOrWhiteSpace(settings.NetworkCameraUrl));
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Lembra a placa USB escolhida para o botão “Nova avaliação” reusar a mesma.
    private async Task RegistrarFonteEscolhidaAsync(CaptureDeviceOption? fonte)
    {
        // Nothing is saved without a settings service or for a null selection, which happens when
        // the refreshed list is empty.
        if (_settingsService is null || fonte is null)
        {
            return;
        }

        try
        {
            var settings = await _settingsService.LoadAsync(CancellationToken.None).ConfigureAwait(true);
            settings.CaptureDeviceId = fonte.Id;

            // Câmeras da rede aparecem no Windows como uma “placa de vídeo”. Guardamos o modelo
            // detectado pelo endereço (RTSP/HTTP) para que o botão “Nova avaliação” reconheça o
            // aparelho e reconecte sozinho — senão ele procurava a placa USB e nunca batia certo.
            if (fonte.Id is CaptureDeviceSelectionPolicy.OblaVoPovDeviceId or CaptureDeviceSelectionPolicy.OblaVoDentalProDeviceId)
            {
                // Exactly one of the two network ids matched the test above, so the model is
                // either "POV" or "DENTALPRO".
                var modelo = fonte.Id == CaptureDeviceSelectionPolicy.OblaVoPovDeviceId ? "POV" : "DENTALPRO";
                var cadastro = OblaVoCameraNetworkService.Modelos.FirstOrDefault(
                    m => string.Equals(m.Id, modelo, StringComparison.OrdinalIgnoreCase));
                settings.NetworkCameraModel = modelo;
                // When no catalogue entry matches the model, the URL already stored is kept.
                settings.NetworkCameraUrl = cadastro?.UrlRtspPadrao ?? settings.NetworkCameraUrl;
            }
            else
            {
                // Any other source clears both network fields, so a later default choice will not
                // look for a network camera.
                settings.NetworkCameraModel = string.Empty;
                settings.NetworkCameraUrl = string.Empty;
            }

            // Nothing after the save touches the UI, so the continuation does not need the
            // dispatcher.
            await _settingsService.SaveAsync(settings, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            App.LogFailure("LiveStreaming.Fonte", ex);
        }
    }

    /// <summary>
    /// Each getter that reads _virtualCameraStatus is raised after the new status is stored. A
    /// failure in GetStatusAsync propagates to the caller, and IsBusy is cleared in either case.
    /// </summary>
    private async Task RefreshVirtualCameraStatusAsync()
    {
        if (IsDisposed)
        {
            return;
        }

        IsBusy = true;
        try
        {
            _virtualCameraStatus = await _virtualCameraService.GetStatusAsync(CancellationToken.None).ConfigureAwait(true);
            OnPropertyChanged(nameof(VirtualCameraStatusText));
            OnPropertyChanged(nameof(VirtualCameraInstruction));
            OnPropertyChanged(nameof(FrameBusDirectory));
            OnPropertyChanged(nameof(IsOblaVoVirtualCameraInstalled));
            OnPropertyChanged(nameof(CompatibleVirtualCamerasText));
            OnPropertyChanged(nameof(StartTransmissionButtonText));
            OnPropertyChanged(nameof(StopTransmissionButtonText));
            OnPropertyChanged(nameof(MeetingCameraInstructionText));
            OnPropertyChanged(nameof(TransmissionStateText));
            OnPropertyChanged(nameof(TransmissionStateDetail));
            OnPropertyChanged(nameof(LiveBadgeText));
            UpdateIdleText();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// EnsureCaptureIsNotRecording throws before IsBusy is set, and the command's ShowError reports
    /// the message.
    /// </summary>
    private async Task StartPreviewAsync()
    {
        if (SelectedSource is null)
        {
            StatusText = "Selecione uma fonte de vídeo.";
            StatusDetail = "Pode ser webcam, placa HDMI USB ou outra fonte detectada pelo Windows.";
            StatusBrush = Brushes.DarkOrange;
            return;
        }

        EnsureCaptureIsNotRecording();
        IsBusy = true;
        try
        {
            await _captureService.StartLivePreviewAsync(SelectedSource.Id, CancellationToken.None).ConfigureAwait(true);
            IsPreviewActive = true;
            StatusText = $"Prévia aberta: {SelectedSource.Name}";
            StatusDetail = "Confirme enquadramento e iluminação antes de iniciar a transmissão.";
            StatusBrush = Brushes.SeaGreen;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Flow: refresh status, open the preview, start the session, then set the transmitting state,
    /// start the health timer and, if the camera is installed, start a browser check. Any exception
    /// skips the rest and reaches ShowError after the flags are reset in finally.
    /// </summary>
    private async Task StartTransmissionAsync()
    {
        if (SelectedSource is null)
        {
            StatusText = "Escolha a fonte de vídeo para conectar.";
            StatusBrush = Brushes.DarkOrange;
            return;
        }

        EnsureCaptureIsNotRecording();
        // The field has no notifying setter, so RefreshConnectionState announces the change and
        // disables Start straight away.
        _isStartingTransmission = true;
        IsConnectionGuideOpen = false;
        RefreshConnectionState();
        StatusText = "Conectando sua imagem…";
        StatusDetail = "Estamos preparando a câmera. Aguarde; a orientação aparecerá aqui.";
        StatusBrush = Brushes.DarkOrange;
        try
        {
            // Refreshing first makes IsOblaVoVirtualCameraInstalled current for the text and
            // browser-check choices below. That refresh clears IsBusy in its own finally, so it is
            // set again on the next line.
            await RefreshVirtualCameraStatusAsync().ConfigureAwait(true);

            IsBusy = true;
            await _captureService.StartLivePreviewAsync(SelectedSource.Id, CancellationToken.None).ConfigureAwait(true);
            IsPreviewActive = true;

            // Size 1920 by 1080 at 30 fps and both overlay flags are read here, once, when the
            // session starts.
            var request = new OblaVoVirtualCameraStartRequest(
                SelectedSource.Id,
                SelectedSource.Name,
                1920,
                1080,
                30,
                ShowPatientData,
                ShowOblaVoLogo);
            var session = await _virtualCameraService.StartAsync(request, CancellationToken.None).ConfigureAwait(true);
            // Stored before IsTransmitting turns true, so the first frame routed to the publish
            // slot already finds a session.
            _activeSession = session;
            Interlocked.Exchange(ref _publishedFrameCount, 0);
            PublishedFramesText = "Aguardando o primeiro quadro da fonte.";
            LastPublishMessage = "Transmissão preparada.";
            IsTransmitting = true;
            // Seeding the timestamp gives the source five seconds to deliver its first frame
            // before the health check flags it.
            Interlocked.Exchange(ref _lastFramePublishedTicks, DateTimeOffset.UtcNow.Ticks);
            _sourceHealthTimer.Start();
            IsBrowserImageConfirmed = false;
            StatusBrush = Brushes.DarkOrange;
            StatusText = IsOblaVoVirtualCameraInstalled
                ? "Saída ativada. Verificando a imagem no navegador..."
                : "Tela limpa pronta para compartilhar.";
            StatusDetail = IsOblaVoVirtualCameraInstalled
                ? "No Zoom, Meet ou Teams, escolha OblaVo Virtual Camera como câmera."
                : VirtualCameraInstruction;
            if (IsOblaVoVirtualCameraInstalled)
            {
                // Not awaited so this method's finally can run. The check sets IsCheckingBrowser
                // before its first await, so IsConnecting stays true without a gap.
                _ = CheckBrowserAsync();
            }
        }
        finally
        {
            _isStartingTransmission = false;
            RefreshConnectionState();
            IsBusy = false;
        }
    }

    private async Task StopTransmissionAsync()
    {
        IsConnectionGuideOpen = false;
        // The timer and any browser check are halted first, so neither can overwrite the stopping
        // texts set below.
        _sourceHealthTimer.Stop();
        _browserCheckCancellation?.Cancel();
        IsCheckingBrowser = false;
        IsBrowserImageConfirmed = false;
        var session = _activeSession ?? _pendingStopSession;
        // With no session, only the flags are reset; there is nothing to stop.
        if (session is null)
        {
            IsTransmitting = false;
            UpdateIdleText();
            return;
        }

        IsBusy = true;
        // Recorded as pending before StopAsync so that a failure leaves a session the Stop button
        // can retry.
        _pendingStopSession = session;
        IsStopping = true;
        StatusText = BrowserCheckText = "Desconectando sua imagem…";
        StatusDetail = BrowserCheckGuidance = "Estamos encerrando o envio. Aguarde um instante.";
        try
        {
            // Once these are cleared, new frames no longer enter the publish slot and the publish
            // loop exits at its session check.
            _activeSession = null;
            IsTransmitting = false;
            // A queued frame for the old session is discarded rather than published.
            Interlocked.Exchange(ref _latestPublishFrame, null);
            // Waits until any publish in progress has released the gate, so StopAsync never runs
            // at the same time as a frame write.
            await _publishGate.WaitAsync(CancellationToken.None).ConfigureAwait(true);
            try
            {
                await _virtualCameraService.StopAsync(session, CancellationToken.None).ConfigureAwait(true);
            }
            finally
            {
                _publishGate.Release();
            }

            // Cleared only after StopAsync succeeds. Exceptions other than the two caught below
            // leave it set and go to ShowError.
            _pendingStopSession = null;
            StatusText = BrowserCheckText = LastPublishMessage = "Imagem desconectada";
            StatusDetail = BrowserCheckGuidance = "O envio foi encerrado. A prévia continua disponível apenas no OblaVo.";
            StatusBrush = Brushes.SeaGreen;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Mantemos a sessão pendente para a ação explícita de tentar novamente encontrar e parar
            // o publicador específico, sem reter o botão Parar permanentemente.
            App.LogFailure("VirtualCamera.Stop", ex);
            StatusBrush = Brushes.DarkOrange;
            StatusText = BrowserCheckText = "Envio de imagem interrompido";
            StatusDetail = BrowserCheckGuidance = "Não foi possível concluir a desconexão. Clique em Tentar desconectar novamente.";
            LastPublishMessage = StatusText;
        }
        finally
        {
            IsStopping = false;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Does nothing without an active session, without the virtual camera, or after Dispose.
    /// Results are applied only if this check is still current and the session has not changed.
    /// </summary>
    private async Task CheckBrowserAsync()
    {
        var session = _activeSession;
        if (session is null || !IsOblaVoVirtualCameraInstalled || IsDisposed)
        {
            return;
        }

        // Cancels an earlier check, so only the most recent one can change the status.
        _browserCheckCancellation?.Cancel();
        // Disposed when this method returns; the finally block below releases the field only if it
        // still points here.
        using var cancellation = new CancellationTokenSource();
        _browserCheckCancellation = cancellation;
        IsCheckingBrowser = true;
        IsConnectionGuideOpen = false;
        IsBrowserImageConfirmed = false;
        BrowserCheckText = "Conectando sua imagem…";
        BrowserCheckGuidance = "Estamos conferindo a imagem. Aguarde; falta pouco.";
        StatusText = BrowserCheckText;
        StatusDetail = BrowserCheckGuidance;

        try
        {
            var result = await _browserDiagnostics
                .VerifyAsync(session.FrameBusDirectory, cancellation.Token)
                .ConfigureAwait(true);
            // The result is dropped if the page was disposed, this check was superseded, or the
            // session was stopped or restarted meanwhile.
            if (IsDisposed || cancellation.IsCancellationRequested || !ReferenceEquals(session, _activeSession))
            {
                return;
            }

            IsBrowserImageConfirmed = result.Success;
            BrowserCheckText = result.Success ? "Imagem conectada" : result.Message;
            BrowserCheckGuidance = result.Success
                ? "Na reunião, escolha OblaVo Virtual Camera nas configurações de câmera."
                : result.Guidance;
            StatusText = BrowserCheckText;
            StatusDetail = BrowserCheckGuidance;
            StatusBrush = result.Success ? Brushes.SeaGreen : Brushes.DarkOrange;
            // Cleared before the guide or the modal dialog opens, so the progress state is not
            // left showing behind them.
            IsCheckingBrowser = false;
            if (result.Success)
            {
                // A imagem só é apresentada ao navegador depois que o OblaVo local a confirmou.
                // Não há abertura ou automação de reunião aqui; isso continua sendo responsabilidade
                // da câmera virtual escolhida pelo Zoom, Meet ou Teams.
                IsConnectionGuideOpen = true;
            }
            else
            {
                // O diálogo é modal e a orientação do navegador precisa ficar visível. Ele aparece
                // somente depois que a conferência terminou; depois disso, o usuário retorna sem que
                // o aplicativo continue bloqueado.
                _dialogService.ShowInformation(result.Message + "\n\n" + result.Guidance, "Vamos conectar sua imagem");
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return;
        }
        catch (Exception)
        {
            // The failure texts are shown only when this check is still the current one for the
            // same session.
            if (!IsDisposed && !cancellation.IsCancellationRequested && ReferenceEquals(session, _activeSession))
            {
                IsBrowserImageConfirmed = false;
                BrowserCheckText = "Não foi possível concluir o teste.";
                BrowserCheckGuidance = "Clique em Testar novamente. A câmera na reunião ainda não está confirmada.";
                StatusText = BrowserCheckText;
                StatusDetail = BrowserCheckGuidance;
                StatusBrush = Brushes.DarkOrange;
            }
        }
        finally
        {
            // A newer check that replaced the field keeps its own token source and progress flag.
            if (ReferenceEquals(_browserCheckCancellation, cancellation))
            {
                _browserCheckCancellation = null;
                if (!IsDisposed)
                {
                    IsCheckingBrowser = false;
                }
            }
        }
    }

    /// <summary>
    /// When the browser image is confirmed, the connection guide opens. Otherwise a dialog shows
    /// steps and the path of the virtual camera DLL under the application's base directory.
    /// </summary>
    private Task ShowCameraHelpAsync()
    {
        if (IsBrowserImageConfirmed)
        {
            IsConnectionGuideOpen = true;
            return Task.CompletedTask;
        }

        var dllPath = System.IO.Path.Combine(AppContext.BaseDirectory, "VirtualCamera", "OblaVo.VirtualCamera.x64.dll");
        _dialogService.ShowInformation(
            "1. No Meet ou Zoom, abra as configurações de vídeo e selecione OblaVo Virtual Camera. Não selecione a placa USB usada como fonte no OblaVo.\n\n" +
            "2. Se aparecer “Câmera não encontrada”, saia do navegador pelo menu Sair e abra novamente. Uma nova aba não reinicia o navegador. Suas reuniões não são fechadas automaticamente pelo OblaVo.\n\n" +
            "3. Se o problema continuar e você usa ESET, confira a Lista de permissões de proteção do navegador. Ela é diferente da exclusão do scanner. O suporte pode conferir a permissão deste arquivo:\n" +
            dllPath + "\n\n" +
            "Não desative o antivírus. O teste não identifica um bloqueio do ESET por si só. Depois, clique em Testar novamente.",
            "Ajuda para conectar");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only updates the texts and clears the confirmation; the session and publishing continue.
    /// </summary>
    private void CheckSourceHealth(object? sender, EventArgs args)
    {
        // Skipped while connecting, so a slow start or browser check is not reported as a lost
        // signal.
        if (IsDisposed || IsConnecting || !IsTransmitting)
        {
            return;
        }

        // With a two-second tick and a five-second limit, a stall is reported five to seven
        // seconds after the last publish; a last frame at t=0 is flagged on the tick at t=6.
        if (DateTimeOffset.UtcNow.Ticks - Interlocked.Read(ref _lastFramePublishedTicks) >= TimeSpan.FromSeconds(5).Ticks)
        {
            // Make stalled source detection explicit without interrupting an already-published browser stream.
            IsBrowserImageConfirmed = false;
            IsConnectionGuideOpen = false;
            BrowserCheckText = "O sinal de vídeo foi interrompido.";
            BrowserCheckGuidance = "Confira a fonte e o cabo. Quando a imagem voltar, clique em Testar novamente.";
            StatusText = BrowserCheckText;
            StatusDetail = BrowserCheckGuidance;
            StatusBrush = Brushes.DarkOrange;
        }
    }

    /// <summary>
    /// Thrown exceptions reach ShowError through the command that called this.
    /// </summary>
    private void EnsureCaptureIsNotRecording()
    {
        if (IsCaptureRecording)
        {
            throw new InvalidOperationException("Há uma gravação clínica em andamento. Pare ou encerre a gravação antes de usar a transmissão ao vivo.");
        }
    }

    /// <summary>
    /// Returns early while a session exists or a connection step runs, so progress and error texts
    /// are not replaced by the idle wording.
    /// </summary>
    private void UpdateIdleText()
    {
        if (HasTransmissionSession || IsConnectionBusy)
        {
            return;
        }

        StatusBrush = SelectedSource is null ? Brushes.Gray : Brushes.SeaGreen;
        StatusText = SelectedSource is null
            ? "Escolha a fonte de vídeo."
            : "Tudo pronto para conectar sua imagem";
        StatusDetail = "Clique em Conectar imagem. Vamos preparar a câmera e mostrar o próximo passo.";
    }

    /// <summary>
    /// Can be raised off the UI thread; it then queues ApplyCaptureState at Background priority
    /// instead of changing bindings directly.
    /// </summary>
    private void OnCaptureStateChanged(object? sender, CaptureStateChangedEventArgs eventArgs)
    {
        if (IsDisposed)
        {
            return;
        }

        if (!_dispatcher.CheckAccess())
        {
            try
            {
                // InvokeAsync throws InvalidOperationException once the dispatcher has shut down.
                _dispatcher.InvokeAsync(() => ApplyCaptureState(eventArgs.State), DispatcherPriority.Background);
            }
            catch (InvalidOperationException)
            {
                // A janela pode fechar durante um evento de captura. Não há UI restante para atualizar.
            }
            return;
        }

        ApplyCaptureState(eventArgs.State);
    }

    /// <summary>
    /// Statuses other than the four tested here leave IsPreviewActive unchanged, so a recording
    /// state keeps whatever preview state it had.
    /// </summary>
    private void ApplyCaptureState(CaptureUiState state)
    {
        if (IsDisposed)
        {
            return;
        }
        _latestState = state;
        if (state.Status is CaptureUiStatus.RecordingLiveStream or CaptureUiStatus.PreviewingLiveStream)
        {
            IsPreviewActive = true;
        }
        if (state.Status is CaptureUiStatus.Stopped or CaptureUiStatus.Faulted)
        {
            IsPreviewActive = false;
        }
        OnPropertyChanged(nameof(IsCaptureRecording));
        RefreshCommands();
    }

    /// <summary>
    /// Runs on the capture callback thread. A single copied frame object is placed in both slots,
    /// and each consumer schedules itself only if it is not already pending.
    /// </summary>
    private void OnPreviewFrameReceived(object? sender, PreviewFrameEventArgs eventArgs)
    {
        if (IsDisposed || IsDispatcherShuttingDown())
        {
            return;
        }

        var frame = CapturePendingFrame(eventArgs);
        if (frame is null)
        {
            return;
        }

        Interlocked.Exchange(ref _latestPreviewFrame, frame);
        ScheduleLatestPreview();

        // Read without the dispatcher; frames go to the publish slot only while the flag is true.
        if (IsTransmitting)
        {
            Interlocked.Exchange(ref _latestPublishFrame, frame);
            ScheduleLatestPublish();
        }
    }

    private static PendingPreviewFrame? CapturePendingFrame(PreviewFrameEventArgs eventArgs)
    {
        // Copy from the callback-owned buffer immediately. The buffer is valid only during the event,
        // especially when raw VCam, preview and recording consumers share one camera edge.
        if (eventArgs.HasPixelFrame)
        {
            // Computed as long so a huge stride times height cannot overflow. A 1920-wide bgr24
            // frame with stride 5760 and height 1080 needs 6,220,800 bytes, and a shorter buffer
            // makes the frame be skipped.
            var byteCount = (long)eventArgs.Stride * eventArgs.Height;
            if (byteCount <= 0 || byteCount > int.MaxValue || eventArgs.PixelBytes.Length < byteCount)
            {
                return null;
            }

            return PendingPreviewFrame.Raw(
                eventArgs.PixelBytes.ToArray(),
                eventArgs.Width,
                eventArgs.Height,
                eventArgs.Stride,
                eventArgs.PixelFormat);
        }

        // With no pixel frame, the JPEG bytes are used; an empty JPEG means nothing is queued.
        if (eventArgs.JpegBytes.IsEmpty)
        {
            return null;
        }

        return PendingPreviewFrame.Jpeg(eventArgs.JpegBytes.ToArray());
    }

    private void ScheduleLatestPreview()
    {
        // After dispose or dispatcher shutdown, the pending frame is dropped instead of being
        // scheduled.
        if (IsDisposed || IsDispatcherShuttingDown())
        {
            Interlocked.Exchange(ref _latestPreviewFrame, null);
            return;
        }
        // A drained worker may process a frame published during the empty read and latest reset. Only
        // the caller that retains the transition from one to zero schedules a new dispatcher turn.
        if (Interlocked.CompareExchange(ref _previewDispatchPending, 1, 0) != 0)
        {
            return;
        }

        try
        {
            // Render priority lets the preview image update ahead of Background work such as the
            // publish counters.
            _dispatcher.InvokeAsync(ProcessLatestPreview, DispatcherPriority.Render);
        }
        catch (InvalidOperationException)
        {
            // Resetting the flag lets a later frame try to schedule again; the current frame is
            // dropped.
            Interlocked.Exchange(ref _previewDispatchPending, 0);
            Interlocked.Exchange(ref _latestPreviewFrame, null);
        }
    }

    /// <summary>
    /// Runs on the dispatcher. It takes and clears the preview slot, so each frame is painted at
    /// most once.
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

            var frame = Interlocked.Exchange(ref _latestPreviewFrame, null);
            if (frame is not null)
            {
                SetPreviewFrame(frame);
            }
        }
        finally
        {
            // A frame stored after the Exchange above but while the flag was still 1 was not
            // scheduled by its caller, so the slot is checked again after the flag is cleared.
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
    /// Only bgr24 frames with positive dimensions are drawn; other raw formats are dropped without
    /// a message.
    /// </summary>
    private void SetRawPreviewFrame(PendingPreviewFrame frame)
    {
        if (!string.Equals(frame.PixelFormat, "bgr24", StringComparison.OrdinalIgnoreCase)
            || frame.Width <= 0 || frame.Height <= 0 || frame.Stride <= 0)
        {
            return;
        }

        // Re-checked because the record is built from event data; a buffer shorter than stride
        // times height is never written.
        var byteCount = (long)frame.Stride * frame.Height;
        if (byteCount <= 0 || byteCount > int.MaxValue || frame.Bytes.Length < byteCount)
        {
            return;
        }

        // A new bitmap is made only when the size or format changes, so a steady 1920 by 1080
        // stream keeps reusing one bitmap.
        if (_previewBitmap is null
            || _previewBitmap.PixelWidth != frame.Width
            || _previewBitmap.PixelHeight != frame.Height
            || _previewBitmap.Format != PixelFormats.Bgr24)
        {
            // Keep a single UI-thread-owned bitmap. Bitmap.Freeze would replace every frame with a new
            // native-backed allocation and accumulate OS graphics handles during long streams.
            _previewBitmap = new WriteableBitmap(frame.Width, frame.Height, 96, 96, PixelFormats.Bgr24, null);
            // PreviewFrame changes only when a new bitmap is made; later frames change the pixels
            // of the same bound object.
            PreviewFrame = _previewBitmap;
        }
        // The rectangle covers the whole frame, the row length is the frame's own stride, and
        // reading starts at offset 0 of the buffer.
        _previewBitmap.WritePixels(
            new Int32Rect(0, 0, frame.Width, frame.Height),
            frame.Bytes,
            frame.Stride,
            0);
    }

    /// <summary>
    /// Clearing _previewBitmap makes the next raw frame allocate a new bitmap and bind it again.
    /// OnLoad reads the whole stream during EndInit, so disposing the MemoryStream afterwards is
    /// fine, and Freeze makes the image usable from any thread.
    /// </summary>
    private void SetJpegPreviewFrame(byte[] bytes)
    {
        _previewBitmap = null;
        using var memory = new MemoryStream(bytes, writable: false);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = memory;
        image.EndInit();
        image.Freeze();
        PreviewFrame = image;
    }

    /// <summary>
    /// The 0 to 1 exchange lets only one publish worker run at a time; later frames just replace
    /// the slot content.
    /// </summary>
    private void ScheduleLatestPublish()
    {
        if (Interlocked.CompareExchange(ref _publishDispatchPending, 1, 0) != 0)
        {
            return;
        }
        _ = Task.Run(PublishLatestFramesAsync);
    }

    /// <summary>
    /// Runs on the thread pool and drains the publish slot one frame at a time until the slot is
    /// empty, the session changes, or the page is disposed.
    /// </summary>
    private async Task PublishLatestFramesAsync()
    {
        try
        {
            while (!IsDisposed)
            {
                var session = _activeSession;
                var frame = Interlocked.Exchange(ref _latestPublishFrame, null);
                if (session is null || frame is null)
                {
                    return;
                }

                OblaVoVirtualCameraFrameResult result;
                await _publishGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
                try
                {
                    // Checked again after acquiring the gate, because a stop that held the gate
                    // meanwhile has already cleared _activeSession.
                    if (!ReferenceEquals(_activeSession, session))
                    {
                        return;
                    }

                    result = await _virtualCameraService
                        .PublishPreviewFrameAsync(session, frame.ToEventArgs(), CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    result = new OblaVoVirtualCameraFrameResult(
                        false,
                        false,
                        Interlocked.Read(ref _publishedFrameCount),
                        "Não foi possível atualizar a saída de vídeo. Confira a fonte e teste novamente.");
                }
                finally
                {
                    _publishGate.Release();
                }

                // Only a published frame advances the count and refreshes the timestamp that the
                // health timer watches.
                if (result.Published)
                {
                    Interlocked.Exchange(ref _publishedFrameCount, result.FrameNumber);
                    Interlocked.Exchange(ref _lastFramePublishedTicks, DateTimeOffset.UtcNow.Ticks);
                }
                // A failure message or a published frame's message is shown. A success that did
                // not publish gives null, which leaves LastPublishMessage as it was.
                var publishMessage = result.Success switch
                {
                    false => result.Message,
                    true when result.Published => result.Message,
                    _ => null
                };
                if (!IsDispatcherShuttingDown())
                {
                    try
                    {
                        // Queued at Background priority; the callback skips itself if the page was
                        // disposed or the session changed before it ran.
                        _dispatcher.InvokeAsync(() =>
                        {
                            if (IsDisposed || !ReferenceEquals(_activeSession, session))
                            {
                                return;
                            }
                            var publishedFrames = Interlocked.Read(ref _publishedFrameCount);
                            // Formatted with the current culture's group separator, so 1234 frames
                            // show as "1,234" in en-US and "1.234" in pt-BR.
                            PublishedFramesText = publishedFrames switch
                            {
                                <= 0 => "Aguardando quadros da fonte.",
                                1 => "1 quadro pronto para transmissão.",
                                _ => publishedFrames.ToString("N0", CultureInfo.CurrentCulture) + " quadros prontos para transmissão."
                            };
                            if (!string.IsNullOrWhiteSpace(publishMessage))
                            {
                                LastPublishMessage = publishMessage;
                            }
                        }, DispatcherPriority.Background);
                    }
                    catch (InvalidOperationException)
                    {
                        // Cleanup wins at the window lifecycle boundary; no UI remains to update.
                    }
                }
            }
        }
        finally
        {
            // Same pattern as the preview path: a frame stored while the flag was still 1 would
            // otherwise wait for the next callback.
            Interlocked.Exchange(ref _publishDispatchPending, 0);
            if (!IsDisposed && Volatile.Read(ref _latestPublishFrame) is not null)
            {
                ScheduleLatestPublish();
            }
        }
    }

    /// <summary>
    /// True from the start of dispatcher shutdown onwards, and used to stop scheduling new UI work.
    /// </summary>
    private bool IsDispatcherShuttingDown()
    {
        return _dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished;
    }

    private bool IsDisposed => Volatile.Read(ref _disposeState) != 0;

    /// <summary>
    /// Must be called after any change to a flag that a command's CanExecute lambda reads, or its
    /// button keeps its old enabled state. CloseConnectionGuideCommand and CameraHelpCommand are
    /// not refreshed.
    /// </summary>
    private void RefreshCommands()
    {
        RefreshSourcesCommand.NotifyCanExecuteChanged();
        StartPreviewCommand.NotifyCanExecuteChanged();
        RefreshVirtualCameraStatusCommand.NotifyCanExecuteChanged();
        StartTransmissionCommand.NotifyCanExecuteChanged();
        StopTransmissionCommand.NotifyCanExecuteChanged();
        TestBrowserCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Handler for every failing command except closing the guide. It shows the message in the
    /// status area and in a dialog, and does nothing after Dispose.
    /// </summary>
    private void ShowError(Exception exception)
    {
        if (IsDisposed)
        {
            return;
        }

        StatusBrush = Brushes.DarkRed;
        StatusText = "Não foi possível executar esta ação.";
        StatusDetail = exception.Message;
        _dialogService.ShowError(exception.Message, "OblaVo");
    }

    /// <summary>
    /// IsRaw chooses between the two forms; a JPEG frame carries zero sizes and an empty pixel
    /// format.
    /// </summary>
    private sealed record PendingPreviewFrame(
        byte[] Bytes,
        int Width,
        int Height,
        int Stride,
        string PixelFormat,
        bool IsRaw)
    {
        public static PendingPreviewFrame Raw(byte[] bytes, int width, int height, int stride, string pixelFormat)
            => new(bytes, width, height, stride, pixelFormat, true);

        public static PendingPreviewFrame Jpeg(byte[] bytes)
            => new(bytes, 0, 0, 0, string.Empty, false);

        /// <summary>
        /// Rebuilds event arguments from the copied bytes, so the publisher never reads the capture
        /// callback's own buffer.
        /// </summary>
        public PreviewFrameEventArgs ToEventArgs()
        {
            return IsRaw
                ? new PreviewFrameEventArgs(Bytes, Width, Height, Stride, PixelFormat)
                : new PreviewFrameEventArgs(Bytes);
        }
    }
}
