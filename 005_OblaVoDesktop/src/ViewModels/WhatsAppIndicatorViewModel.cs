/*
 * Keeps the sidebar's WhatsApp indicator in step with the plan and the connection by polling the
 * WhatsApp UI service every four seconds on the dispatcher that created it. RefreshAsync reads
 * plan access first. An inactive plan disconnects an engine this instance started and resets the
 * status. A plan that was not active before triggers one connect attempt. Otherwise it only
 * fetches the status. Clicking runs ActivateAsync, which shows the plan notice, opens the send
 * window, or connects and opens the WhatsApp page. _isBusy keeps refreshes and the command out
 * while an activation runs, and InitializeAsync must be called to start polling.
 */
using System.Windows.Media;
using System.Windows.Threading;
using OblaVo.Desktop.Infrastructure;
using OblaVo.Desktop.Services;
using OblaVo.Desktop.Services.WhatsApp;
using OblaVo.Desktop.Views;

namespace OblaVo.Desktop.ViewModels;

/// <summary>
/// Semaphore indicator in the sidebar. The explicit click opens the WhatsApp
/// page or the send window.
/// </summary>
public sealed class WhatsAppIndicatorViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Each tick starts at most one refresh, and only when no activation is running.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(4);

    private readonly IWhatsAppUiService _service;
    private readonly IUserDialogService _dialogService;
    private readonly IFilePickerService _filePicker;
    private readonly Action<PageKey> _navigate;
    /// <summary>
    /// Bound to the constructing thread's dispatcher at Background priority, so OnTick runs on that
    /// thread; every use is null-checked.
    /// </summary>
    private readonly DispatcherTimer? _timer;
    /// <summary>
    /// On failures only State and LastError are replaced through `with`, so Name and SessionSaved
    /// from the last good status are kept.
    /// </summary>
    private WhatsAppStatusUiModel _status = WhatsAppStatusUiModel.Unknown;
    /// <summary>
    /// Null until the first access query; while null, IsBlockedByPlan is false and the
    /// connection-state switches pick the texts.
    /// </summary>
    private WhatsAppServiceAccessUiModel? _access;
    /// <summary>
    /// Records that this instance asked the service to connect; it gates the one-time auto-connect
    /// and the disconnect when the plan lapses.
    /// </summary>
    private bool _engineStarted;
    private bool _isBusy;
    private bool _isDisposed;

    public WhatsAppIndicatorViewModel(
        IWhatsAppUiService service,
        IUserDialogService dialogService,
        IFilePickerService filePicker,
        Action<PageKey> navigate)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        _filePicker = filePicker ?? throw new ArgumentNullException(nameof(filePicker));
        _navigate = navigate ?? throw new ArgumentNullException(nameof(navigate));
        var dispatcher = Dispatcher.CurrentDispatcher;
        if (dispatcher is not null)
        {
            _timer = new DispatcherTimer(PollInterval, DispatcherPriority.Background, OnTick, dispatcher);
        }

        // CanExecute is only re-read when NotifyAll calls NotifyCanExecuteChanged.
        Command = new AsyncRelayCommand(ActivateAsync, () => !_isDisposed && !_isBusy);
    }

    public AsyncRelayCommand Command { get; }

    /// <summary>
    /// Unknown access is not treated as blocked; only a fetched, inactive access blocks.
    /// </summary>
    public bool IsBlockedByPlan =>
        _access is not null && !_access.IsActive;

    public string StatusText =>
        IsBlockedByPlan
            ? "WhatsApp: plano inativo"
            : _status.State switch
            {
                WhatsAppConnectionState.Connected => "WhatsApp conectado",
                WhatsAppConnectionState.Pairing or WhatsAppConnectionState.PairingExpired => "WhatsApp: ler QR code",
                WhatsAppConnectionState.Starting or WhatsAppConnectionState.Reconnecting => "WhatsApp conectando...",
                WhatsAppConnectionState.LoggedOut => "WhatsApp: sessão encerrada",
                WhatsAppConnectionState.Error => "WhatsApp: falha na conexão",
                _ => "WhatsApp desconectado"
            };

    public string DetailText =>
        IsBlockedByPlan
            ? "Recurso do plano ativo (mesma regra do envio para a nuvem)."
            : _status.State switch
            {
                WhatsAppConnectionState.Connected => string.IsNullOrWhiteSpace(_status.Name)
                    ? "Pronto para enviar laudos, PDFs, imagens e vídeos."
                    : $"Conectado como {_status.Name}.",
                WhatsAppConnectionState.Pairing or WhatsAppConnectionState.PairingExpired =>
                    "Abra o QR code e leia com o celular do cliente.",
                WhatsAppConnectionState.Starting or WhatsAppConnectionState.Reconnecting =>
                    "Reconexão automática em andamento.",
                WhatsAppConnectionState.Error => string.IsNullOrWhiteSpace(_status.LastError)
                    ? "Confira a conexão e tente novamente."
                    : _status.LastError!,
                _ => _status.SessionSaved
                    ? "Sessão salva: conectar não pede QR code."
                    : "Leia o QR code uma única vez para conectar."
            };

    /// <summary>
    /// Pairing states show "Mostrar QR code", but ActivateAsync handles them like the default
    /// label: it calls ConnectAsync and opens the WhatsApp page.
    /// </summary>
    public string ActionText =>
        IsBlockedByPlan
            ? "Ver planos"
            : _status.State switch
            {
                WhatsAppConnectionState.Pairing or WhatsAppConnectionState.PairingExpired => "Mostrar QR code",
                WhatsAppConnectionState.Connected => "Enviar pelo WhatsApp",
                _ => "Conectar WhatsApp"
            };

    public string ToolTipText => $"{StatusText}\n{DetailText}";

    public Brush StatusBrush =>
        IsBlockedByPlan
            ? Brushes.OrangeRed
            : _status.State switch
            {
                WhatsAppConnectionState.Connected => Brushes.MediumSeaGreen,
                WhatsAppConnectionState.Pairing or WhatsAppConnectionState.PairingExpired
                    or WhatsAppConnectionState.Starting or WhatsAppConnectionState.Reconnecting => Brushes.Goldenrod,
                WhatsAppConnectionState.Error => Brushes.Firebrick,
                _ => Brushes.SlateGray
            };

    /// <summary>
    /// The timer starts before the first refresh; its first tick comes one PollInterval later.
    /// </summary>
    public async Task InitializeAsync()
    {
        _timer?.Start();
        await RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        // A tick that arrives during an activation is dropped, not queued.
        if (_isDisposed || _isBusy)
        {
            return;
        }

        try
        {
            // ConfigureAwait(true) resumes on the UI context, so fields and change notifications
            // stay on the dispatcher thread.
            var access = await _service.GetAccessAsync().ConfigureAwait(true);
            // Read before _access is overwritten; on the first refresh it is false, so a plan
            // already active at startup counts as newly active and connects once.
            var wasActive = _access?.IsActive ?? false;
            _access = access;

            if (!access.IsActive)
            {
                if (_engineStarted)
                {
                    try
                    {
                        // A disconnect failure is only logged, and _engineStarted is cleared
                        // anyway.
                        await _service.DisconnectAsync().ConfigureAwait(true);
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        OblaVoLog.Warn("WhatsApp", $"Falha ao desconectar pelo plano inativo: {exception.Message}");
                    }

                    _engineStarted = false;
                }

                // Drops the last connection state, so the plan texts and OrangeRed brush take
                // over.
                _status = WhatsAppStatusUiModel.Unknown;
                NotifyAll();
                return;
            }

            // With an active plan the runtime starts once. The start is
            // attempted only when the plan just became active: a failure must
            // not put the runtime into a tight retry loop.
            if (!_engineStarted && !wasActive)
            {
                // Set before the await, so a refresh from a tick during the connect does not
                // connect again. Trace: first refresh, active plan, wasActive false, so it
                // connects. The next tick has wasActive true and only calls GetStatusAsync.
                _engineStarted = true;
                try
                {
                    _status = await _service.ConnectAsync().ConfigureAwait(true);
                }
                catch (WhatsAppEngineException exception)
                {
                    // After a failed start, later refreshes see wasActive true and only poll the
                    // status. No automatic retry happens until the plan goes inactive and active
                    // again, or the user clicks.
                    _engineStarted = false;
                    _status = _status with { State = WhatsAppConnectionState.Error, LastError = exception.Message };
                }

                NotifyAll();
                return;
            }

            _status = await _service.GetStatusAsync().ConfigureAwait(true);
            NotifyAll();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _status = _status with { State = WhatsAppConnectionState.Error, LastError = exception.Message };
            NotifyAll();
        }
    }

    private async Task ActivateAsync()
    {
        if (_isDisposed)
        {
            return;
        }

        _isBusy = true;
        NotifyAll();
        try
        {
            // Uses the cached access when present, so a plan change is seen only after the next
            // refresh has updated _access.
            var access = _access ?? await _service.GetAccessAsync().ConfigureAwait(true);
            _access = access;

            if (!access.IsActive)
            {
                _dialogService.ShowInformation(
                    $"{access.Message}\n\nO envio pelo WhatsApp usa o mesmo plano da nuvem OblaVo.",
                    "Plano OblaVo Cloud");
                // Even with an inactive plan, the user is taken to the WhatsApp page after the
                // notice.
                _navigate(PageKey.WhatsApp);
                return;
            }

            if (_status.State == WhatsAppConnectionState.Connected)
            {
                // The owner is the application's main window, or null when no application is
                // running.
                WhatsAppSendWindow.ShowFor(System.Windows.Application.Current?.MainWindow, _service, _dialogService, _filePicker);
                return;
            }

            // Explicit connection: after connecting, the WhatsApp page is opened
            // so the QR code can be read.
            _engineStarted = true;
            // Marking the engine as started lets a later refresh disconnect it if the plan lapses.
            _status = await _service.ConnectAsync().ConfigureAwait(true);
            NotifyAll();
            _navigate(PageKey.WhatsApp);
        }
        catch (WhatsAppEngineException exception)
        {
            // Only WhatsAppEngineException is shown as a dialog here; other exception types are
            // not caught in this method.
            _dialogService.ShowError(exception.Message, "WhatsApp");
        }
        finally
        {
            // Runs after early returns and failures too, so the command re-enables and the texts
            // are refreshed.
            _isBusy = false;
            NotifyAll();
        }
    }

    private void OnTick(object? sender, EventArgs eventArgs)
    {
        if (!_isBusy)
        {
            // Not awaited; RefreshAsync catches every non-cancellation exception itself.
            _ = RefreshAsync();
        }
    }

    /// <summary>
    /// Every displayed property derives from _status and _access, so all of them are raised
    /// together, and the command is re-evaluated.
    /// </summary>
    private void NotifyAll()
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(DetailText));
        OnPropertyChanged(nameof(ActionText));
        OnPropertyChanged(nameof(ToolTipText));
        OnPropertyChanged(nameof(StatusBrush));
        OnPropertyChanged(nameof(IsBlockedByPlan));
        Command.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Calling it again does nothing. Afterwards, RefreshAsync and ActivateAsync return at once and
    /// CanExecute is false, but a refresh already awaiting the service is not cancelled.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        if (_timer is not null)
        {
            _timer.Stop();
            _timer.Tick -= OnTick;
        }
    }
}
