/*
 * Backs the WhatsApp page with fixed explanatory texts, a limits text built from
 * WhatsAppMediaPolicy, and a diagnostics line that names the service's engine folder. It owns a
 * WhatsAppStatusViewModel built from the same services, forwards polling start and stop to it, and
 * listens to its StatusChanged to re-evaluate the send command. Opening the send window checks the
 * plan first, then the connection. Dispose unsubscribes and disposes the status model.
 */
using System.Threading.Tasks;
using OblaVo.Desktop.Infrastructure;
using OblaVo.Desktop.Services;
using OblaVo.Desktop.Services.WhatsApp;
using OblaVo.Desktop.Views;

namespace OblaVo.Desktop.ViewModels;

/// <summary>
/// View model of the page dedicated to the native WhatsApp integration: how it
/// works, the privacy promise, the operational limits and the connection status.
/// </summary>
public sealed class WhatsAppPageViewModel : PageViewModel, IDisposable
{
    private readonly IWhatsAppUiService _service;
    private readonly IUserDialogService _dialogService;
    private readonly IFilePickerService _filePicker;
    private bool _isDisposed;

    public WhatsAppPageViewModel(
        IWhatsAppUiService service,
        IUserDialogService dialogService,
        IFilePickerService filePicker)
        : base("WhatsApp", "Conecte o WhatsApp do cliente, escolha os destinatários e envie laudos, PDFs, DOCX, imagens e vídeos.")
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        _filePicker = filePicker ?? throw new ArgumentNullException(nameof(filePicker));

        // Owned by this page: unsubscribed and disposed in Dispose.
        Status = new WhatsAppStatusViewModel(service, dialogService);
        // Depends on Status.IsConnected, which can change without this class acting;
        // OnStatusChanged keeps the enabled state current.
        OpenSendWindowCommand = new AsyncRelayCommand(OpenSendWindowAsync, () => !_isDisposed && Status.IsConnected);
        Status.StatusChanged += OnStatusChanged;
    }

    public WhatsAppStatusViewModel Status { get; }

    public AsyncRelayCommand OpenSendWindowCommand { get; }

    public string HowItWorksText =>
        "1) Conecte o WhatsApp do cliente lendo o QR code uma única vez (WhatsApp › Aparelhos " +
        "conectados › Conectar um aparelho). 2) Escolha o destinatário, confirme e envie o laudo, " +
        "o PDF, o DOCX, a imagem ou o vídeo. 3) O envio mostra o progresso na tela e o arquivo " +
        "original nunca é alterado.";

    /// <summary>
    /// Built on every read from the policy values, so the text follows the limits and their
    /// formatting.
    /// </summary>
    public string LimitsText =>
        $"Limites aceitos pelo WhatsApp: documentos até {WhatsAppMediaPolicy.FormatBytes(WhatsAppMediaPolicy.DocumentLimitBytes)}, " +
        $"imagens e áudios até {WhatsAppMediaPolicy.FormatBytes(WhatsAppMediaPolicy.ImageLimitBytes)} e " +
        $"vídeos até {WhatsAppMediaPolicy.FormatBytes(WhatsAppMediaPolicy.VideoLimitBytes)} " +
        $"(ou {WhatsAppMediaPolicy.FormatBytes(WhatsAppMediaPolicy.VideoCompatibilityLimitBytes)} no perfil de compatibilidade). " +
        "Vídeos acima do limite são comprimidos pelo FFmpeg sem cortar o conteúdo e sem alterar o original.";

    public string PrivacyText =>
        "O OblaVo não cria chat, histórico nem caixa de entrada: o motor local usa o WhatsApp do " +
        "próprio cliente apenas para conectar a sessão e enviar os arquivos escolhidos. As mensagens " +
        "recebidas são descartadas.";

    /// <summary>
    /// Reads the engine folder from the service on each get.
    /// </summary>
    public string DiagnosticsText =>
        $"Log do motor: dados\\Logs\\whatsapp-engine.log. A sessão fica protegida (AES-256-GCM com chave do Windows) " +
        $"em dados\\whatsapp\\sessao-protegida. Pasta do motor: {_service.EngineDiagnosticsFolder}";

    /// <summary>
    /// No-op after disposal, while StopPolling is not guarded and still reaches Status.
    /// </summary>
    public void StartPolling()
    {
        if (!_isDisposed)
        {
            Status.StartPolling();
        }
    }

    public void StopPolling() => Status.StopPolling();

    private async Task OpenSendWindowAsync()
    {
        if (_isDisposed)
        {
            return;
        }

        // The plan is checked before the connection, so an inactive plan shows the plan warning
        // even while connected.
        if (!Status.IsPlanActive)
        {
            _dialogService.ShowInformation(Status.PlanWarningText, "WhatsApp");
            return;
        }

        if (!Status.IsConnected)
        {
            _dialogService.ShowInformation(
                "O WhatsApp não está conectado. Leia o QR code na aba WhatsApp para conectar o aparelho do cliente.",
                "WhatsApp");
            return;
        }

        WhatsAppSendWindow.ShowFor(System.Windows.Application.Current?.MainWindow, _service, _dialogService, _filePicker);
        // Awaiting an already completed task returns at once; the method does no real asynchronous
        // work.
        await Task.CompletedTask;
    }

    private void OnStatusChanged(object? sender, EventArgs eventArgs) => OpenSendWindowCommand.NotifyCanExecuteChanged();

    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        // Unsubscribed before disposing, so no late StatusChanged reaches a disposed command.
        Status.StatusChanged -= OnStatusChanged;
        Status.Dispose();
    }
}
