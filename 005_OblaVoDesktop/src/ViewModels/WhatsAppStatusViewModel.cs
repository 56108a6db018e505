/*
 * Drives a WhatsApp connection screen by polling an injected service and exposing bindable state
 * and commands. StartPolling starts a 2-second dispatcher timer, and each tick calls RefreshAsync
 * unless a command is busy. RefreshAsync checks plan access first, then engine status, and writes
 * the results into Status and Message. The user-facing commands call the same service, set IsBusy
 * for their duration and publish the returned status. Setting Status re-raises every derived
 * property, re-evaluates all commands and fires StatusChanged, and Dispose stops the timer and
 * turns later polling calls into no-ops.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Threading;
using OblaVo.Desktop.Infrastructure;
using OblaVo.Desktop.Services;
using OblaVo.Desktop.Services.WhatsApp;

namespace OblaVo.Desktop.ViewModels;

public sealed class WhatsAppStatusViewModel : ObservableObject, IDisposable
{
    private readonly IWhatsAppUiService _service;
    private readonly IUserDialogService _dialogService;
    private readonly DispatcherTimer _timer;
    private bool _isBusy;
    private WhatsAppRecipientUiModel? _selectedRecipient;
    private bool _isDisposed;
    private WhatsAppStatusUiModel _status = WhatsAppStatusUiModel.Unknown;
    private string _message = "Verificando o motor do WhatsApp...";
    private string _newRecipientName = string.Empty;
    private string _newRecipientPhone = string.Empty;
    private string _newRecipientNotes = string.Empty;
    private bool _isPlanActive = true;
    private string _planWarningText = string.Empty;
    /// <summary>
    /// Starts at MinValue so the first expired pairing triggers a new QR at once; later retries are
    /// limited to one per 10 seconds.
    /// </summary>
    private DateTimeOffset _lastPairingRecovery = DateTimeOffset.MinValue;

    public WhatsAppStatusViewModel(IWhatsAppUiService service, IUserDialogService dialogService)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        // Background priority lets ticks run after input and rendering work; the timer stays idle
        // until StartPolling is called.
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(2) };
        _timer.Tick += OnTimerTick;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => !_isDisposed && !IsBusy);
        ConnectCommand = new AsyncRelayCommand(ConnectAsync, () => !_isDisposed && !IsBusy);
        // Disconnect is enabled only in the listed states, so states such as NotPaired or Stopped
        // disable it.
        DisconnectCommand = new AsyncRelayCommand(DisconnectAsync, () => !_isDisposed && !IsBusy && Status.State is WhatsAppConnectionState.Connected or WhatsAppConnectionState.Pairing or WhatsAppConnectionState.PairingExpired or WhatsAppConnectionState.Starting or WhatsAppConnectionState.Error or WhatsAppConnectionState.Disconnected);
        // Logout is allowed in every state except NotPaired and Stopped.
        LogoutCommand = new AsyncRelayCommand(LogoutAsync, () => !_isDisposed && !IsBusy && Status.State is not WhatsAppConnectionState.NotPaired and not WhatsAppConnectionState.Stopped);
        // Adding, removing and opening diagnostics are not gated by IsBusy, so they stay available
        // while a connect or disconnect is running.
        AddRecipientCommand = new AsyncRelayCommand(AddRecipientAsync, () => !_isDisposed);
        RemoveRecipientCommand = new AsyncRelayCommand(RemoveRecipientAsync, () => !_isDisposed && SelectedRecipient is not null);
        OpenDiagnosticsFolderCommand = new AsyncRelayCommand(OpenDiagnosticsFolderAsync, () => !_isDisposed);
    }

    public event EventHandler? StatusChanged;

    /// <summary>
    /// Exposes the service's own collection, so recipients saved or removed through the service
    /// show up here without extra notification.
    /// </summary>
    public ObservableCollection<WhatsAppRecipientUiModel> Recipients => _service.Recipients;

    public WhatsAppStatusUiModel Status
    {
        get => _status;
        private set
        {
            // Nothing is raised when SetProperty reports no change; otherwise every property
            // computed from Status is re-raised, because bindings cannot see that they changed.
            if (!SetProperty(ref _status, value)) return;
            OnPropertyChanged(nameof(Headline));
            OnPropertyChanged(nameof(DetailText));
            OnPropertyChanged(nameof(IsConnected));
            OnPropertyChanged(nameof(IsPairing));
            OnPropertyChanged(nameof(HasQr));
            OnPropertyChanged(nameof(QrModules));
            OnPropertyChanged(nameof(QrSize));
            OnPropertyChanged(nameof(QrExpiresText));
            OnPropertyChanged(nameof(StatusGlyph));
            NotifyCommands();
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public string Headline => Status.Headline;

    /// <summary>
    /// A non-blank Message takes precedence over the status detail; RefreshAsync clears Message on
    /// success so the engine's detail shows again.
    /// </summary>
    public string DetailText
        => string.IsNullOrWhiteSpace(Message) ? Status.DetailText : Message;

    public bool IsConnected => Status.IsConnected;

    public bool IsPairing => Status.IsPairing;

    public bool IsPlanActive
    {
        get => _isPlanActive;
        private set
        {
            if (!SetProperty(ref _isPlanActive, value)) return;
            OnPropertyChanged(nameof(HasPlanWarning));
            NotifyCommands();
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public string PlanWarningText
    {
        get => _planWarningText;
        private set { if (SetProperty(ref _planWarningText, value)) OnPropertyChanged(nameof(HasPlanWarning)); }
    }

    /// <summary>
    /// Needs both an inactive plan and non-blank text, which is why both setters raise this
    /// property.
    /// </summary>
    public bool HasPlanWarning => !IsPlanActive && !string.IsNullOrWhiteSpace(PlanWarningText);

    /// <summary>
    /// Both parts are required, so a QR with modules but size 0 is not shown.
    /// </summary>
    public bool HasQr => QrModules.Length > 0 && QrSize > 0;

    public string QrModules => Status.Qr?.Modules ?? string.Empty;

    public int QrSize => Status.Qr?.Size ?? 0;

    public string QrExpiresText
    {
        get
        {
            var qr = Status.Qr;
            // Negative expiry values are clamped, so -3 seconds is displayed as 0.
            return qr is null ? string.Empty
                : $"Este código vale {Math.Max(qr.ExpiresInSeconds, 0)} segundos e se renova sozinho. No celular: WhatsApp › Aparelhos conectados › Conectar um aparelho.";
        }
    }

    /// <summary>
    /// Any state not listed, including Stopped and NotPaired, falls through to the last glyph.
    /// </summary>
    public string StatusGlyph => Status.State switch
    {
        WhatsAppConnectionState.Connected => "\uE930",
        WhatsAppConnectionState.Pairing or WhatsAppConnectionState.PairingExpired => "\uE8D7",
        WhatsAppConnectionState.Error => "\uE783",
        _ => "\uE8BD",
    };

    public bool IsBusy
    {
        get => _isBusy;
        private set { if (SetProperty(ref _isBusy, value)) NotifyCommands(); }
    }

    public string Message
    {
        get => _message;
        private set { if (SetProperty(ref _message, value)) OnPropertyChanged(nameof(DetailText)); }
    }

    public string NewRecipientName
    {
        get => _newRecipientName;
        set => SetProperty(ref _newRecipientName, value);
    }

    public string NewRecipientPhone
    {
        get => _newRecipientPhone;
        set => SetProperty(ref _newRecipientPhone, value);
    }

    public string NewRecipientNotes
    {
        get => _newRecipientNotes;
        set => SetProperty(ref _newRecipientNotes, value);
    }

    public WhatsAppRecipientUiModel? SelectedRecipient
    {
        get => _selectedRecipient;
        set
        {
            if (SetProperty(ref _selectedRecipient, value)) NotifyCommands();
        }
    }

    public bool UseCompatibilityVideoLimit
    {
        // True when the service limit is at or below the compatibility threshold, so any custom
        // smaller limit also reads as compatibility mode.
        get => _service.VideoLimitBytes <= WhatsAppMediaPolicy.VideoCompatibilityLimitBytes;
        set
        {
            var compatibility = _service.VideoLimitBytes <= WhatsAppMediaPolicy.VideoCompatibilityLimitBytes;
            if (value == compatibility)
            {
                // The notification is raised even when nothing changes, so a bound control rereads
                // the current value.
                OnPropertyChanged(nameof(UseCompatibilityVideoLimit));
                return;
            }

            // Only the two policy constants are ever written, and VideoLimitText is raised because
            // it reads the same limit.
            _service.VideoLimitBytes = value ? WhatsAppMediaPolicy.VideoCompatibilityLimitBytes : WhatsAppMediaPolicy.VideoLimitBytes;
            OnPropertyChanged(nameof(UseCompatibilityVideoLimit));
            OnPropertyChanged(nameof(VideoLimitText));
        }
    }

    /// <summary>
    /// Only a limit strictly above the compatibility threshold selects the larger-size text.
    /// </summary>
    public string VideoLimitText => _service.VideoLimitBytes > WhatsAppMediaPolicy.VideoCompatibilityLimitBytes
        ? "Vídeos até 64 MB (limite atual do WhatsApp, melhor qualidade)."
        : "Vídeos até 16 MB (máxima compatibilidade com aparelhos antigos).";

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand ConnectCommand { get; }
    public AsyncRelayCommand DisconnectCommand { get; }
    public AsyncRelayCommand LogoutCommand { get; }
    public AsyncRelayCommand AddRecipientCommand { get; }
    public AsyncRelayCommand RemoveRecipientCommand { get; }
    public AsyncRelayCommand OpenDiagnosticsFolderCommand { get; }

    public void StartPolling()
    {
        if (_isDisposed) return;
        _timer?.Start();
        // Refreshes immediately instead of waiting for the first 2-second tick.
        _ = RefreshAsync();
    }

    public void StopPolling()
        => _timer?.Stop();

    public async Task RefreshAsync()
    {
        if (_isDisposed) return;
        try
        {
            // ConfigureAwait(true) resumes on the dispatcher thread, so the property changes below
            // reach bindings on the UI thread.
            var access = await _service.GetAccessAsync(CancellationToken.None).ConfigureAwait(true);
            IsPlanActive = access.IsActive;
            PlanWarningText = access.IsActive ? string.Empty : access.Message;
            // When the plan is inactive, the engine is not queried at all; Status is changed
            // locally to Stopped with the QR removed, and the access message is shown instead.
            if (!access.IsActive)
            {
                Status = Status with { State = WhatsAppConnectionState.Stopped, Detail = access.Message, Qr = null };
                Message = access.Message;
                return;
            }
            var status = await _service.GetStatusAsync(CancellationToken.None).ConfigureAwait(true);
            // An expired pairing triggers a fresh ConnectAsync at most once every 10 seconds. For
            // example, a retry at t=0 means polls at t=4 and t=8 only publish the expired status,
            // and the poll at t=12 retries.
            if (status.State == WhatsAppConnectionState.PairingExpired
                && DateTimeOffset.UtcNow - _lastPairingRecovery > TimeSpan.FromSeconds(10))
            {
                _lastPairingRecovery = DateTimeOffset.UtcNow;
                Message = "Gerando um novo QR code...";
                try
                {
                    status = await _service.ConnectAsync(CancellationToken.None).ConfigureAwait(true);
                    Status = status;
                    Message = string.Empty;
                    return;
                }
                catch (WhatsAppEngineException exception)
                {
                    Message = exception.Message;
                }
            }

            Status = status;
            // In the Error state, Message is left as it was, so any text it holds keeps overriding
            // the status detail.
            if (status.State != WhatsAppConnectionState.Error) Message = string.Empty;
        }
        catch (Exception exception)
        {
            Message = "Não foi possível consultar o motor do WhatsApp: " + exception.Message;
        }
    }

    private async Task ConnectAsync()
    {
        // IsBusy disables the gated commands and makes timer ticks skip refreshing. The finally
        // block resets it even when the call throws.
        IsBusy = true;
        try
        {
            Message = "Iniciando o motor do WhatsApp...";
            Status = await _service.ConnectAsync(CancellationToken.None).ConfigureAwait(true);
            Message = Status.State == WhatsAppConnectionState.Connected
                ? "WhatsApp conectado."
                : "Leia o QR code com o celular do cliente para conectar.";
        }
        catch (WhatsAppEngineException exception)
        {
            Message = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task DisconnectAsync()
    {
        // Confirmation happens before IsBusy is set, so cancelling leaves the commands untouched.
        if (!_dialogService.Confirm(
            "Desconectar o WhatsApp agora?\n\nA sessão continua salva neste computador: para voltar, basta conectar de novo, sem ler o QR code.",
            "WhatsApp"))
        {
            return;
        }

        IsBusy = true;
        try
        {
            Status = await _service.DisconnectAsync(CancellationToken.None).ConfigureAwait(true);
            Message = "WhatsApp desconectado. A sessão continua salva.";
        }
        catch (WhatsAppEngineException exception)
        {
            Message = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LogoutAsync()
    {
        // Logout asks separately because it deletes the saved session, unlike disconnect.
        if (!_dialogService.Confirm(
            "Sair da sessão do WhatsApp?\n\nO aparelho será desvinculado e a sessão salva neste computador será apagada. Para usar de novo será preciso ler um novo QR code.",
            "WhatsApp"))
        {
            return;
        }

        IsBusy = true;
        try
        {
            Status = await _service.LogoutAsync(CancellationToken.None).ConfigureAwait(true);
            Message = "Sessão do WhatsApp encerrada neste computador.";
        }
        catch (WhatsAppEngineException exception)
        {
            Message = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private Task AddRecipientAsync()
    {
        try
        {
            // The input fields are cleared only after the service accepts the recipient; on an
            // engine exception they keep their values so the user can correct them.
            var recipient = _service.SaveRecipient(
                NewRecipientName,
                NewRecipientPhone,
                NewRecipientNotes);
            NewRecipientName = string.Empty;
            NewRecipientPhone = string.Empty;
            NewRecipientNotes = string.Empty;
            // Selecting the new recipient also re-enables RemoveRecipientCommand through the
            // SelectedRecipient setter.
            SelectedRecipient = recipient;
            Message = "Destinatário salvo: " + recipient.DisplayName + ".";
        }
        catch (WhatsAppEngineException exception)
        {
            Message = exception.Message;
        }

        return Task.CompletedTask;
    }

    private Task RemoveRecipientAsync()
    {
        // The selection is captured first, so the confirmation and removal act on the same
        // recipient even if the selection changes meanwhile.
        var recipient = SelectedRecipient;
        if (recipient is null) return Task.CompletedTask;
        if (!_dialogService.Confirm(
            "Remover " + recipient.DisplayName + " da lista de destinatários?",
            "WhatsApp"))
        {
            return Task.CompletedTask;
        }

        _service.RemoveRecipient(recipient);
        SelectedRecipient = null;
        Message = "Destinatário removido da lista.";
        return Task.CompletedTask;
    }

    private Task OpenDiagnosticsFolderAsync()
    {
        try
        {
            // The folder is created first so the shell has an existing folder to open; using
            // disposes the returned Process handle.
            Directory.CreateDirectory(_service.EngineDiagnosticsFolder);
            using var _ = Process.Start(new ProcessStartInfo(_service.EngineDiagnosticsFolder)
            {
                UseShellExecute = true,
            });
            Message = "Pasta do motor do WhatsApp aberta.";
        }
        catch (Exception exception) when (exception is IOException
            or System.ComponentModel.Win32Exception
            or UnauthorizedAccessException)
        {
            Message = "Não foi possível abrir a pasta do motor do WhatsApp: " + exception.Message;
        }

        return Task.CompletedTask;
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        // Ticks are skipped while a command is busy, so a poll does not overwrite the status that
        // command is about to publish.
        if (!IsBusy) _ = RefreshAsync();
    }

    /// <summary>
    /// Every command's CanExecute depends on state that the setters change, so all seven are
    /// re-evaluated together.
    /// </summary>
    private void NotifyCommands()
    {
        RefreshCommand.NotifyCanExecuteChanged();
        ConnectCommand.NotifyCanExecuteChanged();
        DisconnectCommand.NotifyCanExecuteChanged();
        LogoutCommand.NotifyCanExecuteChanged();
        AddRecipientCommand.NotifyCanExecuteChanged();
        RemoveRecipientCommand.NotifyCanExecuteChanged();
        OpenDiagnosticsFolderCommand.NotifyCanExecuteChanged();
    }

    public void Dispose()
    {
        // Repeated calls do nothing. After disposal, every command is disabled and StartPolling
        // and RefreshAsync return at once.
        if (_isDisposed) return;
        _isDisposed = true;
        StopPolling();
        // Unsubscribing removes the timer's reference to this instance so no tick can reach it
        // after disposal.
        if (_timer is not null) _timer.Tick -= OnTimerTick;
    }
}
