/*
 * Builds the main window's view model, creating every page view model from the injected services
 * and wiring the callbacks that let one page send the user to another. A navigation list maps each
 * PageKey to its page, and selecting an item sets CurrentPage. Once InitializeAsync has run, each
 * selection also starts a page refresh, and pages listed in RequiresApplicationLicense first pass
 * an activation and license check. Code that navigates on its own sets _suppressNavigationRefresh
 * around the navigation and then does its own targeted load instead of the default refresh. Cloud
 * upload status events and navigation both refresh the cloud license, which changes which
 * navigation items are visible; Dispose unhooks the event subscriptions and disposes the pages.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using OblaVo.Core.Storage;
using OblaVo.Desktop.Infrastructure;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;
using OblaVo.Desktop.Services.WhatsApp;

namespace OblaVo.Desktop.ViewModels;

public sealed class MainWindowViewModel : ObservableObject, IDisposable
{
    private NavigationItemViewModel? _selectedNavigationItem;
    private PageViewModel? _currentPage;
    private bool _isInitialized;
    /// <summary>
    /// Dispose state flag: 0 while live, 1 once Dispose has started. It is swapped with Interlocked
    /// so Dispose runs its body once, and read through IsDisposed with Volatile.
    /// </summary>
    private int _disposeState;
    private readonly IUserDialogService _dialogService;
    private readonly ISettingsUiService _settingsService;
    private readonly ICloudLicenseUiService _cloudLicenseService;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Set to true only around programmatic navigation, and always reset in a finally. While it is
    /// true, neither the SelectedNavigationItem setter nor NavigateTo starts
    /// RefreshNavigationPageAsync, so the caller can run its own procedure-specific load instead.
    /// </summary>
    private bool _suppressNavigationRefresh;
    /// <summary>
    /// Floating report window opened from the capture page. A callback passed to Abrir sets this
    /// field back to null.
    /// </summary>
    private OblaVo.Desktop.Views.LaudoFlutuanteWindow? _laudoFlutuante;
    /// <summary>
    /// Gate of 0 or 1 that keeps at most one license refresh queued from upload status events. It
    /// is set in OnCloudUploadStatusChanged and reset when that refresh ends or when queuing it
    /// fails.
    /// </summary>
    private int _cloudRefreshRequested;
    private CloudLicenseUiModel _cloudLicense = CloudLicenseUiModel.Unknown;

    /// <summary>
    /// Holds the refresh most recently started by navigation, so callers can await it. It is
    /// replaced each time a navigation refresh starts.
    /// </summary>
    public Task NavigationRefreshTask { get; private set; } = Task.CompletedTask;

    public string RecordingOnlyNotice { get; private set; } = string.Empty;

    public MainWindowViewModel(
        IProcedureUiService procedureService,
        ICaptureUiService captureService,
        ISettingsUiService settingsService,
        IUserDialogService dialogService,
        IFilePickerService filePickerService,
        ILatestUploadStatusService? latestUploadStatusService = null,
        IMediaPresentationService? mediaPresentationService = null,
        ICloudLicenseUiService? cloudLicenseService = null,
        IApplicationUpdateUiService? applicationUpdateService = null,
        IOblaVoVirtualCameraService? virtualCameraService = null,
        IDemoProcedureUiService? demoProcedureService = null,
        IVideoFrameStripService? videoFrameStripService = null,
        IWhatsAppUiService? whatsAppService = null,
        LaudoService? laudoService = null,
        CertificadosUiService? certificadosService = null,
        EquipamentosUiService? equipamentosService = null,
        PrescricaoUiService? prescricaoService = null,
        HistoricoPacienteService? historicoPacienteService = null,
        AuditoriaService? auditoriaService = null,
        LixeiraService? lixeiraService = null,
        PainelContadoresService? contadoresService = null,
        EmailUiService? emailService = null)
    {
        // Only these five services are required. The rest are optional and are either replaced by
        // disabled fallbacks or passed as null to pages that accept null.
        ArgumentNullException.ThrowIfNull(procedureService);
        ArgumentNullException.ThrowIfNull(captureService);
        ArgumentNullException.ThrowIfNull(settingsService);
        ArgumentNullException.ThrowIfNull(dialogService);
        ArgumentNullException.ThrowIfNull(filePickerService);

        _dialogService = dialogService;
        _settingsService = settingsService;
        _cloudLicenseService = cloudLicenseService ?? DisabledCloudLicenseUiService.Instance;
        // This dispatcher is used later by OnCloudUploadStatusChanged to tell whether it is on the
        // UI thread and, if not, to queue the refresh there.
        _dispatcher = UiDispatchers.CurrentActive();
        LatestUploadStatus = new LatestUploadStatusViewModel(latestUploadStatusService);
        OpenCloudManagementCommand = new AsyncRelayCommand(OpenCloudManagementAsync, onException: ShowCloudOpenError);
        // The subscription is removed again in Dispose.
        CloudUploadStatus.Changed += OnCloudUploadStatusChanged;

        // The capture page reports a finished capture through FinishCaptureAsync and opens the
        // floating report through AbrirLaudoDaCaptura. The adjustment page below shares the
        // capture service but has a no-op finish callback.
        CapturePage = new CaptureViewModel(
            captureService,
            settingsService,
            dialogService,
            FinishCaptureAsync,
            isAdjustmentPage: false,
            procedureService,
            procedureId => AbrirLaudoDaCaptura(procedureId));
        CaptureAdjustmentPage = new CaptureViewModel(
            captureService,
            settingsService,
            dialogService,
            _ => Task.CompletedTask,
            isAdjustmentPage: true);
        LiveStreamingPage = new LiveStreamingViewModel(captureService, virtualCameraService ?? DisabledOblaVoVirtualCameraService.Instance, dialogService, browserDiagnostics: null, settingsService);
        DashboardPage = new DashboardViewModel(procedureService, NavigateTo, null, OpenHistoryProcedureAsync, settingsService, _cloudLicenseService, demoProcedureService, OpenDemoEditorAsync, contadoresService);
        NewProcedurePage = new NewProcedureViewModel(procedureService, captureService, settingsService, dialogService, OpenCaptureForProcedure);
        // When no laudoService is injected, a LaudoService over the default OblaVo paths is
        // created here. LaudoModelosPage creates a second, separate one the same way.
        ReportPage = new ReportViewModel(
            laudoService ?? new LaudoService(new OblaVoRepository(new OblaVoDatabase(OblaVoPaths.ResolveDefault())), OblaVoPaths.ResolveDefault()),
            procedureService, settingsService, dialogService, filePickerService,
            whatsAppService, certificadosService, prescricaoService, equipamentosService, historicoPacienteService,
            auditoriaService, emailService);
        CamerasOblaVoPage = new CamerasOblaVoViewModel(settingsService, captureService, dialogService);
        ReportPage.BackToHistoryRequested += OnReportBackToHistoryRequested;
        LaudoModelosPage = new LaudoModelosViewModel(
            laudoService ?? new LaudoService(new OblaVoRepository(new OblaVoDatabase(OblaVoPaths.ResolveDefault())), OblaVoPaths.ResolveDefault()),
            dialogService, filePickerService);
        // The installation id delegate is supplied only when a laudoService was injected;
        // otherwise the agenda gets null.
        AgendaPage = new AgendaViewModel(
            new CloudAgendaClient(),
            settingsService,
            procedureService,
            dialogService,
            OpenCaptureForProcedure,
            null,
            null,
            installationId: laudoService == null ? null : () => laudoService.LerInstallationId());
        // HistoryPage opens reports through OpenReportForProcedureAsync and the editor through
        // OpenEditorForProcedureAsync, so the license gate and navigation stay in this class.
        HistoryPage = new HistoryViewModel(
            procedureService,
            dialogService,
            OpenCaptureForProcedure,
            mediaPresentationService,
            captureService: captureService,
            openVideoEditor: OpenEditorForProcedureAsync,
            whatsAppService: whatsAppService,
            filePickerService: filePickerService,
            openReport: procedureId => OpenReportForProcedureAsync(procedureId),
            reportPage: ReportPage,
            lixeiraService: lixeiraService,
            auditoriaService: auditoriaService,
            settingsService: settingsService);
        VideoEditorPage = new VideoEditorViewModel(
            filePickerService,
            new FfmpegVideoEditorExportService(),
            dialogService,
            catalogService: procedureService as IVideoEditorCatalogService,
            mediaPresentationService: mediaPresentationService,
            settingsService: settingsService,
            frameStripService: videoFrameStripService ?? new VideoFrameStripService());
        VideoEditorPage.BackToHistoryRequested += OnVideoEditorBackToHistoryRequested;
        SettingsPage = new SettingsViewModel(settingsService, captureService, filePickerService, dialogService, _cloudLicenseService, applicationUpdateService,
            certificadosService, equipamentosService, emailService);
        // The WhatsApp indicator and page exist only when a WhatsApp service is supplied;
        // otherwise both stay null.
        WhatsAppIndicator = whatsAppService is null ? null : new WhatsAppIndicatorViewModel(whatsAppService, dialogService, filePickerService, NavigateTo);
        WhatsAppPage = whatsAppService is null ? null : new WhatsAppPageViewModel(whatsAppService, dialogService, filePickerService);

        // List order is menu order. Report and Capture start hidden and are reached through
        // NavigateTo from other pages.
        NavigationItems = new ObservableCollection<NavigationItemViewModel>
        {
            new(PageKey.Dashboard, "Início", "Visão geral", "\uE80F", DashboardPage),
            new(PageKey.NewProcedure, "Novo procedimento", "Cadastro clínico", "\uE710", NewProcedurePage),
            new(PageKey.History, "Histórico", "Procedimentos e mídias", "\uE787", HistoryPage),
            new(PageKey.Agenda, "Agenda", "Exames agendados", "\uE787", AgendaPage),
            new(PageKey.LaudoModelos, "Laudo", "Editar, melhorar e criar modelos", "\uE8A5", LaudoModelosPage),
            new(PageKey.Report, "Laudo do exame", "Voz, imagens e rastreio", "\uE8A5", ReportPage, isVisible: false),
            new(PageKey.Capture, "Captura", "Placa USB", "\uE714", CapturePage, isVisible: false),
            new(PageKey.CaptureAdjustment, "Ajuste imagem", "Fontes de vídeo", "\uE713", CaptureAdjustmentPage),
            new(PageKey.LiveStreaming, "Transmissão", "Ao vivo", "\uE768", LiveStreamingPage),
            new(PageKey.VideoEditor, "Editor", "Vídeo e textos", "\uE7F4", VideoEditorPage),
            new(PageKey.CamerasOblaVo, "Câmeras OblaVo", "POV e dentalPRO por Wi-Fi", "\uE722", CamerasOblaVoPage),
            new(PageKey.Settings, "Configurações", "Nuvem, USB e documentos", "\uE713", SettingsPage)
        };

        if (WhatsAppPage is not null)
        {
            // Looks up the current index of Settings and inserts WhatsApp there. With the list
            // above, Settings sits at index 11, so WhatsApp takes index 11 and Settings moves to
            // 12, staying last.
            var settingsIndex = NavigationItems.Select((item, index) => (item, index)).First(entry => entry.item.Key == PageKey.Settings).index;
            NavigationItems.Insert(settingsIndex, new NavigationItemViewModel(PageKey.WhatsApp, "WhatsApp", "Conexão e envio", "\uE8BD", WhatsAppPage));
        }

        // Selecting Dashboard sets CurrentPage and activates the dashboard. No refresh starts
        // because _isInitialized is still false.
        SelectedNavigationItem = NavigationItems[0];
    }

    public ObservableCollection<NavigationItemViewModel> NavigationItems { get; }
    public DashboardViewModel DashboardPage { get; }
    public NewProcedureViewModel NewProcedurePage { get; }
    public HistoryViewModel HistoryPage { get; }
    public AgendaViewModel AgendaPage { get; }
    public ReportViewModel ReportPage { get; }
    public LaudoModelosViewModel LaudoModelosPage { get; }
    public CaptureViewModel CapturePage { get; }
    public CaptureViewModel CaptureAdjustmentPage { get; }
    public LiveStreamingViewModel LiveStreamingPage { get; }
    public VideoEditorViewModel VideoEditorPage { get; }
    public SettingsViewModel SettingsPage { get; }
    public CamerasOblaVoViewModel CamerasOblaVoPage { get; }
    public WhatsAppPageViewModel? WhatsAppPage { get; }
    public WhatsAppIndicatorViewModel? WhatsAppIndicator { get; }
    public LatestUploadStatusViewModel LatestUploadStatus { get; }
    public AsyncRelayCommand OpenCloudManagementCommand { get; }
    /// <summary>
    /// Formats the date with pt-BR culture as weekday name, two-digit day, month name and
    /// four-digit year, joined by "de". It is recomputed on every read.
    /// </summary>
    public string CurrentDateText => DateTime.Now.ToString("dddd, dd 'de' MMMM 'de' yyyy", new System.Globalization.CultureInfo("pt-BR"));
    public bool IsVideoEditorActive => CurrentPage == VideoEditorPage;
    public bool IsDashboardActive => CurrentPage == DashboardPage;
    public bool IsLiveStreamingActive => CurrentPage == LiveStreamingPage;
    /// <summary>
    /// True for both capture pages, since they share the CaptureViewModel type.
    /// </summary>
    public bool IsProcedureActive => CurrentPage == CapturePage || CurrentPage == CaptureAdjustmentPage;

    public CloudLicenseUiModel CloudLicense
    {
        get => _cloudLicense;
        private set
        {
            // The side effects below run only when the license model actually changes, according
            // to SetProperty.
            if (SetProperty(ref _cloudLicense, value))
            {
                ApplyLicenseMode(value);
                OnPropertyChanged(nameof(CloudStorageStatusText));
                OnPropertyChanged(nameof(CloudStorageDetailText));
                OnPropertyChanged(nameof(CloudStorageToolTip));
                DashboardPage.UpdateCloudCapacity(value);
            }
        }
    }

    public bool HasRecordingOnlyNotice => RecordingOnlyNotice.Length > 0;

    /// <summary>
    /// Perfil RecordOnly = só captura. Oculta a navegação até os módulos de
    /// edição/laudo/nuvem e mostra o aviso de que a contratação terminou e
    /// só a gravação continua.
    /// </summary>
    private void ApplyLicenseMode(CloudLicenseUiModel? license)
    {
        // A null license, or one without RecordingOnly, means normal mode, and the notice is
        // cleared.
        var recordingOnly = license is not null && license.RecordingOnly;
        // In recording-only mode, the license's own message is used trimmed when it has text;
        // otherwise the fixed notice is used.
        RecordingOnlyNotice = !recordingOnly ? string.Empty
            : string.IsNullOrWhiteSpace(license!.Message)
                ? "A contratação do software e da nuvem terminou. Você continua GRAVANDO; editor, laudo, nuvem, transmissão e envio ficam desligados até a renovação."
                : license.Message.Trim();
        OnPropertyChanged(nameof(RecordingOnlyNotice));
        OnPropertyChanged(nameof(HasRecordingOnlyNotice));

        // Every item whose key is in this set gets IsVisible equal to the opposite of
        // recordingOnly, each time the license changes.
        var restricted = new[] { PageKey.VideoEditor, PageKey.LiveStreaming, PageKey.LaudoModelos, PageKey.Report, PageKey.WhatsApp, PageKey.Agenda };
        foreach (var item in NavigationItems)
            if (restricted.Contains(item.Key))
                item.IsVisible = !recordingOnly;
        // If the user is on a page that was just hidden, they are moved to the dashboard.
        if (recordingOnly && SelectedNavigationItem is { } current && restricted.Contains(current.Key))
            NavigateTo(PageKey.Dashboard);
    }

    public string CloudStorageStatusText => CloudLicense.StorageSummaryText;

    public string CloudStorageDetailText => CloudLicense.StorageDetailText;

    /// <summary>
    /// Trim drops the joining space when either part is empty.
    /// </summary>
    public string CloudStorageToolTip => $"{CloudLicense.Message} {CloudLicense.StorageText}".Trim();

    public NavigationItemViewModel? SelectedNavigationItem
    {
        get => _selectedNavigationItem;
        set
        {
            // Returns early when the same item is set again or when the new value is null. A null
            // is still stored, but CurrentPage keeps the previous page.
            if (!SetProperty(ref _selectedNavigationItem, value) || value is null)
                return;

            CurrentPage = value.Page;
            DashboardPage.SetActive(value.Key == PageKey.Dashboard);
            // The automatic refresh starts only after InitializeAsync and only when the caller has
            // not suppressed it.
            if (_isInitialized && !_suppressNavigationRefresh)
                NavigationRefreshTask = RefreshNavigationPageAsync(value.Key);
        }
    }

    public PageViewModel? CurrentPage
    {
        get => _currentPage;
        private set
        {
            if (SetProperty(ref _currentPage, value))
            {
                OnPropertyChanged(nameof(IsVideoEditorActive));
                OnPropertyChanged(nameof(IsDashboardActive));
                OnPropertyChanged(nameof(IsLiveStreamingActive));
                OnPropertyChanged(nameof(IsProcedureActive));
            }
        }
    }

    public async Task InitializeAsync()
    {
        // _isInitialized is set before the first await, so a second call made while the first is
        // still running returns at once.
        if (_isInitialized || IsDisposed)
            return;

        _isInitialized = true;
        // Page initialization and the cached license read run concurrently. ConfigureAwait(true)
        // resumes on the UI context, because the code after it touches bound state.
        await Task.WhenAll(
            LatestUploadStatus.InitializeAsync(),
            DashboardPage.InitializeAsync(),
            NewProcedurePage.InitializeAsync(),
            HistoryPage.InitializeAsync(),
            SettingsPage.InitializeAsync(),
            RefreshCloudLicenseStatusAsync(force: false)).ConfigureAwait(true);

        // If the cloud email or activation code is blank, the user is sent to the cloud setup
        // panel in Settings.
        var settings = await _settingsService.LoadAsync(CancellationToken.None).ConfigureAwait(true);
        if (!HasCloudActivationSetup(settings))
            OpenCloudSetupForMissingActivation(settings);

        // After the cached license is shown, a forced refresh runs without being awaited. The
        // exception types it handles are caught inside RefreshCloudLicenseStatusAsync.
        _ = RefreshCloudLicenseStatusAsync(force: true);
        WhatsAppIndicator?.InitializeAsync();
    }

    public Task CheckForAutomaticUpdateAsync()
        => SettingsPage.CheckForAutomaticUpdateAsync();

    public void NavigateTo(PageKey pageKey)
    {
        if (IsDisposed)
            return;

        // First throws if the key has no item, for example PageKey.WhatsApp when no WhatsApp
        // service was given.
        var navigationItem = NavigationItems.First(candidate => candidate.Key == pageKey);
        // Reselecting the current item does not fire the setter's logic, because SetProperty
        // returns false, so the refresh is started here instead.
        if (SelectedNavigationItem == navigationItem)
        {
            if (_isInitialized && !_suppressNavigationRefresh)
                NavigationRefreshTask = RefreshNavigationPageAsync(pageKey);
            return;
        }

        SelectedNavigationItem = navigationItem;
    }

    private async Task RefreshNavigationPageAsync(PageKey pageKey)
    {
        try
        {
            // For licensed pages, a failed check stops the refresh. EnsureApplicationAllowedAsync
            // has already shown the error and may have switched to Settings.
            if (RequiresApplicationLicense(pageKey) && !await EnsureApplicationAllowedAsync().ConfigureAwait(true))
                return;

            // Keys not listed here, such as Agenda, VideoEditor, CamerasOblaVo and WhatsApp, get
            // no page-specific refresh, only the license read below.
            switch (pageKey)
            {
                case PageKey.Dashboard:
                    await DashboardPage.RefreshAsync().ConfigureAwait(true);
                    break;
                case PageKey.NewProcedure:
                    await NewProcedurePage.InitializeAsync().ConfigureAwait(true);
                    break;
                case PageKey.History:
                    await HistoryPage.RefreshLiveHistoryAsync().ConfigureAwait(true);
                    break;
                case PageKey.Report:
                    await ReportPage.InitializeAsync().ConfigureAwait(true);
                    break;
                case PageKey.LaudoModelos:
                    await LaudoModelosPage.InitializeAsync().ConfigureAwait(true);
                    break;
                case PageKey.Capture:
                    await CapturePage.RefreshAndOpenPreviewAsync().ConfigureAwait(true);
                    break;
                case PageKey.CaptureAdjustment:
                    await CaptureAdjustmentPage.RefreshAndOpenPreviewAsync().ConfigureAwait(true);
                    break;
                case PageKey.LiveStreaming:
                    await LiveStreamingPage.InitializeAsync().ConfigureAwait(true);
                    break;
                case PageKey.Settings:
                    await SettingsPage.InitializeAsync().ConfigureAwait(true);
                    break;
            }

            // The cached license is read again after every page refresh.
            await RefreshCloudLicenseStatusAsync(force: false).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Cancellation is ignored. Other failures show an error only if the user is still on
            // the page that failed.
            if (!IsDisposed && SelectedNavigationItem?.Key == pageKey)
                _dialogService.ShowError("Não foi possível atualizar esta tela agora. Tente novamente; nenhum arquivo foi alterado.", "OblaVo");
        }
    }

    public void Dispose()
    {
        // Only the first caller gets 0 back and continues, so repeated Dispose calls are no-ops.
        if (Interlocked.Exchange(ref _disposeState, 1) != 0)
            return;

        LatestUploadStatus.Dispose();
        CloudUploadStatus.Changed -= OnCloudUploadStatusChanged;
        DashboardPage.Dispose();
        CapturePage.Dispose();
        CaptureAdjustmentPage.Dispose();
        LiveStreamingPage.Dispose();
        HistoryPage.Dispose();
        VideoEditorPage.BackToHistoryRequested -= OnVideoEditorBackToHistoryRequested;
        ReportPage.BackToHistoryRequested -= OnReportBackToHistoryRequested;
        // A floating report window that is still open is closed with the main view model.
        if (_laudoFlutuante is { IsVisible: true })
            _laudoFlutuante.Close();
        _laudoFlutuante = null;
        SettingsPage.Dispose();
        WhatsAppPage?.Dispose();
        WhatsAppIndicator?.Dispose();
    }

    private void OpenCaptureForProcedure(long procedureId, string patientName, string procedureName)
    {
        if (IsDisposed) return;
        // The procedure is selected before navigating, so the capture page's preview refresh
        // already sees it.
        CapturePage.SelectProcedure(procedureId, patientName, procedureName);
        NavigateTo(PageKey.Capture);
    }

    private async Task FinishCaptureAsync(long? procedureId)
    {
        if (IsDisposed)
            return;

        // Navigation is suppressed so the default RefreshLiveHistoryAsync does not run.
        // RefreshAsync below then loads history focused on the finished procedure, which may be
        // null.
        _suppressNavigationRefresh = true;
        try
        {
            NavigateTo(PageKey.History);
        }
        finally
        {
            _suppressNavigationRefresh = false;
        }
        await HistoryPage.RefreshAsync(procedureId).ConfigureAwait(true);
    }

    private async Task OpenDemoEditorAsync(long procedureId)
    {
        if (IsDisposed)
            return;

        _suppressNavigationRefresh = true;
        try
        {
            NavigateTo(PageKey.History);
        }
        finally
        {
            _suppressNavigationRefresh = false;
        }
        await HistoryPage.RefreshAsync(procedureId).ConfigureAwait(true);
        // The editor opens only if the view model was not disposed during the await and the
        // history details loaded are the requested procedure.
        if (!IsDisposed && HistoryPage.Details?.Id == procedureId)
            HistoryPage.OpenVideoEditorCommand.Execute(null);
    }

    private async Task OpenHistoryProcedureAsync(long procedureId)
    {
        if (IsDisposed)
            return;

        _suppressNavigationRefresh = true;
        try
        {
            NavigateTo(PageKey.History);
        }
        finally
        {
            _suppressNavigationRefresh = false;
        }
        await HistoryPage.RefreshAsync(procedureId).ConfigureAwait(true);
    }

    private async Task OpenEditorForProcedureAsync(
        ProcedureDetailsUiModel details,
        string procedureFolder,
        IReadOnlyList<MediaAssetUiModel> videos)
    {
        if (IsDisposed)
            return;

        // The editor requires the application license; a refusal leaves the current page
        // unchanged.
        if (!await EnsureApplicationAllowedAsync().ConfigureAwait(true))
            return;

        // The order matters: load the procedure, apply the demo example project to it, and only
        // then show the editor page.
        VideoEditorPage.LoadProcedure(details, procedureFolder, videos);
        VideoEditorPage.ApplyDemoExampleProject();
        NavigateTo(PageKey.VideoEditor);
    }

    private void OnVideoEditorBackToHistoryRequested(object? sender, EventArgs eventArgs)
        => NavigateTo(PageKey.History);

    private async Task OpenReportForProcedureAsync(long procedureId)
    {
        if (IsDisposed) return;
        try
        {
            if (!await EnsureApplicationAllowedAsync().ConfigureAwait(true)) return;

            // The navigation skips ReportPage.InitializeAsync, because CarregarProcedimentoAsync
            // below loads the specific procedure instead.
            _suppressNavigationRefresh = true;
            try { NavigateTo(PageKey.Report); }
            finally { _suppressNavigationRefresh = false; }

            // When loading succeeds, NavigationRefreshTask is reset so awaiting callers do not
            // wait on an older refresh.
            if (await ReportPage.CarregarProcedimentoAsync(procedureId).ConfigureAwait(true))
                NavigationRefreshTask = Task.CompletedTask;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            // Only InvalidOperationException and IOException are turned into this message; other
            // exceptions propagate.
            _dialogService.ShowError("Não foi possível abrir o laudo deste procedimento: " + ex.Message, "OblaVo");
        }
    }

    private void OnReportBackToHistoryRequested(object? sender, EventArgs eventArgs)
    {
        // While the floating window is open, "back" closes it instead of leaving the report page.
        if (_laudoFlutuante is { IsVisible: true })
        {
            _laudoFlutuante.Close();
            return;
        }
        NavigateTo(PageKey.History);
    }

    /// <summary>
    /// Mostra o laudo do exame numa janelinha FLUTUANTE enquanto
    /// o médico continua gravando no OblaVo principal.
    /// </summary>
    private void AbrirLaudoDaCaptura(long procedureId)
    {
        if (IsDisposed)
            return;

        // Started without awaiting; the exception types it handles are caught inside
        // AbrirLaudoDaCapturaAsync.
        _ = AbrirLaudoDaCapturaAsync(procedureId);
    }

    private async Task AbrirLaudoDaCapturaAsync(long procedureId)
    {
        try
        {
            // If the procedure cannot be loaded into ReportPage, no window is opened.
            if (!await ReportPage.CarregarProcedimentoAsync(procedureId).ConfigureAwait(true))
                return;

            if (_laudoFlutuante is { IsVisible: true })
            {
                _laudoFlutuante.Activate();                 // já aberta: traz pra frente
                return;
            }
            // The window is given the application's main window as owner (possibly null), the
            // shared ReportPage, the patient name, and a callback that clears the field.
            _laudoFlutuante = OblaVo.Desktop.Views.LaudoFlutuanteWindow.Abrir(
                System.Windows.Application.Current?.MainWindow, ReportPage,
                ReportPage.NomePaciente, () => _laudoFlutuante = null);
        }
        catch (Exception ex) when (ex is System.InvalidOperationException or System.IO.IOException)
        {
            // Errors are reported through ShowCloudOpenError, which shows a fixed message and does
            // not use the exception text.
            ShowCloudOpenError(ex);
        }
    }

    private bool IsDisposed => Volatile.Read(ref _disposeState) != 0;

    /// <summary>
    /// Only these five pages go through the license gate during navigation refresh.
    /// </summary>
    private static bool RequiresApplicationLicense(PageKey pageKey)
        => pageKey is PageKey.NewProcedure or PageKey.Report or PageKey.Capture or PageKey.LiveStreaming or PageKey.VideoEditor;

    /// <summary>
    /// Two checks run in order: first that activation details are filled in, then that the license
    /// service allows the application. Each failure shows its own error and returns false.
    /// </summary>
    private async Task<bool> EnsureApplicationAllowedAsync()
    {
        var settings = await _settingsService.LoadAsync(CancellationToken.None).ConfigureAwait(true);
        if (!HasCloudActivationSetup(settings))
        {
            _dialogService.ShowError("Antes de capturar ou editar, inicie o teste grátis ou informe o e-mail e o código de ativação em Configurações > Armazenamento local e nuvem.", "OblaVo");
            OpenCloudSetupForMissingActivation(settings);
            return false;
        }

        if (await _cloudLicenseService.IsApplicationAllowedAsync(settings, CancellationToken.None).ConfigureAwait(true))
            return true;

        _dialogService.ShowError("Licença bloqueada para uso do OblaVo neste computador. Abra Configurações e regularize a ativação, assinatura ou liberação no Admin.", "OblaVo");
        // Moves to Settings with refresh suppressed, so the Settings page is not initialized again
        // during the redirect.
        var settingsItem = NavigationItems.FirstOrDefault(item => item.Key == PageKey.Settings);
        if (settingsItem is not null && SelectedNavigationItem != settingsItem)
        {
            _suppressNavigationRefresh = true;
            try
            {
                SelectedNavigationItem = settingsItem;
            }
            finally
            {
                _suppressNavigationRefresh = false;
            }
        }
        return false;
    }

    /// <summary>
    /// Both fields must contain non-whitespace text; for example, an email with a blank code counts
    /// as not set up.
    /// </summary>
    private static bool HasCloudActivationSetup(DesktopSettingsUiModel settings)
        => !string.IsNullOrWhiteSpace(settings.CloudEmail)
            && !string.IsNullOrWhiteSpace(settings.CloudActivationCode);

    private void OpenCloudSetupForMissingActivation(DesktopSettingsUiModel settings)
    {
        var settingsItem = NavigationItems.FirstOrDefault(item => item.Key == PageKey.Settings);
        if (settingsItem is not null && SelectedNavigationItem != settingsItem)
        {
            // Selecting Settings here does not start its refresh, because the panel calls below
            // prepare the page.
            _suppressNavigationRefresh = true;
            try
            {
                SelectedNavigationItem = settingsItem;
            }
            finally
            {
                _suppressNavigationRefresh = false;
            }
        }

        // A saved email without a code opens the activation-required panel; no email at all opens
        // the initial cloud setup.
        if (!string.IsNullOrWhiteSpace(settings.CloudEmail))
            SettingsPage.OpenActivationRequiredPanel();
        else
            SettingsPage.OpenInitialCloudSetupPanel();
    }

    private async Task RefreshCloudLicenseStatusAsync(bool force)
    {
        if (IsDisposed)
            return;

        try
        {
            var settings = await _settingsService.LoadAsync(CancellationToken.None).ConfigureAwait(true);
            // force true asks the service to refresh, while false reads the cached license.
            CloudLicense = force
                ? await _cloudLicenseService.RefreshAsync(settings, CancellationToken.None).ConfigureAwait(true)
                : await _cloudLicenseService.GetCachedAsync(settings, CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException or HttpRequestException)
        {
            // Only these four exception types are mapped to an "unavailable" license model; any
            // other exception propagates to the caller.
            CloudLicense = CloudLicenseUiModel.Unavailable("Capacidade da nuvem indisponível no momento.");
        }
    }

    private void OnCloudUploadStatusChanged()
    {
        // Events arriving after Dispose, or while the dispatcher is shutting down, are ignored.
        if (IsDisposed || _dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished)
            return;
        // Coalesces bursts of events: if three Changed events arrive before the refresh ends, the
        // first queues it and the next two return here.
        if (Interlocked.Exchange(ref _cloudRefreshRequested, 1) != 0)
            return;

        // On the UI thread the refresh runs directly; otherwise it is queued at Background
        // priority.
        if (_dispatcher.CheckAccess())
            RefreshAfterCloudStatusChangeAsync();
        else
        {
            try
            {
                _dispatcher.InvokeAsync(RefreshAfterCloudStatusChangeAsync, DispatcherPriority.Background);
            }
            catch (InvalidOperationException)
            {
                // If queuing fails, the gate is reopened so a later event can try again.
                Interlocked.Exchange(ref _cloudRefreshRequested, 0);
            }
        }
    }

    private async Task OpenCloudManagementAsync()
    {
        // Navigates to Settings without its default initialization, then opens the cloud
        // management panel. Exceptions reach ShowCloudOpenError through the command's onException.
        _suppressNavigationRefresh = true;
        try
        {
            NavigateTo(PageKey.Settings);
        }
        finally
        {
            _suppressNavigationRefresh = false;
        }

        await SettingsPage.OpenCloudManagementPanelAsync().ConfigureAwait(true);
    }

    private void ShowCloudOpenError(Exception exception)
        => _dialogService.ShowError("Não foi possível abrir a gestão da nuvem dentro das configurações agora.", "OblaVo");

    /// <summary>
    /// Declared void so it can be passed straight to InvokeAsync. The finally reopens the gate even
    /// when the refresh throws.
    /// </summary>
    private async void RefreshAfterCloudStatusChangeAsync()
    {
        try { await RefreshCloudLicenseStatusAsync(force: false).ConfigureAwait(true); }
        finally { Interlocked.Exchange(ref _cloudRefreshRequested, 0); }
    }
}
