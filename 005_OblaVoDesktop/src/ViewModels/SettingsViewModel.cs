/*
 * Backs the settings page of the WPF desktop app. It loads the stored DesktopSettingsUiModel
 * together with the video and audio device lists, lets the page edit them through bound properties
 * and commands, and writes them back through ISettingsUiService. The same instance also runs
 * several other areas: cloud licence activation and trial sign-up, cloud file management, and
 * application update check, download and install. It also handles the report template editor with
 * live preview and microphone dictation, log upload, and the certificate, equipment and SMTP
 * e-mail tabs, which load when their tab is selected. Most page texts are computed from Settings
 * or CloudLicense, so setters raise PropertyChanged for the dependent texts by hand. Capture and
 * cloud-status events can arrive off the UI thread; they are marshalled to the dispatcher captured
 * in the constructor, and Dispose detaches them.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using OblaVo.Desktop.Infrastructure;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;
using System.Collections.ObjectModel;
using System.IO;
using OblaVo.Capture.Contracts;

namespace OblaVo.Desktop.ViewModels;

/// <summary>
/// Implements IDisposable to detach the capture, cloud-status and activation-timer handlers; after
/// Dispose, _disposeState makes any late event callback return without touching the page.
/// </summary>
public sealed class SettingsViewModel : PageViewModel, IDisposable
{
    /// <summary>
    /// Local recording hours that EnsureTrialDefaults writes into Settings on every call, replacing
    /// any other stored value, including a larger one.
    /// </summary>
    private const int DefaultTrialLocalRecordingHours = 10;
    /// <summary>
    /// Cloud trial hours that EnsureTrialDefaults writes only when the stored value is zero or
    /// negative; a positive stored value is kept.
    /// </summary>
    private const int DefaultTrialCloudRecordingHours = 10;
    /// <summary>
    /// Byte limit used by the cloud estimates when the selected plan gives no positive limit, and
    /// the limit placed in the locally built activation-required licences.
    /// </summary>
    private const long DefaultTrialStorageLimitBytes = 18000000000L;
    /// <summary>
    /// Multiplier on bytes per hour in EstimateHours, so every shown duration is the raw figure
    /// divided by 1.08, about 7.4% shorter than the bitrate alone would give.
    /// </summary>
    private const double CloudCapacityEstimateSafetyFactor = 1.08d;
    /// <summary>
    /// Period of the automatic update timer, in hours, and the interval quoted to the user in
    /// UpdateScheduleText.
    /// </summary>
    private const int UpdateCheckIntervalHours = 4;
    /// <summary>
    /// Tab indexes that SelectedTabIndex compares with the bound index to start the lazy loads of
    /// the certificate, equipment and e-mail data.
    /// </summary>
    private const int AbaCertificadoIndex = 5;
    private const int AbaEquipamentosIndex = 6;
    private const int AbaEmailIndex = 7;
    private readonly ISettingsUiService _settingsService;
    private readonly ICaptureUiService _captureService;
    private readonly IFilePickerService _filePickerService;
    private readonly IUserDialogService _dialogService;
    private readonly ICloudLicenseUiService _cloudLicenseService;
    private readonly IApplicationUpdateUiService _applicationUpdateService;
    /// <summary>
    /// One-shot debounce timer for activation auto-verify: NotifyCloudActivationInputChanged
    /// restarts it on each input change, and the tick handler stops it before doing any work.
    /// </summary>
    private readonly DispatcherTimer? _cloudActivationAutoVerifyTimer;
    /// <summary>
    /// These three services are optional. When one is null, its commands' CanExecute stays false
    /// and its load method only writes a status text.
    /// </summary>
    private readonly CertificadosUiService? _certificadosService;
    private readonly EquipamentosUiService? _equipamentosService;
    private readonly EmailUiService? _emailService;
    private CertificadoProfissionalUiModel? _certificadoSelecionado;
    private CertificadoDisponivelUiModel? _certificadoDoWindowsSelecionado;
    private EquipamentoUiModel? _equipamentoSelecionado;
    private EquipamentoLimpezaUiModel? _limpezaDoEquipamentoSelecionada;
    /// <summary>
    /// True while an e-mail save or test send runs; both e-mail commands check it in CanExecute, so
    /// neither button can start a second operation before the finally block clears it.
    /// </summary>
    private bool _emailOcupado;
    private CaptureDeviceOption? _selectedCaptureDevice;
    private AudioDeviceOption? _selectedAudioDevice;
    private CloudPlanUiModel? _selectedCloudPlan;
    /// <summary>
    /// Last successful check result that reported a newer version. It is cleared when a download
    /// finishes, when a new check starts, or when a check finds nothing to offer.
    /// </summary>
    private ApplicationUpdateUiModel? _availableUpdate;
    private double _updateProgressPercent;
    private bool _isUpdateProgressIndeterminate;
    private readonly Dispatcher _dispatcher;
    private int _selectedTabIndex;
    private bool _isCloudSelfServiceBusy;
    private bool _isAutoVerifyingCloudLicense;
    private bool _isCheckingForUpdates;
    private bool _isDownloadingUpdate;
    private bool _isInstallingUpdate;
    private DispatcherTimer? _automaticUpdateTimer;
    /// <summary>
    /// UTC time of the last completed update check in this session; UpdateScheduleText derives the
    /// expected next check from it.
    /// </summary>
    private DateTimeOffset? _lastUpdateCheckUtc;
    /// <summary>
    /// Limits the "update not applied" dialog to one showing per view-model instance; the status
    /// text is still refreshed on every cycle.
    /// </summary>
    private bool _avisoDeAtualizacaoNaoAplicadaMostrado;
    /// <summary>
    /// Re-entrancy guard so the manual and automatic update paths cannot open the close-and-update
    /// confirmation at the same time.
    /// </summary>
    private bool _perguntandoParaFechar;
    /// <summary>
    /// Keeps CheckForAutomaticUpdateAsync from overlapping itself when the timer fires while a
    /// previous run is still awaiting a check or download.
    /// </summary>
    private bool _verificandoAtualizacaoAutomatica;
    /// <summary>
    /// 0 while the instance is alive and 1 after Dispose. It is written with Interlocked.Exchange
    /// and read with Volatile.Read because the event callbacks can run on other threads.
    /// </summary>
    private int _disposeState;
    /// <summary>
    /// Template cell that receives inserted variables and dictated text; its PropertyChanged is
    /// subscribed so text or alignment edits rebuild the preview.
    /// </summary>
    private ReportCellSettings? _selectedReportCell;
    private bool _isDictating;
    private AudioDeviceOption? _selectedDictationMicrophone;
    /// <summary>
    /// Exists only while a dictation runs. CancelarDitado cancels it, and DitarNoDocumentoAsync
    /// disposes and clears it in its finally block.
    /// </summary>
    private CancellationTokenSource? _dictationCancellation;
    /// <summary>
    /// Starts as an empty default object and is replaced by the loaded one in InitializeAsync;
    /// until then every computed text reads from these defaults.
    /// </summary>
    private DesktopSettingsUiModel _settings = new();
    private string _certificadoStatus = "Nenhum certificado cadastrado. Envie o arquivo .pfx (certificado A1) ou escolha o certificado do token/smart card.";
    private string _certificadoProfissional = string.Empty;
    private string _certificadoRegistro = string.Empty;
    private string _certificadoRegistroTipo = "CRM";
    private string _equipamentoStatus = "Cadastre os equipamentos da clínica para acompanhar a limpeza/desinfecção e registrar no exame.";
    private string _novoEquipamentoNome = string.Empty;
    private string _novoEquipamentoTipo = string.Empty;
    private string _novoEquipamentoMarca = string.Empty;
    private string _novoEquipamentoModelo = string.Empty;
    private string _novoEquipamentoSerie = string.Empty;
    private string _novoEquipamentoAnvisa = string.Empty;
    /// <summary>
    /// Default cleaning interval in days for a new equipment; LimparEquipamento resets the form to
    /// the same 7.
    /// </summary>
    private int _novoEquipamentoPeriodicidade = 7;
    private string _limpezaRapidaProduto = string.Empty;
    private string _limpezaRapidaLote = string.Empty;
    private string _emailServidor = string.Empty;
    /// <summary>
    /// Port and SSL defaults for a clinic with no stored e-mail configuration; CarregarEmailAsync
    /// overwrites them with the stored values.
    /// </summary>
    private int _emailPorta = 587;
    private bool _emailUsarSsl = true;
    private string _emailUsuario = string.Empty;
    private string _emailSenha = string.Empty;
    private string _emailRemetenteNome = string.Empty;
    private string _emailRemetenteEmail = string.Empty;
    private string _emailAssuntoPadrao = "Seu laudo do exame";
    private string _emailMensagemPadrao = "Segue em anexo o laudo do seu exame.";
    private string _emailStatus = "Informe o servidor de e-mail da clínica (SMTP), o remetente e a senha para enviar o laudo ao paciente.";
    private CloudLicenseUiModel _cloudLicense = CloudLicenseUiModel.Unknown;
    /// <summary>
    /// Key of the visible cloud panel. The IsXxxPanelVisible properties compare it with start,
    /// plans, trial, buy, management and activation, so any other value hides every panel.
    /// </summary>
    private string _activeCloudPanel = "start";
    private string _trialCustomerName = string.Empty;
    private string _trialEmail = string.Empty;
    private string _trialPhone = string.Empty;
    private string _cloudSelfServiceStatus = string.Empty;
    private string _statusMessage = string.Empty;
    private string _updateStatusMessage = "Clique em Procurar atualização para consultar uma nova versão do OblaVo.";
    /// <summary>
    /// Path and version of an installer that is downloaded and ready. An empty path means nothing
    /// is ready, and that is exactly what HasDownloadedUpdate tests.
    /// </summary>
    private string _downloadedUpdateInstallerPath = string.Empty;
    private string _downloadedUpdateVersion = string.Empty;
    private string _updateProgressText = string.Empty;
    private bool _canConfigureCapture = true;
    /// <summary>
    /// Last version the close-and-update question was asked for. It is remembered so the same
    /// version is not asked about again in this session, even after the timer fires.
    /// </summary>
    private string _versaoPerguntadaParaFechar = string.Empty;

    /// <summary>
    /// Device lists are cleared and refilled by InitializeAsync; they are observable collections so
    /// the bound combo boxes follow the changes.
    /// </summary>
    public ObservableCollection<CaptureDeviceOption> CaptureDevices { get; } = [];
    public ObservableCollection<AudioDeviceOption> AudioDevices { get; } = [];
    public ObservableCollection<CloudPlanUiModel> CloudPlans { get; } = [];
    public ObservableCollection<CloudFileUiModel> CloudFiles { get; } = [];
    public ObservableCollection<CertificadoProfissionalUiModel> Certificados { get; } = [];
    public ObservableCollection<CertificadoDisponivelUiModel> CertificadosDoWindows { get; } = [];
    public IReadOnlyList<string> CertificadoTiposRegistro { get; } = ["CRM", "CRO", "CRMV", "RQE", "Outro"];
    public ObservableCollection<EquipamentoUiModel> Equipamentos { get; } = [];
    public ObservableCollection<EquipamentoLimpezaUiModel> LimpezasDoEquipamento { get; } = [];
    /// <summary>
    /// Fixed resolution choices. EnsureResolutionOption appends a stored value that is not in this
    /// list, so the combo box can still show a custom entry.
    /// </summary>
    public ObservableCollection<CaptureResolutionOption> Resolutions { get; } =
    [
        CaptureResolutionOption.Create("Automático"),
        CaptureResolutionOption.Create("3840 × 2160"),
        CaptureResolutionOption.Create("2560 × 1440"),
        CaptureResolutionOption.Create("1920 × 1080"),
        CaptureResolutionOption.Create("1280 × 720"),
        CaptureResolutionOption.Create("720 × 576"),
        CaptureResolutionOption.Create("720 × 480"),
        CaptureResolutionOption.Create("640 × 480")
    ];
    public IReadOnlyList<string> FrameRates { get; } = ["Automático", "60", "30", "24", "25"];
    public IReadOnlyList<string> PreviewFrameRates { get; } = ["12", "15", "24", "30", "60"];
    public IReadOnlyList<string> PixelFormats { get; } = ["Automático", "NV12", "YUY2", "MJPEG"];
    public IReadOnlyList<string> RecordingQualityProfiles { get; } = RecordingQualityPolicy.Presets;
    public IReadOnlyList<string> Alignments { get; } = ["Esquerdo", "Centro", "Direito"];
    public IReadOnlyList<LaudoEstilo> EstilosDeLaudo { get; } = LaudoEstilos.Todos;
    public IReadOnlyList<LaudoEspecialidade> EspecialidadesDeLaudo { get; } = LaudoEspecialidades.Todos;
    /// <summary>
    /// Value 0 stands for the default of the specialty or style. The other values are the only
    /// per-sheet counts that ImagensDoLaudoPorFolha and ReportImagesPerPageSelecionado accept.
    /// </summary>
    public IReadOnlyList<OpcaoImagensPorFolha> OpcoesImagensPorFolha { get; } =
    [
        new(0, "Padrão do estilo"),
        new(1, "1 imagem por folha"),
        new(2, "2 imagens por folha"),
        new(4, "4 imagens por folha"),
        new(6, "6 imagens por folha"),
        new(8, "8 imagens por folha")
    ];
    /// <summary>
    /// Local speech engine used by dictation; MotorPronto tells whether it still has to be prepared
    /// before the first recording.
    /// </summary>
    private readonly MicrophoneDictationService _ditado = new();
    private string _dictationStatusText = "Clique numa célula do modelo, escolha o microfone e clique em Ditar.";
    /// <summary>
    /// Default recording length in seconds. InitializeAsync replaces it with the stored value
    /// through the clamping DictationSeconds setter.
    /// </summary>
    private int _dictationSeconds = 8;

    /// <summary>
    /// Filled from AudioDevices minus the automatic and no-audio entries, so only real input
    /// devices can be chosen for dictation.
    /// </summary>
    public ObservableCollection<AudioDeviceOption> DictationMicrophones { get; } = [];
    /// <summary>
    /// Placeholder tokens that the insert command writes into the selected cell, each paired with
    /// the label shown on its button.
    /// </summary>
    public IReadOnlyList<ReportVariableUiModel> ReportVariables { get; } =
    [
        new("[Nome]", "Paciente"),
        new("[Idade]", "Idade"),
        new("[Sexo]", "Sexo"),
        new("[DataNascimento]", "Nascimento"),
        new("[Data]", "Data"),
        new("[CRM]", "Registro (CRM/CRO/CRMV…)"),
        new("[Procedimento]", "Procedimento"),
        new("[Tipo]", "Tipo"),
        new("[Convenio]", "Convênio"),
        new("[Atendimento]", "Atendimento"),
        new("[Laudo]", "Laudo"),
        new("[Local]", "Local"),
        new("[Altura]", "Altura"),
        new("[Peso]", "Peso"),
        new("[Pressao]", "Pressão"),
        new("[Email]", "E-mail"),
        new("[Obs]", "Observações")
    ];
    /// <summary>
    /// Offered dictation lengths; all of them lie inside the 3 to 60 second range that
    /// DictationSeconds clamps to.
    /// </summary>
    public IReadOnlyList<int> DictationSecondsOptions { get; } = [5, 8, 10, 15, 20, 30, 45, 60];
    /// <summary>
    /// Cache for ReportPreviewPages. The pages are rebuilt only when the key built from the
    /// page-affecting settings differs from this stored key.
    /// </summary>
    private string _previaDoLaudoChave = string.Empty;
    private IReadOnlyList<LaudoPreviaPagina> _previaDoLaudoPaginas = Array.Empty<LaudoPreviaPagina>();

    private string _cloudAccessEmail = string.Empty;
    private string _cloudAccessPassword = string.Empty;
    private string _cloudAccessMessage = string.Empty;
    private string _cloudAccessPortalUrl = string.Empty;
    private bool _isCloudAccessBusy;

    /// <summary>
    /// Default portal address, used whenever the cloud access service returned no login URL.
    /// </summary>
    public const string CloudPortalUrlPadrao = "https://portal.example/cloud/login";
    private readonly EnvioDeLogsService _envioDeLogs = new();
    private bool _isEnviandoLogs;
    private string _envioDeLogsStatus = "O log guarda os últimos 30 dias de uso do sistema (capturas, envios, edição, atualização, licença e falhas). Envie para a OblaVo quando precisar de ajuda: o suporte vê exatamente o que aconteceu neste computador.";
    /// <summary>
    /// The cloud licence and update services fall back to disabled instances when not supplied, so
    /// those code paths need no null checks. The certificate, equipment and e-mail services stay
    /// null instead and are guarded where used.
    /// </summary>
    public SettingsViewModel(
        ISettingsUiService settingsService,
        ICaptureUiService captureService,
        IFilePickerService filePickerService,
        IUserDialogService dialogService,
        ICloudLicenseUiService? cloudLicenseService = null,
        IApplicationUpdateUiService? applicationUpdateService = null,
        CertificadosUiService? certificadosService = null,
        EquipamentosUiService? equipamentosService = null,
        EmailUiService? emailService = null)
        : base("Configurações", "Configure armazenamento local, nuvem, OblaVo USB, procedimentos e documentos.")
    {
        _settingsService = settingsService;
        _captureService = captureService;
        _filePickerService = filePickerService;
        _dialogService = dialogService;
        _cloudLicenseService = cloudLicenseService ?? DisabledCloudLicenseUiService.Instance;
        _applicationUpdateService = applicationUpdateService ?? DisabledApplicationUpdateUiService.Instance;
        _certificadosService = certificadosService;
        _equipamentosService = equipamentosService;
        _emailService = emailService;
        // The dispatcher captured here is the one the event handlers marshal to and the one the
        // activation timer ticks on.
        _dispatcher = UiDispatchers.CurrentActive();
        // Initial lock state from the current capture state; OnCaptureStateChanged keeps it
        // current afterwards.
        _canConfigureCapture = !IsCaptureLocked(_captureService.CurrentState);
        // Background priority and a 900 ms interval. Because every input change restarts the
        // timer, the tick fires only once typing has paused for that long.
        _cloudActivationAutoVerifyTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(900)
        };
        _cloudActivationAutoVerifyTimer.Tick += OnCloudActivationAutoVerifyTick;
        // Both subscriptions are removed in Dispose. Their handlers may be invoked from other
        // threads and re-check the dispose flag.
        _captureService.StateChanged += OnCaptureStateChanged;
        CloudUploadStatus.Changed += OnCloudStatusChanged;

        // Async commands pass their exceptions to ShowError, which fills the status line and shows
        // an error dialog. The throws in the handlers below rely on that path to reach the user.
        SaveCommand = new AsyncRelayCommand(SaveAsync, onException: ShowError);
        RefreshReportPreviewCommand = new RelayCommand(RefreshDocumentPreview);
        OpenReportPreviewPdfCommand = new AsyncRelayCommand(AbrirPreviaEmPdfAsync, onException: ShowError);
        // Test is enabled only with a device chosen and capture not locked. SelectedCaptureDevice
        // and OnCaptureStateChanged re-raise its CanExecute.
        TestDeviceCommand = new AsyncRelayCommand(TestDeviceAsync, () => SelectedCaptureDevice is not null && CanConfigureCapture, ShowError);
        VerifyCloudLicenseCommand = new AsyncRelayCommand(VerifyCloudLicenseAsync, onException: ShowError);
        StartFreeTrialCommand = new AsyncRelayCommand(ShowFreeTrialPanelAsync, onException: ShowError);
        BuyNowCommand = new AsyncRelayCommand(ShowBuyPanelAsync, onException: ShowError);
        OpenCloudPlansCommand = new AsyncRelayCommand(ShowPlansPanelAsync, onException: ShowError);
        OpenCloudManagementCommand = new AsyncRelayCommand(ShowCloudManagementPanelAsync, onException: ShowError);
        AlreadyHaveActivationCodeCommand = new RelayCommand(ShowActivationPanel);
        ActivateFreeTrialCommand = new AsyncRelayCommand(ActivateFreeTrialAsync, onException: ShowError);
        RequestActivationCodeEmailCommand = new AsyncRelayCommand(RequestActivationCodeEmailAsync, onException: ShowError);
        ResetCloudAccessCommand = new AsyncRelayCommand(ResetCloudAccessAsync, onException: ShowError);
        SendCloudAccessByEmailCommand = new AsyncRelayCommand(SendCloudAccessByEmailAsync, onException: ShowError);
        OpenCloudPortalCommand = new RelayCommand(OpenCloudPortal);
        CopyCloudAccessCommand = new RelayCommand(CopyCloudAccess);
        RefreshCloudFilesCommand = new AsyncRelayCommand(RefreshCloudFilesAsync, onException: ShowError);
        RemoveSelectedCloudFilesCommand = new AsyncRelayCommand(RemoveSelectedCloudFilesAsync, onException: ShowError);
        SelectProceduresFolderCommand = new RelayCommand(SelectProceduresFolder);
        SelectHeaderImageCommand = new RelayCommand(SelectHeaderImage);
        SelectFooterImageCommand = new RelayCommand(SelectFooterImage);
        // The three update commands are mutually exclusive through IsUpdateBusy;
        // NotifyUpdateStateChanged re-evaluates all three after each state change.
        CheckForUpdatesCommand = new AsyncRelayCommand(
            CheckForUpdatesAsync,
            () => !IsUpdateBusy,
            ShowError);
        DownloadUpdateCommand = new AsyncRelayCommand(
            DownloadUpdateAsync,
            () => HasAvailableUpdate && !IsUpdateBusy,
            ShowError);
        InstallDownloadedUpdateCommand = new AsyncRelayCommand(
            InstallDownloadedUpdateAsync,
            () => HasDownloadedUpdate && !IsUpdateBusy,
            ShowError);
        // The command parameter is the token string, for example [Nome]; the command stays
        // disabled until a template cell is selected.
        InsertReportVariableCommand = new RelayCommand(
            variavel => InserirVariavelNoDocumento(variavel as string),
            _ => SelectedReportCell is not null);
        AddReportRowCommand = new RelayCommand(AdicionarLinhaDoModelo);
        // The template keeps at least one row: removal is disabled when only one row is left, and
        // RemoverUltimaLinhaDoModelo checks the same bound again.
        RemoveLastReportRowCommand = new RelayCommand(RemoverUltimaLinhaDoModelo, () => Settings.ReportRows.Count > 1);
        ResetReportRowsCommand = new RelayCommand(RestaurarModeloPadrao);
        // Dictate and cancel are opposites: IsDictating enables one and disables the other, and
        // its setter re-raises both.
        DictateReportCommand = new AsyncRelayCommand(DitarNoDocumentoAsync, () => !IsDictating, ShowError);
        CancelDictationCommand = new RelayCommand(CancelarDitado, () => IsDictating);
        EnviarLogsCommand = new AsyncRelayCommand(EnviarLogsAsync, () => !_isEnviandoLogs, ShowError);
        OpenLogsFolderCommand = new RelayCommand(AbrirPastaDeLogs);
        AtualizarCertificadosCommand = new AsyncRelayCommand(() => CarregarCertificadosAsync(), onException: ShowError);
        // The certificate, equipment and e-mail commands require their service to be present, plus
        // a selection where the action needs one.
        ImportarCertificadoCommand = new AsyncRelayCommand(ImportarCertificadoAsync, () => _certificadosService is not null, ShowError);
        UsarCertificadoDoWindowsCommand = new AsyncRelayCommand(UsarCertificadoDoWindowsAsync, () => _certificadosService is not null && CertificadoDoWindowsSelecionado is not null, ShowError);
        RemoverCertificadoCommand = new AsyncRelayCommand(RemoverCertificadoAsync, () => _certificadosService is not null && CertificadoSelecionado is not null, ShowError);
        AtualizarEquipamentosCommand = new AsyncRelayCommand(() => CarregarEquipamentosAsync(), onException: ShowError);
        // Saving an equipment needs a non-blank name; NovoEquipamentoNome re-raises this
        // CanExecute on every change.
        SalvarEquipamentoCommand = new AsyncRelayCommand(SalvarEquipamentoAsync, () => _equipamentosService is not null && !string.IsNullOrWhiteSpace(NovoEquipamentoNome), ShowError);
        NovoEquipamentoCommand = new RelayCommand(LimparEquipamento);
        DesativarEquipamentoCommand = new AsyncRelayCommand(DesativarEquipamentoAsync, () => _equipamentosService is not null && EquipamentoSelecionado is not null, ShowError);
        RegistrarLimpezaRapidaCommand = new AsyncRelayCommand(RegistrarLimpezaRapidaAsync, () => _equipamentosService is not null && EquipamentoSelecionado is not null, ShowError);
        RemoverLimpezaEquipamentoCommand = new AsyncRelayCommand(RemoverLimpezaDoEquipamentoAsync, () => _equipamentosService is not null && _limpezaDoEquipamentoSelecionada is not null, ShowError);
        SalvarEmailCommand = new AsyncRelayCommand(SalvarEmailAsync, () => _emailService is not null && !_emailOcupado, ShowError);
        // The test send also needs a sender address, because the test message is sent to that same
        // address.
        TestarEmailCommand = new AsyncRelayCommand(TestarEmailAsync, () => _emailService is not null && !_emailOcupado && EmailRemetenteEmail.Length > 0, ShowError);
        AtualizarEmailCommand = new AsyncRelayCommand(() => CarregarEmailAsync(), onException: ShowError);
    }

    /// <summary>
    /// Changing the chosen certificate re-evaluates whether the remove command can run.
    /// </summary>
    public CertificadoProfissionalUiModel? CertificadoSelecionado
    {
        get => _certificadoSelecionado;
        set
        {
            if (SetProperty(ref _certificadoSelecionado, value))
            {
                RemoverCertificadoCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public CertificadoDisponivelUiModel? CertificadoDoWindowsSelecionado
    {
        get => _certificadoDoWindowsSelecionado;
        set
        {
            if (SetProperty(ref _certificadoDoWindowsSelecionado, value))
            {
                UsarCertificadoDoWindowsCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string CertificadoStatus { get => _certificadoStatus; private set => SetProperty(ref _certificadoStatus, value); }

    /// <summary>
    /// Null from the binding becomes an empty string; the other text fields below use the same
    /// normalisation.
    /// </summary>
    public string CertificadoProfissional { get => _certificadoProfissional; set => SetProperty(ref _certificadoProfissional, value ?? string.Empty); }

    public string CertificadoRegistro { get => _certificadoRegistro; set => SetProperty(ref _certificadoRegistro, value ?? string.Empty); }

    /// <summary>
    /// Null becomes CRM rather than empty, so a registry type is always present when a certificate
    /// is registered.
    /// </summary>
    public string CertificadoRegistroTipo { get => _certificadoRegistroTipo; set => SetProperty(ref _certificadoRegistroTipo, value ?? "CRM"); }

    public bool TemCertificados => Certificados.Count > 0;

    public string EmailServidor { get => _emailServidor; set => SetProperty(ref _emailServidor, value ?? string.Empty); }

    /// <summary>
    /// Clamped to the valid TCP port range: 0 becomes 1 and 70000 becomes 65535.
    /// </summary>
    public int EmailPorta
    {
        get => _emailPorta;
        set => SetProperty(ref _emailPorta, Math.Clamp(value, 1, 65535));
    }

    public bool EmailUsarSsl { get => _emailUsarSsl; set => SetProperty(ref _emailUsarSsl, value); }

    public string EmailUsuario { get => _emailUsuario; set => SetProperty(ref _emailUsuario, value ?? string.Empty); }

    public string EmailSenha { get => _emailSenha; set => SetProperty(ref _emailSenha, value ?? string.Empty); }

    public string EmailRemetenteNome { get => _emailRemetenteNome; set => SetProperty(ref _emailRemetenteNome, value ?? string.Empty); }

    /// <summary>
    /// Raises the test command's CanExecute because the test send is only allowed with a sender
    /// address.
    /// </summary>
    public string EmailRemetenteEmail
    {
        get => _emailRemetenteEmail;
        set
        {
            if (SetProperty(ref _emailRemetenteEmail, value ?? string.Empty))
            {
                TestarEmailCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string EmailAssuntoPadrao { get => _emailAssuntoPadrao; set => SetProperty(ref _emailAssuntoPadrao, value ?? string.Empty); }

    public string EmailMensagemPadrao { get => _emailMensagemPadrao; set => SetProperty(ref _emailMensagemPadrao, value ?? string.Empty); }

    public string EmailStatus { get => _emailStatus; private set => SetProperty(ref _emailStatus, value); }

    /// <summary>
    /// Lê a configuração de e-mail da clínica (SMTP próprio) e preenche os campos.
    /// </summary>
    public async Task CarregarEmailAsync(CancellationToken cancellationToken = default)
    {
        // Without the service, only a status text is set and the fields keep their defaults.
        if (_emailService is null)
        {
            EmailStatus = "A area de e-mail nao esta disponivel nesta execucao.";
            return;
        }

        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, which the bound
            // property setters below need.
            var email = await _emailService.CarregarAsync(cancellationToken).ConfigureAwait(true);
            // Assigned through the properties rather than the fields, so the port clamp, the null
            // normalisation and the test command refresh all apply to loaded values.
            EmailServidor = email.Servidor;
            EmailPorta = email.Porta;
            EmailUsarSsl = email.UsarSsl;
            EmailUsuario = email.Usuario;
            EmailSenha = email.Senha;
            EmailRemetenteNome = email.RemetenteNome;
            EmailRemetenteEmail = email.RemetenteEmail;
            EmailAssuntoPadrao = email.AssuntoPadrao;
            EmailMensagemPadrao = email.MensagemPadrao;
            // Configurado chooses between confirming the sender and server and asking for the
            // missing data.
            EmailStatus = email.Configurado
                ? $"E-mail configurado: {email.RemetenteEmail} via {email.Servidor}."
                : "Preencha o servidor, o remetente e a senha para enviar o laudo por e-mail.";
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException)
        {
            // Only I/O and invalid-operation failures become a status text; other exceptions
            // propagate to the caller or to the command's ShowError.
            EmailStatus = $"Nao consegui ler a configuracao de e-mail: {exception.Message}";
        }
    }

    /// <summary>
    /// Snapshot of the current form values in the model that the service saves and sends with; it
    /// is rebuilt on each call.
    /// </summary>
    private EmailSettingsUiModel MontarEmail() => new()
    {
        Servidor = EmailServidor,
        Porta = EmailPorta,
        UsarSsl = EmailUsarSsl,
        Usuario = EmailUsuario,
        Senha = EmailSenha,
        RemetenteNome = EmailRemetenteNome,
        RemetenteEmail = EmailRemetenteEmail,
        AssuntoPadrao = EmailAssuntoPadrao,
        MensagemPadrao = EmailMensagemPadrao
    };

    private async Task SalvarEmailAsync()
    {
        if (_emailService is null)
        {
            return;
        }

        // The busy flag is set and the commands re-evaluated before the await, so neither e-mail
        // button can be pressed again until the finally block clears it.
        _emailOcupado = true;
        AtualizarComandosEmail();
        try
        {
            // Exceptions are not caught here. The command passes them to ShowError, and the
            // finally block still clears the busy flag.
            await _emailService.SalvarAsync(MontarEmail()).ConfigureAwait(true);
            EmailStatus = "Configuracao de e-mail salva neste computador (a senha fica cifrada pelo Windows).";
        }
        finally
        {
            _emailOcupado = false;
            AtualizarComandosEmail();
        }
    }

    private async Task TestarEmailAsync()
    {
        if (_emailService is null)
        {
            return;
        }

        _emailOcupado = true;
        AtualizarComandosEmail();
        try
        {
            // Saves first so the send uses exactly what is stored. It then sends from the sender
            // address to itself, with no attachments and no cancellation.
            await _emailService.SalvarAsync(MontarEmail()).ConfigureAwait(true);
            EmailStatus = "Enviando o e-mail de teste...";
            var resultado = await _emailService.EnviarAsync(
                MontarEmail(),
                EmailRemetenteEmail,
                "Teste do OblaVo",
                "Este e um e-mail de teste do OblaVo. Se voce recebeu, o envio pelo aplicativo esta funcionando.",
                [],
                CancellationToken.None).ConfigureAwait(true);
            // The result message goes to the status and to an information or error dialog,
            // depending on Ok.
            EmailStatus = resultado.Mensagem;
            if (resultado.Ok)
            {
                _dialogService.ShowInformation(resultado.Mensagem, "OblaVo");
            }
            else
            {
                _dialogService.ShowError(resultado.Mensagem, "OblaVo");
            }
        }
        finally
        {
            _emailOcupado = false;
            AtualizarComandosEmail();
        }
    }

    /// <summary>
    /// Both e-mail commands depend on _emailOcupado, so both are re-evaluated together.
    /// </summary>
    private void AtualizarComandosEmail()
    {
        SalvarEmailCommand.NotifyCanExecuteChanged();
        TestarEmailCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Selecting an equipment copies its fields into the edit form and starts loading its cleaning
    /// history. Setting null leaves the form as it was; LimparEquipamento clears it.
    /// </summary>
    public EquipamentoUiModel? EquipamentoSelecionado
    {
        get => _equipamentoSelecionado;
        set
        {
            if (SetProperty(ref _equipamentoSelecionado, value))
            {
                DesativarEquipamentoCommand.NotifyCanExecuteChanged();
                RegistrarLimpezaRapidaCommand.NotifyCanExecuteChanged();
                if (value is not null)
                {
                    NovoEquipamentoNome = value.Nome;
                    NovoEquipamentoTipo = value.Tipo;
                    NovoEquipamentoMarca = value.Marca;
                    NovoEquipamentoModelo = value.Modelo;
                    NovoEquipamentoSerie = value.NumeroSerie;
                    NovoEquipamentoAnvisa = value.RegistroAnvisa;
                    NovoEquipamentoPeriodicidade = value.PeriodicidadeDias;
                    // Not awaited because a property setter cannot await. The load clears
                    // LimpezasDoEquipamento and refills it for this id.
                    _ = CarregarLimpezasDoEquipamentoAsync(value.Id);
                }
            }
        }
    }

    public string EquipamentoStatus { get => _equipamentoStatus; private set => SetProperty(ref _equipamentoStatus, value); }

    public string NovoEquipamentoNome
    {
        get => _novoEquipamentoNome;
        set { if (SetProperty(ref _novoEquipamentoNome, value ?? string.Empty)) { SalvarEquipamentoCommand.NotifyCanExecuteChanged(); } }
    }

    public string NovoEquipamentoTipo { get => _novoEquipamentoTipo; set => SetProperty(ref _novoEquipamentoTipo, value ?? string.Empty); }

    public string NovoEquipamentoMarca { get => _novoEquipamentoMarca; set => SetProperty(ref _novoEquipamentoMarca, value ?? string.Empty); }

    public string NovoEquipamentoModelo { get => _novoEquipamentoModelo; set => SetProperty(ref _novoEquipamentoModelo, value ?? string.Empty); }

    public string NovoEquipamentoSerie { get => _novoEquipamentoSerie; set => SetProperty(ref _novoEquipamentoSerie, value ?? string.Empty); }

    public string NovoEquipamentoAnvisa { get => _novoEquipamentoAnvisa; set => SetProperty(ref _novoEquipamentoAnvisa, value ?? string.Empty); }

    public int NovoEquipamentoPeriodicidade
    {
        get => _novoEquipamentoPeriodicidade;
        // Clamped to 0 to 3650 days, so a negative value becomes 0.
        set => SetProperty(ref _novoEquipamentoPeriodicidade, Math.Clamp(value, 0, 3650));
    }

    public string LimpezaRapidaProduto { get => _limpezaRapidaProduto; set => SetProperty(ref _limpezaRapidaProduto, value ?? string.Empty); }

    public string LimpezaRapidaLote { get => _limpezaRapidaLote; set => SetProperty(ref _limpezaRapidaLote, value ?? string.Empty); }

    public EquipamentoLimpezaUiModel? LimpezaDoEquipamentoSelecionada
    {
        get => _limpezaDoEquipamentoSelecionada;
        set { if (SetProperty(ref _limpezaDoEquipamentoSelecionada, value)) { RemoverLimpezaEquipamentoCommand.NotifyCanExecuteChanged(); } }
    }
    /// <summary>
    /// A especialidade do laudo, escolhida pelo número da área (LaudoTypeId). Vazio = documento genérico.
    /// </summary>
    public string ReportEspecialidadeSelecionada
    {
        // An unknown or empty stored id reads back as an empty string, the value for a generic
        // document.
        get => LaudoEspecialidades.Obter(Settings.ReportEspecialidade)?.Id ?? string.Empty;
        set
        {
            // An id that Obter does not recognise is stored as empty, so only known specialties or
            // none reach Settings.
            var id = LaudoEspecialidades.Obter(value)?.Id ?? string.Empty;
            // Ordinal comparison skips notifications and the preview rebuild when nothing actually
            // changed.
            if (string.Equals(Settings.ReportEspecialidade, id, StringComparison.Ordinal))
            {
                return;
            }

            // Settings is changed in place, so the dependent texts and the preview have to be
            // notified by hand.
            Settings.ReportEspecialidade = id;
            OnPropertyChanged(nameof(ReportEspecialidadeSelecionada));
            OnPropertyChanged(nameof(EspecialidadeDoLaudoEscolhida));
            OnPropertyChanged(nameof(ReportPreviewStatus));
            RefreshDocumentPreview();
        }
    }

    /// <summary>Texto com as variáveis e o estilo de imagens da especialidade escolhida.</summary>
    public string EspecialidadeDoLaudoEscolhida
    {
        get
        {
            var especialidade = LaudoEspecialidades.Obter(Settings.ReportEspecialidade);
            return especialidade is null
                ? "Sem modelo de especialidade: o documento sai com os rótulos e a grade padrão."
                : $"{especialidade.Resumo} Estilo sugerido: {LaudoEstilos.Obter(especialidade.EstiloId).Nome} · {especialidade.ImagensPorFolha} imagem(ns) por folha · legenda \"{especialidade.PrefixoDeFigura} N\".";
        }
    }

    /// <summary>Identificador do estilo do laudo escolhido pelo usuário.</summary>
    public string ReportStyleSelecionado
    {
        // Obter is used here without a null check, so it yields a style for any stored id. Reading
        // and writing through it keeps Settings on a style id that Obter resolves.
        get => LaudoEstilos.Obter(Settings.ReportStyle).Id;
        set
        {
            var id = LaudoEstilos.Obter(value).Id;
            if (string.Equals(Settings.ReportStyle, id, StringComparison.Ordinal))
            {
                return;
            }

            Settings.ReportStyle = id;
            OnPropertyChanged(nameof(ReportStyleSelecionado));
            OnPropertyChanged(nameof(EstiloDoLaudoEscolhido));
            RefreshDocumentPreview();
        }
    }

    /// <summary>Quantas imagens por página; 0 segue a especialidade ou o estilo.</summary>
    public int ReportImagesPerPageSelecionado
    {
        // Only 1, 2, 4, 6 and 8 are real choices. Any other stored value, for example 3, reads as
        // 0 so the combo box shows the style default.
        get => Settings.ReportImagesPerPage is 1 or 2 or 4 or 6 or 8
            ? Settings.ReportImagesPerPage
            : 0;
        set
        {
            // Normalises the same way, so an invalid value is stored as 0 and the preview falls
            // back to the specialty or style count.
            var escolha = value is 1 or 2 or 4 or 6 or 8 ? value : 0;
            if (Settings.ReportImagesPerPage == escolha)
            {
                return;
            }

            Settings.ReportImagesPerPage = escolha;
            OnPropertyChanged(nameof(ReportImagesPerPageSelecionado));
            RefreshDocumentPreview();
        }
    }

    public string EstiloDoLaudoEscolhido => LaudoEstilos.Obter(Settings.ReportStyle).Descricao;

    public ReportCellSettings? SelectedReportCell
    {
        get => _selectedReportCell;
        set
        {
            // Detaches from the previous cell before the field changes, so edits to the old cell
            // no longer trigger preview refreshes.
            if (_selectedReportCell is not null)
            {
                _selectedReportCell.PropertyChanged -= OnReportCellChanged;
            }

            // Subscribes only when the value actually changed and is not null.
            if (SetProperty(ref _selectedReportCell, value) && value is not null)
            {
                value.PropertyChanged += OnReportCellChanged;
            }

            // The hint and the insert command are refreshed even when SetProperty found no change.
            OnPropertyChanged(nameof(SelectedReportCellHint));
            InsertReportVariableCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// The hint finds the row whose cell list contains the selected cell; if no row contains it,
    /// the row number part is left empty.
    /// </summary>
    public string SelectedReportCellHint =>
        SelectedReportCell is null
            ? "Clique numa célula do modelo abaixo para escolher onde o dado (ou o texto ditado) vai entrar."
            : $"Dado e ditado entram nesta célula: linha {Settings.ReportRows.FirstOrDefault(linha => linha.Cells.Contains(SelectedReportCell))?.RowNumber}.";

    public bool IsDictating
    {
        get => _isDictating;
        private set
        {
            if (SetProperty(ref _isDictating, value))
            {
                OnPropertyChanged(nameof(DictationButtonText));
                DictateReportCommand.NotifyCanExecuteChanged();
                CancelDictationCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Shows the configured length; both IsDictating and DictationSeconds re-raise this text.
    /// </summary>
    public string DictationButtonText => IsDictating
        ? $"Gravando... {DictationSeconds}s"
        : $"Ditar ({DictationSeconds}s)";

    public string DictationStatusText
    {
        get => _dictationStatusText;
        private set => SetProperty(ref _dictationStatusText, value);
    }

    public int DictationSeconds
    {
        get => _dictationSeconds;
        set
        {
            // Clamped to 3 to 60 seconds, so 90 becomes 60 and 1 becomes 3.
            var seconds = Math.Clamp(value, 3, 60);
            if (SetProperty(ref _dictationSeconds, seconds))
            {
                OnPropertyChanged(nameof(DictationButtonText));
                // O tempo escolhido é lembrado; é preferência de uso, não precisa do botão Salvar.
                Settings.DictationSeconds = seconds;
                // Saved without the Save button and without awaiting, because a setter cannot
                // await; PersistUpdatePreferencesAsync catches its own failures and reports them
                // in UpdateStatusMessage.
                _ = PersistUpdatePreferencesAsync();
            }
        }
    }

    public AudioDeviceOption? SelectedDictationMicrophone
    {
        get => _selectedDictationMicrophone;
        set
        {
            if (SetProperty(ref _selectedDictationMicrophone, value))
            {
                // No microphone is stored as an empty id, and InitializeAsync then falls back to a
                // name that looks like a microphone.
                Settings.DictationMicrophoneId = value?.Id ?? string.Empty;
                _ = PersistUpdatePreferencesAsync();
            }
        }
    }

    /// <summary>
    /// Computed on every read with no cache, so each PropertyChanged for it rebuilds the text
    /// preview from the sample procedure.
    /// </summary>
    public IReadOnlyList<string> DocumentPreviewLines =>
        BasicReportExporter.BuildPreviewLines(
            ReportPreviewProcedure(),
            Settings,
            true);

    /// <summary>
    /// Prévia do laudo em PDF, página por página, exatamente como o cliente vai receber:
    /// mesma montagem, mesmas cores e mesmas proporções do documento final, com os dados
    /// de exemplo. As fotos aparecem como quadros de exemplo porque os arquivos de imagem só
    /// existem no procedimento do cliente.
    /// </summary>
    public IReadOnlyList<LaudoPreviaPagina> ReportPreviewPages
    {
        get
        {
            // Compares the key of the page-affecting settings with the one the cached pages were
            // built for. The render runs only on a mismatch, for example after a style change, and
            // not after a refresh with nothing changed.
            var chave = ChaveDaPreviaDoLaudo();
            if (!string.Equals(chave, _previaDoLaudoChave, StringComparison.Ordinal))
            {
                _previaDoLaudoChave = chave;
                _previaDoLaudoPaginas = MontarPreviaDoLaudo();
            }

            return _previaDoLaudoPaginas;
        }
    }

    public string ReportPreviewStatus
    {
        get
        {
            // Reading ReportPreviewPages here may itself trigger the rebuild, so the page count
            // matches the current key.
            var paginas = ReportPreviewPages;
            var estilo = LaudoEstilos.Obter(Settings.ReportStyle);
            var especialidade = LaudoEspecialidades.Obter(Settings.ReportEspecialidade);

            // Example: two pages, a style named X, no specialty and four per sheet gives "2
            // páginas na prévia · X · 4 imagem(ns) por folha".
            return $"{paginas.Count}{(paginas.Count == 1 ? " página na prévia · " : " páginas na prévia · ")}{estilo.Nome}{(especialidade is null ? string.Empty : " + " + especialidade.Nome)} · {ImagensDoLaudoPorFolha(estilo)} imagem(ns) por folha";
        }
    }

    public string ReportPreviewAjuda =>
        "Prévia com dados de exemplo (paciente, exame e laudo fictícios), desenhada com as " +
        "medidas e as cores do PDF. As fotos aparecem como quadros de exemplo porque só o " +
        "procedimento do cliente tem as imagens capturadas; no documento real cada quadro recebe " +
        "a imagem marcada na galeria, numerada (Fig. 1, Fig. 2…) e com a legenda.";

    /// <summary>
    /// Priority order: an explicit valid count in Settings, then the specialty's count when it is
    /// one of the same values, then the style's own default. Settings 0 with a specialty of 6 gives
    /// 6. Settings 3 with no specialty gives the style's count.
    /// </summary>
    private int ImagensDoLaudoPorFolha(LaudoEstilo estilo) =>
        Settings.ReportImagesPerPage is 1 or 2 or 4 or 6 or 8
            ? Settings.ReportImagesPerPage
            : LaudoEspecialidades.Obter(Settings.ReportEspecialidade)?.ImagensPorFolha is 1 or 2 or 4 or 6 or 8
                ? LaudoEspecialidades.Obter(Settings.ReportEspecialidade)!.ImagensPorFolha
                : estilo.ImagensPorPagina;

    /// <summary>
    /// Null when no specialty is chosen; the renderer then receives no figure prefix.
    /// </summary>
    private string? PrefixoDaFiguraDaArea() =>
        LaudoEspecialidades.Obter(Settings.ReportEspecialidade)?.PrefixoDeFigura;

    /// <summary>A prévia só refaz as medidas das fotos quando algo que muda a página mudou.</summary>
    private string ChaveDaPreviaDoLaudo() => string.Join(
        "|",
        [
            Settings.ReportStyle,
            Settings.ReportEspecialidade,
            Settings.ReportImagesPerPage.ToString(CultureInfo.InvariantCulture),
            Settings.ReportTitle,
            Settings.HeaderImagePath,
            Settings.FooterImagePath,
            string.Join("~", Settings.ReportRows.Select(linha => string.Join("/", linha.Cells.Select(celula => $"{celula.Text}:{celula.Alignment}"))))
        ]);

    /// <summary>
    /// Monta a prévia do PDF ao vivo, com os dados de exemplo. Se algo inesperado
    /// acontecer na montagem, a prévia fica em branco em vez de derrubar a tela de
    /// configurações.
    /// </summary>
    private IReadOnlyList<LaudoPreviaPagina> MontarPreviaDoLaudo()
    {
        try
        {
            var estilo = LaudoEstilos.Obter(Settings.ReportStyle);
            var especialidade = LaudoEspecialidades.Obter(Settings.ReportEspecialidade);
            var procedimento = ReportPreviewProcedure();
            // Lines come from the same BasicReportExporter the real export uses, fed with the
            // sample procedure, the sample report and the chosen specialty.
            var linhas = BasicReportExporter.BuildDocumentoLinhas(
                procedimento,
                Settings,
                ReportPreviewLaudo(),
                null,
                null,
                null,
                null,
                especialidade,
                true);

            // The per-sheet count is passed in two argument slots. The header falls back to the
            // sample logo, while the footer has no sample and stays empty when none is chosen.
            return LaudoPreviaRenderer.Renderizar(
                estilo,
                ImagensDoLaudoPorFolha(estilo),
                BasicReportExporter.TituloDoDocumento(Settings),
                BasicReportExporter.MontarTextoRodape(procedimento, Settings),
                linhas,
                CarregarImagemDaPrevia(Settings.HeaderImagePath, "LOGO-EXEMPLO-CLINICA.png"),
                CarregarImagemDaPrevia(Settings.FooterImagePath),
                ImagensDoLaudoPorFolha(estilo),
                prefixoDaFigura: PrefixoDaFiguraDaArea());
        }
        catch
        {
            // Any failure while building yields no pages, so ReportPreviewStatus reports zero
            // pages instead of an exception reaching the binding.
            return Array.Empty<LaudoPreviaPagina>();
        }
    }

    /// <summary>
    /// A imagem escolhida nas preferências; se não houver escolha, o arquivo de exemplo da
    /// pasta Demo (o logo genérico da clínica fica lá). Imagem ilegível vira espaço em branco.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapSource? CarregarImagemDaPrevia(string? caminho, string? arquivoDeExemplo = null)
    {
        // A blank or missing path falls back to the sample file under Assets/Demo in the
        // application folder; without a sample name the result is null.
        var origem = caminho;
        if (string.IsNullOrWhiteSpace(origem) || !File.Exists(origem))
        {
            if (string.IsNullOrWhiteSpace(arquivoDeExemplo))
            {
                return null;
            }

            origem = Path.Combine(AppContext.BaseDirectory, "Assets", "Demo", arquivoDeExemplo);
        }

        // The sample file may be absent as well; then nothing is drawn in that area.
        if (!File.Exists(origem))
        {
            return null;
        }

        try
        {
            var imagem = new System.Windows.Media.Imaging.BitmapImage();
            imagem.BeginInit();
            // OnLoad reads the whole file during EndInit, so no file handle is kept open and the
            // chosen image can later be replaced or deleted.
            imagem.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            imagem.UriSource = new Uri(origem);
            imagem.EndInit();
            // Freezing makes the bitmap immutable and usable from any thread.
            imagem.Freeze();
            return imagem;
        }
        catch
        {
            // Unreadable or unsupported images become blank space instead of breaking the preview.
            return null;
        }
    }

    /// <summary>
    /// Gera o PDF real, com os dados de exemplo, numa pasta temporária do Windows, e o
    /// abre no visualizador padrão.
    /// </summary>
    private async Task AbrirPreviaEmPdfAsync()
    {
        try
        {
            // The preview export uses its own folder tree under the user's temp path, so the
            // sample export never writes into the configured procedures folder.
            var raiz = Path.Combine(Path.GetTempPath(), "OblaVo-Previa");
            Directory.CreateDirectory(raiz);
            var paths = OblaVo.Core.Storage.OblaVoPaths.FromRoot(raiz);
            paths.EnsureCreated();

            var estilo = LaudoEstilos.Obter(Settings.ReportStyle);
            var imagensPorPagina = ImagensDoLaudoPorFolha(estilo);
            // The sample procedure gets as many generated photos as one sheet holds, so the PDF
            // shows a full page of figures.
            var procedimento = ReportPreviewProcedure(ImagensDeExemplo(raiz, imagensPorPagina));

            var arquivo = await BasicReportExporter.ExportAsync(
                procedimento,
                Settings,
                paths,
                ReportExportFormat.Pdf,
                CancellationToken.None,
                ReportPreviewLaudo()).ConfigureAwait(true);

            // UseShellExecute opens the file with the default application registered for PDF
            // files.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(arquivo) { UseShellExecute = true });
            StatusMessage = $"Prévia em PDF gerada com dados de exemplo: {arquivo}";
        }
        catch (Exception exception)
        {
            // Every failure, including a missing viewer, is reported in the status line rather
            // than as a dialog.
            StatusMessage = $"Não consegui gerar a prévia em PDF: {exception.Message}";
        }
    }

    /// <summary>Gera as imagens de exemplo da prévia em PDF numa pasta temporária.</summary>
    private static IReadOnlyList<MediaAssetUiModel> ImagensDeExemplo(string raiz, int quantidade)
    {
        var pasta = Path.Combine(raiz, "Exemplos");
        var imagens = new List<MediaAssetUiModel>();
        // Clamped to 1 to 8, so a count of 0 still yields one sample image and 12 yields eight.
        for (var i = 1; i <= Math.Clamp(quantidade, 1, 8); i++)
        {
            // Each sample image file is generated by the preview renderer inside the Exemplos
            // subfolder, numbered by i.
            var caminho = LaudoPreviaRenderer.GerarFotoDeExemplo(pasta, i);
            imagens.Add(new MediaAssetUiModel(
                i,
                $"Imagem de exemplo {i}",
                "Imagem",
                DateTimeOffset.Now,
                caminho,
                true,
                true,
                i,
                "Imagem capturada durante o procedimento.",
                null,
                null,
                null,
                null));
        }

        return imagens;
    }

    /// <summary>Laudo de exemplo para a prévia.</summary>
    private static LaudoRegistro ReportPreviewLaudo() => new()
    {
        Status = "rascunho",
        Titulo = "Colecistectomia videolaparoscópica",
        Indicacao = "Paciente com colelitíase sintomática, dor em hipocôndrio direito e ultrassonografia com cálculos vesiculares. Exames pré-operatórios sem alterações.",
        Tecnica = "Antissepsia e colocação de campos estéreis. Pneumoperitônio por punção supraumbilical e quatro portais. Dissecção do triângulo de Calot com identificação e clipagem do ducto cístico e da artéria cística. Colecistectomia retrógrada, revisão da hemostasia e síntese por planos.",
        Achados = "VESÍCULA BILIAR: parede espessada, com cálculos em seu interior.\nVIA BILIAR PRINCIPAL: sem dilatação.\nFÍGADO: superfície regular, sem lesões visíveis.\nSANGRAMENTO: ausente ao final do procedimento.",
        Conclusao = "Colecistite crônica calculosa. Procedimento sem intercorrências.",
        Recomendacoes = "Analgesia e antibioticoterapia conforme prescrição. Retorno ambulatorial em sete dias para retirada dos pontos."
    };

    // Bindings de comandos disponíveis para a interface.
    public AsyncRelayCommand SaveCommand { get; }
    public RelayCommand RefreshReportPreviewCommand { get; }
    public AsyncRelayCommand OpenReportPreviewPdfCommand { get; }
    public AsyncRelayCommand TestDeviceCommand { get; }
    public AsyncRelayCommand VerifyCloudLicenseCommand { get; }
    public AsyncRelayCommand StartFreeTrialCommand { get; }
    public AsyncRelayCommand BuyNowCommand { get; }
    public AsyncRelayCommand OpenCloudPlansCommand { get; }
    public AsyncRelayCommand OpenCloudManagementCommand { get; }
    public RelayCommand AlreadyHaveActivationCodeCommand { get; }
    public AsyncRelayCommand ActivateFreeTrialCommand { get; }
    public AsyncRelayCommand RequestActivationCodeEmailCommand { get; }
    public AsyncRelayCommand ResetCloudAccessCommand { get; }
    public AsyncRelayCommand SendCloudAccessByEmailCommand { get; }
    public RelayCommand OpenCloudPortalCommand { get; }
    public RelayCommand CopyCloudAccessCommand { get; }
    /// <summary>E-mail da nuvem do cliente (igual ao cadastro), exibido na tela.</summary>
    public string CloudAccessEmail { get => _cloudAccessEmail; private set => SetProperty(ref _cloudAccessEmail, value); }

    /// <summary>Senha da nuvem do cliente; fica vazia até ele consultar ou gerar uma nova.</summary>
    public string CloudAccessPassword
    {
        get => _cloudAccessPassword;
        private set
        {
            // HasCloudAccessToShow reads the same field, so it is raised alongside the password.
            if (SetProperty(ref _cloudAccessPassword, value))
            {
                OnPropertyChanged(nameof(HasCloudAccessToShow));
            }
        }
    }

    /// <summary>
    /// True only once a non-blank password was returned; CopyCloudAccess checks it before touching
    /// the clipboard.
    /// </summary>
    public bool HasCloudAccessToShow => !string.IsNullOrWhiteSpace(_cloudAccessPassword);

    /// <summary>Mensagem da seção de acesso à nuvem (resultado da última ação).</summary>
    public string CloudAccessMessage { get => _cloudAccessMessage; private set => SetProperty(ref _cloudAccessMessage, value); }

    public bool IsCloudAccessBusy
    {
        get => _isCloudAccessBusy;
        private set => SetProperty(ref _isCloudAccessBusy, value);
    }

    /// <summary>
    /// Asks the cloud service to e-mail the access details. The password on screen is neither
    /// changed nor revealed by this call.
    /// </summary>
    public async Task SendCloudAccessByEmailAsync()
    {
        // A second press while a request runs is ignored; IsCloudAccessBusy also drives the busy
        // display.
        if (_isCloudAccessBusy)
        {
            return;
        }

        // Only the stored cloud e-mail is used, trimmed. Without it there is no account to send
        // to, so the method stops with a hint.
        var email = Settings.CloudEmail?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(email))
        {
            CloudAccessMessage = "Ative o OblaVo na nuvem para receber a senha por e-mail.";
            return;
        }

        IsCloudAccessBusy = true;
        try
        {
            CloudAccessMessage = $"Enviando a senha para {email}...";
            // Sends the stored activation code with the e-mail; a missing code is sent as an empty
            // string.
            var result = await CloudAccessClient
                .SendByEmailAsync(email, Settings.CloudActivationCode ?? string.Empty)
                .ConfigureAwait(true);

            // On failure the previous e-mail and URL are kept, and the server message or a generic
            // text is shown.
            if (!result.Ok)
            {
                CloudAccessMessage = string.IsNullOrWhiteSpace(result.Message)
                    ? "Não foi possível enviar o e-mail agora."
                    : result.Message;
                return;
            }

            // Prefers the e-mail returned by the service and falls back to the stored one.
            CloudAccessEmail = string.IsNullOrWhiteSpace(result.Email) ? email : result.Email;
            if (!string.IsNullOrWhiteSpace(result.LoginUrl))
            {
                CloudAccessPortalUrl = result.LoginUrl;
            }

            CloudAccessMessage = $"Enviamos o acesso da sua nuvem para {CloudAccessEmail}. Confira a caixa de entrada e o spam. A senha continua a mesma; para vê-la aqui, use Ver acesso à minha nuvem.";

            // CloudAccessPortalText depends on CloudAccessEmail and has no setter of its own, so
            // it is raised here.
            OnPropertyChanged(nameof(CloudAccessPortalText));
        }
        finally
        {
            IsCloudAccessBusy = false;
        }
    }

    /// <summary>
    /// Generates a new cloud password after confirmation; the result is shown through
    /// ApplyCloudAccess, which fills CloudAccessPassword.
    /// </summary>
    public async Task ResetCloudAccessAsync()
    {
        if (_isCloudAccessBusy)
        {
            return;
        }

        // The confirmation comes before the busy flag, so cancelling leaves no state changed.
        if (!_dialogService.Confirm(
                "Gerar uma senha nova para a sua nuvem?\n\nA senha atual deixa de funcionar. Anote ou copie a senha nova que aparecer na tela.",
                "Nova senha da nuvem"))
        {
            return;
        }

        IsCloudAccessBusy = true;
        try
        {
            var result = await CloudAccessClient
                .ResetAsync(Settings.CloudEmail ?? string.Empty, Settings.CloudActivationCode ?? string.Empty)
                .ConfigureAwait(true);

            ApplyCloudAccess(result, "Senha nova gerada. Guarde esta senha: ela não será mostrada novamente por e-mail.");
        }
        finally
        {
            IsCloudAccessBusy = false;
        }
    }

    /// <summary>
    /// Shared handler for access results. On failure only the message changes, so a password shown
    /// earlier stays visible. On success the e-mail, password and, when present, the portal URL are
    /// replaced.
    /// </summary>
    private void ApplyCloudAccess(CloudAccessClient.Result result, string successMessage)
    {
        if (!result.Ok)
        {
            CloudAccessMessage = string.IsNullOrWhiteSpace(result.Message)
                ? "Não foi possível buscar o acesso à nuvem agora."
                : result.Message;
            return;
        }

        CloudAccessEmail = string.IsNullOrWhiteSpace(result.Email) ? (Settings.CloudEmail ?? string.Empty) : result.Email;
        // A null password becomes empty, which hides the access panel through
        // HasCloudAccessToShow.
        CloudAccessPassword = result.Password ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(result.LoginUrl))
        {
            CloudAccessPortalUrl = result.LoginUrl;
        }

        CloudAccessMessage = successMessage;
        OnPropertyChanged(nameof(CloudAccessPortalText));
    }

    /// <summary>Texto pronto para o cliente colar no portal da nuvem (e-mail + senha).</summary>
    public string CloudAccessPortalText =>
        string.IsNullOrWhiteSpace(CloudAccessEmail)
            ? $"Portal da nuvem: {CloudPortalUrlPadrao}"
            : $"Portal da nuvem: {CloudPortalUrlPadrao} — entre com {CloudAccessEmail}";

    /// <summary>
    /// Copies only the password. The clipboard can be held by another process, which is why both
    /// exception types are caught and turned into a hint.
    /// </summary>
    private void CopyCloudAccess()
    {
        if (!HasCloudAccessToShow)
        {
            CloudAccessMessage = "Toque em Ver acesso à minha nuvem antes de copiar.";
            return;
        }

        try
        {
            System.Windows.Clipboard.SetText(CloudAccessPassword);
            CloudAccessMessage = "Senha copiada. Cole no campo de senha do portal da nuvem.";
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.Runtime.InteropServices.ExternalException)
        {
            CloudAccessMessage = "Não foi possível copiar automaticamente. Anote a senha mostrada na tela.";
        }
    }

    /// <summary>
    /// Opens the URL returned by the service, or the default when none was given; the
    /// CloudAccessPortalUrl getter already applies the same fallback.
    /// </summary>
    private void OpenCloudPortal()
    {
        var url = string.IsNullOrWhiteSpace(CloudAccessPortalUrl) ? CloudPortalUrlPadrao : CloudAccessPortalUrl;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
            CloudAccessMessage = "Portal da nuvem aberto no seu navegador. Deixe o OblaVo aberto para os vídeos subirem.";
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // When no browser can be started, the address is shown instead so it can be typed by
            // hand.
            CloudAccessMessage = $"Abra o portal da nuvem no navegador: {url}";
        }
    }

    public string CloudAccessPortalUrl
    {
        // A read never returns blank: an empty stored URL yields the default address.
        get => string.IsNullOrWhiteSpace(_cloudAccessPortalUrl) ? CloudPortalUrlPadrao : _cloudAccessPortalUrl;
        private set => SetProperty(ref _cloudAccessPortalUrl, value);
    }
    public AsyncRelayCommand RefreshCloudFilesCommand { get; }
    public AsyncRelayCommand RemoveSelectedCloudFilesCommand { get; }
    public RelayCommand SelectProceduresFolderCommand { get; }
    public RelayCommand SelectHeaderImageCommand { get; }
    public RelayCommand SelectFooterImageCommand { get; }
    public AsyncRelayCommand CheckForUpdatesCommand { get; }
    public AsyncRelayCommand DownloadUpdateCommand { get; }
    public AsyncRelayCommand InstallDownloadedUpdateCommand { get; }
    public RelayCommand InsertReportVariableCommand { get; }
    public RelayCommand AddReportRowCommand { get; }
    public RelayCommand RemoveLastReportRowCommand { get; }
    public RelayCommand ResetReportRowsCommand { get; }
    public AsyncRelayCommand DictateReportCommand { get; }
    public RelayCommand CancelDictationCommand { get; }
    public AsyncRelayCommand EnviarLogsCommand { get; }
    public RelayCommand OpenLogsFolderCommand { get; }
    public AsyncRelayCommand AtualizarCertificadosCommand { get; }
    public AsyncRelayCommand ImportarCertificadoCommand { get; }
    public AsyncRelayCommand UsarCertificadoDoWindowsCommand { get; }
    public AsyncRelayCommand RemoverCertificadoCommand { get; }
    public AsyncRelayCommand AtualizarEquipamentosCommand { get; }
    public AsyncRelayCommand SalvarEquipamentoCommand { get; }
    public RelayCommand NovoEquipamentoCommand { get; }
    public AsyncRelayCommand DesativarEquipamentoCommand { get; }
    public AsyncRelayCommand RegistrarLimpezaRapidaCommand { get; }
    public AsyncRelayCommand RemoverLimpezaEquipamentoCommand { get; }
    public AsyncRelayCommand SalvarEmailCommand { get; }
    public AsyncRelayCommand TestarEmailCommand { get; }
    public AsyncRelayCommand AtualizarEmailCommand { get; }
    /// <summary>
    /// Replacing the object raises every property computed from it, because their values change
    /// without any of their own setters running.
    /// </summary>
    public DesktopSettingsUiModel Settings
    {
        get => _settings;
        private set
        {
            if (SetProperty(ref _settings, value))
            {
                OnPropertyChanged(nameof(KeepCaptureOnTop));
                OnPropertyChanged(nameof(CloudActivationActionText));
                OnPropertyChanged(nameof(TrialQuotaText));
                OnPropertyChanged(nameof(TrialCloudStorageEstimateText));
                OnPropertyChanged(nameof(SelectedResolution));
                OnPropertyChanged(nameof(RecordingQualityProfile));
                OnPropertyChanged(nameof(RecordingQualityProfileHint));
                OnPropertyChanged(nameof(ProceduresFolder));
                OnPropertyChanged(nameof(CloudRecordingCapacityEstimateText));
                OnPropertyChanged(nameof(CloudWebAccessText));
                NotifyLocalStorageEstimateChanged();
            }
        }
    }

    public string ProceduresFolder
    {
        get => Settings.ProceduresFolder;
        set
        {
            // Null becomes empty. The storage estimates are recomputed because they query the
            // drive of this folder.
            var normalized = value ?? string.Empty;
            if (string.Equals(Settings.ProceduresFolder, normalized, StringComparison.Ordinal))
            {
                return;
            }

            Settings.ProceduresFolder = normalized;
            OnPropertyChanged(nameof(ProceduresFolder));
            NotifyLocalStorageEstimateChanged();
        }
    }

    public string SelectedResolution
    {
        get => Settings.Resolution;
        set
        {
            // Blank becomes Automático and any other text is trimmed, so " 1920 × 1080 " is stored
            // as "1920 × 1080".
            var normalized = string.IsNullOrWhiteSpace(value) ? "Automático" : value.Trim();
            if (string.Equals(Settings.Resolution, normalized, StringComparison.Ordinal))
            {
                return;
            }

            Settings.Resolution = normalized;
            // Adds a typed value that is not in the list, so the combo box can display it.
            EnsureResolutionOption(normalized);
            OnPropertyChanged(nameof(SelectedResolution));
            // Both the cloud and the local estimates depend on the resolution, so both are
            // refreshed.
            OnPropertyChanged(nameof(CloudRecordingCapacityEstimateText));
            NotifyLocalStorageEstimateChanged();
        }
    }

    public CloudPlanUiModel? SelectedCloudPlan
    {
        get => _selectedCloudPlan;
        set
        {
            if (SetProperty(ref _selectedCloudPlan, value))
            {
                OnPropertyChanged(nameof(TrialQuotaText));
                OnPropertyChanged(nameof(SelectedPlanDetailText));
                OnPropertyChanged(nameof(TrialCloudStorageEstimateText));
            }
        }
    }

    /// <summary>
    /// Each panel key has a bool and a Visibility property computed from it. All twelve are raised
    /// on any change because the old panel is hidden and the new one shown.
    /// </summary>
    public string ActiveCloudPanel
    {
        get => _activeCloudPanel;
        private set
        {
            if (SetProperty(ref _activeCloudPanel, value))
            {
                OnPropertyChanged(nameof(IsPlansPanelVisible));
                OnPropertyChanged(nameof(IsInitialCloudPanelVisible));
                OnPropertyChanged(nameof(IsFreeTrialPanelVisible));
                OnPropertyChanged(nameof(IsBuyPanelVisible));
                OnPropertyChanged(nameof(IsManagementPanelVisible));
                OnPropertyChanged(nameof(IsActivationPanelVisible));
                OnPropertyChanged(nameof(InitialCloudPanelVisibility));
                OnPropertyChanged(nameof(PlansPanelVisibility));
                OnPropertyChanged(nameof(FreeTrialPanelVisibility));
                OnPropertyChanged(nameof(BuyPanelVisibility));
                OnPropertyChanged(nameof(ManagementPanelVisibility));
                OnPropertyChanged(nameof(ActivationPanelVisibility));
            }
        }
    }

    public string TrialCustomerName { get => _trialCustomerName; set => SetProperty(ref _trialCustomerName, value); }

    public string TrialEmail { get => _trialEmail; set => SetProperty(ref _trialEmail, value); }

    public string TrialPhone { get => _trialPhone; set => SetProperty(ref _trialPhone, value); }

    public string CloudSelfServiceStatus { get => _cloudSelfServiceStatus; private set => SetProperty(ref _cloudSelfServiceStatus, value); }

    public bool IsCloudSelfServiceBusy
    {
        get => _isCloudSelfServiceBusy;
        private set => SetProperty(ref _isCloudSelfServiceBusy, value);
    }

    /// <summary>
    /// Assigning the index starts the lazy loads without awaiting. The certificate load runs only
    /// when the value changed, while the equipment and e-mail loads run on every assignment of
    /// their index, even a repeated one.
    /// </summary>
    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set
        {
            if (SetProperty(ref _selectedTabIndex, value) && value == AbaCertificadoIndex)
            {
                _ = CarregarCertificadosAsync();
            }

            if (value == AbaEquipamentosIndex)
            {
                _ = CarregarEquipamentosAsync();
            }

            if (value == AbaEmailIndex)
            {
                _ = CarregarEmailAsync();
            }
        }
    }

    public string UpdateStatusMessage { get => _updateStatusMessage; private set => SetProperty(ref _updateStatusMessage, value); }

    /// <summary>
    /// Each of the three busy flags calls NotifyUpdateStateChanged, so buttons, texts and
    /// visibilities follow together.
    /// </summary>
    public bool IsCheckingForUpdates
    {
        get => _isCheckingForUpdates;
        private set
        {
            if (SetProperty(ref _isCheckingForUpdates, value))
            {
                NotifyUpdateStateChanged();
            }
        }
    }

    public bool IsDownloadingUpdate
    {
        get => _isDownloadingUpdate;
        private set
        {
            if (SetProperty(ref _isDownloadingUpdate, value))
            {
                NotifyUpdateStateChanged();
            }
        }
    }

    public bool IsInstallingUpdate
    {
        get => _isInstallingUpdate;
        private set
        {
            if (SetProperty(ref _isInstallingUpdate, value))
            {
                NotifyUpdateStateChanged();
            }
        }
    }

    /// <summary>
    /// True during any of check, download or install; the three update commands use it to stay
    /// mutually exclusive.
    /// </summary>
    public bool IsUpdateBusy => IsCheckingForUpdates || IsDownloadingUpdate || IsInstallingUpdate;
    public Visibility UpdateBusyVisibility => ToVisibility(IsUpdateBusy);

    public bool IsUpdateDownloadingOrInstalling => IsDownloadingUpdate || IsInstallingUpdate;
    public Visibility UpdateWorkVisibility => ToVisibility(IsUpdateDownloadingOrInstalling);

    public bool IsUpdateProgressIndeterminate { get => _isUpdateProgressIndeterminate; private set => SetProperty(ref _isUpdateProgressIndeterminate, value); }

    public double UpdateProgressPercent { get => _updateProgressPercent; private set => SetProperty(ref _updateProgressPercent, value); }

    public string UpdateProgressText { get => _updateProgressText; private set => SetProperty(ref _updateProgressText, value); }

    public string CheckForUpdatesButtonText => IsCheckingForUpdates ? "Procurando atualização..." : "Procurar atualização";
    public string DownloadUpdateButtonText => IsDownloadingUpdate ? "Baixando atualização..." : "Baixar atualização";
    public string VersaoInstaladaText => ApplicationBuildInfo.Current.VersionLabel;
    public string VersaoInstaladaDetalhe => ApplicationBuildInfo.Current.BuildCodeLabel;


    /// <summary>
    /// Atualizações automáticas: buscar e baixar em segundo plano e pedir confirmação
    /// para fechar e reabrir. A preferência fica guardada na configuração.
    /// </summary>
    public bool AutoUpdateEnabled
    {
        get => Settings.AutoUpdateEnabled;
        set
        {
            if (Settings.AutoUpdateEnabled == value)
            {
                return;
            }

            Settings.AutoUpdateEnabled = value;
            OnPropertyChanged(nameof(AutoUpdateEnabled));
            OnPropertyChanged(nameof(AutoUpdateHint));
            UpdateStatusMessage = value
                ? "Atualizações automáticas ligadas: o OblaVo procura, baixa em segundo plano e só pede para você confirmar o fechamento e a reabertura."
                : "Atualizações automáticas desligadas. Use \"Procurar atualização\" quando quiser atualizar.";
            // Stored at once without the Save button. The update timer reads
            // Settings.AutoUpdateEnabled on each tick, so switching it off takes effect at the
            // next tick.
            _ = PersistUpdatePreferencesAsync();
        }
    }

    public bool AutoUpdateKeepData
    {
        get => Settings.AutoUpdateKeepData;
        set
        {
            if (Settings.AutoUpdateKeepData == value)
            {
                return;
            }

            // The keep-data choice is passed to the installer start in
            // InstallDownloadedUpdateCoreAsync and decides the wording of the close question.
            Settings.AutoUpdateKeepData = value;
            OnPropertyChanged(nameof(AutoUpdateKeepData));
            OnPropertyChanged(nameof(AutoUpdateHint));
            _ = PersistUpdatePreferencesAsync();
        }
    }

    public string AutoUpdateHint => !AutoUpdateEnabled
        ? "O OblaVo não procura atualização sozinho. Use \"Procurar atualização\" quando quiser."
        : AutoUpdateKeepData
            ? "O OblaVo procura e baixa a atualização sozinho, em segundo plano, sem você precisar fazer nada. No fim ele só pergunta se pode fechar e reabrir; seus vídeos, banco local, fila de envio e configurações são mantidos e o instalador roda sem telas."
            : "O OblaVo procura e baixa a atualização sozinho, mas na hora de instalar abre as telas do instalador para você decidir o que fazer com os dados.";

    /// <summary>Quando a próxima verificação acontece, para o cliente não ficar no escuro.</summary>
    public string UpdateScheduleText
    {
        get
        {
            // Built with the current culture; with an interval of 4 the text reads "de 4 em 4
            // horas".
            var frequencia = "O OblaVo verifica se há versão nova ao abrir e de " + UpdateCheckIntervalHours.ToString(CultureInfo.CurrentCulture) + " em " + UpdateCheckIntervalHours.ToString(CultureInfo.CurrentCulture) + " horas enquanto fica aberto.";
            if (!AutoUpdateEnabled)
            {
                return $"Verificação automática desligada: {frequencia} Está desligada agora, então nada é buscado sozinho.";
            }

            // No check has completed in this session yet, so there is no next time to show.
            if (_lastUpdateCheckUtc is not { } ultima)
            {
                return $"{frequencia} Nesta sessão ainda não houve verificação.";
            }

            // The expected next check is the last check plus the interval, in local time; a last
            // check at 09:15 local shows next 13:15.
            var proxima = ultima.ToLocalTime().AddHours(UpdateCheckIntervalHours);
            return $"{frequencia} Última verificação: {ultima.ToLocalTime():dd/MM 'às' HH:mm} · próxima: {proxima:HH:mm}.";
        }
    }

    /// <summary>
    /// An update counts as available only when the last check succeeded, reported a newer version
    /// and nothing is already downloaded, so a ready installer hides the download button.
    /// </summary>
    public bool HasAvailableUpdate => _availableUpdate?.Success == true && _availableUpdate.IsUpdateAvailable && !HasDownloadedUpdate;
    public Visibility AvailableUpdateVisibility => ToVisibility(HasAvailableUpdate);

    /// <summary>
    /// The installer path, not the version, marks a finished download.
    /// </summary>
    public bool HasDownloadedUpdate => !string.IsNullOrWhiteSpace(_downloadedUpdateInstallerPath);
    public Visibility DownloadedUpdateVisibility => ToVisibility(HasDownloadedUpdate);

    public bool IsInitialCloudPanelVisible => ActiveCloudPanel == "start";
    public bool IsPlansPanelVisible => ActiveCloudPanel == "plans";
    public bool IsFreeTrialPanelVisible => ActiveCloudPanel == "trial";
    public bool IsBuyPanelVisible => ActiveCloudPanel == "buy";
    public bool IsManagementPanelVisible => ActiveCloudPanel == "management";
    public bool IsActivationPanelVisible => ActiveCloudPanel == "activation";

    public Visibility InitialCloudPanelVisibility => ToVisibility(IsInitialCloudPanelVisible);
    public Visibility PlansPanelVisibility => ToVisibility(IsPlansPanelVisible);
    public Visibility FreeTrialPanelVisibility => ToVisibility(IsFreeTrialPanelVisible);
    public Visibility BuyPanelVisibility => ToVisibility(IsBuyPanelVisible);
    public Visibility ManagementPanelVisibility => ToVisibility(IsManagementPanelVisible);
    public Visibility ActivationPanelVisibility => ToVisibility(IsActivationPanelVisible);

    public string TrialQuotaText =>
        "7 dias grátis · 18 GB no computador + 18 GB na nuvem. Use também a webcam do notebook.";

    public string TrialCloudStorageEstimateText
    {
        get
        {
            // A plan with a positive limit drives the estimate; no plan or a zero limit falls back
            // to the default bytes.
            var storageLimitBytes = SelectedCloudPlan?.StorageLimitBytes is > 0 ? SelectedCloudPlan.StorageLimitBytes : DefaultTrialStorageLimitBytes;
            return $"Nuvem do teste: espaço em GB, não em horas fixas. {EstimateCloudHoursText(storageLimitBytes, RecordingQualityProfile)} O consumo real depende da resolução, FPS, duração e compressão do arquivo.";
        }
    }
    public string SelectedPlanDetailText =>
        SelectedCloudPlan is null
            ? "Planos ainda não carregados. Clique em Ver planos ou Comprar agora para consultar as opções atuais da nuvem."
            : $"{SelectedCloudPlan.Name}: {SelectedCloudPlan.StorageText}. {SelectedCloudPlan.MonthlyPriceText}; {SelectedCloudPlan.AnnualPriceText}. {SelectedCloudPlan.TrialText}.";

    public bool HasCloudFiles => CloudFiles.Count > 0;

    public string CloudFilesSummaryText => CloudFiles.Count == 0
        ? "Nenhum arquivo confirmado foi retornado pela nuvem para esta licença."
        : $"{CloudFiles.Count} arquivo(s) confirmado(s) · {FileSizeText.Format(CloudFiles.Sum(static file => file.FileSizeBytes))}.";
    public bool KeepCaptureOnTop
    {
        get => Settings.KeepCaptureOnTop;
        set
        {
            if (Settings.KeepCaptureOnTop == value)
            {
                return;
            }

            Settings.KeepCaptureOnTop = value;
            OnPropertyChanged(nameof(KeepCaptureOnTop));
        }
    }

    public CaptureDeviceOption? SelectedCaptureDevice
    {
        get => _selectedCaptureDevice;
        set
        {
            if (SetProperty(ref _selectedCaptureDevice, value))
            {
                TestDeviceCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public AudioDeviceOption? SelectedAudioDevice
    {
        get => _selectedAudioDevice;
        set
        {
            if (SetProperty(ref _selectedAudioDevice, value))
            {
                OnPropertyChanged(nameof(AudioDeviceHint));
            }
        }
    }

    /// <summary>
    /// Each new status text is also written to the log. Setting the same text twice logs it once,
    /// because SetProperty reports no change the second time.
    /// </summary>
    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (SetProperty(ref _statusMessage, value))
            {
                OblaVoLog.Info("Configurações", value);
            }
        }
    }

    public bool CanConfigureCapture
    {
        get => _canConfigureCapture;
        private set => SetProperty(ref _canConfigureCapture, value);
    }

    /// <summary>
    /// Read and written through RecordingQualityPolicy.Normalize, so a stored name is shown in its
    /// normalised form. The estimates are recomputed because they use the bitrate of the profile.
    /// </summary>
    public string RecordingQualityProfile
    {
        get => RecordingQualityPolicy.Normalize(Settings.RecordingQualityProfile);
        set
        {
            var normalized = RecordingQualityPolicy.Normalize(value);
            if (Settings.RecordingQualityProfile == normalized)
            {
                return;
            }

            Settings.RecordingQualityProfile = normalized;
            OnPropertyChanged(nameof(RecordingQualityProfile));
            OnPropertyChanged(nameof(RecordingQualityProfileHint));
            OnPropertyChanged(nameof(TrialCloudStorageEstimateText));
            OnPropertyChanged(nameof(CloudRecordingCapacityEstimateText));
            NotifyLocalStorageEstimateChanged();
        }
    }

    public string RecordingQualityProfileHint =>
        RecordingQualityPolicy.BuildUiSummary(RecordingQualityProfile);

    /// <summary>
    /// Global upload status text; OnCloudStatusChanged raises this property whenever that status
    /// changes.
    /// </summary>
    public string CloudConnectionStatus => CloudUploadStatus.Message;

    /// <summary>
    /// All licence-dependent texts are raised together when the licence object is replaced.
    /// </summary>
    public CloudLicenseUiModel CloudLicense
    {
        get => _cloudLicense;
        private set
        {
            if (SetProperty(ref _cloudLicense, value))
            {
                OnPropertyChanged(nameof(CloudLicenseStatusText));
                OnPropertyChanged(nameof(CloudLicenseStorageText));
                OnPropertyChanged(nameof(CloudLicenseBenefitText));
                OnPropertyChanged(nameof(CloudLicensePlanText));
                OnPropertyChanged(nameof(CloudActivationActionText));
                OnPropertyChanged(nameof(CloudRecordingCapacityEstimateText));
                OnPropertyChanged(nameof(CloudWebAccessText));
            }
        }
    }

    /// <summary>
    /// Order of checks: missing e-mail or code first, then upload allowed, then the offline-trial
    /// and activation-required statuses, and otherwise a generic waiting text.
    /// </summary>
    public string CloudActivationActionText
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Settings.CloudEmail) || string.IsNullOrWhiteSpace(Settings.CloudActivationCode))
            {
                if (!string.IsNullOrWhiteSpace(Settings.CloudEmail))
                {
                    return "Este e-mail já possui cadastro. Informe o código de ativação. Se não souber o código, receba por e-mail.";
                }

                return "Para começar, inicie o teste grátis ou informe o e-mail e o código de ativação recebidos.";
            }

            if (CloudLicense.UploadAllowed)
            {
                // Compared with false explicitly, so only a definite "not configured" shows the
                // provisioning hint.
                return CloudUploadStatus.IsConfigured == false
                    ? "Nuvem ativa, mas este computador ainda não está configurado para enviar. Provisione a nuvem e reabra o OblaVo para liberar a fila."
                    : "Nuvem ativa. Planos, compra, código e gestão ficam disponíveis nesta tela.";
            }

            if (CloudLicense.Status == "trial_offline")
            {
                return "Teste local ativo. A nuvem será cadastrada automaticamente quando houver internet; uploads ficam na fila.";
            }

            if (CloudLicense.Status == "activation_required")
            {
                return "Este e-mail já possui cadastro. Para proteger a conta, informe o código de ativação ou use o botão destacado para receber o código por e-mail.";
            }

            return "Nuvem aguardando confirmação. O uso local continua liberado e os uploads ficam preservados na fila.";
        }
    }

    /// <summary>
    /// Shows the upload status message only when uploads are definitely not configured; otherwise
    /// the licence's own message.
    /// </summary>
    public string CloudLicenseStatusText => CloudUploadStatus.IsConfigured == false
        ? CloudUploadStatus.Message
        : CloudLicense.Message;
    public string CloudLicenseStorageText => CloudLicense.StorageText;
    public string CloudRecordingCapacityEstimateText => BuildCloudRecordingCapacityEstimateText();
    public string LocalStorageSummaryText => BuildLocalStorageSummaryText();
    public string LocalRecordingCapacityEstimateText => BuildLocalRecordingCapacityEstimateText();
    public string CloudWebAccessText =>
        !string.IsNullOrWhiteSpace(Settings.CloudEmail)
            ? $"Acesso web: usuário {Settings.CloudEmail}. O EXE ativa este computador com e-mail + código; a senha do portal continua protegida no site."
            : "Acesso web: depois da ativação, o e-mail cadastrado será o usuário da nuvem. A senha do portal não é exibida no EXE.";

    public string CloudLicenseBenefitText => CloudLicense.BenefitText;
    public string CloudLicensePlanText => string.IsNullOrWhiteSpace(CloudLicense.PlanName)
        ? "Plano: não confirmado"
        : $"Plano: {CloudLicense.PlanName}";

    public string CaptureConfigurationHint => CanConfigureCapture
        ? "Automático usa o formato USB informado pela placa, quando disponível, e confirma o tamanho na imagem recebida. O perfil de gravação ajusta automaticamente qualidade e tamanho conforme a resolução real."
        : "A gravação está protegida. Pare e aguarde a finalização antes de alterar a placa, a resolução, o perfil ou o recorte.";

    /// <summary>
    /// The ids auto and none are matched case-insensitively, and a null device reads as no audio.
    /// </summary>
    public string AudioDeviceHint => SelectedAudioDevice is not null && string.Equals(SelectedAudioDevice.Id, "auto", StringComparison.OrdinalIgnoreCase)
        ? SelectedCaptureDevice is null
            ? "Automático grava o áudio da placa de captura (HDMI/entrada de linha) e usa o microfone do computador quando a placa não fornece áudio."
            : $"Automático grava o áudio da placa de captura “{SelectedCaptureDevice.Name}” (HDMI/entrada de linha) e usa o microfone do computador quando a placa não fornece áudio."
        : SelectedAudioDevice is null || string.Equals(SelectedAudioDevice.Id, "none", StringComparison.OrdinalIgnoreCase)
            ? "Sem áudio: o vídeo é gravado sem faixa de áudio."
            : $"Áudio gravado junto com o vídeo: {SelectedAudioDevice.Name}.";

    public async Task InitializeAsync()
    {
        OnPropertyChanged(nameof(CloudConnectionStatus));
        // The settings and both device lists load in parallel and are awaited together; awaiting
        // the finished tasks again below only reads their results.
        var settingsTask = _settingsService.LoadAsync();
        var videoTask = _captureService.GetVideoDevicesAsync();
        var audioTask = _captureService.GetAudioDevicesAsync();

        await Task.WhenAll(settingsTask, videoTask, audioTask).ConfigureAwait(true);

        Settings = await settingsTask.ConfigureAwait(true);
        CloudLicense = await _cloudLicenseService.GetCachedAsync(Settings).ConfigureAwait(true);
        TrialEmail = Settings.CloudEmail;
        // Adds a stored custom resolution to the options before the view is notified, so the
        // selected value exists among them.
        EnsureResolutionOption(Settings.Resolution);
        OnPropertyChanged(nameof(SelectedResolution));
        // Row padding and the trial defaults run before the panel is chosen, because
        // SelectInitialCloudPanel reads the same Settings and CloudLicense.
        EnsureReportRows();
        EnsureTrialDefaults();
        SelectInitialCloudPanel();

        CaptureDevices.Clear();
        foreach (var device in await videoTask.ConfigureAwait(true))
        {
            CaptureDevices.Add(device);
        }

        AudioDevices.Clear();
        foreach (var audioDevice in await audioTask.ConfigureAwait(true))
        {
            AudioDevices.Add(audioDevice);
        }

        DictationMicrophones.Clear();
        // The automatic and no-audio entries are excluded, since they are not devices that can
        // record speech.
        foreach (var microfone in AudioDevices.Where(item =>
                     !CaptureAudioDeviceSelectionPolicy.IsAutomatic(item.Id)
                     && !CaptureAudioDeviceSelectionPolicy.IsNone(item.Id)))
        {
            DictationMicrophones.Add(microfone);
        }

        // Goes through the clamping setter, which also persists the value when it differs from the
        // current one.
        DictationSeconds = Settings.DictationSeconds;
        // Microphone choice: the stored id, else the first name that looks like a microphone, else
        // the first entry, else null for an empty list.
        SelectedDictationMicrophone = DictationMicrophones.FirstOrDefault(item => item.Id == Settings.DictationMicrophoneId)
            ?? DictationMicrophones.FirstOrDefault(item => CaptureAudioDeviceSelectionPolicy.LooksLikeMicrophone(item.Name))
            ?? DictationMicrophones.FirstOrDefault();

        // The stored device, if it is still listed, is looked up before the policy picks, so the
        // code can tell whether the policy replaced it.
        var primeiroSalvoAntesDoAjuste = string.IsNullOrWhiteSpace(Settings.CaptureDeviceId)
            ? null
            : CaptureDevices.FirstOrDefault(item => string.Equals(item.Id, Settings.CaptureDeviceId, StringComparison.Ordinal));
        var placaPreferida = CaptureDeviceSelectionPolicy.SelectPreferred(CaptureDevices, Settings.CaptureDeviceId);
        // True only when the stored device exists, a preferred one was found, and the policy says
        // the preferred one should replace it.
        var escolhaFoiTrocada = primeiroSalvoAntesDoAjuste is not null
                                && placaPreferida is not null
                                && CaptureDeviceSelectionPolicy.ShouldReplaceWithPreferred(primeiroSalvoAntesDoAjuste, placaPreferida);

        SelectedCaptureDevice = placaPreferida;
        // Audio choice: the stored id, else the first entry.
        SelectedAudioDevice = AudioDevices.FirstOrDefault(item => item.Id == Settings.AudioDeviceId)
            ?? AudioDevices.FirstOrDefault();

        // Status priority: a replaced choice, then an integrated camera that is the best
        // available, then the test camera, then a count of the detected sources.
        StatusMessage = escolhaFoiTrocada
            ? $"Placa de captura selecionada automaticamente: {SelectedCaptureDevice!.Name}. A webcam interna foi ignorada; clique em Salvar para manter esta escolha."
            : IsSelectedIntegratedCameraWithoutPreferredAlternative()
                ? $"Webcam detectada: {SelectedCaptureDevice!.Name}. Você pode testar e gravar sem uma placa de captura."
                : CaptureDeviceSelectionPolicy.IsTestCameraId(SelectedCaptureDevice?.Id)
                    ? "Nenhuma webcam ou placa escolhida: a fonte de vídeo é a Câmera de teste (demonstração). Escolha seu dispositivo na lista e clique em Salvar."
                    : CaptureDevices.Count switch
                    {
                        0 => "Nenhuma câmera ou placa de captura detectada.",
                        1 => $"Fonte de vídeo detectada: {CaptureDevices[0].Name}.",
                        _ => $"{CaptureDevices.Count} fontes de vídeo detectadas."
                    };
    }

    /// <summary>
    /// Manual save with a status message; the internal callers use SaveCoreAsync without one.
    /// </summary>
    private Task SaveAsync() => SaveCoreAsync(updateStatus: true);

    /// <summary>
    /// Grava as preferências na hora em que o cliente mexe nelas, sem precisar apertar Salvar;
    /// o timer de atualização já passa a respeitar a escolha.
    /// </summary>
    private async Task PersistUpdatePreferencesAsync()
    {
        try
        {
            // Saves the whole Settings object, so any other unsaved edit on the page is stored at
            // the same time.
            await _settingsService.SaveAsync(Settings).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            // Failures are logged and shown in the update status, because callers start this
            // without awaiting and would not see the exception.
            App.LogFailure("SaveUpdatePreferences", exception);
            UpdateStatusMessage = $"Não foi possível gravar a preferência de atualização: {exception.Message}";
        }
    }

    private async Task SaveCoreAsync(bool updateStatus)
    {
        // Parse throws ArgumentException on an unreadable resolution, the same exception
        // TryParseResolutionForEstimate catches. An invalid value therefore stops the save before
        // anything is written; the parsed size itself is discarded.
        _ = CaptureResolutionSelection.Parse(Settings.Resolution);

        // Remembered to decide afterwards whether the running preview has to switch source.
        var fonteAnterior = Settings.CaptureDeviceId;
        if (SelectedCaptureDevice is not null)
        {
            Settings.CaptureDeviceId = SelectedCaptureDevice.Id;
        }

        // No selection is stored as none, and AudioDeviceChosen records that an audio choice has
        // been made.
        Settings.AudioDeviceId = SelectedAudioDevice?.Id ?? "none";
        Settings.AudioDeviceChosen = true;

        // While recording or finalising, the save goes through only if every capture field equals
        // the stored copy. A change to device, audio, resolution, frame rates, pixel format,
        // profile or crop throws, and ShowError reports it.
        if (IsCaptureLocked(_captureService.CurrentState))
        {
            var persisted = await _settingsService.LoadAsync().ConfigureAwait(true);
            if (!SameCaptureSettings(persisted, Settings))
            {
                throw new InvalidOperationException("A captura está gravando ou finalizando. Aguarde antes de salvar alterações de placa, resolução, perfil ou recorte.");
            }
        }

        await _settingsService.SaveAsync(Settings).ConfigureAwait(true);
        // The cached licence is re-read for the saved settings because the e-mail or code may have
        // changed.
        var cloud = await _cloudLicenseService.GetCachedAsync(Settings).ConfigureAwait(true);
        CloudLicense = cloud;
        OnPropertyChanged(nameof(TrialQuotaText));
        OnPropertyChanged(nameof(CloudWebAccessText));
        NotifyLocalStorageEstimateChanged();
        if (updateStatus)
        {
            StatusMessage = $"Configurações salvas. Fonte de vídeo: {SelectedCaptureDevice?.Name ?? "nenhuma"}. Resolução, FPS e perfil de gravação serão aplicados ao iniciar/testar a placa.";
        }

        // Runs last, so the preview switches only after the new source id has been saved.
        await AplicarFonteEscolhidaNaPreviaAsync(fonteAnterior).ConfigureAwait(true);
    }

    /// <summary>
    /// Quando a fonte salva mudou, troca a fonte aberta na prévia pela selecionada,
    /// mas só quando a prévia está realmente aberta e sem gravar.
    /// </summary>
    private async Task AplicarFonteEscolhidaNaPreviaAsync(string? fonteAnterior)
    {
        // Nothing to do for an empty new id or one equal to the previous one, ignoring surrounding
        // spaces.
        var fonteNova = (Settings.CaptureDeviceId ?? string.Empty).Trim();
        if (fonteNova.Length == 0
            || string.Equals((fonteAnterior ?? string.Empty).Trim(), fonteNova, StringComparison.Ordinal))
        {
            return;
        }

        var estado = _captureService.CurrentState;
        // Only a live preview that is not recording is switched; idle or recording states keep
        // their source.
        if (IsCaptureLocked(estado) || estado.Status != CaptureUiStatus.Previewing)
        {
            return;
        }

        try
        {
            await _captureService.StartPreviewAsync(fonteNova).ConfigureAwait(true);
            OblaVoLog.Info("Configurações", $"Fonte de vídeo aplicada na prévia: {SelectedCaptureDevice?.Name ?? fonteNova}.");
        }
        catch (Exception exception)
        {
            // A failed switch is only logged; the settings stay saved.
            OblaVoLog.Error("Configurações", $"Não consegui aplicar a fonte escolhida na prévia: {exception.Message}");
        }
    }

    private async Task CheckForUpdatesAsync()
    {
        IsCheckingForUpdates = true;
        // The previous offer is dropped before the check, so the download button stays hidden
        // while the check runs.
        _availableUpdate = null;
        UpdateProgressPercent = 0;
        IsUpdateProgressIndeterminate = true;
        NotifyUpdateStateChanged();
        UpdateStatusMessage = "Procurando atualização do OblaVo... isso pode levar alguns segundos.";
        UpdateProgressText = "Procurando atualização do OblaVo...";

        try
        {
            var update = await _applicationUpdateService.CheckAsync().ConfigureAwait(true);
            MarcarVerificacaoDeAtualizacao();

            // A ready download is kept only if the check succeeded and still reports the same
            // version. If the server now offers a different version, the ready installer is
            // forgotten.
            if (HasDownloadedUpdate)
            {
                if (!update.Success ||
                    !update.IsUpdateAvailable ||
                    !string.Equals(update.LatestVersion, _downloadedUpdateVersion, StringComparison.OrdinalIgnoreCase))
                {
                    _downloadedUpdateInstallerPath = string.Empty;
                    _downloadedUpdateVersion = string.Empty;
                }
            }

            // Offered for download only when no usable installer is ready.
            _availableUpdate = update.Success && update.IsUpdateAvailable && !HasDownloadedUpdate ? update : null;
            UpdateStatusMessage = HasDownloadedUpdate
                ? $"Atualização {_downloadedUpdateVersion} já está baixada e pronta para instalar."
                : string.IsNullOrWhiteSpace(update.Notes) ? update.Message : $"{update.Message} {update.Notes}";
            StatusMessage = update.Message;
        }
        finally
        {
            IsCheckingForUpdates = false;
            IsUpdateProgressIndeterminate = false;
            // The progress text is kept while a downloaded installer waits and is cleared
            // otherwise.
            if (string.IsNullOrWhiteSpace(_downloadedUpdateInstallerPath))
            {
                UpdateProgressText = string.Empty;
            }
            NotifyUpdateStateChanged();
        }
    }

    /// <summary>
    /// Automatic path, run at startup and by the timer. It confirms a finished install, starts the
    /// timer, and when enabled checks, reuses or downloads the installer and then asks to close.
    /// </summary>
    public async Task CheckForAutomaticUpdateAsync()
    {
        // Skips when any update work is running or another automatic run is still active.
        if (IsUpdateBusy || _verificandoAtualizacaoAutomatica)
        {
            return;
        }

        _verificandoAtualizacaoAutomatica = true;

        try
        {
            // Runs even with automatic updates off, so a completed install is still confirmed on
            // the next start.
            AvisarAtualizacaoConcluida();
            // Started regardless of the preference; each tick checks the preference itself.
            StartAutomaticUpdateWatch();

            if (!Settings.AutoUpdateEnabled)
            {
                UpdateStatusMessage = "Atualização automática desligada. Use \"Procurar atualização\" quando quiser atualizar.";
                return;
            }

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(true);
                UpdateProgressText = "Procurando atualização do OblaVo...";
                var result = await _applicationUpdateService.CheckAsync().ConfigureAwait(true);
                MarcarVerificacaoDeAtualizacao();
                if (!IsDownloadingUpdate)
                {
                    UpdateProgressText = string.Empty;
                }

                // A failed check ends quietly; only the check time has been recorded.
                if (!result.Success)
                {
                    return;
                }

                if (!result.IsUpdateAvailable)
                {
                    UpdateStatusMessage = $"Você está na versão mais recente ({result.CurrentVersion}). O OblaVo verifica sozinho e avisa quando houver novidade.";
                    return;
                }

                _availableUpdate = result;

                // The same version is already downloaded in this session, so the flow goes
                // straight to the close question.
                if (HasDownloadedUpdate && string.Equals(_downloadedUpdateVersion, result.LatestVersion, StringComparison.OrdinalIgnoreCase))
                {
                    await ConfirmarFechamentoParaAtualizarAsync(result).ConfigureAwait(true);
                    return;
                }

                // Looks for an installer of this version left from an earlier session before
                // downloading again.
                var baixada = _applicationUpdateService.FindDownloadedInstaller(result.LatestVersion);
                if (baixada is not null)
                {
                    _downloadedUpdateInstallerPath = baixada;
                    _downloadedUpdateVersion = result.LatestVersion;
                    NotifyUpdateStateChanged();
                    UpdateStatusMessage = $"Atualização {result.LatestVersion} já está baixada neste computador. Pronta para instalar.";

                    // If the last install attempt recorded a newer version than the running one,
                    // asking again would not help, so the user is told what to do instead.
                    if (UltimaTentativaNaoAplicou(result))
                    {
                        AvisarQueAAtualizacaoNaoAplicou(result);
                    }
                    else
                    {
                        await ConfirmarFechamentoParaAtualizarAsync(result).ConfigureAwait(true);
                    }
                    return;
                }

                // Clears any installer of another version before the new download starts.
                _downloadedUpdateInstallerPath = string.Empty;
                _downloadedUpdateVersion = string.Empty;
                NotifyUpdateStateChanged();
                UpdateStatusMessage = $"Atualização {result.LatestVersion} encontrada. Baixando em segundo plano: você pode continuar trabalhando normalmente.";

                // Background download with no progress window; its exceptions reach the catch
                // below.
                await DownloadUpdateCoreAsync(result, showProgressWindow: false).ConfigureAwait(true);
                // A download that produced no installer path ends here without asking to close.
                if (!HasDownloadedUpdate)
                {
                    return;
                }

                await ConfirmarFechamentoParaAtualizarAsync(result).ConfigureAwait(true);
            }
            catch (Exception exception)
            {
                // Every failure is logged and summarised in the status text; this path shows no
                // error dialog.
                App.LogFailure("AutomaticUpdate", exception);
                UpdateStatusMessage = "Não foi possível atualizar automaticamente agora. Você pode tentar de novo em Configurações → Atualização do OblaVo.";
            }
        }
        finally
        {
            _verificandoAtualizacaoAutomatica = false;
        }
    }

    /// <summary>
    /// O OblaVo fica aberto por horas em várias estações; em vez de depender só
    /// do que acontece ao abrir, confere de tempos em tempos. Começa ao abrir e
    /// roda enquanto o aplicativo estiver aberto.
    /// </summary>
    private void StartAutomaticUpdateWatch()
    {
        // Created once; later calls keep the existing timer.
        if (_automaticUpdateTimer is not null)
        {
            return;
        }

        // No dispatcher is passed, so the timer runs on the dispatcher of the thread that creates
        // it.
        _automaticUpdateTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromHours(UpdateCheckIntervalHours)
        };
        _automaticUpdateTimer.Tick += (_, _) =>
        {
            // Each tick repeats the preference and busy checks and starts the check without
            // awaiting.
            if (Settings.AutoUpdateEnabled && !IsUpdateBusy)
            {
                _ = CheckForAutomaticUpdateAsync();
            }
        };
        _automaticUpdateTimer.Start();
    }

    /// <summary>
    /// Já existe uma atualização baixada, mas a tentativa anterior de instalar não foi
    /// aplicada. Nesse caso insistir na pergunta não resolve nada; o cliente precisa
    /// saber que precisa fazer algo.
    /// </summary>
    private bool UltimaTentativaNaoAplicou(ApplicationUpdateUiModel atualizacao)
    {
        // No recorded attempt means nothing failed.
        var tentativa = _applicationUpdateService.ReadLastInstallAttempt();
        if (tentativa is null)
        {
            return false;
        }

        // Both versions are parsed with Version.TryParse; unparsable text gives null and the
        // method returns false. It returns true only when the recorded version is higher than the
        // running one.
        var aindaNaVersaoAntiga = ParseVersionText(atualizacao.CurrentVersion);
        var versaoDoRegistro = ParseVersionText(tentativa.Version);

        // O registro aponta uma versão mais nova que a que está rodando: a instalação anterior não foi aplicada.
        return versaoDoRegistro is not null && aindaNaVersaoAntiga is not null && versaoDoRegistro > aindaNaVersaoAntiga;
    }

    private void AvisarQueAAtualizacaoNaoAplicou(ApplicationUpdateUiModel atualizacao)
    {
        UpdateStatusMessage = $"A atualização {atualizacao.LatestVersion} está baixada, mas o Windows não concluiu a instalação na última tentativa. Clique em \"Instalar atualização\" e confirme a permissão do Windows com Sim (se o pedido não aparecer, execute o instalador COMO ADMINISTRADOR).";
        NotifyUpdateStateChanged();

        // The dialog appears once per instance; later cycles only refresh the status text.
        if (_avisoDeAtualizacaoNaoAplicadaMostrado)
        {
            return;
        }

        _avisoDeAtualizacaoNaoAplicadaMostrado = true;
        _dialogService.ShowInformation(
            $"A atualização {atualizacao.LatestVersion} já está baixada, mas ela não chegou a ser instalada.\n\nO motivo mais comum é o OblaVo continuar aberto durante a instalação ou a permissão do Windows não ter sido confirmada.\n\nPara atualizar, escolha uma das opções:\n\n1) Clique em \"Instalar atualização\" aqui em Configurações (ou no botão que aparece no fim da atualização automática) e, quando o Windows pedir a permissão de administrador, clique em SIM.\n\n2) Se o pedido de permissão não aparecer, FECHE o OblaVo e execute o instalador COMO ADMINISTRADOR (clique com o botão direito no arquivo e escolha \"Executar como administrador\"):\n{(string.IsNullOrWhiteSpace(atualizacao.InstallerPath) ? string.Empty : atualizacao.InstallerPath + "\n")}\nO OblaVo continua funcionando normalmente na versão atual.",
            "Atualização do OblaVo");
    }

    /// <summary>
    /// Trims and parses; blank or malformed text yields null, which each caller treats as an
    /// unknown version.
    /// </summary>
    private static Version? ParseVersionText(string? texto) =>
        Version.TryParse((texto ?? string.Empty).Trim(), out var versao) ? versao : null;

    /// <summary>
    /// Confere se a última instalação pedida foi aplicada: se a versão em execução já é
    /// a do registro (ou mais nova), o registro da tentativa é apagado e o cliente é
    /// avisado de que a atualização foi concluída.
    /// </summary>
    private void AvisarAtualizacaoConcluida()
    {
        var tentativa = _applicationUpdateService.ReadLastInstallAttempt();
        if (tentativa is null)
        {
            return;
        }

        // Uses the running build's product version, not the result of an update check.
        var versaoAgora = ParseVersionText(ApplicationBuildInfo.Current.ProductVersion);
        var versaoDoRegistro = ParseVersionText(tentativa.Version);

        if (versaoAgora is null || versaoDoRegistro is null || versaoDoRegistro > versaoAgora)
        {
            // Versão ainda antiga: nada confirmado aqui; o próximo ciclo trata.
            return;
        }

        // The record is cleared only once the running version has reached it, so the completion
        // notice appears once.
        _applicationUpdateService.ClearInstallAttempt();

        UpdateStatusMessage = $"Atualização concluída: o OblaVo está na versão {versaoAgora}.";
        _dialogService.ShowInformation(
            $"O OblaVo foi atualizado para a versão {versaoAgora}.\n\nSeus vídeos, banco local, fila de envio e configurações deste computador foram mantidos.\n\nSe algo parecer diferente do normal, use Configurações → Ajuda e diagnóstico para enviar os logs ao suporte.",
            "Atualização concluída");
    }

    /// <summary>
    /// Records the check time and refreshes the schedule text that is derived from it.
    /// </summary>
    private void MarcarVerificacaoDeAtualizacao()
    {
        _lastUpdateCheckUtc = DateTimeOffset.UtcNow;
        OnPropertyChanged(nameof(UpdateScheduleText));
    }

    private async Task ConfirmarFechamentoParaAtualizarAsync(ApplicationUpdateUiModel update)
    {
        // Uma atualização já recusada é lembrada, para o cliente não ser perguntado a cada 4 horas.
        if (!string.IsNullOrWhiteSpace(update.LatestVersion)
            && string.Equals(_versaoPerguntadaParaFechar, update.LatestVersion, StringComparison.OrdinalIgnoreCase))
        {
            UpdateStatusMessage = MensagemDeAtualizacaoBaixada(update.LatestVersion);
            NotifyUpdateStateChanged();
            return;
        }

        // Another confirmation is already open, so this caller returns at once.
        if (_perguntandoParaFechar)
        {
            return;
        }

        // The version is remembered before asking, so even a declined question is not repeated for
        // this version; a later version is asked about again.
        _versaoPerguntadaParaFechar = update.LatestVersion ?? string.Empty;
        _perguntandoParaFechar = true;
        try
        {
            var manterDados = Settings.AutoUpdateKeepData;
            var mensagem = $"A atualização {update.LatestVersion} já foi baixada e está pronta.\n\nPara ativar as novidades, o OblaVo vai fechar, concluir a instalação e abrir de novo sozinho.\n\n"
                + (manterDados
                    ? "Seus vídeos, banco local, fila de envio e configurações deste computador são mantidos — só o sistema é atualizado.\n\n"
                    : "A instalação vai abrir as telas do instalador para você escolher o que fazer com os dados.\n\n")
                + "O Windows vai mostrar uma janela pedindo permissão para instalar: clique em SIM.\n\nFechar e atualizar agora?";

            // Declining keeps the installer ready and leaves the manual install button for later.
            if (!_dialogService.Confirm(mensagem, "Atualização do OblaVo"))
            {
                UpdateStatusMessage = MensagemDeAtualizacaoBaixada(update.LatestVersion);
                NotifyUpdateStateChanged();
                return;
            }

            // Passes confirm false because this method has just asked.
            await InstallDownloadedUpdateCoreAsync(confirm: false).ConfigureAwait(true);
        }
        finally
        {
            _perguntandoParaFechar = false;
        }
    }

    private static string MensagemDeAtualizacaoBaixada(string? versao) =>
        $"Atualização {versao ?? string.Empty} baixada e pronta. Ela será instalada quando você clicar em \"Instalar atualização\" (o Windows vai pedir permissão de administrador — clique em SIM).";

    /// <summary>
    /// Manual download. The offer is read before the call because a successful download clears
    /// _availableUpdate.
    /// </summary>
    private async Task DownloadUpdateAsync()
    {
        var update = _availableUpdate;
        await DownloadUpdateCoreAsync(update, showProgressWindow: false).ConfigureAwait(true);
        // Asks to close only when the download produced an installer.
        if (HasDownloadedUpdate && update is not null)
        {
            await ConfirmarFechamentoParaAtualizarAsync(update).ConfigureAwait(true);
        }
    }

    private async Task DownloadUpdateCoreAsync(ApplicationUpdateUiModel? update, bool showProgressWindow)
    {
        // No checked update is available, so the user is asked to check first.
        if (update is null || !update.IsUpdateAvailable)
        {
            UpdateStatusMessage = "Clique em Procurar atualização antes de baixar.";
            return;
        }

        IsDownloadingUpdate = true;
        UpdateProgressPercent = 0;
        IsUpdateProgressIndeterminate = false;
        UpdateStatusMessage = $"Preparando o download da atualização {update.LatestVersion}...";
        UpdateProgressText = $"Preparando o download da atualização {update.LatestVersion}...";

        IUpdateProgressDialog? progressWindow = null;
        try
        {
            if (showProgressWindow)
            {
                progressWindow = _dialogService.ShowUpdateProgress("Atualizando o OblaVo", $"Baixando a atualização {update.LatestVersion}...");
            }

            // Progress<T> captures the synchronization context at construction, so these updates
            // run on the UI thread. A report without a percent switches the bar to indeterminate.
            var progress = new Progress<ApplicationUpdateProgressUiModel>(value =>
            {
                IsUpdateProgressIndeterminate = !value.Percent.HasValue;
                UpdateProgressPercent = value.Percent ?? 0;
                if (!string.IsNullOrWhiteSpace(value.Message))
                {
                    UpdateStatusMessage = value.Message;
                    UpdateProgressText = value.Message;
                }

                progressWindow?.Report(value);
            });

            var downloaded = await _applicationUpdateService.DownloadAsync(update, progress).ConfigureAwait(true);
            _downloadedUpdateInstallerPath = downloaded.InstallerPath;
            _downloadedUpdateVersion = downloaded.LatestVersion;
            // The download replaces the offer, so HasAvailableUpdate turns false and the install
            // button appears instead.
            _availableUpdate = null;
            UpdateProgressPercent = 100;
            UpdateProgressText = $"Atualização {downloaded.LatestVersion} baixada e pronta para instalar.";
            UpdateStatusMessage = string.IsNullOrWhiteSpace(downloaded.Notes)
                ? downloaded.Message
                : $"{downloaded.Message} {downloaded.Notes}";
            StatusMessage = downloaded.Message;
        }
        catch (Exception exception)
        {
            UpdateStatusMessage = $"Não foi possível baixar a atualização: {exception.Message}";
            UpdateProgressText = string.Empty;
            // Rethrows after setting the message: the manual command shows it through ShowError,
            // and the automatic path logs it.
            throw;
        }
        finally
        {
            // The window is closed and the busy state reset whether the download succeeded or not.
            progressWindow?.Dispose();
            IsDownloadingUpdate = false;
            IsUpdateProgressIndeterminate = false;
            NotifyUpdateStateChanged();
        }
    }

    private Task InstallDownloadedUpdateAsync() => InstallDownloadedUpdateCoreAsync(confirm: true);

    private async Task InstallDownloadedUpdateCoreAsync(bool confirm)
    {
        if (string.IsNullOrWhiteSpace(_downloadedUpdateInstallerPath))
        {
            StatusMessage = "Nenhuma atualização baixada para instalar.";
            return;
        }

        // Label used in the messages; an unknown version reads as the word "baixada".
        var versaoBaixada = string.IsNullOrWhiteSpace(_downloadedUpdateVersion)
            ? "baixada"
            : _downloadedUpdateVersion;

        // The manual button asks first; the automatic path has already asked and passes confirm
        // false.
        if (confirm && !_dialogService.Confirm(
                $"Para instalar a atualização {versaoBaixada}, o OblaVo precisará ser fechado.\n\nAo continuar, o OblaVo será fechado automaticamente e o instalador abrirá em seguida para concluir a atualização. O Windows vai pedir a permissão de administrador — clique em SIM para a atualização ser aplicada.\n\nSeus vídeos, banco local, fila de envio e configurações deste computador serão preservados.\n\nDeseja instalar agora?",
                "Instalar atualização do OblaVo"))
        {
            return;
        }

        IsInstallingUpdate = true;
        UpdateStatusMessage = "Preparando a instalação. O OblaVo será fechado automaticamente para concluir a atualização...";
        UpdateProgressText = "Fechando o OblaVo para concluir a atualização...";
        StatusMessage = UpdateStatusMessage;

        try
        {
            // The requested version is recorded before the installer starts, so the next launch
            // can tell whether it was applied; AvisarAtualizacaoConcluida and
            // UltimaTentativaNaoAplicou read this record.
            _applicationUpdateService.MarkInstallRequested(versaoBaixada!, _downloadedUpdateInstallerPath!);
            // The installer is scheduled to start after the application exits, with the keep-data
            // preference.
            await _applicationUpdateService.StartInstallerAfterApplicationExitAsync(
                _downloadedUpdateInstallerPath,
                Settings.AutoUpdateKeepData).ConfigureAwait(true);

            // Waits 1.5 seconds, then updates the text and asks the shutdown coordinator to close
            // the application.
            await Task.Delay(1500).ConfigureAwait(true);
            UpdateStatusMessage = "Fechando o OblaVo e abrindo o instalador da atualização...";
            StatusMessage = UpdateStatusMessage;

            ApplicationUpdateShutdownCoordinator.RequestUpdateShutdown();
        }
        finally
        {
            IsInstallingUpdate = false;
            NotifyUpdateStateChanged();
        }
    }

    private async Task VerifyCloudLicenseAsync()
    {
        // Saves first, so the refresh uses the current fields. The save also runs the capture-lock
        // check, so it can throw while recording if capture fields changed.
        await SaveCoreAsync(updateStatus: false).ConfigureAwait(true);
        CloudLicense = await _cloudLicenseService.RefreshAsync(Settings).ConfigureAwait(true);
        NotifyCloudActivationFieldsChanged();
        // A blocked app takes precedence. Otherwise allowed uploads show a success text, and
        // anything else shows the licence message.
        StatusMessage = !CloudLicense.AppAllowed
            ? "Licença bloqueada para uso do aplicativo. Regularize no portal ou no Admin."
            : CloudLicense.UploadAllowed
                ? "Licença e nuvem verificadas. Upload liberado conforme o plano."
                : CloudLicense.Message;
        OnPropertyChanged(nameof(CloudConnectionStatus));
    }

    /// <summary>
    /// Each panel action first switches to tab index 0.
    /// </summary>
    private async Task ShowFreeTrialPanelAsync()
    {
        SelectedTabIndex = 0;
        ActiveCloudPanel = "trial";
        EnsureTrialDefaults();
        if (string.IsNullOrWhiteSpace(TrialEmail))
        {
            TrialEmail = Settings.CloudEmail;
        }

        CloudSelfServiceStatus = "Preencha nome, e-mail e telefone. O teste libera até 10 h de gravação neste computador. Se estiver sem internet, o OblaVo ativa o teste local e cadastra a nuvem automaticamente quando a conexão voltar.";
        StatusMessage = "Cadastro de teste grátis aberto na própria tela de configurações.";
        // Awaiting a completed task finishes at once; the method has no real asynchronous work.
        await Task.CompletedTask.ConfigureAwait(true);
    }

    private async Task ShowBuyPanelAsync()
    {
        SelectedTabIndex = 0;
        ActiveCloudPanel = "buy";
        // Plans are reloaded every time the buy or plans panel opens.
        await LoadCloudPlansAsync(updateStatus: true).ConfigureAwait(true);
        CloudSelfServiceStatus = "Escolha um plano. O pagamento ficará integrado ao gateway quando essa etapa for liberada.";
        StatusMessage = "Planos de compra exibidos dentro do OblaVo.";
    }

    private async Task ShowPlansPanelAsync()
    {
        SelectedTabIndex = 0;
        ActiveCloudPanel = "plans";
        await LoadCloudPlansAsync(updateStatus: true).ConfigureAwait(true);
        StatusMessage = "Planos exibidos dentro do OblaVo.";
    }

    private async Task ShowCloudManagementPanelAsync()
    {
        await OpenCloudManagementPanelAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Public so other callers can open cloud management. Refreshing the file list also saves the
    /// settings first.
    /// </summary>
    public async Task OpenCloudManagementPanelAsync()
    {
        SelectedTabIndex = 0;
        ActiveCloudPanel = "management";
        await RefreshCloudFilesAsync().ConfigureAwait(true);
        StatusMessage = "Gestão da nuvem aberta dentro do OblaVo.";
    }

    private void ShowActivationPanel()
    {
        SelectedTabIndex = 0;
        ActiveCloudPanel = "activation";
        CloudSelfServiceStatus = "Digite o e-mail da nuvem e o código de ativação. Depois que o código estiver preenchido, o OblaVo tenta validar automaticamente.";
        StatusMessage = "Ativação por código aberta na própria tela de configurações.";
    }

    public void OpenInitialCloudSetupPanel()
    {
        EnsureTrialDefaults();
        SelectedTabIndex = 0;
        ActiveCloudPanel = "start";
        CloudSelfServiceStatus = "Escolha Iniciar teste grátis ou Já tenho código para liberar este computador antes de capturar, editar ou enviar para a nuvem.";
        StatusMessage = "Ative um teste grátis ou informe e-mail e código para começar.";
    }

    public void OpenActivationRequiredPanel()
    {
        SelectedTabIndex = 0;
        ActiveCloudPanel = "activation";
        CloudSelfServiceStatus = "Este e-mail já possui cadastro. Informe o código de ativação. Se não souber o código, clique no botão destacado Receber código no meu e-mail.";
        StatusMessage = "Código de ativação necessário para esta conta.";
    }

    /// <summary>
    /// The order decides the panel: activation-required status, then an e-mail without a code, then
    /// missing credentials, and otherwise management with no hint.
    /// </summary>
    private void SelectInitialCloudPanel()
    {
        if (CloudLicense.Status == "activation_required")
        {
            OpenActivationRequiredPanel();
            return;
        }

        // An e-mail without a code points to a known account, so the activation form opens instead
        // of the trial start.
        if (!string.IsNullOrWhiteSpace(Settings.CloudEmail) &&
            string.IsNullOrWhiteSpace(Settings.CloudActivationCode))
        {
            OpenActivationRequiredPanel();
            return;
        }

        if (string.IsNullOrWhiteSpace(Settings.CloudEmail) || string.IsNullOrWhiteSpace(Settings.CloudActivationCode))
        {
            OpenInitialCloudSetupPanel();
            return;
        }

        ActiveCloudPanel = "management";
        CloudSelfServiceStatus = string.Empty;
    }

    /// <summary>
    /// Called when the e-mail or code fields change. Once both look complete, the 900 ms timer
    /// restarts, so each typed character postpones validation until typing pauses.
    /// </summary>
    public void NotifyCloudActivationInputChanged()
    {
        OnPropertyChanged(nameof(CloudActivationActionText));
        OnPropertyChanged(nameof(CloudWebAccessText));

        // Incomplete input cancels any pending validation.
        if (!HasCompleteActivationFields())
        {
            _cloudActivationAutoVerifyTimer?.Stop();
            return;
        }

        _cloudActivationAutoVerifyTimer?.Stop();
        _cloudActivationAutoVerifyTimer?.Start();
        StatusMessage = "Código preenchido. Validação automática será tentada em instantes.";
    }

    public void NotifyTrialQuotaInputChanged()
    {
        OnPropertyChanged(nameof(TrialQuotaText));
        OnPropertyChanged(nameof(TrialCloudStorageEstimateText));
    }

    /// <summary>
    /// Local hours are reset to 10 on every call even if another value was stored; cloud hours are
    /// set only when missing or non-positive.
    /// </summary>
    private void EnsureTrialDefaults()
    {
        if (Settings.TrialLocalRecordingHours != DefaultTrialLocalRecordingHours)
        {
            Settings.TrialLocalRecordingHours = DefaultTrialLocalRecordingHours;
        }

        if (Settings.TrialCloudRecordingHours <= 0)
        {
            Settings.TrialCloudRecordingHours = DefaultTrialCloudRecordingHours;
        }
    }

    private string BuildCloudRecordingCapacityEstimateText()
    {
        // Without upload permission, an estimate is still shown for the offline trial.
        if (!CloudLicense.UploadAllowed && CloudLicense.Status != "trial_offline")
        {
            return "Estimativa da nuvem: valide a licença para confirmar o espaço livre e as horas aproximadas de gravação.";
        }

        // A null remaining space means the limit is not known yet.
        if (CloudLicense.StorageRemainingBytes is not { } remaining)
        {
            return "Estimativa da nuvem: limite de armazenamento ainda não confirmado.";
        }

        if (remaining <= 0)
        {
            return "Estimativa da nuvem: sem espaço livre confirmado para novas gravações.";
        }

        var qualityPreset = RecordingQualityProfile;
        // A resolution that parses to a positive size gives one estimate for that size; otherwise
        // three reference sizes are shown.
        var (width, height) = TryParseResolutionForEstimate(SelectedResolution);
        if (width > 0 && height > 0)
        {
            var preset = CaptureResolutionOption.Classify(width, height);
            return $"Estimativa da nuvem: com {FileSizeText.Format(remaining)} livres e perfil {qualityPreset}, ainda cabem aproximadamente {EstimateDurationText(remaining, qualityPreset, width, height)} em {preset}. O consumo real varia conforme FPS, duração, movimento da imagem e compressão do arquivo.";
        }

        return $"Estimativa da nuvem: com {FileSizeText.Format(remaining)} livres e perfil {qualityPreset}, ainda cabem aproximadamente {EstimateDurationText(remaining, qualityPreset, 1280, 720)} em HD, {EstimateDurationText(remaining, qualityPreset, 1920, 1080)} em Full HD ou {EstimateDurationText(remaining, qualityPreset, 3840, 2160)} em 4K. O consumo real varia conforme FPS, duração, movimento da imagem e compressão do arquivo.";
    }

    private string BuildLocalStorageSummaryText()
    {
        // The pattern "is not var (...)" matches only null, so the tuple is deconstructed only
        // when drive data exists.
        if (TryGetLocalStorage() is not var (freeBytes, totalBytes, driveName))
        {
            return "Computador: escolha uma pasta local válida para calcular o espaço disponível.";
        }

        return $"Computador: {FileSizeText.Format(freeBytes)} livres de {FileSizeText.Format(totalBytes)} no disco {driveName}.";
    }

    private string BuildLocalRecordingCapacityEstimateText()
    {
        if (TryGetLocalStorage() is not var (freeBytes, totalBytes, driveName))
        {
            return "Estimativa local: selecione a pasta onde os vídeos serão salvos.";
        }

        if (freeBytes <= 0)
        {
            return "Estimativa local: sem espaço livre confirmado para novas gravações.";
        }

        var qualityPreset = RecordingQualityProfile;
        var (width, height) = TryParseResolutionForEstimate(SelectedResolution);
        if (width > 0 && height > 0)
        {
            var preset = CaptureResolutionOption.Classify(width, height);
            return $"Estimativa local: ainda cabem aproximadamente {EstimateDurationText(freeBytes, qualityPreset, width, height)} em {preset} com o perfil {qualityPreset}.";
        }

        return $"Estimativa local: ainda cabem aproximadamente {EstimateDurationText(freeBytes, qualityPreset, 1280, 720)} em HD, {EstimateDurationText(freeBytes, qualityPreset, 1920, 1080)} em Full HD ou {EstimateDurationText(freeBytes, qualityPreset, 3840, 2160)} em 4K com o perfil {qualityPreset}.";
    }

    /// <summary>
    /// A blank folder falls back to the common application data folder. Environment variables such
    /// as %ProgramData% are expanded, and the root of the full path is queried.
    /// </summary>
    private (long FreeBytes, long TotalBytes, string DriveName)? TryGetLocalStorage()
    {
        try
        {
            var selectedPath = Environment.ExpandEnvironmentVariables(string.IsNullOrWhiteSpace(Settings.ProceduresFolder)
                ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                : Settings.ProceduresFolder.Trim());

            if (string.IsNullOrWhiteSpace(selectedPath))
            {
                return null;
            }

            var root = Path.GetPathRoot(Path.GetFullPath(selectedPath));
            if (string.IsNullOrWhiteSpace(root))
            {
                return null;
            }

            // A drive that is not ready, such as an empty removable drive, gives null.
            var drive = new DriveInfo(root);
            if (!drive.IsReady)
            {
                return null;
            }

            // The drive name is returned without its trailing backslash, so C:\ becomes C:.
            return (drive.AvailableFreeSpace, drive.TotalSize, drive.Name.TrimEnd('\\'));
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or NotSupportedException or UnauthorizedAccessException)
        {
            // Invalid paths, missing permission and I/O errors all yield null, which the texts
            // turn into a "choose a folder" message.
            return null;
        }
    }

    /// <summary>
    /// Non-positive limits fall back to the default bytes, as EstimateHours does too.
    /// </summary>
    private static string EstimateCloudHoursText(long storageLimitBytes, string qualityPreset)
    {
        var limit = storageLimitBytes > 0 ? storageLimitBytes : DefaultTrialStorageLimitBytes;
        return $"{FileSizeText.Format(limit)} equivalem aproximadamente a {EstimateDurationText(limit, qualityPreset, 1280, 720)} em HD, {EstimateDurationText(limit, qualityPreset, 1920, 1080)} em Full HD ou {EstimateDurationText(limit, qualityPreset, 3840, 2160)} em 4K.";
    }

    private static string EstimateDurationText(long storageLimitBytes, string qualityPreset, int width, int height) =>
        FormatEstimatedDuration(EstimateHours(storageLimitBytes, qualityPreset, width, height));

    /// <summary>
    /// Converts a free-space figure into hours of video. Kbps × 1000 / 8 gives bytes per second,
    /// and × 3600 gives bytes per hour, so targetBytesPerHour holds bytes per hour, inflated by
    /// the 1.08 safety factor. Example: if the policy returns 8000 kbps, that is
    /// 1,000,000 B/s, then 3,600,000,000 B/h, then 3,888,000,000 B/h after the factor.
    /// 18,000,000,000 bytes / 3,888,000,000 ≈ 4.63 h.
    /// </summary>
    private static double EstimateHours(long storageLimitBytes, string qualityPreset, int width, int height)
    {
        var targetBytesPerHour = RecordingQualityPolicy.SelectVideoBitrateKbps(qualityPreset, width, height) * 1000d / 8d * 3600d * CloudCapacityEstimateSafetyFactor;
        var limit = storageLimitBytes > 0 ? storageLimitBytes : DefaultTrialStorageLimitBytes;
        // A zero or negative bitrate gives 0 hours, which FormatEstimatedDuration shows as 1 min
        // because it never shows fewer than one minute.
        return targetBytesPerHour <= 0 ? 0 : limit / targetBytesPerHour;
    }

    private static string FormatEstimatedDuration(double hours)
    {
        // The pt-BR culture is fixed, so separators do not follow the machine: 1234.6 h shows as
        // 1.235 h and 4.63 h as 4,6 h.
        var culture = CultureInfo.GetCultureInfo("pt-BR");
        // Thresholds: from 100 h, rounded with thousands grouping; from 10 h, rounded; from 1 h,
        // one decimal; below 1 h, whole minutes.
        if (hours >= 100)
        {
            return $"{Math.Round(hours).ToString("N0", culture)} h";
        }

        if (hours >= 10)
        {
            return $"{Math.Round(hours).ToString("0", culture)} h";
        }

        if (hours >= 1)
        {
            return $"{hours.ToString("0.#", culture)} h";
        }

        // Minutes are rounded half away from zero and never fall below 1: 0.25 h gives 15 min and
        // 0.004 h gives 1 min.
        var minutes = Math.Max(1, (int)Math.Round(hours * 60, MidpointRounding.AwayFromZero));
        return $"{minutes.ToString("N0", culture)} min";
    }

    /// <summary>
    /// Parse errors become (0, 0), which the callers read as "no fixed size".
    /// </summary>
    private static (int Width, int Height) TryParseResolutionForEstimate(string? value)
    {
        try
        {
            return CaptureResolutionSelection.Parse(value);
        }
        catch (ArgumentException)
        {
            return (0, 0);
        }
    }

    /// <summary>
    /// Matches trimmed values ordinally against the existing options and appends only a missing
    /// value.
    /// </summary>
    private void EnsureResolutionOption(string? resolution)
    {
        if (string.IsNullOrWhiteSpace(resolution))
        {
            return;
        }

        var normalized = resolution.Trim();
        if (!Resolutions.Any(item => string.Equals(item.Value, normalized, StringComparison.Ordinal)))
        {
            Resolutions.Add(CaptureResolutionOption.Create(normalized));
        }
    }

    /// <summary>
    /// async void because it is an event handler, so the body is wrapped in try and no exception
    /// escapes to the dispatcher.
    /// </summary>
    private async void OnCloudActivationAutoVerifyTick(object? sender, EventArgs eventArgs)
    {
        // Stopped first, which makes each run one-shot; the next input change restarts it.
        _cloudActivationAutoVerifyTimer?.Stop();
        // Skips when a validation is already running or the fields became incomplete during the
        // wait.
        if (_isAutoVerifyingCloudLicense || !HasCompleteActivationFields())
        {
            return;
        }

        _isAutoVerifyingCloudLicense = true;
        try
        {
            // Saves the typed credentials before asking the cloud to refresh the licence.
            await SaveCoreAsync(updateStatus: false).ConfigureAwait(true);
            CloudLicense = await _cloudLicenseService.RefreshAsync(Settings).ConfigureAwait(true);
            NotifyCloudActivationFieldsChanged();
            StatusMessage = CloudLicense.UploadAllowed
                ? "Licença validada automaticamente. Upload liberado conforme o plano."
                : CloudLicense.Message;
            OnPropertyChanged(nameof(CloudConnectionStatus));
        }
        catch (Exception exception)
        {
            StatusMessage = $"Validação automática falhou: {exception.Message}";
        }
        finally
        {
            _isAutoVerifyingCloudLicense = false;
        }
    }

    private async Task LoadCloudPlansAsync(bool updateStatus)
    {
        IsCloudSelfServiceBusy = true;
        try
        {
            // The previous plan code is remembered so a reload keeps that plan, matched
            // case-insensitively. Otherwise the first plan is selected, or null for an empty list.
            var selectedCode = SelectedCloudPlan?.Code;
            var plans = await _cloudLicenseService.GetPlansAsync().ConfigureAwait(true);
            CloudPlans.Clear();
            foreach (var plan in plans)
            {
                CloudPlans.Add(plan);
            }

            SelectedCloudPlan = CloudPlans.FirstOrDefault(plan => !string.IsNullOrWhiteSpace(selectedCode) && string.Equals(plan.Code, selectedCode, StringComparison.OrdinalIgnoreCase))
                ?? CloudPlans.FirstOrDefault();
            EnsureTrialDefaults();
            OnPropertyChanged(nameof(SelectedPlanDetailText));
            OnPropertyChanged(nameof(TrialQuotaText));
            OnPropertyChanged(nameof(TrialCloudStorageEstimateText));

            if (updateStatus)
            {
                CloudSelfServiceStatus = CloudPlans.Count == 0
                    ? "Nenhum plano disponível foi retornado pela nuvem."
                    : $"{CloudPlans.Count} plano(s) disponível(is).";
            }
        }
        finally
        {
            IsCloudSelfServiceBusy = false;
        }
    }

    private async Task ActivateFreeTrialAsync()
    {
        var name = (TrialCustomerName ?? string.Empty).Trim();
        var email = (TrialEmail ?? string.Empty).Trim().ToLowerInvariant();
        var phone = (TrialPhone ?? string.Empty).Trim();

        // The validation throws, and the command shows the message through ShowError.
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new InvalidOperationException("Informe o nome para iniciar o teste grátis.");
        }

        if (!IsLikelyEmail(email))
        {
            throw new InvalidOperationException("Informe um e-mail válido para iniciar o teste grátis.");
        }

        if (string.IsNullOrWhiteSpace(phone))
        {
            throw new InvalidOperationException("Informe o telefone para iniciar o teste grátis.");
        }

        IsCloudSelfServiceBusy = true;
        try
        {
            EnsureTrialDefaults();
            // An empty plan code is sent, and the trial hours come from Settings after
            // EnsureTrialDefaults.
            var result = await _cloudLicenseService.StartFreeTrialAsync(Settings, new CloudTrialActivationRequest
            {
                Name = name,
                Email = email,
                Phone = phone,
                PlanCode = string.Empty,
                LocalRecordingHours = Settings.TrialLocalRecordingHours,
                CloudRecordingHours = Settings.TrialCloudRecordingHours
            }).ConfigureAwait(true);

            if (!result.Success)
            {
                // On failure with a returned e-mail, that e-mail is stored. When a code is
                // required, the old code is cleared so the form asks for it.
                if (!string.IsNullOrWhiteSpace(result.Email))
                {
                    Settings.CloudEmail = result.Email;
                    if (result.RequiresActivationCode)
                    {
                        Settings.CloudActivationCode = string.Empty;
                    }

                    NotifyCloudActivationFieldsChanged();
                    // Notified both before and after the save, because the save replaces
                    // CloudLicense and these texts read both Settings and the licence.
                    await SaveCoreAsync(updateStatus: false).ConfigureAwait(true);
                    NotifyCloudActivationFieldsChanged();
                }

                if (result.RequiresActivationCode)
                {
                    ActiveCloudPanel = "activation";
                    // A local blocked licence stands in until a code is entered; app use, uploads
                    // and updates are all off.
                    CloudLicense = new CloudLicenseUiModel
                    {
                        Status = "activation_required",
                        SubscriptionStatus = "blocked",
                        AppAllowed = false,
                        UploadAllowed = false,
                        UpdatesAllowed = false,
                        PlanName = "Código de ativação necessário",
                        StorageLimitBytes = DefaultTrialStorageLimitBytes,
                        StorageUsedBytes = 0,
                        CheckedUtc = DateTimeOffset.UtcNow,
                        Message = "Este e-mail já possui cadastro. Informe o código de ativação ou use o botão destacado para receber o código por e-mail."
                    };
                    CloudSelfServiceStatus = "Este e-mail já possui cadastro. Informe o código de ativação. Se não souber o código, clique no botão destacado Receber código no meu e-mail.";
                    StatusMessage = "Código de ativação necessário para esta conta.";
                    // Published to CloudUploadStatus, so CloudConnectionStatus on this page shows
                    // the same message.
                    CloudUploadStatus.Set(CloudLicense.Message);
                    OnPropertyChanged(nameof(CloudConnectionStatus));
                    return;
                }

                CloudSelfServiceStatus = result.Message;
                StatusMessage = result.Message;
                return;
            }

            // On success, the licence, e-mail and code from the result are stored and saved, and
            // then the management panel opens.
            CloudLicense = result.License;
            Settings.CloudEmail = result.Email;
            Settings.CloudActivationCode = result.ActivationCode;
            NotifyCloudActivationFieldsChanged();
            await SaveCoreAsync(updateStatus: false).ConfigureAwait(true);
            NotifyCloudActivationFieldsChanged();
            ActiveCloudPanel = "management";
            CloudSelfServiceStatus = $"Teste grátis ativado. Código: {result.ActivationCode}. {TrialQuotaText} {TrialCloudStorageEstimateText}";
            StatusMessage = result.License.UploadAllowed
                ? "Teste grátis ativado e salvo. Upload liberado conforme a licença retornada."
                : "Teste grátis ativado para uso local. Upload ficará na fila até a nuvem confirmar.";
            OnPropertyChanged(nameof(CloudConnectionStatus));
            OnPropertyChanged(nameof(CloudActivationActionText));
        }
        finally
        {
            IsCloudSelfServiceBusy = false;
        }
    }

    private async Task RequestActivationCodeEmailAsync()
    {
        // Prefers the stored cloud e-mail and falls back to the trial form's e-mail when the
        // stored one does not look valid.
        var email = (Settings.CloudEmail ?? string.Empty).Trim().ToLowerInvariant();
        if (!IsLikelyEmail(email))
        {
            email = (TrialEmail ?? string.Empty).Trim().ToLowerInvariant();
        }

        if (!IsLikelyEmail(email))
        {
            throw new InvalidOperationException("Informe o e-mail da nuvem para reenviar o código de ativação.");
        }

        IsCloudSelfServiceBusy = true;
        try
        {
            // The code is cleared and saved before the request, so the stored state already
            // matches "activation required".
            Settings.CloudEmail = email;
            Settings.CloudActivationCode = string.Empty;
            NotifyCloudActivationFieldsChanged();
            await SaveCoreAsync(updateStatus: false).ConfigureAwait(true);

            var result = await _cloudLicenseService.RequestActivationCodeEmailAsync(Settings, new CloudActivationRecoveryRequest { Email = email }).ConfigureAwait(true);
            // The licence becomes activation-required whatever the result; Success only changes
            // the status text.
            CloudLicense = new CloudLicenseUiModel
            {
                Status = "activation_required",
                SubscriptionStatus = "blocked",
                AppAllowed = false,
                UploadAllowed = false,
                UpdatesAllowed = false,
                PlanName = "Código de ativação necessário",
                StorageLimitBytes = DefaultTrialStorageLimitBytes,
                StorageUsedBytes = 0,
                CheckedUtc = DateTimeOffset.UtcNow,
                Message = result.Message
            };
            CloudUploadStatus.Set(CloudLicense.Message);
            ActiveCloudPanel = "activation";
            CloudSelfServiceStatus = result.Message;
            StatusMessage = result.Success
                ? "Solicitação enviada. Confira o e-mail cadastrado para recuperar o código."
                : result.Message;
            NotifyCloudActivationFieldsChanged();
        }
        finally
        {
            IsCloudSelfServiceBusy = false;
        }
    }

    private void NotifyCloudActivationFieldsChanged()
    {
        OnPropertyChanged(nameof(Settings));
        OnPropertyChanged(nameof(CloudActivationActionText));
        OnPropertyChanged(nameof(CloudLicenseStatusText));
        OnPropertyChanged(nameof(CloudLicenseStorageText));
        OnPropertyChanged(nameof(CloudLicenseBenefitText));
        OnPropertyChanged(nameof(CloudLicensePlanText));
        OnPropertyChanged(nameof(CloudRecordingCapacityEstimateText));
        OnPropertyChanged(nameof(CloudConnectionStatus));
        OnPropertyChanged(nameof(CloudWebAccessText));
    }

    /// <summary>
    /// Saves first, then replaces the licence and the file list from a single service call.
    /// </summary>
    private async Task RefreshCloudFilesAsync()
    {
        IsCloudSelfServiceBusy = true;
        try
        {
            await SaveCoreAsync(updateStatus: false).ConfigureAwait(true);
            var result = await _cloudLicenseService.GetCloudFilesAsync(Settings).ConfigureAwait(true);
            CloudLicense = result.License;
            CloudFiles.Clear();
            foreach (var file in result.Files)
            {
                CloudFiles.Add(file);
            }

            CloudSelfServiceStatus = result.Message;
            OnPropertyChanged(nameof(HasCloudFiles));
            OnPropertyChanged(nameof(CloudFilesSummaryText));
            OnPropertyChanged(nameof(CloudConnectionStatus));
        }
        finally
        {
            IsCloudSelfServiceBusy = false;
        }
    }

    private async Task RemoveSelectedCloudFilesAsync()
    {
        // Collects the ids of the files ticked in the list.
        var ids = CloudFiles.Where(static file => file.IsSelected).Select(static file => file.Id).ToArray();
        if (ids.Length == 0)
        {
            StatusMessage = "Selecione pelo menos um arquivo da nuvem para remover.";
            return;
        }

        if (!_dialogService.Confirm(
                $"Remover {ids.Length} arquivo(s) selecionado(s) da gestão da nuvem? A cópia local no computador não será removida por esta ação.",
                "Remover da nuvem"))
        {
            return;
        }

        IsCloudSelfServiceBusy = true;
        try
        {
            // The removal returns the updated licence, and the list is then reloaded.
            CloudLicense = await _cloudLicenseService.RemoveCloudFilesAsync(Settings, ids).ConfigureAwait(true);
            await RefreshCloudFilesAsync().ConfigureAwait(true);
            StatusMessage = "Remoção solicitada e capacidade da nuvem atualizada.";
        }
        finally
        {
            IsCloudSelfServiceBusy = false;
        }
    }

    private async Task TestDeviceAsync()
    {
        if (SelectedCaptureDevice is null)
        {
            return;
        }

        // Throws while recording so that ShowError reports it; the command is also disabled in
        // that state.
        if (IsCaptureLocked(_captureService.CurrentState))
        {
            throw new InvalidOperationException("Pare a gravação e aguarde a finalização antes de testar a placa USB.");
        }

        PromoteSelectedCaptureDevice();
        // Saves before the preview, so the preview starts with the stored resolution and profile,
        // and the network camera is switched off before the chosen device opens.
        await SaveAsync().ConfigureAwait(true);
        await DesligarFonteDeRedeSeForPlacaUsbAsync().ConfigureAwait(true);
        await _captureService.StartPreviewAsync(SelectedCaptureDevice.Id).ConfigureAwait(true);
        StatusMessage = $"Teste iniciado para {SelectedCaptureDevice.Name}; aguardando imagem confirmada.";
    }

    /// <summary>
    /// Quando o operador escolhe uma placa ou webcam diferente das placas USB OblaVo
    /// (ids "20000" e "20001"), desliga a câmera de rede salva nas configurações.
    /// Em caso de erro, só registra no log.
    /// </summary>
    private async Task DesligarFonteDeRedeSeForPlacaUsbAsync()
    {
        try
        {
            var idEscolhido = SelectedCaptureDevice?.Id ?? string.Empty;
            // The ids "20000" and "20001" are the OblaVo USB boards. For them, the saved network
            // camera is left untouched.
            var placaUsbOblaVo = idEscolhido == CaptureDeviceSelectionPolicy.OblaVoPovDeviceId || idEscolhido == CaptureDeviceSelectionPolicy.OblaVoDentalProDeviceId;
            if (placaUsbOblaVo)
            {
                return;
            }

            // Reads the stored settings rather than the in-memory copy and writes them back after
            // clearing only the two network-camera fields.
            var preferencias = await _settingsService.LoadAsync().ConfigureAwait(true);
            if (string.IsNullOrWhiteSpace(preferencias.NetworkCameraUrl))
            {
                return;
            }

            preferencias.NetworkCameraUrl = string.Empty;
            preferencias.NetworkCameraModel = string.Empty;
            await _settingsService.SaveAsync(preferencias).ConfigureAwait(true);
            OblaVoLog.Info("Configurações", "Fonte de vídeo: placa/webcam escolhida; câmera OblaVo por Wi-Fi desligada.");
        }
        catch (Exception exception)
        {
            OblaVoLog.Error("Configurações", $"Não consegui desligar a fonte de rede: {exception.Message}");
        }
    }

    /// <summary>
    /// Returns the selection unchanged, or null when there is none; TestDeviceAsync ignores the
    /// result.
    /// </summary>
    private CaptureDeviceOption? PromoteSelectedCaptureDevice()
    {
        if (SelectedCaptureDevice is null)
        {
            return null;
        }

        return SelectedCaptureDevice;
    }

    private bool IsSelectedIntegratedCameraWithoutPreferredAlternative()
    {
        if (SelectedCaptureDevice is null || !CaptureDeviceSelectionPolicy.IsLikelyIntegratedCamera(SelectedCaptureDevice))
        {
            return false;
        }

        // Returns true only when no listed device has a smaller DevicePriority value than the
        // selected integrated camera.
        var selectedPriority = CaptureDeviceSelectionPolicy.DevicePriority(SelectedCaptureDevice);
        return !CaptureDevices.Any(device => CaptureDeviceSelectionPolicy.DevicePriority(device) < selectedPriority);
    }

    private void SelectProceduresFolder()
    {
        // An empty result, such as a cancelled dialog, keeps the current folder.
        var selected = _filePickerService.SelectFolder("Selecione a pasta dos procedimentos", Settings.ProceduresFolder);
        if (!string.IsNullOrWhiteSpace(selected))
        {
            ProceduresFolder = selected;
        }
    }

    private void SelectHeaderImage()
    {
        var selected = _filePickerService.SelectImage("Selecione a imagem de cabeçalho");
        if (!string.IsNullOrWhiteSpace(selected))
        {
            // The Settings notification makes bindings to the image paths read them again.
            Settings.HeaderImagePath = selected;
            OnPropertyChanged(nameof(Settings));
        }
    }

    private void SelectFooterImage()
    {
        var selected = _filePickerService.SelectImage("Selecione a imagem de rodapé");
        if (!string.IsNullOrWhiteSpace(selected))
        {
            Settings.FooterImagePath = selected;
            OnPropertyChanged(nameof(Settings));
        }
    }

    private void EnsureReportRows()
    {
        // Measured before padding, so only a template with no text anywhere receives the sample
        // rows.
        var precisaAplicarModeloPadrao = Settings.ReportRows.All(row => row.Cells.All(cell => string.IsNullOrWhiteSpace(cell.Text)));

        // Rows 1 to 10 are created if missing and padded to three cells each.
        for (var rowNumber = 1; rowNumber <= 10; rowNumber++)
        {
            var row = Settings.ReportRows.FirstOrDefault(item => item.RowNumber == rowNumber);
            if (row is null)
            {
                row = new ReportRowSettings { RowNumber = rowNumber };
                Settings.ReportRows.Add(row);
            }

            while (row.Cells.Count < 3)
            {
                row.Cells.Add(new ReportCellSettings());
            }
        }

        // Sorted by row number and cut to ten, so rows added past ten by AdicionarLinhaDoModelo
        // last only until this runs again.
        Settings.ReportRows = Settings.ReportRows.OrderBy(item => item.RowNumber).Take(10).ToList();

        if (precisaAplicarModeloPadrao)
        {
            ApplyDefaultDocumentRows();
        }
    }

    /// <summary>
    /// Fills rows 1–6 from the sample. A missing row among 1 to 6 is added with three empty cells
    /// first. Only the first three cells of each row are written.
    /// </summary>
    private void ApplyDefaultDocumentRows()
    {
        string[][] exemplo =
        [
            ["Paciente: [Nome]", "Data: [Data]", "CRM: [CRM]"],
            ["Procedimento: [Procedimento]", "Tipo: [Tipo]", "Local: [Local]"],
            ["Convênio: [Convenio]", "Atendimento: [Atendimento]", "E-mail: [Email]"],
            ["Nascimento: [DataNascimento]", "Sexo: [Sexo]", "Idade: [Idade]"],
            ["Altura: [Altura]", "Peso: [Peso]", "Pressão: [Pressao]"],
            ["Observações: [Obs]", string.Empty, string.Empty]
        ];

        for (var rowIndex = 0; rowIndex < exemplo.Length; rowIndex++)
        {
            var linha = Settings.ReportRows.FirstOrDefault(item => item.RowNumber == rowIndex + 1);
            if (linha is null)
            {
                linha = new ReportRowSettings { RowNumber = rowIndex + 1 };
                while (linha.Cells.Count < 3)
                {
                    linha.Cells.Add(new ReportCellSettings());
                }

                Settings.ReportRows.Add(linha);
            }
            // Writes only the first three cells; row 6 leaves its second and third cells empty.
            for (var columnIndex = 0; columnIndex < linha.Cells.Count && columnIndex < 3; columnIndex++)
            {
                linha.Cells[columnIndex].Text = exemplo[rowIndex][columnIndex];
                linha.Cells[columnIndex].Alignment = "Esquerdo";
            }
        }
    }

    /// <summary>
    /// Only text and alignment changes rebuild the preview.
    /// </summary>
    private void OnReportCellChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
    {
        if (eventArgs.PropertyName is nameof(ReportCellSettings.Text) or nameof(ReportCellSettings.Alignment))
        {
            RefreshDocumentPreview();
        }
    }

    /// <summary>
    /// Raises the preview properties; ReportPreviewPages then rebuilds only if its key changed.
    /// </summary>
    private void RefreshDocumentPreview()
    {
        OnPropertyChanged(nameof(DocumentPreviewLines));
        OnPropertyChanged(nameof(SelectedReportCellHint));
        OnPropertyChanged(nameof(ReportPreviewPages));
        OnPropertyChanged(nameof(ReportPreviewStatus));
    }

    /// <summary>
    /// Procedimento fictício usado pela pré-visualização do documento, para o usuário
    /// enxergar como o laudo vai ficar. Nada aqui vem do cadastro do cliente.
    /// </summary>
    private static ProcedureDetailsUiModel ReportPreviewProcedure(IReadOnlyList<MediaAssetUiModel>? imagens = null) => new()
    {
        Id = 0,
        PatientName = "Maria Exemplo (exemplo)",
        Age = "45",
        Sex = "Feminino",
        BirthDate = new DateTime(1981, 3, 12),
        Height = "1,62 m",
        Weight = "68 kg",
        BodyMassIndex = "25,9",
        BloodPressure = "120/80",
        PatientCode = "PAC-0001",
        Email = "maria@exemplo.com",
        HealthPlan = "Convênio Exemplo",
        ProcedureName = "Colecistectomia videolaparoscópica",
        ProcedureType = "Cirurgia",
        Crm = "CRM 000000",
        Location = "Hospital Exemplo",
        ReportCode = "HP-000001",
        AttendanceCode = "AT-0001",
        Observations = "Sem intercorrências",
        ProcedureDate = DateTimeOffset.Now,
        Images = imagens ?? Array.Empty<MediaAssetUiModel>()
    };

    /// <summary>
    /// Escreve uma variável (por exemplo [Nome]) na célula do modelo escolhida
    /// na pré-visualização. O cabeçalho do laudo usa os dados reais do procedimento na
    /// hora de gerar o PDF, então [Nome] vira, em cada procedimento, o nome daquele
    /// paciente.
    /// </summary>
    private void InserirVariavelNoDocumento(string? variavel)
    {
        var celula = SelectedReportCell;
        if (celula is null || string.IsNullOrWhiteSpace(variavel))
        {
            StatusMessage = "Clique numa célula do modelo antes de escolher o dado.";
            return;
        }

        var texto = celula.Text ?? string.Empty;
        // Adds a space unless the text is empty or already ends in one: "Paciente:" plus [Nome]
        // gives "Paciente: [Nome]", and an empty cell gets just "[Nome]".
        celula.Text = texto.Length == 0 || texto.EndsWith(' ') ? texto + variavel : texto + " " + variavel;
        StatusMessage = $"Dado {variavel} inserido no modelo. Clique em Salvar configurações para aplicar.";
        RefreshDocumentPreview();
    }

    private void AdicionarLinhaDoModelo()
    {
        // The next number is the highest one plus one, so rows 1 to 10 give 11; with no rows it is
        // 1.
        var proximo = Settings.ReportRows.Count == 0 ? 1 : Settings.ReportRows.Max(linha => linha.RowNumber) + 1;
        var linha = new ReportRowSettings { RowNumber = proximo };
        while (linha.Cells.Count < 3)
        {
            linha.Cells.Add(new ReportCellSettings());
        }

        Settings.ReportRows.Add(linha);
        RecarregarModeloNaTela();
        StatusMessage = $"Linha {proximo} adicionada ao modelo. Clique em Salvar configurações para aplicar.";
    }

    private void RemoverUltimaLinhaDoModelo()
    {
        if (Settings.ReportRows.Count <= 1)
        {
            return;
        }

        // Removes the row with the highest number, not the last one in list order.
        var ultima = Settings.ReportRows.OrderBy(linha => linha.RowNumber).Last();
        Settings.ReportRows.Remove(ultima);
        // The selected cell may belong to the removed row, so the selection is cleared.
        SelectedReportCell = null;
        RecarregarModeloNaTela();
        RefreshDocumentPreview();
        RemoveLastReportRowCommand.NotifyCanExecuteChanged();
        StatusMessage = "Última linha do modelo removida.";
    }

    private void RestaurarModeloPadrao()
    {
        if (!_dialogService.Confirm("Restaurar o modelo de documento padrão? As linhas atuais serão substituídas.", "Modelo de documento"))
        {
            return;
        }

        // All cells are blanked first, so rows beyond six end up empty after the sample is
        // applied.
        foreach (var row in Settings.ReportRows)
        {
            foreach (var cell in row.Cells)
            {
                cell.Text = string.Empty;
                cell.Alignment = "Esquerdo";
            }
        }

        ApplyDefaultDocumentRows();
        SelectedReportCell = null;
        RecarregarModeloNaTela();
        RefreshDocumentPreview();
        StatusMessage = "Modelo padrão restaurado. Clique em Salvar configurações para aplicar.";
    }

    private void RecarregarModeloNaTela()
    {
        OnPropertyChanged(nameof(Settings));
        RemoveLastReportRowCommand.NotifyCanExecuteChanged();
    }

    private async Task DitarNoDocumentoAsync()
    {
        // The cell is captured before the await, so the text lands in the cell that was selected
        // when dictation started, even if the selection changes meanwhile.
        var celula = SelectedReportCell;
        if (celula is null)
        {
            DictationStatusText = "Clique primeiro na célula do modelo onde o texto ditado deve entrar.";
            return;
        }

        var microfone = SelectedDictationMicrophone;
        if (microfone is null)
        {
            DictationStatusText = "Escolha o microfone do ditado na lista acima.";
            return;
        }

        IsDictating = true;
        _dictationCancellation = new CancellationTokenSource();
        try
        {
            var progresso = new Progress<string>(mensagem => DictationStatusText = mensagem);
            // The first use may need engine preparation; progress reports replace this message.
            if (!_ditado.MotorPronto)
            {
                DictationStatusText = "Preparando o motor de voz local (na primeira vez ele é baixado)...";
            }

            // Records for DictationSeconds from the device named here and returns the recognised
            // text; cancellation surfaces as OperationCanceledException.
            var texto = await _ditado.DitarAsync(microfone.Name, DictationSeconds, progresso, _dictationCancellation.Token)
                .ConfigureAwait(true);

            // Replaces a blank cell, or appends with one space after trimming trailing spaces.
            celula.Text = string.IsNullOrWhiteSpace(celula.Text)
                ? texto
                : celula.Text.TrimEnd() + " " + texto;
            DictationStatusText = $"Pronto: \"{texto}\" entrou na célula. Clique em Salvar configurações para aplicar.";
            RefreshDocumentPreview();
        }
        catch (OperationCanceledException)
        {
            DictationStatusText = "Ditado cancelado.";
        }
        catch (Exception exception)
        {
            App.LogFailure("SettingsDictation", exception);
            DictationStatusText = exception.Message;
        }
        finally
        {
            // The token source is disposed and cleared, so CancelarDitado does nothing after the
            // run ends.
            _dictationCancellation?.Dispose();
            _dictationCancellation = null;
            IsDictating = false;
        }
    }

    /// <summary>
    /// The source is null when no dictation runs, so the call then does nothing.
    /// </summary>
    private void CancelarDitado() => _dictationCancellation?.Cancel();

    public bool IsEnviandoLogs
    {
        get => _isEnviandoLogs;
        private set
        {
            if (SetProperty(ref _isEnviandoLogs, value))
            {
                OnPropertyChanged(nameof(UpdateWorkVisibility));
                EnviarLogsCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string EnvioDeLogsStatus { get => _envioDeLogsStatus; private set => SetProperty(ref _envioDeLogsStatus, value); }

    /// <summary>Pasta local dos registros do aplicativo, para o cliente apontar ao conversar com o suporte.</summary>
    public string PastaDeLogs => OblaVoLog.PastaDeLogs;

    private void AbrirPastaDeLogs()
    {
        try
        {
            var pasta = OblaVoLog.PastaDeLogs;
            // Creates the folder first so Explorer opens an existing path; the path is quoted so
            // spaces do not split it.
            Directory.CreateDirectory(pasta);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{pasta}\"",
                UseShellExecute = true
            });
            EnvioDeLogsStatus = $"Pasta de logs aberta: {pasta}";
        }
        catch (Exception exception)
        {
            EnvioDeLogsStatus = $"Não foi possível abrir a pasta de logs: {exception.Message}";
        }
    }

    private async Task EnviarLogsAsync()
    {
        IsEnviandoLogs = true;
        try
        {
            var progresso = new Progress<string>(mensagem => EnvioDeLogsStatus = mensagem);
            EnvioDeLogsStatus = "Preparando os logs para envio...";
            // Sends with the stored cloud e-mail and activation code; progress messages update the
            // status as they arrive.
            var resultado = await _envioDeLogs.EnviarAsync(
                Settings.CloudEmail,
                Settings.CloudActivationCode,
                progresso,
                CancellationToken.None).ConfigureAwait(true);
            EnvioDeLogsStatus = resultado;
            StatusMessage = resultado;
        }
        catch (Exception exception)
        {
            // Errors go to both status texts and to the log; no dialog is shown.
            EnvioDeLogsStatus = exception.Message;
            StatusMessage = exception.Message;
            App.LogFailure("EnvioDeLogs", exception);
        }
        finally
        {
            IsEnviandoLogs = false;
        }
    }

    /// <summary>
    /// Recalcula os textos de espaço livre local e da estimativa de gravação no computador.
    /// </summary>
    private void NotifyLocalStorageEstimateChanged()
    {
        OnPropertyChanged(nameof(LocalStorageSummaryText));
        OnPropertyChanged(nameof(LocalRecordingCapacityEstimateText));
    }

    /// <summary>
    /// Single place that refreshes every update-related property and re-evaluates the three update
    /// commands.
    /// </summary>
    private void NotifyUpdateStateChanged()
    {
        OnPropertyChanged(nameof(IsUpdateBusy));
        OnPropertyChanged(nameof(UpdateBusyVisibility));
        OnPropertyChanged(nameof(IsUpdateDownloadingOrInstalling));
        OnPropertyChanged(nameof(UpdateWorkVisibility));
        OnPropertyChanged(nameof(CheckForUpdatesButtonText));
        OnPropertyChanged(nameof(DownloadUpdateButtonText));
        OnPropertyChanged(nameof(HasAvailableUpdate));
        OnPropertyChanged(nameof(AvailableUpdateVisibility));
        OnPropertyChanged(nameof(HasDownloadedUpdate));
        OnPropertyChanged(nameof(DownloadedUpdateVisibility));
        CheckForUpdatesCommand.NotifyCanExecuteChanged();
        DownloadUpdateCommand.NotifyCanExecuteChanged();
        InstallDownloadedUpdateCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Compares only the fields that affect capture. Profiles are normalised first, so two
    /// spellings of the same preset count as equal.
    /// </summary>
    private static bool SameCaptureSettings(DesktopSettingsUiModel left, DesktopSettingsUiModel right)
    {
        return left.CaptureDeviceId == right.CaptureDeviceId
               && left.AudioDeviceId == right.AudioDeviceId
               && left.Resolution == right.Resolution
               && left.FramesPerSecond == right.FramesPerSecond
               && left.PreviewFramesPerSecond == right.PreviewFramesPerSecond
               && left.PixelFormat == right.PixelFormat
               && RecordingQualityPolicy.Normalize(left.RecordingQualityProfile) == RecordingQualityPolicy.Normalize(right.RecordingQualityProfile)
                && left.CropX == right.CropX
               && left.CropY == right.CropY
               && left.CropWidth == right.CropWidth
               && left.CropHeight == right.CropHeight;
    }

    /// <summary>
    /// Complete means a plausible e-mail and a trimmed code of at least seven characters.
    /// </summary>
    private bool HasCompleteActivationFields()
    {
        return IsLikelyEmail(Settings.CloudEmail)
               && !string.IsNullOrWhiteSpace(Settings.CloudActivationCode)
               && Settings.CloudActivationCode.Trim().Length >= 7;
    }

    private static bool IsLikelyEmail(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();
        var at = trimmed.IndexOf('@');
        return at > 0
               && at < trimmed.Length - 3
               && trimmed.IndexOf('.', at + 2) > at + 1
               && !trimmed.Contains(' ');
    }

    private static Visibility ToVisibility(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Capture counts as locked whenever RecordingEvidencePolicy reports a recording operation for
    /// the state.
    /// </summary>
    private static bool IsCaptureLocked(CaptureUiState state)
    {
        return RecordingEvidencePolicy.IsRecordingOperation(state);
    }

    /// <summary>
    /// May be raised off the UI thread; returns at once after Dispose or once the dispatcher is
    /// shutting down.
    /// </summary>
    private void OnCaptureStateChanged(object? sender, CaptureStateChangedEventArgs eventArgs)
    {
        if (Volatile.Read(ref _disposeState) != 0 || _dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished)
        {
            return;
        }

        void Update()
        {
            // Checked again because Dispose may run between queuing and running.
            if (Volatile.Read(ref _disposeState) != 0)
            {
                return;
            }

            CanConfigureCapture = !IsCaptureLocked(eventArgs.State);
            OnPropertyChanged(nameof(CaptureConfigurationHint));
            TestDeviceCommand.NotifyCanExecuteChanged();
        }

        // Runs inline on the UI thread; otherwise it is queued at DataBind priority without
        // waiting.
        if (_dispatcher.CheckAccess())
        {
            Update();
            return;
        }

        try
        {
            _dispatcher.InvokeAsync(Update, DispatcherPriority.DataBind);
        }
        catch (InvalidOperationException)
        {
            // Despachante indisponível agora; a próxima notificação atualiza a tela.
        }
    }

    private void OnCloudStatusChanged()
    {
        if (Volatile.Read(ref _disposeState) != 0 || _dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished)
        {
            return;
        }

        void Update()
        {
            if (Volatile.Read(ref _disposeState) == 0)
            {
                OnPropertyChanged(nameof(CloudConnectionStatus));
            }
        }

        if (_dispatcher.CheckAccess())
        {
            Update();
            return;
        }

        try
        {
            _dispatcher.InvokeAsync(Update, DispatcherPriority.DataBind);
        }
        catch (InvalidOperationException)
        {
            // Despachante indisponível agora; a próxima notificação atualiza a tela.
        }
    }

    /// <summary>
    /// Interlocked.Exchange makes every call after the first return early.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposeState, 1) != 0)
        {
            return;
        }

        if (_cloudActivationAutoVerifyTimer != null)
        {
            _cloudActivationAutoVerifyTimer.Stop();
            _cloudActivationAutoVerifyTimer.Tick -= OnCloudActivationAutoVerifyTick;
        }

        _captureService.StateChanged -= OnCaptureStateChanged;
        CloudUploadStatus.Changed -= OnCloudStatusChanged;
    }

    public async Task CarregarCertificadosAsync(CancellationToken cancellationToken = default)
    {
        if (_certificadosService is null)
        {
            CertificadoStatus = "A area de certificado digital nao esta disponivel nesta execucao.";
            return;
        }

        try
        {
            // Prefills the professional name and registry type from Settings when the form fields
            // are blank.
            if (string.IsNullOrWhiteSpace(CertificadoProfissional))
            {
                CertificadoProfissional = Settings.ProfessionalName ?? string.Empty;
            }

            if (string.IsNullOrWhiteSpace(CertificadoRegistroTipo))
            {
                CertificadoRegistroTipo = string.IsNullOrWhiteSpace(Settings.ProfessionalRegistryType)
                    ? "CRM"
                    : Settings.ProfessionalRegistryType;
            }

            // Registered certificates come from the service asynchronously; the certificates in
            // the Windows store are listed synchronously.
            var certificados = await _certificadosService.ListarAsync(cancellationToken).ConfigureAwait(true);
            Certificados.Clear();
            foreach (var certificado in certificados)
            {
                Certificados.Add(certificado);
            }

            CertificadosDoWindows.Clear();
            foreach (var certificado in _certificadosService.ListarDoWindows())
            {
                CertificadosDoWindows.Add(certificado);
            }

            // Counts expired entries and those whose status mentions absent or not found, compared
            // case-insensitively.
            var vencidos = Certificados.Count(certificado => certificado.Vencido);
            var indisponiveis = Certificados.Count(certificado =>
                certificado.Situacao.Contains("ausente", StringComparison.OrdinalIgnoreCase)
                || certificado.Situacao.Contains("nao encontrado", StringComparison.OrdinalIgnoreCase));
            CertificadoStatus = Certificados.Count == 0
                ? "Nenhum certificado cadastrado ainda. Envie o .pfx do certificado A1 ou escolha o certificado do Windows (token)."
                : $"{Certificados.Count} certificado(s) cadastrado(s)"
                  + (vencidos > 0 ? $" | {vencidos} vencido(s)" : string.Empty)
                  + (indisponiveis > 0 ? $" | {indisponiveis} indisponivel(is) agora" : string.Empty)
                  + $" | certificados no Windows agora: {CertificadosDoWindows.Count}";
            // TemCertificados is computed from the collection, so it is raised here.
            OnPropertyChanged(nameof(TemCertificados));
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            CertificadoStatus = $"Nao consegui ler os certificados: {exception.Message}";
        }
    }

    /// <summary>
    /// Carrega os equipamentos (ativos e inativos), marca os que estão com a limpeza
    /// vencida e mantém a seleção de quem já estava aberta.
    /// </summary>
    public async Task CarregarEquipamentosAsync(CancellationToken cancellationToken = default)
    {
        if (_equipamentosService is null)
        {
            EquipamentoStatus = "A area de equipamentos nao esta disponivel nesta execucao.";
            return;
        }

        try
        {
            var lista = await _equipamentosService.ListarAsync(true, cancellationToken).ConfigureAwait(true);
            // 0 means nothing was selected, and then nothing is selected after the reload either,
            // so the form keeps describing a new equipment.
            var selecionado = _equipamentoSelecionado?.Id ?? 0;

            Equipamentos.Clear();
            foreach (var equipamento in lista)
            {
                Equipamentos.Add(equipamento);
            }

            // Pending means active and either overdue or never cleaned.
            var pendentes = Equipamentos.Count(item => item.Ativo && (item.Vencida || item.UltimaLimpezaUtc is null));
            EquipamentoStatus = Equipamentos.Count == 0
                ? "Nenhum equipamento cadastrado. Informe nome, tipo e a periodicidade da limpeza e clique em Salvar."
                : $"{Equipamentos.Count} equipamento(s) cadastrado(s)" + (pendentes > 0 ? $" | {pendentes} com limpeza pendente/vencida" : " | limpeza em dia");

            // Writes the field directly, skipping the setter that would copy values into the form
            // and start an unawaited cleaning load; the cleanings are loaded below with the token
            // instead.
            _equipamentoSelecionado = Equipamentos.FirstOrDefault(item => item.Id == selecionado);
            OnPropertyChanged(nameof(EquipamentoSelecionado));
            DesativarEquipamentoCommand.NotifyCanExecuteChanged();
            RegistrarLimpezaRapidaCommand.NotifyCanExecuteChanged();
            if (_equipamentoSelecionado is not null)
            {
                await CarregarLimpezasDoEquipamentoAsync(_equipamentoSelecionado.Id, cancellationToken).ConfigureAwait(true);
            }
            else
            {
                LimpezasDoEquipamento.Clear();
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException)
        {
            EquipamentoStatus = $"Nao consegui ler os equipamentos: {exception.Message}";
        }
    }

    private async Task CarregarLimpezasDoEquipamentoAsync(long idEquipamento, CancellationToken cancellationToken = default)
    {
        // Cleared first, so an invalid id or a missing service leaves the list empty.
        LimpezasDoEquipamento.Clear();
        if (_equipamentosService is null || idEquipamento <= 0)
        {
            return;
        }

        foreach (var limpeza in await _equipamentosService.ListarLimpezasAsync(idEquipamento, cancellationToken: cancellationToken).ConfigureAwait(true))
        {
            LimpezasDoEquipamento.Add(limpeza);
        }
    }

    private async Task SalvarEquipamentoAsync()
    {
        if (_equipamentosService is null)
        {
            return;
        }

        // Edits the selected instance in place, or a new one. Ativo is forced to true, so saving a
        // deactivated equipment makes it active again.
        var equipamento = _equipamentoSelecionado ?? new EquipamentoUiModel();
        equipamento.Nome = NovoEquipamentoNome;
        equipamento.Tipo = NovoEquipamentoTipo;
        equipamento.Marca = NovoEquipamentoMarca;
        equipamento.Modelo = NovoEquipamentoModelo;
        equipamento.NumeroSerie = NovoEquipamentoSerie;
        equipamento.RegistroAnvisa = NovoEquipamentoAnvisa;
        equipamento.PeriodicidadeDias = NovoEquipamentoPeriodicidade;
        equipamento.Ativo = true;

        await _equipamentosService.SalvarAsync(equipamento).ConfigureAwait(true);
        // Reloaded so the list, the selection and the pending count reflect the stored data.
        await CarregarEquipamentosAsync().ConfigureAwait(true);
        EquipamentoStatus = $"Equipamento salvo: {equipamento.Nome}.";
    }

    private void LimparEquipamento()
    {
        // Clears the field without the setter, so the form is reset explicitly below.
        _equipamentoSelecionado = null;
        OnPropertyChanged(nameof(EquipamentoSelecionado));
        NovoEquipamentoNome = string.Empty;
        NovoEquipamentoTipo = string.Empty;
        NovoEquipamentoMarca = string.Empty;
        NovoEquipamentoModelo = string.Empty;
        NovoEquipamentoSerie = string.Empty;
        NovoEquipamentoAnvisa = string.Empty;
        NovoEquipamentoPeriodicidade = 7;
        LimpezasDoEquipamento.Clear();
        EquipamentoStatus = "Novo equipamento: preencha os dados e clique em Salvar.";
    }

    private async Task DesativarEquipamentoAsync()
    {
        if (_equipamentosService is null || _equipamentoSelecionado is null)
        {
            return;
        }

        var escolhido = _equipamentoSelecionado;
        if (!_dialogService.Confirm(
                $"Desativar o equipamento \"{escolhido.Nome}\"?\n\nO historico de limpezas e os exames ja feitos continuam guardados.",
                "OblaVo"))
        {
            return;
        }

        await _equipamentosService.DesativarAsync(escolhido.Id).ConfigureAwait(true);
        await CarregarEquipamentosAsync().ConfigureAwait(true);
        EquipamentoStatus = $"Equipamento desativado: {escolhido.Nome}.";
    }

    private async Task RegistrarLimpezaRapidaAsync()
    {
        if (_equipamentosService is null || _equipamentoSelecionado is null)
        {
            return;
        }

        var equipamento = _equipamentoSelecionado;
        // Records a cleaning of type desinfeccao with the typed product and lot and
        // Settings.ProfessionalName, then clears the two inputs.
        await _equipamentosService.RegistrarLimpezaAsync(equipamento.Id, null, "desinfeccao", LimpezaRapidaProduto, LimpezaRapidaLote, Settings.ProfessionalName).ConfigureAwait(true);
        LimpezaRapidaProduto = string.Empty;
        LimpezaRapidaLote = string.Empty;
        await CarregarEquipamentosAsync().ConfigureAwait(true);
        // Read after the reload, so the status shows the refreshed cleaning situation of the same
        // equipment.
        EquipamentoStatus = $"Limpeza registrada para {equipamento.Nome}. {_equipamentoSelecionado?.SituacaoLimpeza}";
    }

    private async Task RemoverLimpezaDoEquipamentoAsync()
    {
        if (_equipamentosService is null || _limpezaDoEquipamentoSelecionada is null)
        {
            return;
        }

        if (!_dialogService.Confirm($"Remover este registro de limpeza?\n\n{_limpezaDoEquipamentoSelecionada.Resumo}", "OblaVo"))
        {
            return;
        }

        // The reload also refreshes the cleaning list of the still-selected equipment.
        await _equipamentosService.RemoverLimpezaAsync(_limpezaDoEquipamentoSelecionada.Id).ConfigureAwait(true);
        await CarregarEquipamentosAsync().ConfigureAwait(true);
        EquipamentoStatus = "Registro de limpeza removido.";
    }

    private async Task ImportarCertificadoAsync()
    {
        if (_certificadosService is null)
        {
            return;
        }

        // The filter offers .pfx and .p12 with an all-files fallback; an empty path means the
        // dialog was cancelled.
        var arquivo = _filePickerService.SelectFile(
            "Escolha o certificado digital (.pfx ou .p12)",
            "Certificado digital A1 (*.pfx;*.p12)|*.pfx;*.p12|Todos os arquivos|*.*");
        if (string.IsNullOrWhiteSpace(arquivo))
        {
            return;
        }

        // A senha do .pfx é pedida numa janela própria.
        var senha = Views.CertificadoSenhaWindow.Pedir(
            System.Windows.Application.Current?.MainWindow,
            $"Digite a senha do arquivo .pfx do certificado de {((string.IsNullOrWhiteSpace(CertificadoProfissional) ? "o profissional" : CertificadoProfissional.Trim()))}.");
        // Null means the password window was cancelled; an empty string is passed on as the
        // password.
        if (senha is null)
        {
            CertificadoStatus = "Envio do certificado cancelado.";
            return;
        }

        try
        {
            var certificado = await _certificadosService.ImportarArquivoAsync(
                arquivo,
                senha,
                CertificadoProfissional,
                CertificadoRegistro,
                CertificadoRegistroTipo).ConfigureAwait(true);

            // After reloading, the new entry is selected by thumbprint, compared
            // case-insensitively.
            await CarregarCertificadosAsync().ConfigureAwait(true);
            CertificadoSelecionado = Certificados.FirstOrDefault(
                item => string.Equals(item.Thumbprint, certificado.Thumbprint, StringComparison.OrdinalIgnoreCase));
            CertificadoStatus = $"Certificado cadastrado: {certificado.Resumo}";
            _dialogService.ShowInformation(
                $"Certificado digital cadastrado com sucesso.\n\n{certificado.Titulo}\n{certificado.RegistroCompleto}\n{certificado.ValidadeTexto}\n\nGuarde o arquivo .pfx original: ele nao foi apagado. A senha fica somente neste computador.",
                "OblaVo");
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            CertificadoStatus = exception.Message;
            _dialogService.ShowError(exception.Message, "OblaVo");
        }
    }

    private async Task UsarCertificadoDoWindowsAsync()
    {
        if (_certificadosService is null || CertificadoDoWindowsSelecionado is null)
        {
            return;
        }

        // O registro do CRM/CRO do profissional vai junto com o certificado.
        var escolhido = CertificadoDoWindowsSelecionado;
        // Expired certificates need an extra confirmation before they are registered.
        if (escolhido.Vencido && !_dialogService.Confirm(
                $"O certificado \"{escolhido.Titular}\" esta vencido. Cadastrar mesmo assim?",
                "OblaVo"))
        {
            return;
        }

        try
        {
            var certificado = await _certificadosService.RegistrarDoWindowsAsync(
                escolhido,
                CertificadoProfissional,
                CertificadoRegistro,
                CertificadoRegistroTipo).ConfigureAwait(true);

            await CarregarCertificadosAsync().ConfigureAwait(true);
            CertificadoSelecionado = Certificados.FirstOrDefault(
                item => string.Equals(item.Thumbprint, certificado.Thumbprint, StringComparison.OrdinalIgnoreCase));
            CertificadoStatus = $"Certificado do Windows cadastrado: {certificado.Resumo}";
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            CertificadoStatus = exception.Message;
            _dialogService.ShowError(exception.Message, "OblaVo");
        }
    }

    private async Task RemoverCertificadoAsync()
    {
        if (_certificadosService is null || CertificadoSelecionado is null)
        {
            return;
        }

        var certificado = CertificadoSelecionado;
        if (!_dialogService.Confirm(
                $"Remover o certificado \"{certificado.Resumo}\" do OblaVo?\n\nO arquivo .pfx que voce enviou nao e apagado do seu computador; o token tambem nao e alterado. O OblaVo apenas deixa de usar este certificado para assinar.",
                "OblaVo"))
        {
            return;
        }

        try
        {
            await _certificadosService.RemoverAsync(certificado.Thumbprint).ConfigureAwait(true);
            await CarregarCertificadosAsync().ConfigureAwait(true);
            CertificadoStatus = "Certificado removido do OblaVo.";
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            CertificadoStatus = $"Nao consegui remover o certificado: {exception.Message}";
        }
    }

    /// <summary>
    /// Shared exception handler for the async commands: it fills the status line and shows an error
    /// dialog.
    /// </summary>
    private void ShowError(Exception exception)
    {
        StatusMessage = $"Falha: {exception.Message}";
        _dialogService.ShowError(exception.Message, "OblaVo");
    }
}
