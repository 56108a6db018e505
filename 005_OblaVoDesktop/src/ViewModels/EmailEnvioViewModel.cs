/*
 * View model for a screen that sends an e-mail with attachments. The constructor takes an optional
 * prefilled recipient, subject, message and file paths. PrepararAsync fills blank fields from the
 * loaded settings and warns when e-mail is not configured. EnviarCommand reloads the settings,
 * sends through EmailUiService, and reports the result in Status and in a dialog. The _enviando
 * flag and Para together decide when the command can run.
 */
using System.Collections.ObjectModel;
using System.IO;
using OblaVo.Desktop.Infrastructure;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;

namespace OblaVo.Desktop.ViewModels;

/// <summary>
/// Tela de envio de e-mail com anexos.
/// </summary>
public sealed class EmailEnvioViewModel : ObservableObject
{
    private readonly EmailUiService _emailService;
    private readonly IUserDialogService _dialogService;

    private bool _enviando;
    private string _para = string.Empty;
    private string _assunto = string.Empty;
    private string _mensagem = string.Empty;
    private string _status = "Confira o destinatário e clique em enviar.";

    public EmailEnvioViewModel(
        EmailUiService emailService,
        IUserDialogService dialogService,
        string? para = null,
        string? assunto = null,
        string? mensagem = null,
        IEnumerable<string>? arquivos = null)
    {
        _emailService = emailService ?? throw new ArgumentNullException(nameof(emailService));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));

        // The command must exist before Para is assigned, because Para's setter calls
        // EnviarCommand.NotifyCanExecuteChanged. Sending is allowed only when no send is running
        // and Para is non-empty, and a whitespace-only recipient such as "  " passes because its
        // Length is 2.
        EnviarCommand = new AsyncRelayCommand(EnviarAsync, () => !_enviando && Para.Length > 0, MostrarErro);

        Para = para ?? string.Empty;
        Assunto = assunto ?? string.Empty;
        Mensagem = mensagem ?? string.Empty;

        foreach (var caminho in arquivos ?? [])
        {
            // Blank or nonexistent paths are dropped silently. Existence is checked only here, at
            // construction.
            if (string.IsNullOrWhiteSpace(caminho) || !File.Exists(caminho))
                continue;

            Anexos.Add(new EmailAnexoUiModel { Caminho = caminho, Nome = Path.GetFileName(caminho) });
        }
    }

    public ObservableCollection<EmailAnexoUiModel> Anexos { get; } = [];

    public AsyncRelayCommand EnviarCommand { get; }

    public string Para
    {
        get => _para;
        set
        {
            if (SetProperty(ref _para, value ?? string.Empty))
                EnviarCommand.NotifyCanExecuteChanged();
        }
    }

    public string Assunto
    {
        get => _assunto;
        set => SetProperty(ref _assunto, value ?? string.Empty);
    }

    public string Mensagem
    {
        get => _mensagem;
        set => SetProperty(ref _mensagem, value ?? string.Empty);
    }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    /// <summary>
    /// The summary is rebuilt from Anexos on each read. For example, files a.pdf and b.png give "2
    /// anexo(s): a.pdf, b.png".
    /// </summary>
    public string AnexosResumo => Anexos.Count == 0
        ? "Nenhum arquivo anexado."
        : Anexos.Count + " anexo(s): " + string.Join(", ", Anexos.Select(item => item.Nome));

    /// <summary>
    /// Carrega assunto e mensagem padrão da configuração da clínica, sem por isso
    /// ignorar o que já veio pré-preenchido por quem abriu a tela.
    /// </summary>
    public async Task PrepararAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var settings = await _emailService.CarregarAsync(cancellationToken).ConfigureAwait(true);
            // Only blank or whitespace-only fields take the defaults, so values prefilled by the
            // caller survive.
            if (string.IsNullOrWhiteSpace(Assunto)) Assunto = settings.AssuntoPadrao;
            if (string.IsNullOrWhiteSpace(Mensagem)) Mensagem = settings.MensagemPadrao;
            if (!settings.Configurado)
                Status = "O e-mail da clínica ainda não está configurado (Configurações → E-mail). Sem isso o envio não sai.";
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException)
        {
            Status = "Não consegui ler a configuração de e-mail: " + exception.Message;
        }
    }

    private async Task EnviarAsync()
    {
        // The flag is raised before the first await, so the command reports itself unavailable
        // while the send is in flight.
        _enviando = true;
        EnviarCommand.NotifyCanExecuteChanged();
        Status = "Enviando...";

        try
        {
            // Settings are loaded again on every send, without a cancellation token.
            var settings = await _emailService.CarregarAsync().ConfigureAwait(true);
            var resultado = await _emailService.EnviarAsync(
                    settings, Para, Assunto, Mensagem, Anexos.ToList())
                .ConfigureAwait(true);

            Status = resultado.Mensagem;

            if (resultado.Ok)
                _dialogService.ShowInformation(resultado.Mensagem, "OblaVo");
            else
                _dialogService.ShowError(resultado.Mensagem, "OblaVo");
        }
        finally
        {
            // Runs even when loading or sending throws, so the command becomes available again.
            _enviando = false;
            EnviarCommand.NotifyCanExecuteChanged();
        }
    }

    private void MostrarErro(Exception exception)
    {
        Status = "Não consegui enviar: " + exception.Message;
    }
}
