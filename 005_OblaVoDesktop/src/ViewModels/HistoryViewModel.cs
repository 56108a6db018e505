/*
 * Drives the procedure history page: it searches procedures through IProcedureUiService,
 * reconciles the results into Procedures, loads the selected procedure into Details, and presents
 * its images and videos as MediaPresentationUiModel items. From there it exposes commands for
 * saving clinical fields, local deletion, export, report, WhatsApp, Lixeira, Auditoria and video
 * repair. Every asynchronous step is tied to _lifetime and checked against the _searchVersion and
 * _detailsLoadVersion counters, so results that arrive after a newer search or selection are
 * dropped. _removingLocal and _searchCancellation pause the background refresh loop that
 * InitializeAsync starts. _detachedClinicalDraft keeps unsaved clinical edits when their procedure
 * leaves the list. Dispose cancels all of this and must run to detach the capture-state
 * subscription.
 */
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using OblaVo.Desktop.Infrastructure;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;
using OblaVo.Desktop.Services.WhatsApp;
using OblaVo.Desktop.Views;

namespace OblaVo.Desktop.ViewModels;

/// <summary>
/// Disposable because it subscribes to the capture service's StateChanged event and owns linked
/// cancellation sources plus a polling loop; only Dispose detaches and stops them.
/// </summary>
public sealed class HistoryViewModel : PageViewModel, IDisposable
{
    private readonly IProcedureUiService _procedureService;
    private readonly IVideoEditorCatalogService? _catalogService;
    private readonly IUserDialogService _dialogService;
    /// <summary>
    /// Navigation callback invoked by OpenCapture with the procedure id, patient name and procedure
    /// name of the current Details.
    /// </summary>
    private readonly Action<long, string, string> _openCapture;
    /// <summary>
    /// The third argument selects which videos are sent: OpenVideoEditorAsync passes null for the
    /// whole procedure, OpenSingleVideoEditorAsync passes a one-item list with the chosen asset.
    /// </summary>
    private readonly Func<ProcedureDetailsUiModel, string?, IReadOnlyList<MediaAssetUiModel>?, Task>? _openVideoEditor;
    private readonly Func<long, Task>? _openReport;
    private readonly ReportViewModel? _reportPage;
    private readonly LixeiraService? _lixeiraService;
    private readonly AuditoriaService? _auditoriaService;
    private readonly IMediaPresentationService _mediaService;
    private readonly IMediaRepairService _mediaRepairService;
    /// <summary>
    /// When set, OpenMediaAsync hands every existing file to this callback instead of opening the
    /// built-in image window or the shell handler.
    /// </summary>
    private readonly Func<MediaPresentationUiModel, Task>? _openMediaOverride;
    private readonly ICaptureUiService? _captureService;
    private readonly ILocalMediaRemovalUiService? _localRemovalService;
    private readonly IWhatsAppUiService? _whatsAppService;
    private readonly IFilePickerService? _filePickerService;
    private readonly ISettingsUiService? _settingsService;
    /// <summary>
    /// Captured at construction so capture-state events raised on other threads can be marshalled
    /// back before touching command state.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    /// <summary>
    /// Parent of every linked token source in the class; cancelling it in Dispose stops searches,
    /// detail loads, the monitor loop and in-flight deletions or repairs together.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private ProcedureListItemUiModel? _selectedProcedure;
    private ProcedureDetailsUiModel? _details;
    private string _searchText = string.Empty;
    private string _statusMessage = "Pesquise por paciente, código, atendimento ou CRM.";
    /// <summary>
    /// Remembers the last count message written by a search; a background search only replaces
    /// StatusMessage while it still equals this text, so messages from user actions survive live
    /// refreshes.
    /// </summary>
    private string? _procedureCountStatus;
    private bool _isLoading;
    private bool _disposed;
    /// <summary>
    /// True while a whole-procedure or single-media local deletion runs; it suppresses background
    /// searches and monitor ticks and disables every removal action.
    /// </summary>
    private bool _removingLocal;
    /// <summary>
    /// Non-null exactly while a search is in flight; background searches and the monitor loop treat
    /// it as busy and skip their turn.
    /// </summary>
    private CancellationTokenSource? _searchCancellation;
    /// <summary>
    /// Bumped by every selection load and by Dispose; a detail load or search that captured an
    /// older value discards its result.
    /// </summary>
    private long _detailsLoadVersion;
    private long _searchVersion;
    private CancellationTokenSource? _detailsCancellation;
    /// <summary>
    /// The most recent selection load; searches await it when Details is still null, and
    /// SelectProcedure checks IsCompleted to tell a pending load from a stale one.
    /// </summary>
    private Task _detailsLoadTask = Task.CompletedTask;

