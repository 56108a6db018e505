/*
 * Shows the state of the most recently queued upload, read through an optional service and
 * refreshed every two seconds once initialized. Each read runs on the thread pool under a
 * three-second limit. A timeout, a failure or an earlier read still running switches the display
 * to an "unavailable" state instead of leaving old values looking current. One lifetime token
 * reaches the read, the wait for it and the polling loop, so Dispose stops all of them. Change
 * notifications from the static CloudUploadStatus re-raise GuidanceText.
 */
using System.Globalization;
using System.Windows.Media;
using OblaVo.Desktop.Infrastructure;
using OblaVo.Desktop.Services;

namespace OblaVo.Desktop.ViewModels;

/// <summary>
/// Estado global e somente leitura do último item encaminhado pelo OblaVo.
/// </summary>
/// <remarks>
/// O snapshot consulta a fila independente do paciente selecionado. A consulta tem
/// timeout curto e, se expirar, o estado anterior não é apresentado como atual.
/// </remarks>
public sealed partial class LatestUploadStatusViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Nullable. Without a service, RefreshAsync only shows the unavailable state and
    /// InitializeAsync starts no polling loop.
    /// </summary>
    private readonly ILatestUploadStatusService? _service;
    /// <summary>
    /// Cancelled once, by Dispose. Its token reaches the background read, the wait for that read
    /// and the polling delay, so all three stop together.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Kept across refreshes because a read that outlasts the three-second wait keeps running. The
    /// next refresh finds it incomplete and reports unavailable instead of starting a second
    /// concurrent read.
    /// </summary>
    private Task<LatestUploadStatusSnapshot>? _pendingRead;
    /// <summary>
    /// Holds 0 or 1 and is switched with Interlocked, so a refresh that arrives while another is in
    /// progress returns at once instead of queuing.
    /// </summary>
    private int _refreshing;
    private bool _started;
    private bool _disposed;
    private bool _queryAvailable;
    private string _statusText = "Consultando a fila…";
    private string _timelineText = "Nenhum envio foi confirmado por esta consulta.";
    private Brush _statusBrush = Brushes.SlateGray;
    private bool _hasPendingCloudUpload;

    public LatestUploadStatusViewModel(ILatestUploadStatusService? service)
    {
        _service = service;
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public string TimelineText
    {
        get => _timelineText;
        private set => SetProperty(ref _timelineText, value);
    }

    public Brush StatusBrush
    {
        get => _statusBrush;
        private set => SetProperty(ref _statusBrush, value);
    }

    public bool QueryAvailable
    {
        get => _queryAvailable;
        private set => SetProperty(ref _queryAvailable, value);
    }

    public bool HasPendingCloudUpload
    {
        get => _hasPendingCloudUpload;
        private set
        {
            // GuidanceText is derived from this flag, so its change is raised only when the value
            // actually changed.
            if (SetProperty(ref _hasPendingCloudUpload, value))
                OnPropertyChanged(nameof(GuidanceText));
        }
    }

    /// <summary>
    /// Three-way choice: when the cloud is not configured, CloudUploadStatus.Message is shown;
    /// otherwise the text depends on whether an upload is pending.
    /// </summary>
    public string GuidanceText =>
        CloudUploadStatus.IsConfigured == false
            ? CloudUploadStatus.Message
            : HasPendingCloudUpload
                ? "Deixe o OblaVo aberto. A próxima tentativa acontece automaticamente."
                : "A nuvem envia automaticamente enquanto o OblaVo está aberto.";

    public string ToolTipText =>
        "Último item enfileirado neste computador, independentemente do paciente selecionado. " +
        "Horários exibidos no fuso local: enfileiramento, confirmação da transferência " +
        "e remoção local. Transferido e verificado significa tamanho e SHA-256 confirmados " +
        "na nuvem; não confirma processamento ou disponibilidade no portal. " +
        "A remoção automática local só pode ocorrer após 24 horas da confirmação, quando ativada. " +
        "A exclusão manual é independente. O aviso não reinclui mídias removidas no histórico local.";

    /// <summary>
    /// Runs once; later calls, and calls after Dispose, return immediately. The first refresh is
    /// awaited so the initial state is in place before polling starts. The loop is fire-and-forget
    /// and ends through _lifetime.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (_started || _disposed) return;
        _started = true;
        CloudUploadStatus.Changed += OnCloudUploadStatusChanged;
        await RefreshAsync().ConfigureAwait(true);
        // No loop is started without a service, since every refresh would only repeat the
        // unavailable message.
        if (!_disposed && _service is not null) _ = MonitorAsync();
    }

    private void OnCloudUploadStatusChanged()
    {
        // Ignores notifications that arrive after Dispose.
        if (_disposed) return;
        OnPropertyChanged(nameof(GuidanceText));
    }

    /// <summary>
    /// Takes one snapshot and applies it, or else switches to the unavailable state. Cancellation
    /// caused by Dispose is swallowed silently. A timeout, a service error or any other exception
    /// ends in SetUnavailable.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (_disposed || Interlocked.CompareExchange(ref _refreshing, 1, 0) != 0)
            return;

        try
        {
            if (_service is null)
            {
                SetUnavailable("A consulta da fila não está disponível neste contexto.");
                return;
            }

            var pending = _pendingRead;
            if (pending is not null && !pending.IsCompleted)
            {
                SetUnavailable(
                    "A consulta anterior ainda não terminou; o estado do envio não foi reconfirmado.");
                return;
            }

            _pendingRead = Task.Run(ReadOnceAsync, _lifetime.Token);
            // Runs only for a faulted read and reads Exception, so the fault counts as observed
            // even after the wait below has timed out and nothing awaits the task.
            _pendingRead.ContinueWith(
                static task => _ = task.Exception,
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion
                    | TaskContinuationOptions.NotOnCanceled
                    | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            // WaitAsync throws TimeoutException after three seconds while the read keeps running,
            // and that exception lands in the general catch. Example: a read taking 10 s shows the
            // unavailable text at 3 s. The refresh after the next 2-second pause still finds that
            // read running.
            var snapshot = await _pendingRead
                .WaitAsync(TimeSpan.FromSeconds(3), _lifetime.Token)
                .ConfigureAwait(true);
            // Dispose may have happened during the wait; in that case the snapshot is dropped.
            if (_disposed) return;
            ApplySnapshot(snapshot);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch
        {
            if (!_disposed)
            {
                SetUnavailable(
                    "Não foi possível consultar a fila agora. " +
                    "O estado anterior não é apresentado como atual; nova tentativa automática em instantes.");
            }
        }
        finally
        {
            // Released in finally so every exit path, including the early returns, lets the next
            // refresh run.
            Interlocked.Exchange(ref _refreshing, 0);
        }
    }

    /// <summary>
    /// Has its own three-second limit, linked to _lifetime, which cancels the service call itself.
    /// The null-forgiving operator relies on RefreshAsync having checked _service first.
    /// </summary>
    private async Task<LatestUploadStatusSnapshot> ReadOnceAsync()
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(3));
        return await _service!.GetLatestAsync(timeout.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Waits two seconds between the end of one refresh and the start of the next, in sequence, so
    /// the loop never overlaps its own refreshes. Dispose cancels the delay, and the filtered catch
    /// ends the loop quietly.
    /// </summary>
    private async Task MonitorAsync()
    {
        try
        {
            while (!_lifetime.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(2), _lifetime.Token).ConfigureAwait(true);
                await RefreshAsync().ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Converts the value to local time and formats it with a fixed day/month/year, 24-hour pattern
    /// under the invariant culture. A null value gives, for example, "Enfileirado: horário não
    /// informado".
    /// </summary>
    private static string FormatDate(string label, DateTimeOffset? value)
    {
        var date = value?.LocalDateTime.ToString(
                       "dd/MM/yyyy HH:mm:ss",
                       CultureInfo.InvariantCulture)
                   ?? "horário não informado";
        return $"{label}: {date}";
    }

    /// <summary>
    /// Also resets the pending flag, so GuidanceText falls back to its non-pending text while the
    /// queue state is unknown.
    /// </summary>
    private void SetUnavailable(string detail)
    {
        QueryAvailable = false;
        StatusText = "Consulta do último envio indisponível";
        TimelineText = detail;
        StatusBrush = Brushes.DarkOrange;
        HasPendingCloudUpload = false;
    }

    /// <summary>
    /// Idempotent. Detaching from the static event removes the reference it would otherwise keep to
    /// this instance. Cancelling _lifetime stops the polling loop and any read or wait in progress.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        CloudUploadStatus.Changed -= OnCloudUploadStatusChanged;
        _lifetime.Cancel();
    }
}
