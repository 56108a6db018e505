/*
 * Keeps a list of the clinic's cloud appointments for a date window and lets the operator act on
 * one entry. Every load goes through DefinirPeriodoAsync. It reads the cloud e-mail and activation
 * code from settings each time, queries the agenda service for the window and rebuilds Itens. Item
 * actions first resolve their target in ExecutarComItem. They then run their async work unawaited
 * through Observar, which turns exceptions into StatusMensagem text. IsCarregando blocks every
 * command, and Selecionado also gates the item commands; AtualizarComandos refreshes them whenever
 * either changes.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using OblaVo.Core.Storage;
using OblaVo.Desktop.Infrastructure;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;

namespace OblaVo.Desktop.ViewModels;

// Espelho da agenda da clínica na nuvem com ponte para a captura: ao iniciar um exame o paciente
// do agendamento vai para o cadastro local, a janela de captura é aberta para ele e o agendamento
// é marcado como atendido.
public sealed class AgendaViewModel : PageViewModel
{
    private readonly ICloudAgendaService _agendaService;
    private readonly ISettingsUiService _settingsService;
    private readonly IProcedureUiService _procedureService;
    private readonly IUserDialogService _dialogService;
    /// <summary>
    /// Receives the new local procedure id, the patient name and the procedure name once
    /// IniciarExameAsync has created the procedure.
    /// </summary>
    private readonly Action<long, string, string> _abrirCaptura;
    private readonly Action<string> _abrirLink;
    private readonly Func<string> _usuarioWindows;
    private readonly Func<string> _installationId;

    private bool _isCarregando;
    private AgendaItemViewModel? _selecionado;
    /// <summary>
    /// Start of the query window; together with _dias it gives the range sent to ListarAsync, from
    /// _inicio up to _inicio.AddDays(_dias).
    /// </summary>
    private DateTime _inicio = DateTime.Today;
    private int _dias = 7;
    /// <summary>
    /// Sent unchanged as the status filter of every ListarAsync call; an empty value is passed as
    /// is.
    /// </summary>
    private string _filtroStatus = string.Empty;
    private string _clinicaNome = string.Empty;
    private string _periodoTexto = string.Empty;
    private string _statusMensagem = "Abra a agenda para carregar os agendamentos da clínica.";
    private bool _avisosHabilitados = true;
    private string _ultimoLinkWhatsApp = string.Empty;
    private string _ultimoTextoWhatsApp = string.Empty;

    public ObservableCollection<AgendaItemViewModel> Itens { get; } = new();

    public AgendaViewModel(
        ICloudAgendaService agendaService,
        ISettingsUiService settingsService,
        IProcedureUiService procedureService,
        IUserDialogService dialogService,
        Action<long, string, string> abrirCaptura,
        Action<string>? abrirLink = null,
        Func<string>? usuarioWindows = null,
        Func<string>? installationId = null)
        : base("Agenda", "Exames agendados da clínica")
    {
        _agendaService = agendaService;
        _settingsService = settingsService;
        _procedureService = procedureService;
        _dialogService = dialogService;
        _abrirCaptura = abrirCaptura;
        // When left null, the optional delegates fall back to opening the link through the shell,
        // the current Windows user name and the installation id file on disk.
        _abrirLink = abrirLink ?? AbrirLinkPadrao;
        _usuarioWindows = usuarioWindows ?? (() => Environment.UserName);
        _installationId = installationId ?? LerInstallationIdDoDisco;

        // Load commands are disabled while a load runs; ReportarErro copies an exception from
        // their task into StatusMensagem.
        CarregarCommand = new AsyncRelayCommand(() => CarregarAsync(false), () => !IsCarregando, ReportarErro);
        CarregarTudoCommand = new AsyncRelayCommand(() => CarregarAsync(true), () => !IsCarregando, ReportarErro);
        // Today and Tomorrow replace the start date and show a single day; Week starts today with
        // seven days.
        HojeCommand = new AsyncRelayCommand(() => DefinirPeriodoAsync(DateTime.Today, 1), () => !IsCarregando, ReportarErro);
        AmanhaCommand = new AsyncRelayCommand(() => DefinirPeriodoAsync(DateTime.Today.AddDays(1), 1), () => !IsCarregando, ReportarErro);
        SemanaCommand = new AsyncRelayCommand(() => DefinirPeriodoAsync(DateTime.Today, 7), () => !IsCarregando, ReportarErro);
        // Item commands run fire-and-forget through ExecutarComItem; Observar passes an exception
        // from their tasks to ReportarErro the way the load commands do.
        IniciarExameCommand = new RelayCommand(parametro => ExecutarComItem(parametro, item => Observar(IniciarExameAsync(item))), _ => PodeAlterar());
        ConfirmarCommand = new RelayCommand(parametro => ExecutarComItem(parametro, item => MarcarStatus(item, "confirmado")), _ => PodeAlterar());
        AtendidoCommand = new RelayCommand(parametro => ExecutarComItem(parametro, item => MarcarStatus(item, "atendido")), _ => PodeAlterar());
        FaltouCommand = new RelayCommand(parametro => ExecutarComItem(parametro, item => MarcarStatus(item, "faltou")), _ => PodeAlterar());
        CancelarAgendamentoCommand = new RelayCommand(parametro => ExecutarComItem(parametro, item => MarcarStatus(item, "cancelado")), _ => PodeAlterar());
        WhatsAppCommand = new RelayCommand(parametro => ExecutarComItem(parametro, item => Observar(AvisarAsync(item, "whatsapp"))), _ => PodeAlterar());
        EmailCommand = new RelayCommand(parametro => ExecutarComItem(parametro, item => Observar(AvisarAsync(item, "email"))), _ => PodeAlterar());
    }

    public AsyncRelayCommand CarregarCommand { get; }

    public AsyncRelayCommand CarregarTudoCommand { get; }

    public AsyncRelayCommand HojeCommand { get; }

    public AsyncRelayCommand AmanhaCommand { get; }

    public AsyncRelayCommand SemanaCommand { get; }

    public RelayCommand IniciarExameCommand { get; }

    public RelayCommand ConfirmarCommand { get; }

    public RelayCommand AtendidoCommand { get; }

    public RelayCommand FaltouCommand { get; }

    public RelayCommand CancelarAgendamentoCommand { get; }

    public RelayCommand WhatsAppCommand { get; }

    public RelayCommand EmailCommand { get; }

    public string ClinicaNome
    {
        get => _clinicaNome;
        private set => SetProperty(ref _clinicaNome, value);
    }

    public string PeriodoTexto
    {
        get => _periodoTexto;
        private set => SetProperty(ref _periodoTexto, value);
    }

    public string StatusMensagem
    {
        get => _statusMensagem;
        private set => SetProperty(ref _statusMensagem, value);
    }

    public bool IsCarregando
    {
        get => _isCarregando;
        private set
        {
            if (SetProperty(ref _isCarregando, value))
            {
                AtualizarComandos();
            }
        }
    }

    // Avisos pedem que o OblaVo esteja ativado na nuvem (e-mail e código), o mesmo login da agenda.
    public bool AvisosHabilitados
    {
        get => _avisosHabilitados;
        private set => SetProperty(ref _avisosHabilitados, value);
    }

    public string FiltroStatus
    {
        get => _filtroStatus;
        private set => SetProperty(ref _filtroStatus, value);
    }

    public AgendaItemViewModel? Selecionado
    {
        get => _selecionado;
        set
        {
            if (SetProperty(ref _selecionado, value))
            {
                OnPropertyChanged(nameof(TemSelecao));
                AtualizarComandos();
            }
        }
    }

    public bool TemSelecao => Selecionado is not null;

    // Link/texto do último aviso de WhatsApp gerado, disponível para o operador colar numa conversa.
    public string UltimoLinkWhatsApp
    {
        get => _ultimoLinkWhatsApp;
        private set => SetProperty(ref _ultimoLinkWhatsApp, value);
    }

    public string UltimoTextoWhatsApp
    {
        get => _ultimoTextoWhatsApp;
        private set => SetProperty(ref _ultimoTextoWhatsApp, value);
    }

    public bool TemItens => Itens.Count > 0;

    /// <summary>
    /// A full load widens the window to 30 days for this one query and keeps the current start. The
    /// finally block restores the previous day count, even on failure, so the next plain reload
    /// uses it again. Example: with _dias 7, CarregarTudo queries 30 days and leaves _dias at 7
    /// afterwards.
    /// </summary>
    public async Task CarregarAsync(bool mostrarTudo)
    {
        var dias = _dias;
        try
        {
            await DefinirPeriodoAsync(_inicio, mostrarTudo ? 30 : _dias, manterInicio: true).ConfigureAwait(true);
        }
        finally
        {
            if (mostrarTudo)
            {
                _dias = dias;
            }
        }
    }

    /// <summary>
    /// Stores the period and its text before checking IsCarregando, so a call during a load only
    /// records the new window; that load's own query is not repeated. When credentials are missing,
    /// the list is cleared, notices are disabled and the service is not called.
    /// </summary>
    public async Task DefinirPeriodoAsync(DateTime inicio, int dias, bool manterInicio = false)
    {
        if (dias < 1)
        {
            // A zero or negative day count becomes one day, so the query range is never empty.
            dias = 1;
        }

        _inicio = manterInicio ? _inicio : inicio.Date;
        _dias = dias;
        PeriodoTexto = DescreverPeriodo(_inicio, _dias);

        if (IsCarregando)
        {
            return;
        }

        var configuracoes = await _settingsService.LoadAsync(CancellationToken.None).ConfigureAwait(true);
        var email = (configuracoes.CloudEmail ?? string.Empty).Trim();
        var codigo = (configuracoes.CloudActivationCode ?? string.Empty).Trim();
        if (email.Length == 0 || codigo.Length == 0)
        {
            Itens.Clear();
            OnPropertyChanged(nameof(TemItens));
            AvisosHabilitados = false;
            StatusMensagem = "Ative o OblaVo na nuvem (e-mail e código) para ver a agenda da clínica.";
            AtualizarComandos();
            return;
        }

        var installationId = LerInstallationId();

        // Setting this disables every command until the finally block clears it. The flag is
        // cleared even when the service throws, and that exception still reaches the command's
        // error handler.
        IsCarregando = true;
        try
        {
            // The list is rebuilt from resultado.Itens even when Ok is false; only the status text
            // differs.
            var resultado = await _agendaService.ListarAsync(email, codigo, installationId, _inicio, _inicio.AddDays(_dias), FiltroStatus, CancellationToken.None).ConfigureAwait(true);
            Itens.Clear();
            foreach (var item in resultado.Itens)
            {
                Itens.Add(new AgendaItemViewModel(item));
            }

            OnPropertyChanged(nameof(TemItens));
            AvisosHabilitados = true;
            // A blank clinic name in the reply keeps the name from an earlier load.
            if (!string.IsNullOrWhiteSpace(resultado.Clinica))
            {
                ClinicaNome = resultado.Clinica;
            }

            // On success the count gets the singular or plural wording, for example "1 agendamento
            // em " followed by the period text. On failure the server message is shown, or a fixed
            // text when that message is blank.
            StatusMensagem = resultado.Ok
                ? Itens.Count.ToString(CultureInfo.InvariantCulture) + (Itens.Count == 1 ? " agendamento em " : " agendamentos em ") + PeriodoTexto + "."
                : string.IsNullOrWhiteSpace(resultado.Mensagem) ? "Não foi possível carregar a agenda agora." : resultado.Mensagem;
            // Selects the first row, or null for an empty list; the Selecionado setter then
            // refreshes the commands.
            Selecionado = Itens.FirstOrDefault();
        }
        finally
        {
            IsCarregando = false;
        }
    }

    /// <summary>
    /// Item commands stay disabled without a selection, even though ExecutarComItem could take the
    /// item from the command parameter.
    /// </summary>
    private bool PodeAlterar() => Selecionado is not null && !IsCarregando;

    private void ExecutarComItem(object? parametro, Action<AgendaItemViewModel> acao)
    {
        // A row passed as the command parameter wins over the current selection. The selection
        // then moves to that row so the UI shows which appointment the action applies to.
        var item = parametro as AgendaItemViewModel ?? Selecionado;
        if (item is null)
        {
            StatusMensagem = "Escolha um agendamento na lista.";
            return;
        }

        Selecionado = item;
        acao(item);
    }

    // Cria o procedimento local com os dados do agendamento (ou "Exame" quando não há tipo),
    // abre a captura e, por fim, marca o agendamento como atendido.
    private async Task IniciarExameAsync(AgendaItemViewModel item)
    {
        var hora = DateTime.Now;
        var rascunho = new ProcedureDraftUiModel(
            new DateTimeOffset(DateTime.SpecifyKind(item.DataHora.Date.Add(hora.TimeOfDay), DateTimeKind.Local)),
            string.IsNullOrWhiteSpace(item.Paciente) ? "Não Informado" : item.Paciente.Trim(),
            item.Email.Trim(), item.Telefone.Trim(), null, "M",
            string.Empty, string.Empty, string.Empty, string.Empty, string.Empty,
            item.Convenio.Trim(), string.Empty, "Cirurgia",
            string.IsNullOrWhiteSpace(item.TipoExame) ? "Exame" : item.TipoExame.Trim(),
            item.Crm.Trim(), item.Sala.Trim(), string.Empty, string.Empty,
            MontarObservacao(item), string.Empty);

        var procedureId = await _procedureService.CreateAsync(rascunho, CancellationToken.None).ConfigureAwait(true);
        StatusMensagem = "Exame iniciado: " + rascunho.PatientName + " (procedimento #" + procedureId.ToString(CultureInfo.InvariantCulture) + ").";
        // Capture is opened before the cloud update, so a failed status call does not undo the
        // started exam.
        _abrirCaptura(procedureId, rascunho.PatientName, rascunho.ProcedureName);

        // O exame começou: o agendamento é marcado como atendido.
        var configuracoes = await _settingsService.LoadAsync(CancellationToken.None).ConfigureAwait(true);
        var email = (configuracoes.CloudEmail ?? string.Empty).Trim();
        var codigo = (configuracoes.CloudActivationCode ?? string.Empty).Trim();
        if (email.Length > 0 && codigo.Length > 0)
        {
            // The reply from this call is not checked. The row is set to atendido whenever
            // credentials exist, and is left unchanged when they don't.
            await _agendaService.MarcarStatusAsync(email, codigo, LerInstallationId(), item.IdAgenda, "atendido", _usuarioWindows(), CancellationToken.None).ConfigureAwait(true);
            item.AtualizarStatus("atendido", RotuloDeStatus("atendido"));
        }
    }

    private void MarcarStatus(AgendaItemViewModel item, string status)
    {
        // The task is not awaited, so this method returns at once and the status message shows the
        // server's reply when it arrives.
        Observar(MarcarStatusAsync(item, status));
    }

    /// <summary>
    /// Awaiting inside try/catch keeps exceptions from escaping this async void method, where they
    /// would be rethrown on the synchronization context.
    /// </summary>
    private async void Observar(Task tarefa)
    {
        try
        {
            await tarefa.ConfigureAwait(true);
        }
        catch (Exception excecao)
        {
            ReportarErro(excecao);
        }
    }

    /// <summary>
    /// The server message is always shown. The row's status changes only when the reply is Ok, so a
    /// rejected change leaves the old status visible.
    /// </summary>
    private async Task MarcarStatusAsync(AgendaItemViewModel item, string status)
    {
        var configuracoes = await _settingsService.LoadAsync(CancellationToken.None).ConfigureAwait(true);
        var email = (configuracoes.CloudEmail ?? string.Empty).Trim();
        var codigo = (configuracoes.CloudActivationCode ?? string.Empty).Trim();
        if (email.Length == 0 || codigo.Length == 0)
        {
            StatusMensagem = "Ative o OblaVo na nuvem para atualizar a situação do agendamento.";
            return;
        }

        var resultado = await _agendaService.MarcarStatusAsync(email, codigo, LerInstallationId(), item.IdAgenda, status, _usuarioWindows(), CancellationToken.None).ConfigureAwait(true);
        StatusMensagem = resultado.Mensagem;
        if (resultado.Ok)
        {
            item.AtualizarStatus(status, RotuloDeStatus(status));
        }
    }

    /// <summary>
    /// Every known status maps to the same text, and unknown values pass through unchanged, so the
    /// label always equals the status string.
    /// </summary>
    private static string RotuloDeStatus(string status)
    {
        return status switch
        {
            "agendado" => "agendado",
            "confirmado" => "confirmado",
            "atendido" => "atendido",
            "faltou" => "faltou",
            "cancelado" => "cancelado",
            _ => status,
        };
    }

    /// <summary>
    /// Sends the notice request through the cloud with an empty extra text argument. After an Ok
    /// reply, "whatsapp" in any letter case stores the returned link and text and registers the
    /// notice on the row. Any other channel value is registered as an e-mail notice.
    /// </summary>
    private async Task AvisarAsync(AgendaItemViewModel item, string meio)
    {
        var configuracoes = await _settingsService.LoadAsync(CancellationToken.None).ConfigureAwait(true);
        var email = (configuracoes.CloudEmail ?? string.Empty).Trim();
        var codigo = (configuracoes.CloudActivationCode ?? string.Empty).Trim();
        if (email.Length == 0 || codigo.Length == 0)
        {
            StatusMensagem = "Ative o OblaVo na nuvem para avisar o paciente.";
            return;
        }

        var resultado = await _agendaService.AvisarAsync(email, codigo, LerInstallationId(), item.IdAgenda, meio, string.Empty, _usuarioWindows(), CancellationToken.None).ConfigureAwait(true);
        StatusMensagem = resultado.Mensagem;
        if (!resultado.Ok)
        {
            return;
        }

        if (string.Equals(meio, "whatsapp", StringComparison.OrdinalIgnoreCase))
        {
            UltimoLinkWhatsApp = resultado.Url;
            UltimoTextoWhatsApp = resultado.Texto;
            item.RegistrarAviso("whatsapp");
            if (resultado.Url.Length > 0)
            {
                // The link is opened only when the server returned one. An exception from an
                // injected opener propagates to Observar.
                _abrirLink(resultado.Url);
            }
        }
        else
        {
            item.RegistrarAviso("email");
        }
    }

    private void ReportarErro(Exception excecao)
    {
        StatusMensagem = excecao.Message;
    }

    /// <summary>
    /// Each command must be listed here. A command left out would keep a stale enabled state after
    /// a load or a selection change.
    /// </summary>
    private void AtualizarComandos()
    {
        CarregarCommand.NotifyCanExecuteChanged();
        CarregarTudoCommand.NotifyCanExecuteChanged();
        HojeCommand.NotifyCanExecuteChanged();
        AmanhaCommand.NotifyCanExecuteChanged();
        SemanaCommand.NotifyCanExecuteChanged();
        IniciarExameCommand.NotifyCanExecuteChanged();
        WhatsAppCommand.NotifyCanExecuteChanged();
        EmailCommand.NotifyCanExecuteChanged();
        ConfirmarCommand.NotifyCanExecuteChanged();
        AtendidoCommand.NotifyCanExecuteChanged();
        FaltouCommand.NotifyCanExecuteChanged();
        CancelarAgendamentoCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Any exception from the id delegate yields an empty id, so loads and status calls still go
    /// ahead without it.
    /// </summary>
    private string LerInstallationId()
    {
        try
        {
            return _installationId();
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    // Lê o ID da instalação gravado em cloud-license/installation-id.txt.
    private static string LerInstallationIdDoDisco()
    {
        // A missing file or content that is not a GUID gives an empty id. A valid GUID, with or
        // without braces, is returned in the hyphenated lowercase "D" form.
        var arquivo = System.IO.Path.Combine(OblaVoPaths.ResolveDefault().RootDirectory, "cloud-license", "installation-id.txt");
        if (!System.IO.File.Exists(arquivo))
        {
            return string.Empty;
        }

        var valor = System.IO.File.ReadAllText(arquivo).Trim();
        return Guid.TryParse(valor, out var id) ? id.ToString("D") : string.Empty;
    }

    // Nota do paciente mais a referência do agendamento de origem.
    private static string MontarObservacao(AgendaItemViewModel item)
    {
        var partes = new List<string>();
        if (!string.IsNullOrWhiteSpace(item.Observacao))
        {
            partes.Add(item.Observacao.Trim());
        }

        if (item.IdAgenda > 0)
        {
            partes.Add("Agendamento #" + item.IdAgenda.ToString(CultureInfo.InvariantCulture) + " de " + item.DataHora.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture) + ".");
        }

        return string.Join(" ", partes);
    }

    private static string DescreverPeriodo(DateTime inicio, int dias)
    {
        // Example: 7 days shows the start date through start plus 6 days, the last day inside the
        // window. A single day shows just the start date; pt-BR culture is used for the
        // formatting.
        if (dias > 1)
        {
            return inicio.ToString("dd/MM/yyyy", CultureInfo.GetCultureInfo("pt-BR")) + " a " + inicio.AddDays(dias - 1).ToString("dd/MM/yyyy", CultureInfo.GetCultureInfo("pt-BR"));
        }

        return inicio.ToString("dd/MM/yyyy", CultureInfo.GetCultureInfo("pt-BR"));
    }

    private static void AbrirLinkPadrao(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the system's default handler. Exceptions other than
            // the three filtered types propagate to the caller.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception excecao) when (excecao is InvalidOperationException or System.ComponentModel.Win32Exception or PlatformNotSupportedException)
        {
            // O operador copia o link da caixa quando não consegue abrir o navegador.
        }
    }
}