    public HistoryViewModel(
        IProcedureUiService procedureService,
        IUserDialogService dialogService,
        Action<long, string, string> openCapture,
        IMediaPresentationService? mediaService = null,
        Func<MediaPresentationUiModel, Task>? openMedia = null,
        ICaptureUiService? captureService = null,
        Func<ProcedureDetailsUiModel, string?, IReadOnlyList<MediaAssetUiModel>?, Task>? openVideoEditor = null,
        IMediaRepairService? mediaRepairService = null,
        IWhatsAppUiService? whatsAppService = null,
        IFilePickerService? filePickerService = null,
        Func<long, Task>? openReport = null,
        ReportViewModel? reportPage = null,
        LixeiraService? lixeiraService = null,
        AuditoriaService? auditoriaService = null,
        ISettingsUiService? settingsService = null)
        : base("Histórico", "Consulte procedimentos, mídias, relatórios e o estado do envio para a nuvem.")
    {
        _procedureService = procedureService;
        // Optional capability of the same service; when it is null, repaired videos cannot be
        // registered in the catalog and RepairVideoAsync stops after reporting the repair.
        _catalogService = procedureService as IVideoEditorCatalogService;
        _dialogService = dialogService;
        _openCapture = openCapture;
        _openVideoEditor = openVideoEditor;
        _openReport = openReport;
        _reportPage = reportPage;
        _lixeiraService = lixeiraService;
        _auditoriaService = auditoriaService;
        _settingsService = settingsService;
        // Fallback services are created here so media presentation and repair never depend on the
        // optional arguments.
        _mediaService = mediaService ?? new MediaPresentationService();
        _mediaRepairService = mediaRepairService ?? new MediaRepairService();
        _openMediaOverride = openMedia;
        _captureService = captureService;
        // Also taken from the procedure service by type test; when it is null, CanRemoveLocal is
        // false for every media item.
        _localRemovalService = procedureService as ILocalMediaRemovalUiService;
        _whatsAppService = whatsAppService;
        _filePickerService = filePickerService;
        _dispatcher = UiDispatchers.CurrentActive();
        if (_captureService is not null)
        {
            // Detached in Dispose; without that the capture service would keep calling back into a
            // disposed page.
            _captureService.StateChanged += OnRemovalCaptureStateChanged;
        }

        // No CanExecute predicate, so searching stays enabled; failures from any command are
        // turned into a status message by ShowError.
        SearchCommand = new AsyncRelayCommand(() => RefreshAsync(), null, ShowError);
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => Details is not null, ShowError);
        DeleteProcedureLocalCommand = new AsyncRelayCommand(DeleteProcedureLocalAsync, CanDeleteProcedureLocal, ShowError);
        OpenCaptureCommand = new RelayCommand(OpenCapture, () => Details is not null);
        // Needs at least one video whose file is available; ReplaceMedia and ReconcileMedia
        // re-raise NotifyCanExecuteChanged because Videos changes do not reach the predicate by
        // themselves.
        OpenVideoEditorCommand = new AsyncRelayCommand(OpenVideoEditorAsync, () => Details is not null && Videos.Any(item => item.FileAvailable), ShowError);
        OpenReportCommand = new AsyncRelayCommand(OpenReportAsync, () => Details is not null && _openReport is not null, ShowError);
        ExportWordCommand = new AsyncRelayCommand(() => ExportAsync(ReportExportFormat.Word), () => Details is not null, ShowError);
        ExportPdfCommand = new AsyncRelayCommand(() => ExportAsync(ReportExportFormat.Pdf), () => Details is not null, ShowError);
        OpenFolderCommand = new AsyncRelayCommand(OpenFolderAsync, () => Details is not null, ShowError);
        QueueCloudCommand = new AsyncRelayCommand(QueueCloudAsync, () => false, ShowError);
        // Passes the current selection id as preferred, so a manual refresh keeps the same row
        // when it is still in the results.
        RefreshMediaCommand = new AsyncRelayCommand(() => RefreshAsync(SelectedProcedure?.Id), () => !_disposed, ShowError);
        SendWhatsAppCommand = new AsyncRelayCommand(SendProcedureWhatsAppAsync, () => Details is not null && _whatsAppService is not null && !_disposed, ShowError);
        AbrirLixeiraCommand = new AsyncRelayCommand(AbrirLixeiraAsync, () => _lixeiraService is not null && !_disposed, ShowError);
        AbrirAuditoriaCommand = new RelayCommand(AbrirAuditoria, () => _auditoriaService is not null && !_disposed);
        MoverParaLixeiraCommand = new AsyncRelayCommand(MoverParaLixeiraAsync, () => Details is not null && _lixeiraService is not null && !_disposed, ShowError);
    }

    public ObservableCollection<ProcedureListItemUiModel> Procedures { get; } = new();

    public AsyncRelayCommand SearchCommand { get; }

    public AsyncRelayCommand SaveCommand { get; }

    public AsyncRelayCommand DeleteProcedureLocalCommand { get; }

    public RelayCommand OpenCaptureCommand { get; }

    public AsyncRelayCommand OpenVideoEditorCommand { get; }

    public AsyncRelayCommand OpenReportCommand { get; }

    public AsyncRelayCommand ExportWordCommand { get; }

    public AsyncRelayCommand ExportPdfCommand { get; }

    public AsyncRelayCommand OpenFolderCommand { get; }

    public AsyncRelayCommand QueueCloudCommand { get; }

    public AsyncRelayCommand RefreshMediaCommand { get; }

    public AsyncRelayCommand SendWhatsAppCommand { get; }

    public AsyncRelayCommand AbrirLixeiraCommand { get; }

    public RelayCommand AbrirAuditoriaCommand { get; }

    public AsyncRelayCommand MoverParaLixeiraCommand { get; }

    public bool HasWhatsApp => _whatsAppService is not null;

    private int _lixeiraQuantidade;

    public int LixeiraQuantidade
    {
        get => _lixeiraQuantidade;
        private set
        {
            // SetProperty reports whether the value changed, so LixeiraRotulo is re-announced only
            // when the count really moved.
            if (SetProperty(ref _lixeiraQuantidade, value))
            {
                OnPropertyChanged(nameof(LixeiraRotulo));
            }
        }
    }

    /// <summary>
    /// For a count of 3 the label reads "Lixeira (3)"; for 0 it has no count suffix.
    /// </summary>
    public string LixeiraRotulo => _lixeiraQuantidade > 0
        ? $"Lixeira ({_lixeiraQuantidade})"
        : "Lixeira";

    public bool TemServicosDeGestao => _lixeiraService is not null || _auditoriaService is not null;

    /// <summary>
    /// Does nothing without a LixeiraService; IO and invalid-operation failures reset the counter
    /// to 0, while any other exception propagates to the caller.
    /// </summary>
    public async Task AtualizarContadoresAsync(CancellationToken cancellationToken = default)
    {
        if (_lixeiraService is null)
        {
            return;
        }

        try
        {
            LixeiraQuantidade = await _lixeiraService.ContarAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException)
        {
            LixeiraQuantidade = 0;
        }
    }

    private async Task AbrirLixeiraAsync()
    {
        if (_lixeiraService is null)
        {
            return;
        }

        // The counter and the list refresh below run only after Abrir returns.
        LixeiraWindow.Abrir(Application.Current?.MainWindow, _lixeiraService, _dialogService);

        // O OblaVo continua aberto atras da janela da lixeira: o procedimento apagado de la
        // nao pode reaparecer na lista (nem na contagem ao lado do botao).
        await AtualizarContadoresAsync().ConfigureAwait(true);
        await RefreshAsync().ConfigureAwait(true);
        // Uses the count just refreshed above, so the message and the button label agree.
        StatusMessage = LixeiraQuantidade == 0
            ? "Lixeira vazia. A lista de procedimentos foi atualizada."
            : $"Lixeira com {LixeiraQuantidade} exame(s). A lista de procedimentos foi atualizada.";
    }

    private void AbrirAuditoria()
    {
        if (_auditoriaService is null)
        {
            return;
        }

        // The default folder offered to the Auditoria window is an OblaVo subfolder of the user's
        // Documents folder.
        var pastaPadrao = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "OblaVo");
        AuditoriaWindow.Abrir(Application.Current?.MainWindow, _auditoriaService, _dialogService, pastaPadrao);
    }

    private async Task MoverParaLixeiraAsync()
    {
        // The property pattern captures Details once, so the dialog text and the id passed to the
        // service refer to the same procedure even if the selection changes during the awaits.
        if (_lixeiraService is null || Details is not { } procedimento)
        {
            return;
        }

        if (!_dialogService.Confirm(
                $"Mandar o exame de \"{(string.IsNullOrWhiteSpace(procedimento.PatientName) ? "paciente" : procedimento.PatientName)}\" para a lixeira?\n\nEle sai da lista e fica recuperavel por {LixeiraService.DiasPadrao} dias (Lixeira). Os arquivos de video e imagem NAO sao apagados por aqui.",
                "OblaVo"))
        {
            return;
        }

        // Order matters: move first, then recount, then refresh. If the moved procedure had
        // unsaved clinical edits, ReconcileProcedures keeps them as a detached draft; otherwise
        // the first remaining row becomes selected.
        await _lixeiraService.MoverParaLixeiraAsync(procedimento.Id).ConfigureAwait(true);
        await AtualizarContadoresAsync().ConfigureAwait(true);
        await RefreshAsync().ConfigureAwait(true);
        StatusMessage = $"Exame movido para a lixeira (recuperavel por {LixeiraService.DiasPadrao} dias).";
    }
    public ReportViewModel? ReportPage => _reportPage;

    private int _selectedProcedureTabIndex;

    public int SelectedProcedureTabIndex
    {
        get => _selectedProcedureTabIndex;
        set
        {
            // Only a real change to the Laudo tab index triggers loading; the task is discarded
            // because CarregarLaudoDoProcedimentoAsync reports its outcome through StatusMessage.
            if (SetProperty(ref _selectedProcedureTabIndex, value) && value == AbaLaudoIndex)
            {
                // A aba Laudo traz o laudo do procedimento da linha de baixo, sem tela nova.
                _ = CarregarLaudoDoProcedimentoAsync();
            }
        }
    }

    /// <summary>
    /// Tab index compared both here and in LoadDetailsSafeAsync, so a selection made while this tab
    /// is open also loads the report.
    /// </summary>
    private const int AbaLaudoIndex = 2;

    /// <summary>
    /// Reads Details before awaiting, so the success message names the procedure the load started
    /// with; it returns false, with an explanatory status, when no report page or no selection
    /// exists.
    /// </summary>
    public async Task<bool> CarregarLaudoDoProcedimentoAsync(CancellationToken cancellationToken = default)
    {
        var details = Details;
        if (_reportPage is null)
        {
            StatusMessage = "O laudo nao esta disponivel nesta execucao.";
            return false;
        }

        if (details is null)
        {
            StatusMessage = "Escolha um procedimento para escrever o laudo.";
            return false;
        }

        try
        {
            var carregado = await _reportPage.CarregarProcedimentoAsync(details.Id, cancellationToken)
                .ConfigureAwait(true);
            // A blank patient name is replaced by the word "paciente", so the message never shows
            // empty quotes.
            StatusMessage = carregado
                ? $"Laudo de {(string.IsNullOrWhiteSpace(details.PatientName) ? "paciente" : details.PatientName.Trim())} carregado na aba Laudo."
                : "Nao foi possivel carregar o laudo deste procedimento.";
            return carregado;
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException)
        {
            StatusMessage = $"Nao foi possivel carregar o laudo: {exception.Message}";
            return false;
        }
    }

    public IReadOnlyList<string> SexOptions { get; } = ["M", "F"];

    public IReadOnlyList<string> ProcedureTypes { get; } = ["Cirurgia", "Exame", "Consulta", "Outros"];

    public ObservableCollection<MediaPresentationUiModel> Images { get; } = new();

    public ObservableCollection<MediaPresentationUiModel> Videos { get; } = new();

    /// <summary>
    /// Holds the 12 newest items across images and videos, sharing instances with Images and Videos
    /// rather than copying them.
    /// </summary>
    public ObservableCollection<MediaPresentationUiModel> RecentMedia { get; } = new();

    public string ImageTabTitle => $"Imagens ({Images.Count})";

    public string VideoTabTitle => $"Vídeos ({Videos.Count})";

    public string RecentMediaSummary
    {
        get
        {
            if (Images.Count + Videos.Count == 0)
            {
                return "Nenhuma imagem ou vídeo disponível nesta listagem local.";
            }

            // Only assets that exist with a known non-negative size count: an existing 1000-byte
            // image, a video with null size and a missing 500-byte image give 1000 bytes.
            var totalLocalBytes = Images
                .Concat(Videos)
                .Where(item => item.Asset.Exists && item.Asset.FileSizeBytes is >= 0)
                .Sum(item => item.Asset.FileSizeBytes!.Value);
            return $"{Images.Count} imagem(ns) · {Videos.Count} vídeo(s) nesta listagem local. Tamanho local visível: {FileSizeText.Format(totalLocalBytes)}. Miniaturas carregadas ao exibir cada item.";
        }
    }

    public string ImageEmptyStateText => "Nenhuma imagem disponível nesta listagem local.";

    public string VideoEmptyStateText => "Nenhum vídeo disponível nesta listagem local.";

    /// <summary>
    /// True only when at least one file was deleted and confirmations cover every deletion: Deleted
    /// 2 with Confirmed 3 is true, Deleted 2 with Confirmed 1 is false, Deleted 0 is false.
    /// </summary>
    public bool HasConfirmedLocalRemovals =>
        Details?.UploadQueue is { Deleted: > 0 } queue && queue.Confirmed >= queue.Deleted;

    /// <summary>
    /// The null-forgiving access relies on HasConfirmedLocalRemovals having just matched a non-null
    /// Details.
    /// </summary>
    public string ConfirmedLocalRemovalNotice => HasConfirmedLocalRemovals
        ? $"{Details!.UploadQueue.Deleted} arquivo(s) tiveram transferência verificada e cópia local removida."
        : string.Empty;

    public string SearchText
    {
        get => _searchText;
        set => SetProperty(ref _searchText, value);
    }

    public ProcedureListItemUiModel? SelectedProcedure
    {
        get => _selectedProcedure;
        // Bindings route through SelectProcedure without forcing a reload, so re-assigning the
        // same row is cheap.
        set => SelectProcedure(value, forceReloadIfStale: false);
    }

    /// <summary>
    /// Used when the user picks a row explicitly; it forces a reload if that row is already
    /// selected but Details still shows another procedure and no load is pending.
    /// </summary>
    public void SelectProcedureFromList(ProcedureListItemUiModel? procedure)
        => SelectProcedure(procedure, forceReloadIfStale: true);

    public ProcedureDetailsUiModel? Details
    {
        get => _details;
        private set
        {
            // Runs only on a real change: the clinical baseline is reset to the new values, so
            // HasUnsavedClinicalChanges measures edits from this point, and the media collections
            // are rebuilt or cleared for null.
            if (SetProperty(ref _details, value))
            {
                _clinicalBaseline = value is null ? null : ClinicalValues(value);
                ReplaceMedia(value);
                OnPropertyChanged(nameof(HasSelection));
                RefreshCommands();
            }
        }
    }

    public bool HasSelection => Details is not null;

    /// <summary>
    /// Set when the selected procedure vanished from the list while holding unsaved clinical edits;
    /// Details then stays loaded with no matching row until the user saves, reselects it or
    /// discards.
    /// </summary>
    private bool _detachedClinicalDraft;

    public bool HasDetachedClinicalDraft => _detachedClinicalDraft;

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (SetProperty(ref _statusMessage, value))
            {
                // Every status change is also written to the log under the "Histórico" category.
                OblaVoLog.Info("Histórico", value);
            }
        }
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    /// <summary>
    /// The first foreground search runs before the monitor starts, so the loop's first tick sees an
    /// initialized list; the guard in StartUploadStatusMonitor prevents a second loop on repeated
    /// calls.
    /// </summary>
    public async Task InitializeAsync()
    {
        await RefreshAsync().ConfigureAwait(true);
        StartUploadStatusMonitor();
    }

    public Task RefreshAsync(long? preferredProcedureId = null) => SearchAsync(preferredProcedureId, isBackground: false);

    public Task RefreshLiveHistoryAsync() => SearchAsync(preferredProcedureId: null, isBackground: true);

    private async Task SearchAsync(long? preferredProcedureId, bool isBackground)
    {
        // Foreground searches always proceed and supersede the running one; background searches
        // yield to any search in flight and to a local deletion.
        if (_disposed || (isBackground && (_searchCancellation is not null || _removingLocal)))
        {
            return;
        }

        // The new source is stored before the old one is cancelled, so the old search's finally
        // block sees it is no longer current and leaves _searchCancellation and IsLoading alone.
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var previousCancellation = _searchCancellation;
        _searchCancellation = cancellation;
        previousCancellation?.Cancel();
        var version = Interlocked.Increment(ref _searchVersion);
        // Captured so the code can tell later whether the user started a new selection while this
        // search was running.
        var detailsVersion = Volatile.Read(in _detailsLoadVersion);
        var searchText = SearchText.Trim();
        if (!isBackground)
        {
            IsLoading = true;
        }

        try
        {
            // Background searches run the query on the thread pool; ConfigureAwait(true) brings
            // the continuation back to the UI context before the observable collections are
            // touched.
            var snapshot = isBackground
                ? await Task.Run(() => _procedureService.SearchAsync(searchText, cancellation.Token), cancellation.Token).ConfigureAwait(true)
                : await _procedureService.SearchAsync(searchText, cancellation.Token).ConfigureAwait(true);
            if (!IsCurrentSearch(version, cancellation.Token))
            {
                return;
            }

            // If a selection load started during the search, the user's current choice wins over
            // preferredProcedureId: RefreshAsync(5) with a click on row 7 mid-search keeps 7.
            var stillSelected = detailsVersion != Volatile.Read(in _detailsLoadVersion)
                ? SelectedProcedure?.Id
                : preferredProcedureId ?? SelectedProcedure?.Id;
            ReconcileProcedures(snapshot, stillSelected);
            // Foreground searches always publish the count; background ones only when the status
            // still shows the previous count; neither does so while a detached draft message must
            // stay visible.
            if (!_detachedClinicalDraft && (!isBackground || StatusMessage == _procedureCountStatus))
            {
                _procedureCountStatus = Procedures.Count == 0
                    ? "Nenhum procedimento encontrado."
                    : $"{Procedures.Count} procedimento(s) encontrado(s).";
                StatusMessage = _procedureCountStatus;
            }

            // With no details yet, the search waits for the pending selection load so callers of
            // RefreshAsync see a finished selection.
            if (Details is null)
            {
                await _detailsLoadTask.ConfigureAwait(true);
                return;
            }

            // A second fetch refreshes the selected procedure's media and upload state, captured
            // with the selection version it belongs to.
            var selectedId = Details.Id;
            var selectionVersion = Volatile.Read(in _detailsLoadVersion);
            var loaded = isBackground
                ? await Task.Run(() => _procedureService.GetByIdAsync(selectedId, cancellation.Token), cancellation.Token).ConfigureAwait(true)
                : await _procedureService.GetByIdAsync(selectedId, cancellation.Token).ConfigureAwait(true);
            // The fresh data is applied only if this search is still current, no new selection
            // load started, Details still has the same id, and that id is either still selected or
            // held as a detached draft.
            if (IsCurrentSearch(version, cancellation.Token) && selectionVersion == Volatile.Read(in _detailsLoadVersion) && Details?.Id == selectedId && (SelectedProcedure?.Id == selectedId || _detachedClinicalDraft))
            {
                if (loaded is not null && loaded.Id == selectedId)
                {
                    // Merges only media and upload fields, so clinical fields being edited are not
                    // overwritten by the live refresh.
                    ApplyMediaSnapshot(loaded);
                }
                else if (loaded is not null)
                {
                    StatusMessage = "O histórico retornou um procedimento diferente do selecionado; a resposta foi descartada.";
                }
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Search superseded by a newer request or page shutdown.
        }
        finally
        {
            // Only the search still registered as current clears the marker and hides the loading
            // indicator; a superseded search leaves both to its successor.
            if (ReferenceEquals(_searchCancellation, cancellation))
            {
                _searchCancellation = null;
                if (!isBackground)
                {
                    IsLoading = false;
                }
            }

            // Each search disposes its own linked source, whether it completed, was superseded or
            // failed.
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// A search stays current only while the page is alive, its token is not cancelled and no newer
    /// search has bumped the version.
    /// </summary>
    private bool IsCurrentSearch(long version, CancellationToken token)
        => !_disposed && !token.IsCancellationRequested && version == Volatile.Read(in _searchVersion);

    /// <summary>
    /// Duplicate ids keep their first row; an existing row object is reused when its displayed
    /// fields match, so the view keeps item containers and selection, and only its upload queue is
    /// refreshed.
    /// </summary>
    private void ReconcileProcedures(IReadOnlyList<ProcedureListItemUiModel> snapshot, long? preferredId)
    {
        var currentSelectedId = SelectedProcedure?.Id;
        var canonical = new List<ProcedureListItemUiModel>(snapshot.Count);
        foreach (var row in snapshot.GroupBy(item => item.Id).Select(group => group.First()))
        {
            var existing = Procedures.FirstOrDefault(item => item.Id == row.Id);
            if (existing is not null && SameProcedureRow(existing, row))
            {
                existing.UploadQueue = row.UploadQueue;
                canonical.Add(existing);
            }
            else
            {
                canonical.Add(row);
            }
        }

        // The selected procedure vanished from the results while holding unsaved clinical edits,
        // so the panel switches to a detached draft instead of dropping the edits.
        if (currentSelectedId.HasValue && !canonical.Any(item => item.Id == currentSelectedId.Value) && HasUnsavedClinicalChanges)
        {
            _detachedClinicalDraft = true;
            OnPropertyChanged(nameof(HasDetachedClinicalDraft));
            StatusMessage = "O procedimento saiu da lista. As alterações clínicas continuam neste painel, sem seleção de outro paciente. Use Salvar para preservá-las.";
        }

        // While the collection is moved, inserted and trimmed, any SelectedProcedure write coming
        // from the bound list is ignored by SelectProcedure.
        _reconcilingProcedures = true;
        try
        {
            SynchronizeCollection(Procedures, canonical);
        }
        finally
        {
            _reconcilingProcedures = false;
        }

        // A detached draft reattaches when its procedure reappears, because SetSelection clears
        // the flag when the ids match; otherwise the selection is cleared but Details is kept.
        if (_detachedClinicalDraft)
        {
            var current = canonical.FirstOrDefault(item => item.Id == Details?.Id);
            if (current is null)
            {
                SetSelection(null, preserveClinicalDraft: true);
            }
            else
            {
                SetSelection(current);
            }
        }
        else
        {
            // The preferred id wins when present; if it is missing the first row is selected, and
            // an empty list yields null, which clears Details.
            var wanted = preferredId ?? Procedures.FirstOrDefault()?.Id;
            SetSelection(Procedures.FirstOrDefault(item => item.Id == wanted) ?? Procedures.FirstOrDefault());
        }

        // Raised unconditionally so the view resynchronizes its selection even when the row
        // reference did not change.
        OnPropertyChanged(nameof(SelectedProcedure));
    }

    /// <summary>
    /// UploadQueue is deliberately left out because ReconcileProcedures copies it onto reused rows;
    /// any other field difference replaces the row object.
    /// </summary>
    private static bool SameProcedureRow(ProcedureListItemUiModel first, ProcedureListItemUiModel second)
        => first.Id == second.Id && first.PatientName == second.PatientName && first.ProcedureDate == second.ProcedureDate
           && first.ProcedureName == second.ProcedureName && first.Crm == second.Crm && first.Status == second.Status
           && first.ImageCount == second.ImageCount && first.VideoCount == second.VideoCount;

    private void SelectProcedure(ProcedureListItemUiModel? value, bool forceReloadIfStale)
    {
        if (_reconcilingProcedures)
        {
            return;
        }

        // Maps the incoming row to the instance actually in Procedures by id, or null when that id
        // is not listed.
        var currentSelection = value is null ? null : Procedures.FirstOrDefault(item => item.Id == value.Id);
        // The confirmation appears only when a detached draft with unsaved edits would be replaced
        // by a different row; declining re-raises SelectedProcedure so the view snaps back to the
        // previous selection.
        if (_detachedClinicalDraft
            && HasUnsavedClinicalChanges
            && currentSelection?.Id != Details?.Id
            && !ReferenceEquals(currentSelection, _selectedProcedure)
            && !_dialogService.Confirm("Há alterações clínicas não salvas no procedimento que saiu da lista. Use Salvar para preservá-las. Deseja descartá-las e selecionar outro procedimento?", "Alterações clínicas não salvas"))
        {
            OnPropertyChanged(nameof(SelectedProcedure));
            return;
        }

        // Example: row 7 is selected, Details shows 5 after a failed or superseded load, and no
        // load is pending; clicking row 7 again forces a reload.
        var staleWhileStillSelected = forceReloadIfStale
            && currentSelection is not null
            && Details?.Id != currentSelection.Id
            && _detailsLoadTask.IsCompleted;
        SetSelection(currentSelection, forceReload: staleWhileStillSelected);
    }

    /// <summary>
    /// Central selection step: it updates the backing field and, unless skipped, cancels the
    /// previous detail load, clears Details and starts loading the new id.
    /// </summary>
    private void SetSelection(ProcedureListItemUiModel? value, bool preserveClinicalDraft = false, bool forceReload = false)
    {
        var previousId = _selectedProcedure?.Id;
        var selectionChanged = !ReferenceEquals(_selectedProcedure, value);
        _selectedProcedure = value;
        if (selectionChanged)
        {
            OnPropertyChanged(nameof(SelectedProcedure));
        }

        // Keeps Details, and with it the detached draft, untouched while the row selection is
        // cleared.
        if (preserveClinicalDraft)
        {
            return;
        }

        // Reselecting the detached procedure's id simply reattaches the draft; no reload happens,
        // so the edits survive.
        if (_detachedClinicalDraft && value?.Id == Details?.Id)
        {
            _detachedClinicalDraft = false;
            OnPropertyChanged(nameof(HasDetachedClinicalDraft));
            return;
        }

        // The reload is skipped when the id is unchanged and either Details already matches or a
        // load is still running; for a null selection it is skipped once Details is already null.
        if (!forceReload && previousId == value?.Id && (value is null ? Details is null : Details?.Id == value.Id || !_detailsLoadTask.IsCompleted))
        {
            return;
        }

        _detachedClinicalDraft = false;
        OnPropertyChanged(nameof(HasDetachedClinicalDraft));

        // The version is bumped before cancelling, so a load that finishes between these steps
        // still fails its version check.
        var loadVersion = Interlocked.Increment(ref _detailsLoadVersion);
        _detailsCancellation?.Cancel();
        Details = null;
        // A null selection resolves immediately, so searches awaiting _detailsLoadTask never wait
        // for nothing.
        _detailsLoadTask = value is null ? Task.CompletedTask : LoadDetailsSafeAsync(value.Id, loadVersion);
    }

    /// <summary>
    /// Exceptions are handled inside, so callers can hold or discard the task without observing
    /// failures.
    /// </summary>
    private async Task LoadDetailsSafeAsync(long procedureId, long loadVersion)
    {
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // Registered so the next SetSelection or Dispose can cancel this particular load.
        _detailsCancellation = cancellation;
        try
        {
            IsLoading = true;
            var loaded = await _procedureService.GetByIdAsync(procedureId, cancellation.Token).ConfigureAwait(true);
            // The result is dropped if the page was disposed, this load was cancelled or
            // superseded, or the row for this id is no longer selected.
            if (_disposed || cancellation.IsCancellationRequested || loadVersion != Volatile.Read(in _detailsLoadVersion) || SelectedProcedure?.Id != procedureId)
            {
                return;
            }

            // A response for another id is rejected with a status message instead of showing
            // another patient's data.
            if (loaded is not null && loaded.Id != procedureId)
            {
                StatusMessage = "O histórico retornou um procedimento diferente do selecionado; a resposta foi descartada.";
                return;
            }

            Details = loaded;
            // When the selection changes while the Laudo tab is open, the report of the newly
            // loaded procedure is loaded too.
            if (loaded is not null && SelectedProcedureTabIndex == AbaLaudoIndex)
            {
                // A seleção mudou com a aba Laudo já aberta: carrega o laudo do novo procedimento.
                _ = CarregarLaudoDoProcedimentoAsync();
            }

            // A null result means the service found nothing for this id; Details stays null and
            // the user is told.
            if (loaded is null)
            {
                StatusMessage = "O procedimento selecionado não pôde ser carregado.";
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Errors from superseded loads are silent; only the latest load may report a failure.
            if (!_disposed && loadVersion == Volatile.Read(in _detailsLoadVersion))
            {
                ShowError(exception);
            }
        }
        finally
        {
            if (ReferenceEquals(_detailsCancellation, cancellation))
            {
                _detailsCancellation = null;
            }

            // Only the latest load clears IsLoading, so an older load finishing cannot hide the
            // indicator of a newer one.
            if (loadVersion == Volatile.Read(in _detailsLoadVersion))
            {
                IsLoading = false;
            }

            cancellation.Dispose();
        }
    }


    private CancellationTokenSource? _uploadStatusMonitor;

    /// <summary>
    /// One loop at most: the source is stored before the loop starts, and a second call finds it
    /// and returns.
    /// </summary>
    private void StartUploadStatusMonitor()
    {
        if (_disposed || _uploadStatusMonitor is not null)
        {
            return;
        }

        var source = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _uploadStatusMonitor = source;
        _ = MonitorUploadStatusAsync(source.Token);
    }

    private void StopUploadStatusMonitor()
    {
        // Interlocked.Exchange hands the source to only one caller, so it is cancelled and
        // disposed at most once.
        var source = Interlocked.Exchange(ref _uploadStatusMonitor, null);
        source?.Cancel();
        source?.Dispose();
    }

    /// <summary>
    /// Polls every 2 seconds. With a change monitor it refreshes only when the catalog version
    /// changes or 30 seconds pass; without one it refreshes on every tick.
    /// </summary>
    private async Task MonitorUploadStatusAsync(CancellationToken cancellationToken)
    {
        var changes = (_procedureService as IProcedureCatalogChangeSource)?.CreateCatalogChangeMonitor();
        try
        {
            var lastSeenVersion = default(long?);
            var lastFullRefreshTimestamp = Stopwatch.GetTimestamp();
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // The delay comes first, so the first check happens 2 seconds after
                    // InitializeAsync's own refresh.
                    await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(true);
                    // A tick is skipped entirely while a search or local deletion is in progress,
                    // and the same check is repeated after the version query.
                    if (_searchCancellation is not null || _removingLocal)
                    {
                        continue;
                    }
                    if (changes is not null)
                    {
                        var version = await Task.Run(
                            () => changes.GetVersionAsync(cancellationToken),
                            cancellationToken).ConfigureAwait(true);
                        if (_searchCancellation is not null || _removingLocal)
                        {
                            continue;
                        }
                        // With the version unchanged and 12 seconds elapsed the tick is skipped;
                        // after 30 seconds a full refresh runs anyway.
                        var catalogChanged = version != lastSeenVersion;
                        var elapsedSinceFullRefresh = (Stopwatch.GetTimestamp() - lastFullRefreshTimestamp)
                                                      / (double)Stopwatch.Frequency;
                        if (!catalogChanged && elapsedSinceFullRefresh < 30)
                        {
                            continue;
                        }

                        // Predicts the version the background search will take if it really runs;
                        // when that search is skipped or superseded the counters differ,
                        // lastSeenVersion stays old and the next tick tries again.
                        var versionAtRefresh = Volatile.Read(in _searchVersion) + 1;
                        await RefreshLiveHistoryAsync().ConfigureAwait(true);
                        if (!_disposed
                            && _searchCancellation is null
                            && versionAtRefresh == Volatile.Read(in _searchVersion))
                        {
                            lastSeenVersion = version;
                            lastFullRefreshTimestamp = Stopwatch.GetTimestamp();
                        }
                    }
                    else
                    {
                        // Without a change monitor, each tick that reaches this branch runs a
                        // background refresh.
                        var versionAtRefresh = Volatile.Read(in _searchVersion) + 1;
                        await RefreshLiveHistoryAsync().ConfigureAwait(true);
                        lastSeenVersion = versionAtRefresh;
                        lastFullRefreshTimestamp = Stopwatch.GetTimestamp();
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                catch
                {
                    if (!_disposed && !cancellationToken.IsCancellationRequested && !_detachedClinicalDraft)
                    {
                        StatusMessage = "Não foi possível atualizar o histórico. A atualização será tentada novamente; nenhum arquivo foi alterado.";
                    }
                }
            }
        }
        finally
        {
            // The change monitor belongs to this loop and is disposed when it ends, whether by
            // cancellation or by disposal of the page.
            changes?.Dispose();
        }
    }

    /// <summary>
    /// Applies a fresh snapshot to the loaded Details in place, rather than replacing it, so
    /// bindings and clinical edits stay attached.
    /// </summary>
    private void ApplyMediaSnapshot(ProcedureDetailsUiModel snapshot)
    {
        if (Details is null || Details.Id != snapshot.Id)
        {
            return;
        }

        Details.ApplyMediaSnapshot(snapshot.Images, snapshot.Videos);
        Details.UploadQueue = snapshot.UploadQueue;
        Details.UploadStatus = snapshot.UploadStatus;
        // The list row gets the same queue object so the row and the panel show the same upload
        // state.
        if (SelectedProcedure?.Id == snapshot.Id)
        {
            SelectedProcedure.UploadQueue = snapshot.UploadQueue;
        }

        ReconcileMedia(snapshot);
    }

    /// <summary>
    /// Snapshot of the clinical field values as loaded or last saved; null whenever Details is
    /// null.
    /// </summary>
    private object?[]? _clinicalBaseline;
    private bool _reconcilingProcedures;

    /// <summary>
    /// Compares field by field in a fixed order with default equality of each boxed value; any
    /// edit, even one reverted to an equal value later, is judged by the current value only.
    /// </summary>
    private bool HasUnsavedClinicalChanges
        => Details is not null && _clinicalBaseline is not null && !ClinicalValues(Details).SequenceEqual(_clinicalBaseline);

    /// <summary>
    /// Order must stay fixed because baselines are compared positionally; these 19 fields are the
    /// ones that count as clinical edits, so Phone changes, for example, do not.
    /// </summary>
    private static object?[] ClinicalValues(ProcedureDetailsUiModel value) =>
    [
        value.ProcedureDate, value.PatientName, value.Email, value.BirthDate, value.Sex, value.Height, value.Weight, value.Age,
        value.BloodPressure, value.BodyMassIndex, value.HealthPlan, value.PatientCode, value.ProcedureType, value.ProcedureName,
        value.Crm, value.Location, value.ReportCode, value.AttendanceCode, value.Observations
    ];

    /// <summary>
    /// Makes target match desired by reference with moves, inserts and trailing removals, keeping
    /// surviving items in place. Example: [A,B,C] to [C,A] moves C to front giving [C,A,B], then
    /// trims B.
    /// </summary>
    private static void SynchronizeCollection<T>(ObservableCollection<T> target, IReadOnlyList<T> desired) where T : class
    {
        for (var targetIndex = 0; targetIndex < desired.Count; targetIndex++)
        {
            if (targetIndex >= target.Count || !ReferenceEquals(target[targetIndex], desired[targetIndex]))
            {
                var existingIndex = -1;
                for (var probe = targetIndex + 1; probe < target.Count; probe++)
                {
                    if (ReferenceEquals(target[probe], desired[targetIndex]))
                    {
                        existingIndex = probe;
                        break;
                    }
                }

                if (existingIndex >= 0)
                {
                    target.Move(existingIndex, targetIndex);
                }
                else
                {
                    target.Insert(targetIndex, desired[targetIndex]);
                }
            }
        }

        while (target.Count > desired.Count)
        {
            target.RemoveAt(target.Count - 1);
        }
    }

    /// <summary>
    /// Saves Details as edited; the e-mail check only requires an '@' when the field is not blank.
    /// </summary>
    private async Task SaveAsync()
    {
        if (Details is null)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(Details.Email)
            && !Details.Email.Contains('@', StringComparison.Ordinal))
        {
            StatusMessage = "Informe um e-mail válido ou deixe o campo vazio.";
            return;
        }

        // Instance and values are captured before the await, so the baseline reflects what was
        // sent even if the user types during the save.
        var saving = Details;
        var savedValues = ClinicalValues(saving);
        await _procedureService.UpdateAsync(saving, _lifetime.Token).ConfigureAwait(true);
        // If the selection changed during the save, the new Details keeps its own baseline and the
        // save is reported no further.
        if (!ReferenceEquals(Details, saving))
        {
            return;
        }

        _clinicalBaseline = savedValues;
        StatusMessage = "Alterações salvas com sucesso.";
        // Once a detached draft is saved, the panel reattaches to the first listed row and waits
        // for that load to finish.
        if (_detachedClinicalDraft && !HasUnsavedClinicalChanges)
        {
            _detachedClinicalDraft = false;
            OnPropertyChanged(nameof(HasDetachedClinicalDraft));
            SetSelection(Procedures.FirstOrDefault());
            await _detailsLoadTask.ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Whole-procedure deletion needs a selected row matching Details, a capture service that is an
    /// ICaptureLocalOperationGate, no recording operation in its current state, and no deletion
    /// already running.
    /// </summary>
    private bool CanDeleteProcedureLocal() => !_disposed && !_removingLocal
        && Details is not null
        && SelectedProcedure?.Id == Details.Id
        && _captureService is ICaptureLocalOperationGate
        && !RecordingEvidencePolicy.IsRecordingOperation(_captureService.CurrentState);

    /// <summary>
    /// Inspects first, confirms with the counts the inspection returned, deletes through the
    /// capture gate, and then refreshes; _removingLocal covers the whole sequence.
    /// </summary>
    public async Task DeleteProcedureLocalAsync()
    {
        if (!CanDeleteProcedureLocal())
        {
            return;
        }

        var procedure = Details!;
        // Setting the flag before the first await pauses background refreshes and disables other
        // removals for the whole operation.
        _removingLocal = true;
        NotifyRemovalAvailability();
        try
        {
            var preview = await _procedureService
                .InspectLocalDeletionAsync(procedure.Id, _lifetime.Token)
                .ConfigureAwait(true);
            // After the inspection, the same procedure must still be both loaded and selected, or
            // the deletion is abandoned silently.
            if (_disposed || Details?.Id != procedure.Id || SelectedProcedure?.Id != procedure.Id)
            {
                return;
            }

            if (!preview.Allowed)
            {
                StatusMessage = preview.Reason;
                return;
            }

            // Procedures allowed only because the cloud queue is unconfigured get the inspection's
            // reason shown at the top of the dialog.
            var unconfiguredQueueWarning = preview.AllowUnconfiguredCloudQueue
                ? preview.Reason + "\n\n"
                : string.Empty;
            if (!_dialogService.Confirm(
                    $"Excluir do computador as mídias de “{procedure.PatientName}” (procedimento {procedure.Id})?\n\n"
                    + unconfiguredQueueWarning
                    + $"{preview.LocalFiles} arquivo(s) local(is) serão apagados definitivamente, sem Lixeira nem Recuperação. "
                    + $"{preview.MissingFiles} registro(s) de arquivo já ausente também sairão da lista local.\n\n"
                    + $"{preview.UnconfirmedFiles} mídia(s) não têm envio confirmado pela fila atual: esta pode ser sua única cópia. "
                    + "Nenhum arquivo da nuvem será removido. A disponibilidade atual no portal não é verificada por esta ação.\n\n"
                    + "O procedimento, suas mídias e sua fila local sairão do banco deste computador; relatórios e outros arquivos avulsos não serão excluídos. "
                    + (HasUnsavedClinicalChanges ? "As alterações clínicas ainda não salvas neste painel serão descartadas. " : string.Empty)
                    + "\n\nConfirmar a exclusão local definitiva?",
                    "Excluir somente do computador"))
            {
                StatusMessage = "Exclusão cancelada. Os arquivos locais e a nuvem foram preservados.";
                return;
            }

            // Previews of every listed media item are cancelled before any file is deleted.
            foreach (var media in Images.Concat(Videos))
            {
                media.CancelPreview();
            }
            // The cast matches the type test in CanDeleteProcedureLocal; the gate runs the
            // deletion when capture is idle, with the preview from the inspection.
            var result = await ((ICaptureLocalOperationGate)_captureService!)
                .RunWhenCaptureIdleAsync(
                    token => _procedureService.DeleteLocalAsync(preview, token),
                    _lifetime.Token)
                .ConfigureAwait(true);
            // Clearing Details first makes HasUnsavedClinicalChanges false, so the refresh selects
            // the first remaining row instead of keeping a detached draft for the deleted
            // procedure.
            if (Details?.Id == procedure.Id)
            {
                Details = null;
            }
            await RefreshAsync(SelectedProcedure?.Id).ConfigureAwait(true);
            StatusMessage = $"{result.FilesDeleted} arquivo(s) excluído(s) definitivamente deste computador; "
                + $"{result.AlreadyAbsent} já ausente(s). O procedimento saiu da lista e do banco local. "
                + "Nada foi apagado da nuvem.";
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or ArgumentException or UnauthorizedAccessException or NotSupportedException or DbException)
        {
            var message = "A exclusão local não foi concluída: " + exception.Message
                + " Arquivos já excluídos não podem ser recuperados. Os demais permanecem; atualize a lista e tente novamente. A nuvem não foi alterada.";
            try
            {
                await RefreshAsync(SelectedProcedure?.Id).ConfigureAwait(true);
            }
            catch (Exception refreshException) when (refreshException is IOException or InvalidOperationException or DbException)
            {
                // Preserve the deletion failure; the operator can refresh later.
            }
            StatusMessage = message;
        }
        finally
        {
            // Always released, so background refresh and removal buttons return after success,
            // cancellation or failure.
            _removingLocal = false;
            NotifyRemovalAvailability();
        }
    }

    private void OpenCapture()
    {
        if (Details is not null)
        {
            _openCapture(Details.Id, Details.PatientName, Details.ProcedureName);
        }
    }

    private async Task OpenReportAsync()
    {
        if (Details is null || _openReport is null)
        {
            StatusMessage = "Laudo indisponível neste contexto.";
            return;
        }

        await _openReport(Details.Id).ConfigureAwait(true);
    }

    private async Task OpenVideoEditorAsync()
    {
        if (Details is null)
        {
            return;
        }

        if (_openVideoEditor is null)
        {
            StatusMessage = "Editor de vídeo indisponível neste contexto.";
            return;
        }

        if (!Videos.Any(item => item.FileAvailable))
        {
            StatusMessage = "Este procedimento não tem vídeo local disponível para editar.";
            return;
        }

        // Uses no cancellation token, so disposing the page does not interrupt resolving the
        // folder.
        var folder = await _procedureService.GetMediaFolderAsync(Details.Id, CancellationToken.None).ConfigureAwait(true);
        await _openVideoEditor(Details, folder, null).ConfigureAwait(true);
        StatusMessage = "Vídeos do procedimento enviados ao editor.";
    }

    private async Task OpenSingleVideoEditorAsync(MediaPresentationUiModel media)
    {
        if (Details is null || _openVideoEditor is null)
        {
            StatusMessage = "Editor de vídeo indisponível neste contexto.";
            return;
        }

        // A single video needs a file path and an available file; images are rejected here too.
        if (!media.IsVideo || !media.FileAvailable || string.IsNullOrWhiteSpace(media.Asset.FilePath))
        {
            StatusMessage = "Este vídeo local não está disponível para editar.";
            return;
        }

        var folder = await _procedureService.GetMediaFolderAsync(Details.Id, CancellationToken.None).ConfigureAwait(true);
        await _openVideoEditor(Details, folder, [media.Asset]).ConfigureAwait(true);
        StatusMessage = "Vídeo selecionado enviado ao editor.";
    }

    private async Task ExportAsync(ReportExportFormat format)
    {
        if (Details is null)
        {
            return;
        }

        // A blank path or a missing file leads to the status message; an existing file is opened
        // by its shell-associated application.
        var exported = await _procedureService.ExportReportAsync(Details.Id, format, CancellationToken.None).ConfigureAwait(true);
        if (!string.IsNullOrWhiteSpace(exported) && File.Exists(exported))
        {
            Process.Start(new ProcessStartInfo(exported) { UseShellExecute = true });
        }
        else
        {
            StatusMessage = "O gerador de relatórios ainda não está conectado.";
        }
    }

    private async Task OpenFolderAsync()
    {
        if (Details is null)
        {
            return;
        }

        var folder = await _procedureService.GetMediaFolderAsync(Details.Id, CancellationToken.None).ConfigureAwait(true);
        // Opens the folder through the shell only when the service returns an existing directory.
        if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
        {
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }
        else
        {
            StatusMessage = "A pasta deste procedimento ainda não está disponível.";
        }
    }

    private Task QueueCloudAsync()
    {
        StatusMessage = "Upload indisponível nesta versão. Nenhum arquivo foi enviado.";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Cancels previews of the items being discarded, then rebuilds both lists newest first, ties
    /// broken by higher id, and derives RecentMedia from the new instances.
    /// </summary>
    private void ReplaceMedia(ProcedureDetailsUiModel? details)
    {
        foreach (var media in Images.Concat(Videos))
        {
            media.CancelPreview();
        }

        Images.Clear();
        Videos.Clear();
        RecentMedia.Clear();
        if (details is not null)
        {
            foreach (var asset in details.Images.OrderByDescending(item => item.CreatedAt).ThenByDescending(item => item.Id))
            {
                Images.Add(CreateMediaPresentation(asset));
            }

            foreach (var asset in details.Videos.OrderByDescending(item => item.CreatedAt).ThenByDescending(item => item.Id))
            {
                Videos.Add(CreateMediaPresentation(asset));
            }

            // Recent media is the 12 newest of the combined lists, in the same order as the
            // individual lists.
            foreach (var asset in Images.Concat(Videos)
                         .OrderByDescending(item => item.Asset.CreatedAt)
                         .ThenByDescending(item => item.Asset.Id)
                         .Take(12))
            {
                RecentMedia.Add(asset);
            }
        }

        // Tab titles, summary and removal notice are computed properties and must be re-announced
        // after every rebuild.
        OnPropertyChanged(nameof(ImageTabTitle));
        OnPropertyChanged(nameof(VideoTabTitle));
        OnPropertyChanged(nameof(RecentMediaSummary));
        OnPropertyChanged(nameof(HasConfirmedLocalRemovals));
        OnPropertyChanged(nameof(ConfirmedLocalRemovalNotice));
        OpenVideoEditorCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// In-place counterpart of ReplaceMedia used by refreshes: unchanged items keep their
    /// presentation objects, so loaded thumbnails are not thrown away.
    /// </summary>
    private void ReconcileMedia(ProcedureDetailsUiModel snapshot)
    {
        SynchronizeMedia(Images, snapshot.Images);
        SynchronizeMedia(Videos, snapshot.Videos);
        var recent = Images.Concat(Videos)
            .OrderByDescending(item => item.Asset.CreatedAt)
            .ThenByDescending(item => item.Asset.Id)
            .Take(12)
            .ToArray();
        SynchronizeCollection(RecentMedia, recent);
        OnPropertyChanged(nameof(ImageTabTitle));
        OnPropertyChanged(nameof(VideoTabTitle));
        OnPropertyChanged(nameof(RecentMediaSummary));
        OnPropertyChanged(nameof(HasConfirmedLocalRemovals));
        OnPropertyChanged(nameof(ConfirmedLocalRemovalNotice));
        OpenVideoEditorCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// An asset is reused only when its id and every compared field are unchanged; anything else
    /// gets a new presentation, and items no longer wanted have their previews cancelled.
    /// </summary>
    private void SynchronizeMedia(
        ObservableCollection<MediaPresentationUiModel> target,
        IReadOnlyList<MediaAssetUiModel> assets)
    {
        var desired = new List<MediaPresentationUiModel>();
        foreach (var asset in assets.OrderByDescending(item => item.CreatedAt).ThenByDescending(item => item.Id))
        {
            var existing = target.FirstOrDefault(item => item.Asset.Id == asset.Id && SameMediaContent(item.Asset, asset));
            if (existing is null)
            {
                existing = CreateMediaPresentation(asset);
            }
            else
            {
                existing.ApplyTransfer(asset.Transfer);
                // The presentation can be marked missing by OpenMediaAsync while the asset's
                // Exists is unchanged, so availability is resynced here, keeping the thumbnail
                // only when the file exists.
                if (existing.FileAvailable != asset.Exists)
                {
                    existing.ApplyPreview(asset.Exists ? existing.Thumbnail : null, asset.Exists, asset.Exists ? existing.PreviewStatus : "Arquivo não encontrado neste computador.");
                }
            }

            desired.Add(existing);
        }

        foreach (var stale in target.Where(item => !desired.Contains(item)).ToArray())
        {
            stale.CancelPreview();
        }

        SynchronizeCollection(target, desired);
    }

    /// <summary>
    /// Transfer state is not compared because reused items receive it through ApplyTransfer; every
    /// other difference forces a new presentation.
    /// </summary>
    private static bool SameMediaContent(MediaAssetUiModel first, MediaAssetUiModel second)
        => first.Id == second.Id && first.Name == second.Name && first.Kind == second.Kind
           && first.CreatedAt == second.CreatedAt && first.FilePath == second.FilePath && first.Exists == second.Exists
           && first.FileSizeBytes == second.FileSizeBytes && first.PixelWidth == second.PixelWidth && first.PixelHeight == second.PixelHeight
           && first.Duration == second.Duration && first.IncludeInReport == second.IncludeInReport
           && first.PrintOrder == second.PrintOrder && first.Caption == second.Caption;

    /// <summary>
    /// Validates the path, marks missing files as unavailable, defers to the override when present,
    /// shows images in the built-in window and sends videos, or images that failed to load, to the
    /// shell.
    /// </summary>
    public async Task OpenMediaAsync(MediaPresentationUiModel media)
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            var path = MediaPresentationService.ValidateLocalMediaPath(media.Asset);
            if (!File.Exists(path))
            {
                media.ApplyPreview(null, false, "Arquivo não encontrado neste computador.");
                StatusMessage = "Arquivo não encontrado neste computador. Não foi confirmado nenhum download da nuvem.";
                return;
            }

            if (_openMediaOverride is not null)
            {
                await _openMediaOverride(media).ConfigureAwait(true);
                return;
            }

            if (!media.IsVideo)
            {
                var opened = await _mediaService.LoadImageAsync(media.Asset, CancellationToken.None).ConfigureAwait(true);
                if (_disposed)
                {
                    return;
                }

                if (opened.Image is not null)
                {
                    // Passes 0 as the procedure id when no details are loaded; the owner is set
                    // only when the main window is visible.
                    var window = new Views.HistoryImageWindow(media.Name, opened.Image, Details?.Id ?? 0, _procedureService)
                    {
                        Owner = Application.Current?.MainWindow?.IsVisible == true
                            ? Application.Current.MainWindow
                            : null
                    };
                    window.ShowDialog();
                    return;
                }
            }

            // The using only disposes the returned process handle; it does not wait for the viewer
            // to close.
            using var process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            StatusMessage = media.IsVideo
                ? "Abertura solicitada ao reprodutor de vídeos do Windows."
                : "Abertura solicitada ao visualizador de imagens do Windows.";
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException or NotSupportedException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            StatusMessage = "Não foi possível abrir a mídia. Confira se o arquivo existe e se há um aplicativo compatível no Windows.";
        }
    }

    /// <summary>
    /// The WhatsApp callback is null unless both the WhatsApp and file-picker services exist, so
    /// the item can hide its send action.
    /// </summary>
    private MediaPresentationUiModel CreateMediaPresentation(MediaAssetUiModel asset)
        => new(
            asset,
            OpenMediaAsync,
            _mediaService,
            RemoveLocalAsync,
            CanRemoveLocal,
            GetLocalRemovalHint,
            OpenMediaFolderAsync,
            OpenSingleVideoEditorAsync,
            RepairVideoAsync,
            _whatsAppService is null || _filePickerService is null ? null : SendMediaWhatsAppAsync);

    /// <summary>
    /// Builds the message context and four attachment options, then opens the same send window as
    /// single-media sending, with no preselected files and no caption.
    /// </summary>
    public async Task SendProcedureWhatsAppAsync()
    {
        if (_disposed || _whatsAppService is null || _filePickerService is null || Details is null)
        {
            StatusMessage = "Envio pelo WhatsApp indisponível para este procedimento.";
            return;
        }

        // O envio do procedimento abre a mesma tela do envio por mídia, já com o laudo em PDF
        // e as fotos marcados; o laudo em Word e os vídeos só vão se forem marcados.
        var details = Details;
        var contexto = await MontarContextoDoWhatsAppAsync(details).ConfigureAwait(true);
        // The PDF is generated up front so it can be preselected; the Word version is generated
        // only if the user marks it, through GerarAsync.
        var pdfLaudo = await ExportarParaWhatsAppAsync(details.Id, ReportExportFormat.Pdf).ConfigureAwait(true);
        var fotos = CaminhosDisponiveis(Images);
        var videos = CaminhosDisponiveis(Videos);

        // PDF and photos are preselected only when files exist; Word and videos start unmarked.
        var anexos = new List<WhatsAppSendAttachmentOption>
        {
            new()
            {
                Rotulo = "Laudo do exame em PDF",
                Descricao = "O resultado que o paciente recebe, com os dados do exame, as seções do laudo e as imagens marcadas.",
                Marcado = pdfLaudo.Count > 0,
                Arquivos = pdfLaudo,
                Detalhe = pdfLaudo.Count > 0 ? "Pronto para enviar" : "O laudo ainda não foi gerado"
            },
            new()
            {
                Rotulo = "Laudo em Word (.docx)",
                Descricao = "O mesmo laudo em arquivo editável, para quem precisa abrir no Word.",
                Marcado = false,
                GerarAsync = () => ExportarParaWhatsAppAsync(details.Id, ReportExportFormat.Word),
                Detalhe = "Gerado na hora, se você marcar"
            },
            new()
            {
                Rotulo = fotos.Count == 1 ? "Foto do exame" : $"Fotos do exame ({fotos.Count})",
                Descricao = "As imagens capturadas neste procedimento.",
                Marcado = fotos.Count > 0,
                Arquivos = fotos,
                Detalhe = fotos.Count > 0 ? "Vão no envio" : "Sem foto local neste procedimento"
            },
            new()
            {
                Rotulo = videos.Count == 1 ? "Vídeo do exame" : $"Vídeos do exame ({videos.Count})",
                Descricao = "A gravação do exame. Acima do limite do WhatsApp o vídeo é comprimido sem cortar o conteúdo, e o arquivo original não é alterado.",
                Marcado = false,
                Arquivos = videos,
                Detalhe = videos.Count > 0 ? "Só vai se você marcar" : "Sem vídeo local neste procedimento"
            }
        };

        OpenWhatsAppSendWindow([], null, contexto, anexos);
        await Task.CompletedTask.ConfigureAwait(true);
    }

    /// <summary>
    /// Keeps media whose file exists right now, skips blank paths and collapses paths that differ
    /// only by letter case.
    /// </summary>
    private static IReadOnlyList<string> CaminhosDisponiveis(IEnumerable<MediaPresentationUiModel> midias)
        => midias
            .Where(item => item.FileAvailable && !string.IsNullOrWhiteSpace(item.Asset.FilePath) && File.Exists(item.Asset.FilePath))
            .Select(item => item.Asset.FilePath!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Export failures are logged and turned into an empty list, so the option shows as not
    /// generated instead of aborting the send.
    /// </summary>
    private async Task<IReadOnlyList<string>> ExportarParaWhatsAppAsync(long procedureId, ReportExportFormat formato)
    {
        try
        {
            var path = await _procedureService.ExportReportAsync(procedureId, formato, CancellationToken.None).ConfigureAwait(true);
            return string.IsNullOrWhiteSpace(path) || !File.Exists(path)
                ? []
                : [path];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            OblaVoLog.Warn("WhatsApp", $"Não foi possível gerar o {(formato == ReportExportFormat.Pdf ? "PDF" : "Word")} do laudo: {exception.Message}");
            return [];
        }
    }

    /// <summary>
    /// Settings supply the professional name and registry type; if they cannot be read, the context
    /// is built with an empty professional and the unprefixed registry.
    /// </summary>
    private async Task<WhatsAppMessageContext> MontarContextoDoWhatsAppAsync(ProcedureDetailsUiModel details)
    {
        // O profissional vem das configurações da clínica; o registro é o CRM do procedimento,
        // prefixado pelo tipo de registro configurado.
        var profissional = string.Empty;
        var registro = details.Crm?.Trim() ?? string.Empty;
        if (_settingsService is not null)
        {
            try
            {
                var settings = await _settingsService.LoadAsync(CancellationToken.None).ConfigureAwait(true);
                profissional = settings.ProfessionalName?.Trim() ?? string.Empty;
                registro = AjustarRegistro(registro, settings);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // O aviso nao depende dos dados da clinica: segue sem eles.
                OblaVoLog.Warn("WhatsApp", $"Não foi possível ler as configurações da clínica: {exception.Message}");
            }
        }

        // The procedure name is preferred, then the procedure type, then an empty string.
        var tipo = !string.IsNullOrWhiteSpace(details.ProcedureName)
            ? details.ProcedureName.Trim()
            : details.ProcedureType?.Trim() ?? string.Empty;
        return new WhatsAppMessageContext(
            Paciente: details.PatientName?.Trim() ?? string.Empty,
            Profissional: profissional,
            Registro: registro,
            Exame: tipo,
            Local: details.Location?.Trim() ?? string.Empty,
            Data: details.ProcedureDate?.LocalDateTime.ToString("dd/MM/yyyy") ?? string.Empty,
            Atendimento: details.AttendanceCode?.Trim() ?? string.Empty);
    }

    /// <summary>
    /// Prefixes the registry with the configured type unless it already starts with it, ignoring
    /// case: "12345" with type "CRM" gives "CRM 12345", while "crm 12345" stays unchanged.
    /// </summary>
    private static string AjustarRegistro(string registro, DesktopSettingsUiModel settings)
    {
        var tipoRegistro = settings.ProfessionalRegistryType?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(registro) || string.IsNullOrWhiteSpace(tipoRegistro))
        {
            return registro;
        }

        return registro.StartsWith(tipoRegistro, StringComparison.OrdinalIgnoreCase)
            ? registro
            : $"{tipoRegistro} {registro}";
    }

    /// <summary>
    /// Opens the send window with this one file; without loaded Details no message context is
    /// passed.
    /// </summary>
    public async Task SendMediaWhatsAppAsync(MediaPresentationUiModel media)
    {
        if (_disposed || _whatsAppService is null || _filePickerService is null)
        {
            StatusMessage = "Envio pelo WhatsApp indisponível neste contexto.";
            return;
        }

        if (media is null || !media.FileAvailable || string.IsNullOrWhiteSpace(media.Asset.FilePath))
        {
            StatusMessage = "O arquivo local desta mídia não está disponível para envio.";
            return;
        }

        var contexto = Details is null ? null : await MontarContextoDoWhatsAppAsync(Details).ConfigureAwait(true);
        OpenWhatsAppSendWindow([media.Asset.FilePath], null, contexto);
        await Task.CompletedTask.ConfigureAwait(true);
    }

    /// <summary>
    /// Does nothing unless both the WhatsApp and file-picker services exist; the patient's phone
    /// and name come from the current Details.
    /// </summary>
    private void OpenWhatsAppSendWindow(
        IReadOnlyList<string> files,
        string? caption,
        WhatsAppMessageContext? contexto = null,
        IReadOnlyList<WhatsAppSendAttachmentOption>? anexos = null)
    {
        if (_whatsAppService is null || _filePickerService is null)
        {
            return;
        }

        try
        {
            WhatsAppSendWindow.ShowFor(
                Application.Current?.MainWindow,
                _whatsAppService,
                _dialogService,
                _filePickerService,
                files,
                caption,
                Details?.Phone,
                Details?.PatientName,
                contexto,
                anexos);
            StatusMessage = "Janela de envio pelo WhatsApp aberta.";
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            StatusMessage = $"Não foi possível abrir a janela de envio pelo WhatsApp: {exception.Message}";
        }
    }

    /// <summary>
    /// Only videos in the current list that are flagged for repair qualify; the repair writes a new
    /// copy, and the procedure and selection must still match when it finishes.
    /// </summary>
    public async Task RepairVideoAsync(MediaPresentationUiModel media)
    {
        if (_disposed || Details is null || !Videos.Contains(media))
        {
            StatusMessage = "Selecione um vídeo local deste procedimento para reparar.";
            return;
        }

        if (!media.ShowRepairVideo)
        {
            StatusMessage = "Este vídeo não apresenta indício de corrupção no histórico.";
            return;
        }

        var procedureId = Details.Id;
        if (!_dialogService.Confirm(
                $"Tentar reparar “{media.Name}”?\n\nO OblaVo criará uma nova cópia reparada na pasta do procedimento. O arquivo original não será alterado nem excluído. Se a gravação tiver perdido informações essenciais por queda de energia, talvez não seja possível recuperar automaticamente.",
                "Reparar vídeo"))
        {
            StatusMessage = "Reparo cancelado. O vídeo original foi preservado.";
            return;
        }

        // The repairing flag is cleared in finally whatever the outcome.
        media.IsRepairing = true;
        StatusMessage = "Reparando vídeo. O original será preservado.";
        try
        {
            var result = await _mediaRepairService.RepairVideoAsync(media.Asset, _lifetime.Token).ConfigureAwait(true);
            if (_disposed)
            {
                return;
            }

            // The repaired file is not registered when the user moved to another procedure
            // meanwhile.
            if (Details?.Id != procedureId || SelectedProcedure?.Id != procedureId)
            {
                StatusMessage = "O reparo terminou, mas a seleção mudou. Atualize o histórico para conferir a nova cópia.";
                return;
            }

            if (!result.Success || string.IsNullOrWhiteSpace(result.OutputPath))
            {
                StatusMessage = result.Message;
                return;
            }

            if (_catalogService is null)
            {
                StatusMessage = "Vídeo reparado, mas o catálogo local não aceitou registrar a nova cópia automaticamente. Abra a pasta para conferir o arquivo.";
                return;
            }

            var registration = await _catalogService
                .RegisterEditedVideoAsync(procedureId, result.OutputPath, _lifetime.Token)
                .ConfigureAwait(true);
            // Refreshes with the repaired procedure preferred, so the new copy shows up under the
            // same selection.
            await RefreshAsync(procedureId).ConfigureAwait(true);
            StatusMessage = $"{result.Message}{(registration.EnqueuedForCloud ? " A cópia reparada entrou na fila da nuvem." : " A cópia reparada ficou salva localmente.")}";
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or ArgumentException or UnauthorizedAccessException or NotSupportedException or DbException)
        {
            StatusMessage = $"Não foi possível concluir o reparo. O vídeo original foi preservado: {exception.Message}";
        }
        finally
        {
            media.IsRepairing = false;
        }
    }

    /// <summary>
    /// Opens Explorer with the file preselected; if the file is gone it opens its folder; if the
    /// folder is gone too it marks the media as missing.
    /// </summary>
    public Task OpenMediaFolderAsync(MediaPresentationUiModel media)
    {
        if (_disposed)
        {
            return Task.CompletedTask;
        }

        try
        {
            var path = MediaPresentationService.ValidateLocalMediaPath(media.Asset);
            if (File.Exists(path))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{path}\"",
                    UseShellExecute = true
                });
                StatusMessage = "Pasta aberta com o arquivo selecionado.";
                return Task.CompletedTask;
            }

            var folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
            {
                Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
                StatusMessage = "Arquivo não encontrado; pasta do procedimento aberta.";
                return Task.CompletedTask;
            }

            media.ApplyPreview(null, false, "Arquivo não encontrado neste computador.");
            StatusMessage = "Arquivo local não encontrado. Se ele foi removido após envio, não há pasta local para abrir.";
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException or NotSupportedException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            StatusMessage = "Não foi possível abrir a pasta do arquivo. Confira se a mídia ainda existe neste computador.";
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Per-item removal needs a file path, a selected row matching Details, a removal service, an
    /// ICaptureLocalOperationGate with no recording operation, no removal already running and no
    /// active upload of this file.
    /// </summary>
    public bool CanRemoveLocal(MediaPresentationUiModel media)
    {
        return !_disposed
            && !_removingLocal
            && !string.IsNullOrWhiteSpace(media.Asset.FilePath)
            && SelectedProcedure is not null
            && SelectedProcedure.Id == Details?.Id
            && _localRemovalService is not null
            && _captureService is ICaptureLocalOperationGate
            && !RecordingEvidencePolicy.IsRecordingOperation(_captureService.CurrentState)
            && !IsImmediateLocalRemovalUiBlocked(media);
    }

    /// <summary>
    /// Checks are ordered so the hint names the first blocking reason in the same order as
    /// CanRemoveLocal.
    /// </summary>
    private string GetLocalRemovalHint(MediaPresentationUiModel media)
    {
        if (_disposed || _localRemovalService is null || _captureService is not ICaptureLocalOperationGate)
        {
            return "Remoção local indisponível neste contexto.";
        }

        if (_removingLocal)
        {
            return "Aguarde a remoção local em andamento.";
        }

        if (RecordingEvidencePolicy.IsRecordingOperation(_captureService.CurrentState))
        {
            return "Pare a gravação e aguarde a finalização para remover arquivos locais.";
        }

        if (IsImmediateLocalRemovalUiBlocked(media))
        {
            return "Há envio ativo neste arquivo. Aguarde a conclusão antes de remover a cópia local.";
        }

        if (media.Transfer.LocalRemovalBlocked)
        {
            return "Clique para validar a exclusão local agora. Se não houver envio ativo, o OblaVo pedirá confirmação antes de remover somente deste computador.";
        }

        return "Exclui definitivamente a cópia local ou retira o registro de arquivo já ausente. Não remove arquivos da nuvem.";
    }

    /// <summary>
    /// Only a blocked transfer whose status text contains the "sending now" or "preparing" phrases
    /// blocks the button; other blocked states stay clickable so the service can decide.
    /// </summary>
    private static bool IsImmediateLocalRemovalUiBlocked(MediaPresentationUiModel media)
    {
        if (!media.Transfer.LocalRemovalBlocked)
        {
            return false;
        }

        var status = media.Transfer.Status;
        return status.Contains("Enviando agora", StringComparison.OrdinalIgnoreCase)
            || status.Contains("Preparando envio", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Inspects, confirms, deletes through the capture gate and refreshes; the removal and media
    /// flags cover the whole sequence and are cleared in finally.
    /// </summary>
    public async Task RemoveLocalAsync(MediaPresentationUiModel media)
    {
        if (!CanRemoveLocal(media) || Details is null || !Images.Concat(Videos).Contains(media))
        {
            StatusMessage = GetLocalRemovalHint(media);
            return;
        }

        var procedureId = Details.Id;
        _removingLocal = true;
        media.IsRemovingLocal = true;
        NotifyRemovalAvailability();
        try
        {
            var preview = await _localRemovalService!
                .InspectLocalRemovalAsync(procedureId, media.Asset, _lifetime.Token)
                .ConfigureAwait(true);
            if (_disposed)
            {
                return;
            }

            // After the inspection, the same procedure must still be loaded and selected and this
            // media item must still be listed.
            if (Details?.Id != procedureId
                || SelectedProcedure?.Id != procedureId
                || !Images.Concat(Videos).Contains(media))
            {
                StatusMessage = "A seleção mudou. Confira a mídia selecionada antes de solicitar a remoção novamente.";
                return;
            }

            if (!preview.Allowed)
            {
                StatusMessage = preview.Reason;
                return;
            }

            // The inspection reason is shown in the dialog only when it contains the
            // no-cloud-identity marker text.
            var noHistoricoDeUpload = preview.Reason.Contains("Sem e-mail/ID de nuvem", StringComparison.OrdinalIgnoreCase);
            if (!_dialogService.Confirm(
                    $"Excluir a cópia local de “{media.Name}” deste procedimento?\n\n"
                    + (noHistoricoDeUpload
                        ? $"{preview.Reason}\n\n"
                        : string.Empty)
                    + "O arquivo será apagado definitivamente deste computador, sem Lixeira nem Recuperação. Se o arquivo já estiver ausente, somente seu registro sairá da listagem local.\n\nNenhum arquivo da nuvem será removido. A existência de uma cópia disponível na nuvem não será verificada: esta pode ser sua única cópia. Arquivos na fila ativa ou em envio não podem ser removidos.\n\nContinuar?",
                    "Excluir somente do computador"))
            {
                StatusMessage = "Remoção cancelada. O arquivo e a fila foram preservados.";
                return;
            }

            media.CancelPreview();
            var deletion = await ((ICaptureLocalOperationGate)_captureService!)
                .RunWhenCaptureIdleAsync(
                    token => _localRemovalService.DeleteLocalMediaAsync(procedureId, media.Asset, token),
                    _lifetime.Token)
                .ConfigureAwait(true);
            // Refreshes with the current selection preferred; if the procedure disappeared while
            // holding edits, that becomes a detached draft and the status says so.
            await RefreshAsync(SelectedProcedure?.Id).ConfigureAwait(true);
            StatusMessage = _detachedClinicalDraft
                ? "Mídia excluída da lista local; nenhum arquivo da nuvem foi removido. As alterações clínicas continuam neste painel sem seleção de outro paciente. Use Salvar para preservá-las."
                : deletion.AlreadyAbsent
                    ? "Arquivo já ausente retirado da listagem local; nenhum arquivo da nuvem foi removido."
                    : "Cópia local excluída definitivamente deste computador e retirada da listagem; nenhum arquivo da nuvem foi removido.";
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (DbException)
        {
            // Catalog failures are reported separately from file failures.
            StatusMessage = "Não foi possível atualizar o catálogo. Confira se o arquivo ainda existe e atualize o histórico antes de tentar novamente; a nuvem não foi alterada.";
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or ArgumentException or UnauthorizedAccessException or NotSupportedException)
        {
            // Invalid-operation messages come from the removal path and are shown verbatim; other
            // failures get a generic retry message.
            StatusMessage = exception is InvalidOperationException
                ? exception.Message
                : "Não foi possível concluir a exclusão local. Feche aplicativos que estejam usando a mídia e atualize o histórico antes de tentar novamente. A nuvem não foi alterada.";
        }
        finally
        {
            _removingLocal = false;
            media.IsRemovingLocal = false;
            NotifyRemovalAvailability();
        }
    }

    /// <summary>
    /// Removal availability depends on flags the items cannot observe, so both the procedure
    /// command and every media item are told to re-query.
    /// </summary>
    private void NotifyRemovalAvailability()
    {
        DeleteProcedureLocalCommand.NotifyCanExecuteChanged();
        foreach (var media in Images.Concat(Videos))
        {
            media.NotifyLocalRemovalAvailability();
        }
    }

    /// <summary>
    /// Capture state can change on another thread; on the UI thread the notification runs directly,
    /// otherwise it is queued at DataBind priority and skipped if the page was disposed meanwhile.
    /// </summary>
    private void OnRemovalCaptureStateChanged(object? sender, CaptureStateChangedEventArgs eventArgs)
    {
        if (_disposed || _dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished)
        {
            return;
        }

        if (_dispatcher.CheckAccess())
        {
            NotifyRemovalAvailability();
            return;
        }

        try
        {
            _ = _dispatcher.InvokeAsync(() =>
            {
                if (!_disposed)
                {
                    NotifyRemovalAvailability();
                }
            }, System.Windows.Threading.DispatcherPriority.DataBind);
        }
        catch (InvalidOperationException)
        {
            // A concurrent shutdown won the race; subscription removal may still be in flight.
        }
    }

    /// <summary>
    /// Idempotent; sets the flag first so every pending continuation sees it.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _lifetime.Cancel();
        _searchCancellation?.Cancel();
        _detailsCancellation?.Cancel();
        if (_captureService is not null)
        {
            _captureService.StateChanged -= OnRemovalCaptureStateChanged;
        }
        // Bumping both versions makes any result still in flight fail its currency checks even if
        // it ignores cancellation.
        Interlocked.Increment(ref _searchVersion);
        Interlocked.Increment(ref _detailsLoadVersion);
        StopUploadStatusMonitor();
        // Cancels all previews and empties the media collections.
        ReplaceMedia(null);
    }

    /// <summary>
    /// Called from the Details setter to re-query the commands whose predicates depend on Details.
    /// </summary>
    private void RefreshCommands()
    {
        SaveCommand.NotifyCanExecuteChanged();
        DeleteProcedureLocalCommand.NotifyCanExecuteChanged();
        OpenCaptureCommand.NotifyCanExecuteChanged();
        OpenVideoEditorCommand.NotifyCanExecuteChanged();
        ExportWordCommand.NotifyCanExecuteChanged();
        ExportPdfCommand.NotifyCanExecuteChanged();
        OpenFolderCommand.NotifyCanExecuteChanged();
        QueueCloudCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Shared error handler for every async command; the exception message becomes the status line.
    /// </summary>
    private void ShowError(Exception exception)
    {
        StatusMessage = $"Falha: {exception.Message}";
    }
}
