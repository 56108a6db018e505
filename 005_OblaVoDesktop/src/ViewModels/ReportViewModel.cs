/*
 * Drives the report screen for one procedure at a time. CarregarProcedimentoAsync loads the
 * procedure and its stored report, or builds a new draft in memory, copies the report sections
 * into bindable properties, and then reloads the model and phrase library, material tracking,
 * prescriptions, equipment cleaning, patient history and suggestions. The user edits the section
 * properties directly or through models, phrases, dictation, slash shortcuts and suggestions, and
 * all of these write through the same section properties. SalvarAsync is the one path that copies
 * the screen back into the report record, persists changed image settings and starts a background
 * cloud sync; export, signing, e-mail and WhatsApp flows call it first. The _salvando and _ditando
 * flags gate the commands, and every change to them is followed by AtualizarEstado so bound
 * buttons re-query their availability.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using OblaVo.Desktop.Infrastructure;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;
using OblaVo.Desktop.Services.WhatsApp;

namespace OblaVo.Desktop.ViewModels;

/// <summary>
/// The base constructor receives the page title and description. Every command's can-execute lambda
/// reads live fields, so a button only reflects a change after that command's
/// NotifyCanExecuteChanged runs, either from a property setter below or from AtualizarEstado.
/// Optional services may be null, and each feature they back is then disabled or returns early.
/// </summary>
public sealed class ReportViewModel : PageViewModel
{
    /// <summary>
    /// The same LaudoService type is used as an injected instance for storage and through static
    /// helpers, such as AplicarPlaceholders and SugerirTitulo, that need no instance.
    /// </summary>
    private readonly LaudoService _laudoService;
    private readonly IProcedureUiService _procedureService;
    private readonly ISettingsUiService _settingsService;
    private readonly IUserDialogService _dialogService;
    /// <summary>
    /// A null file picker disables library export and import, and also WhatsApp sending, because
    /// PodeEnviarWhatsApp needs both this and the WhatsApp service.
    /// </summary>
    private readonly IFilePickerService? _filePickerService;
    private readonly IWhatsAppUiService? _whatsAppService;
    private readonly CertificadosUiService? _certificadosService;
    private readonly PrescricaoUiService? _prescricaoService;
    private readonly EquipamentosUiService? _equipamentosService;
    private readonly HistoricoPacienteService? _historicoService;
    private readonly AuditoriaService? _auditoriaService;
    private readonly EmailUiService? _emailService;
    /// <summary>
    /// The signer and the dictation recorder are created here rather than injected, so each
    /// instance of this view model owns its own pair.
    /// </summary>
    private readonly PadesService _pades = new();
    private readonly MicrophoneDictationService _ditado = new();
    /// <summary>
    /// Null until a procedure loads successfully. TemProcedimento reads this field, and most
    /// commands require it to be set.
    /// </summary>
    private ProcedureDetailsUiModel? _procedimento;
    /// <summary>
    /// Report record being edited: either the stored report or a new draft built in
    /// CarregarProcedimentoAsync. Several flows check Id &lt;= 0 and save a draft first, so
    /// tracking entries, prescriptions and PDF marks can point at a stored report.
    /// </summary>
    private LaudoRegistro? _laudo;
    private string _buscaModelo = string.Empty;
    private string _buscaFrase = string.Empty;
    private string _titulo = string.Empty;
    private string _indicacao = string.Empty;
    private string _tecnica = string.Empty;
    private string _achados = string.Empty;
    private string _conclusao = string.Empty;
    private string _recomendacoes = string.Empty;
    private string _observacoes = string.Empty;
    private string _profissional = string.Empty;
    private string _registro = string.Empty;
    private string _statusMensagem = "Escolha um procedimento no histórico para escrever o laudo.";
    /// <summary>
    /// True while a report save, a library export or import, or signing runs. Most commands check
    /// it so they stay disabled meanwhile. SalvarAsync puts back the value it found instead of
    /// clearing it, so an outer flow that set it keeps it set.
    /// </summary>
    private bool _salvando;
    private LaudoModelo? _modeloSelecionado;
    private LaudoModelo? _fraseSelecionada;
    private LaudoRastreio? _rastreioSelecionado;
    private int _novoFrascos = 1;
    private string _novoTipo = "biopsia";
    private string _novoLocal = string.Empty;
    /// <summary>
    /// Keeps dictations from overlapping. DitarAsync returns at once while this is true, and
    /// DitarCommand is disabled.
    /// </summary>
    private bool _ditando;
    private string _ditarCampo = string.Empty;
    private string _ditarStatus = "Ditado local (Whisper): nada sai do computador.";
    private LaudoSugestao? _sugestaoSelecionada;
    /// <summary>
    /// This flag and the counter below guard AtualizarSugestoes against reentrancy. A call made
    /// while a refresh runs only bumps the counter, and the running refresh then repeats once when
    /// it finishes.
    /// </summary>
    private bool _atualizandoSugestoes;
    private int _atualizacaoSugestoesPendente;
    private bool _mostrarBotaoVoltar = true;
    /// <summary>
    /// Lower-case key of the section that receives insertions and drives suggestions: indicacao,
    /// tecnica, achados, conclusao, recomendacoes or observacoes. Any other key is read and written
    /// as achados by TextoDaSecao and DefinirTextoDaSecao.
    /// </summary>
    private string _secaoAtiva = "achados";
    private string _sugestoesTitulo = "Sugestões: escreva ou dite no campo para eu procurar na biblioteca.";
    private PrescricaoUiModel? _prescricaoSelecionada;
    private string _novaPrescricaoMedicamento = string.Empty;
    private string _novaPrescricaoDose = string.Empty;
    private string _novaPrescricaoPosologia = string.Empty;
    private string _novaPrescricaoQuantidade = string.Empty;
    private string _novaPrescricaoOrientacao = string.Empty;
    private EquipamentoUiModel? _equipamentoSelecionado;
    private EquipamentoUiModel? _equipamentoDoExame;
    private EquipamentoLimpezaUiModel? _limpezaSelecionada;
    private string _limpezaProduto = string.Empty;
    private string _limpezaLote = string.Empty;
    private string _limpezaOperador = string.Empty;
    private string _limpezaTipo = "desinfeccao";
    private bool _somenteFavoritos;
    private HistoricoPacienteUiModel? _exameAnteriorSelecionado;
    /// <summary>
    /// When true, which is the default, the library is filtered by _temasDoExame. When false, the
    /// filter receives an empty theme list instead.
    /// </summary>
    private bool _somenteDoExame = true;
    /// <summary>
    /// Themes derived from the procedure type, name and registry when a procedure loads. The list
    /// is empty before any load and whenever LaudoFiltro recognises nothing.
    /// </summary>
    private IReadOnlyList<string> _temasDoExame = Array.Empty<string>();
    private string _contextoDoExame = "Biblioteca completa (nenhum exame escolhido ainda).";
    private string _bibliotecaResumo = string.Empty;
    private string _equipamentoSituacao = string.Empty;

    public ReportViewModel(
        LaudoService laudoService,
        IProcedureUiService procedureService,
        ISettingsUiService settingsService,
        IUserDialogService dialogService,
        IFilePickerService? filePickerService = null,
        IWhatsAppUiService? whatsAppService = null,
        CertificadosUiService? certificadosService = null,
        PrescricaoUiService? prescricaoService = null,
        EquipamentosUiService? equipamentosService = null,
        HistoricoPacienteService? historicoService = null,
        AuditoriaService? auditoriaService = null,
        EmailUiService? emailService = null)
        : base("Laudo", "Laudo estruturado do procedimento: modelos prontos, ditado por voz, imagens e rastreio de material.")
    {
        // Only these four services are required. The rest default to null and turn their features
        // off.
        _laudoService = laudoService ?? throw new ArgumentNullException(nameof(laudoService));
        _procedureService = procedureService ?? throw new ArgumentNullException(nameof(procedureService));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        _filePickerService = filePickerService;
        _whatsAppService = whatsAppService;
        _certificadosService = certificadosService;
        _prescricaoService = prescricaoService;
        _equipamentosService = equipamentosService;
        _historicoService = historicoService;
        _auditoriaService = auditoriaService;
        _emailService = emailService;
        // Save draft and finalize share SalvarAsync and differ only in the status they write.
        // Reopen is also a draft save; it is offered only for a finalized report and moves it back
        // to draft.
        SalvarRascunhoCommand = new AsyncRelayCommand(() => SalvarAsync("rascunho"), () => TemProcedimento && !_salvando, ShowError);
        FinalizarCommand = new AsyncRelayCommand(() => SalvarAsync("finalizado"), () => TemProcedimento && !_salvando, ShowError);
        ReabrirCommand = new AsyncRelayCommand(() => SalvarAsync("rascunho"), () => TemProcedimento && !_salvando && EstaFinalizado, ShowError);
        AplicarModeloCommand = new AsyncRelayCommand(AplicarModeloAsync, () => _modeloSelecionado is not null && TemProcedimento && !_salvando, ShowError);
        AplicarFraseCommand = new AsyncRelayCommand(AplicarFraseAsync, () => _fraseSelecionada is not null && TemProcedimento && !_salvando, ShowError);
        BuscarModelosCommand = new AsyncRelayCommand(() => AtualizarBibliotecaAsync(), () => TemProcedimento, ShowError);
        // Dictation runs fire-and-forget from a plain RelayCommand, so DitarAsync reports its
        // failures through its own try/catch and DitarStatus rather than through ShowError. The
        // command parameter names the target section.
        DitarCommand = new RelayCommand(parametro => _ = DitarAsync(parametro as string), _ => TemProcedimento && !_ditando);
        ExportarPdfCommand = new AsyncRelayCommand(() => ExportarAsync(ReportExportFormat.Pdf), () => TemProcedimento && !_salvando, ShowError);
        ExportarWordCommand = new AsyncRelayCommand(() => ExportarAsync(ReportExportFormat.Word), () => TemProcedimento && !_salvando, ShowError);
        ExportarModelosCommand = new AsyncRelayCommand(ExportarModelosAsync, () => _filePickerService is not null && !_salvando, ShowError);
        ImportarModelosCommand = new AsyncRelayCommand(ImportarModelosAsync, () => _filePickerService is not null && !_salvando, ShowError);
        EnviarWhatsAppCommand = new AsyncRelayCommand(EnviarLaudoWhatsAppAsync, () => TemProcedimento && !_salvando && PodeEnviarWhatsApp, ShowError);
        // Uses the suggestion passed as the parameter, such as a clicked list item, or the current
        // selection when there is none. The same fallback decides whether the command can run.
        InserirSugestaoCommand = new RelayCommand(parametro => _ = InserirSugestaoAsync(parametro as LaudoSugestao ?? SugestaoSelecionada), parametro => (parametro as LaudoSugestao ?? SugestaoSelecionada) is not null);
        ExpandirAtalhoCommand = new RelayCommand(() => _ = ExpandirAtalhoAsync());
        InserirDadoCommand = new RelayCommand(parametro => InserirDado(parametro as LaudoDadoPronto));
        AssinarPdfCommand = new AsyncRelayCommand(AssinarPdfAsync, () => TemProcedimento && !_salvando && PodeAssinar, ShowError);
        AdicionarPrescricaoCommand = new AsyncRelayCommand(AdicionarPrescricaoAsync, () => TemProcedimento && !_salvando && _prescricaoService is not null, ShowError);
        SalvarPrescricaoCommand = new AsyncRelayCommand(SalvarPrescricaoAsync, () => _prescricaoSelecionada is not null && !_salvando, ShowError);
        RemoverPrescricaoCommand = new AsyncRelayCommand(RemoverPrescricaoAsync, () => _prescricaoSelecionada is not null && !_salvando, ShowError);
        EscolherEquipamentoCommand = new AsyncRelayCommand(EscolherEquipamentoAsync, () => TemProcedimento && !_salvando && _equipamentosService is not null && _equipamentoSelecionado is not null, ShowError);
        RegistrarLimpezaCommand = new AsyncRelayCommand(RegistrarLimpezaAsync, () => TemProcedimento && !_salvando && _equipamentosService is not null && (_equipamentoDoExame is not null || _equipamentoSelecionado is not null), ShowError);
        RemoverLimpezaCommand = new AsyncRelayCommand(RemoverLimpezaAsync, () => _limpezaSelecionada is not null && !_salvando, ShowError);
        AtualizarHistoricoPacienteCommand = new AsyncRelayCommand(() => AtualizarHistoricoPacienteAsync(), () => TemProcedimento, ShowError);
        AbrirExameAnteriorCommand = new AsyncRelayCommand(AbrirExameAnteriorAsync, () => _exameAnteriorSelecionado is not null, ShowError);
        MarcarFavoritoCommand = new AsyncRelayCommand(MarcarFavoritoAsync, () => _modeloSelecionado is not null || _fraseSelecionada is not null, ShowError);
        EnviarEmailCommand = new AsyncRelayCommand(EnviarLaudoEmailAsync, () => TemProcedimento && !_salvando && _emailService is not null, ShowError);
        AbrirNoPortalCommand = new RelayCommand(AbrirNoPortal, () => TemProcedimento);
        AdicionarRastreioCommand = new AsyncRelayCommand(AdicionarRastreioAsync, () => TemProcedimento && !_salvando, ShowError);
        SalvarRastreioCommand = new AsyncRelayCommand(SalvarRastreioSelecionadoAsync, () => _rastreioSelecionado is not null, ShowError);
        RemoverRastreioCommand = new AsyncRelayCommand(RemoverRastreioAsync, () => _rastreioSelecionado is not null, ShowError);
        // Only raises BackToHistoryRequested; the host of this view model performs the navigation.
        VoltarCommand = new RelayCommand(() => BackToHistoryRequested?.Invoke(this, EventArgs.Empty));
    }

    public event EventHandler? BackToHistoryRequested;
    public ObservableCollection<LaudoModelo> Modelos { get; } = new();
    public ObservableCollection<LaudoModelo> Frases { get; } = new();
    public ObservableCollection<LaudoRastreio> Rastreios { get; } = new();
    public ObservableCollection<LaudoImagemViewModel> Imagens { get; } = new();
    public ObservableCollection<LaudoSugestao> Sugestoes { get; } = new();
    public ObservableCollection<LaudoDadoPronto> DadosProntos { get; } = new();
    /// <summary>
    /// Fixed choices offered for material tracking. AdicionarRastreioAsync starts every new entry
    /// as coletado, and SalvarRastreioSelecionadoAsync treats resultado specially.
    /// </summary>
    public IReadOnlyList<string> TiposRastreio { get; } = new[] { "biopsia", "hpylori", "histopatologico", "outro" };
    public IReadOnlyList<string> StatusRastreio { get; } = new[] { "solicitado", "coletado", "enviado", "resultado" };
    public ObservableCollection<PrescricaoUiModel> Prescricoes { get; } = new();
    public ObservableCollection<string> MedicamentosRecentes { get; } = new();
    public ObservableCollection<EquipamentoUiModel> EquipamentosDisponiveis { get; } = new();
    public ObservableCollection<EquipamentoLimpezaUiModel> LimpezasDoExame { get; } = new();
    /// <summary>
    /// Cleaning types offered. LimpezaTipo starts at desinfeccao and falls back to it when set to
    /// null.
    /// </summary>
    public IReadOnlyList<string> TiposLimpeza { get; } = new[] { "desinfeccao", "limpeza", "esterilizacao" };
    public ObservableCollection<HistoricoPacienteUiModel> HistoricoPaciente { get; } = new();
    public RelayCommand VoltarCommand { get; }
    public AsyncRelayCommand SalvarRascunhoCommand { get; }
    public AsyncRelayCommand FinalizarCommand { get; }
    public AsyncRelayCommand ReabrirCommand { get; }
    public AsyncRelayCommand AplicarModeloCommand { get; }
    public AsyncRelayCommand AplicarFraseCommand { get; }
    public AsyncRelayCommand BuscarModelosCommand { get; }
    public RelayCommand DitarCommand { get; }
    public AsyncRelayCommand ExportarPdfCommand { get; }
    public AsyncRelayCommand ExportarWordCommand { get; }
    public AsyncRelayCommand ExportarModelosCommand { get; }
    public AsyncRelayCommand ImportarModelosCommand { get; }
    public AsyncRelayCommand EnviarWhatsAppCommand { get; }
    public RelayCommand InserirSugestaoCommand { get; }
    public RelayCommand ExpandirAtalhoCommand { get; }
    public RelayCommand InserirDadoCommand { get; }
    public AsyncRelayCommand AssinarPdfCommand { get; }
    public AsyncRelayCommand AdicionarPrescricaoCommand { get; }
    public AsyncRelayCommand SalvarPrescricaoCommand { get; }
    public AsyncRelayCommand RemoverPrescricaoCommand { get; }
    public AsyncRelayCommand EscolherEquipamentoCommand { get; }
    public AsyncRelayCommand RegistrarLimpezaCommand { get; }
    public AsyncRelayCommand RemoverLimpezaCommand { get; }
    public AsyncRelayCommand AtualizarHistoricoPacienteCommand { get; }
    public AsyncRelayCommand AbrirExameAnteriorCommand { get; }
    public AsyncRelayCommand MarcarFavoritoCommand { get; }
    public AsyncRelayCommand EnviarEmailCommand { get; }
    public RelayCommand AbrirNoPortalCommand { get; }
    public AsyncRelayCommand AdicionarRastreioCommand { get; }
    public AsyncRelayCommand SalvarRastreioCommand { get; }
    public AsyncRelayCommand RemoverRastreioCommand { get; }
    public bool TemProcedimento => _procedimento is not null;
    /// <summary>
    /// WhatsApp sending also needs the file picker, because the picker is handed to the send
    /// window.
    /// </summary>
    public bool PodeEnviarWhatsApp => _whatsAppService is not null && _filePickerService is not null;
    public bool PodeAssinar => _certificadosService is not null;

    // No report section on screen holds text, whatever the stored report says.
    private bool TextoDaTelaVazio => string.IsNullOrWhiteSpace(Indicacao + Tecnica + Achados + Conclusao + Recomendacoes + Observacoes);

    public bool EstaAssinado => _laudo?.Assinado == true;
    /// <summary>
    /// Shows the stored signature summary when it is non-empty; otherwise shows guidance on
    /// registering the professional's certificate.
    /// </summary>
    public string AssinaturaTexto => _laudo?.AssinaturaResumo is { Length: > 0 } resumo ? resumo : "Laudo ainda nao assinado digitalmente. Cadastre o certificado do profissional em Configuracoes -> Certificado digital.";
    public bool MostrarBotaoVoltar { get => _mostrarBotaoVoltar; set => SetProperty(ref _mostrarBotaoVoltar, value); }
    /// <summary>
    /// LaudoStatus decides which statuses count as finalized. Before a report loads, it receives
    /// null.
    /// </summary>
    public bool EstaFinalizado => LaudoStatus.EstaFinalizado(_laudo?.Status);
    public string NomePaciente => _procedimento?.PatientName ?? "Nenhum procedimento selecionado";
    /// <summary>
    /// Joins the non-blank parts with a middle-dot separator: type (or name when the type is
    /// blank), age, sex, health plan, local date in pt-BR format, and report code. For type
    /// Colonoscopia, age 60, blank sex and plan, no date and code A1, the result is Colonoscopia  ·
    /// 60  ·  Código: A1.
    /// </summary>
    public string CabecalhoProcedimento
    {
        get
        {
            if (_procedimento is null)
            {
                return string.Empty;
            }

            return string.Join("  ·  ",
                new[]
                {
                    string.IsNullOrWhiteSpace(_procedimento.ProcedureType) ? _procedimento.ProcedureName : _procedimento.ProcedureType,
                    string.IsNullOrWhiteSpace(_procedimento.Age) ? string.Empty : _procedimento.Age,
                    string.IsNullOrWhiteSpace(_procedimento.Sex) ? string.Empty : _procedimento.Sex,
                    string.IsNullOrWhiteSpace(_procedimento.HealthPlan) ? string.Empty : "Convênio: " + _procedimento.HealthPlan,
                    _procedimento.ProcedureDate?.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("pt-BR")) ?? string.Empty,
                    string.IsNullOrWhiteSpace(_procedimento.ReportCode) ? string.Empty : "Código: " + _procedimento.ReportCode
                }.Where(parte => !string.IsNullOrWhiteSpace(parte)));
        }
    }

    public string StatusMensagem
    {
        get => _statusMensagem;
        private set => SetProperty(ref _statusMensagem, value);
    }

    /// <summary>
    /// Before a report loads this shows Sem laudo; afterwards LaudoStatus supplies the label for
    /// the current status.
    /// </summary>
    public string StatusLaudo => _laudo is null ? "Sem laudo" : LaudoStatus.Rotulo(_laudo.Status);

    /// <summary>
    /// Every text property here stores null as an empty string, so saving and placeholder code
    /// never meets null section text.
    /// </summary>
    public string Titulo { get => _titulo; set => SetProperty(ref _titulo, value ?? string.Empty); }
    /// <summary>
    /// Each section setter refreshes suggestions only when the value actually changed and that
    /// section is the active one, so filling other sections during a load or model application does
    /// not trigger a refresh.
    /// </summary>
    public string Indicacao { get => _indicacao; set { if (SetProperty(ref _indicacao, value ?? string.Empty) && _secaoAtiva == "indicacao") { AtualizarSugestoes(); } } }
    public string Tecnica { get => _tecnica; set { if (SetProperty(ref _tecnica, value ?? string.Empty) && _secaoAtiva == "tecnica") { AtualizarSugestoes(); } } }
    public string Achados { get => _achados; set { if (SetProperty(ref _achados, value ?? string.Empty) && _secaoAtiva == "achados") { AtualizarSugestoes(); } } }
    public string Conclusao { get => _conclusao; set { if (SetProperty(ref _conclusao, value ?? string.Empty) && _secaoAtiva == "conclusao") { AtualizarSugestoes(); } } }
    public string Recomendacoes { get => _recomendacoes; set { if (SetProperty(ref _recomendacoes, value ?? string.Empty) && _secaoAtiva == "recomendacoes") { AtualizarSugestoes(); } } }
    public string Observacoes { get => _observacoes; set { if (SetProperty(ref _observacoes, value ?? string.Empty) && _secaoAtiva == "observacoes") { AtualizarSugestoes(); } } }
    public string Profissional { get => _profissional; set => SetProperty(ref _profissional, value ?? string.Empty); }
    public string Registro { get => _registro; set => SetProperty(ref _registro, value ?? string.Empty); }

    public string BuscaModelo
    {
        get => _buscaModelo;
        // Every search change starts a library reload without awaiting it. Failures of the caught
        // types end up in StatusMensagem.
        set { if (SetProperty(ref _buscaModelo, value ?? string.Empty)) { _ = AtualizarBibliotecaAsync(); } }
    }

    public string BuscaFrase
    {
        get => _buscaFrase;
        set { if (SetProperty(ref _buscaFrase, value ?? string.Empty)) { _ = AtualizarBibliotecaAsync(); } }
    }

    public LaudoModelo? ModeloSelecionado
    {
        get => _modeloSelecionado;
        // AplicarModeloCommand depends on this selection, so it is re-queried on every change.
        set { if (SetProperty(ref _modeloSelecionado, value)) { AplicarModeloCommand.NotifyCanExecuteChanged(); } }
    }

    public LaudoModelo? FraseSelecionada
    {
        get => _fraseSelecionada;
        set { if (SetProperty(ref _fraseSelecionada, value)) { AplicarFraseCommand.NotifyCanExecuteChanged(); } }
    }

    /// <summary>
    /// The save and remove tracking commands both depend on this selection, so both are re-queried
    /// when it changes.
    /// </summary>
    public LaudoRastreio? RastreioSelecionado
    {
        get => _rastreioSelecionado;
        set
        {
            if (SetProperty(ref _rastreioSelecionado, value))
            {
                SalvarRastreioCommand.NotifyCanExecuteChanged();
                RemoverRastreioCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// A null type falls back to biopsia, the first entry of TiposRastreio.
    /// </summary>
    public string NovoTipo { get => _novoTipo; set => SetProperty(ref _novoTipo, value ?? "biopsia"); }
    public string NovoLocal { get => _novoLocal; set => SetProperty(ref _novoLocal, value ?? string.Empty); }
    /// <summary>
    /// Negative bottle counts are clamped to 0. AdicionarRastreioAsync then stores 0 as no count
    /// (null).
    /// </summary>
    public int NovoFrascos { get => _novoFrascos; set => SetProperty(ref _novoFrascos, Math.Max(0, value)); }
    public string DitarStatus { get => _ditarStatus; private set => SetProperty(ref _ditarStatus, value); }
    public PrescricaoUiModel? PrescricaoSelecionada
    {
        get => _prescricaoSelecionada;
        set { if (SetProperty(ref _prescricaoSelecionada, value)) { SalvarPrescricaoCommand.NotifyCanExecuteChanged(); RemoverPrescricaoCommand.NotifyCanExecuteChanged(); } }
    }

    public string NovaPrescricaoMedicamento { get => _novaPrescricaoMedicamento; set => SetProperty(ref _novaPrescricaoMedicamento, value ?? string.Empty); }
    public string NovaPrescricaoDose { get => _novaPrescricaoDose; set => SetProperty(ref _novaPrescricaoDose, value ?? string.Empty); }
    public string NovaPrescricaoPosologia { get => _novaPrescricaoPosologia; set => SetProperty(ref _novaPrescricaoPosologia, value ?? string.Empty); }
    public string NovaPrescricaoQuantidade { get => _novaPrescricaoQuantidade; set => SetProperty(ref _novaPrescricaoQuantidade, value ?? string.Empty); }
    public string NovaPrescricaoOrientacao { get => _novaPrescricaoOrientacao; set => SetProperty(ref _novaPrescricaoOrientacao, value ?? string.Empty); }
    /// <summary>
    /// Computed from the collection, so AtualizarPrescricaoAsync and AtualizarEstado announce it
    /// explicitly after reloads.
    /// </summary>
    public bool TemPrescricao => Prescricoes.Count > 0;
    public EquipamentoUiModel? EquipamentoSelecionado
    {
        get => _equipamentoSelecionado;
        set { if (SetProperty(ref _equipamentoSelecionado, value)) { EscolherEquipamentoCommand.NotifyCanExecuteChanged(); RegistrarLimpezaCommand.NotifyCanExecuteChanged(); } }
    }

    public EquipamentoUiModel? EquipamentoDoExame
    {
        get => _equipamentoDoExame;
        // Private setter: this changes only when equipment loads or an equipment is linked to the
        // procedure. A change re-queries the cleaning command, which can run with either this
        // equipment or the selected one.
        private set { if (SetProperty(ref _equipamentoDoExame, value)) { OnPropertyChanged(nameof(TemEquipamentoDoExame)); RegistrarLimpezaCommand.NotifyCanExecuteChanged(); } }
    }

    public bool TemEquipamentoDoExame => _equipamentoDoExame is not null;
    public string EquipamentoSituacao { get => _equipamentoSituacao; private set => SetProperty(ref _equipamentoSituacao, value); }
    /// <summary>
    /// True when the exam's equipment is flagged as overdue or has no recorded last cleaning. False
    /// when no equipment is linked to the exam.
    /// </summary>
    public bool LimpezaVencida => _equipamentoDoExame?.Vencida == true || (_equipamentoDoExame is not null && _equipamentoDoExame.UltimaLimpezaUtc is null);
    public EquipamentoLimpezaUiModel? LimpezaSelecionada
    {
        get => _limpezaSelecionada;
        set { if (SetProperty(ref _limpezaSelecionada, value)) { RemoverLimpezaCommand.NotifyCanExecuteChanged(); } }
    }

    public string LimpezaProduto { get => _limpezaProduto; set => SetProperty(ref _limpezaProduto, value ?? string.Empty); }
    public string LimpezaLote { get => _limpezaLote; set => SetProperty(ref _limpezaLote, value ?? string.Empty); }
    public string LimpezaOperador { get => _limpezaOperador; set => SetProperty(ref _limpezaOperador, value ?? string.Empty); }
    public string LimpezaTipo { get => _limpezaTipo; set => SetProperty(ref _limpezaTipo, value ?? "desinfeccao"); }
    public HistoricoPacienteUiModel? ExameAnteriorSelecionado
    {
        get => _exameAnteriorSelecionado;
        set { if (SetProperty(ref _exameAnteriorSelecionado, value)) { AbrirExameAnteriorCommand.NotifyCanExecuteChanged(); } }
    }

    public bool TemHistoricoPaciente => HistoricoPaciente.Count > 0;

    public bool SomenteFavoritos
    {
        get => _somenteFavoritos;
        set { if (SetProperty(ref _somenteFavoritos, value)) { _ = AtualizarBibliotecaAsync(); } }
    }

    public string SecaoAtiva
    {
        get => _secaoAtiva;
        // Changing the active section updates its label and recomputes suggestions from the new
        // section's text.
        private set { if (SetProperty(ref _secaoAtiva, value ?? string.Empty)) { OnPropertyChanged(nameof(SecaoAtivaRotulo)); AtualizarSugestoes(); } }
    }

    /// <summary>
    /// Capitalizes the first letter of the key, so achados shows as Achados. A blank key shows
    /// Achados. Keys carry no accents, so the label has none either.
    /// </summary>
    public string SecaoAtivaRotulo => string.IsNullOrWhiteSpace(_secaoAtiva) ? "Achados" : char.ToUpperInvariant(_secaoAtiva[0]) + _secaoAtiva[1..];
    public LaudoSugestao? SugestaoSelecionada
    {
        get => _sugestaoSelecionada;
        set { if (SetProperty(ref _sugestaoSelecionada, value)) { InserirSugestaoCommand.NotifyCanExecuteChanged(); } }
    }

    public string SugestoesTitulo { get => _sugestoesTitulo; private set => SetProperty(ref _sugestoesTitulo, value); }

    public bool TemSugestoes => Sugestoes.Count > 0;

    /// <summary>
    /// Normalizes the key by trimming it and lower-casing it, and ignores blank input so the active
    /// section is never cleared. A non-blank unknown key is accepted; its text access then falls
    /// back to achados, while the label shows the key as typed.
    /// </summary>
    public void DefinirSecaoAtiva(string? secao)
    {
        var normalizada = (secao ?? string.Empty).Trim().ToLowerInvariant();
        if (normalizada.Length == 0)
        {
            return;
        }

        SecaoAtiva = normalizada;
    }

    /// <summary>
    /// Maps a section key to its current text, ignoring case and surrounding spaces. Null, blank or
    /// unknown keys read Achados.
    /// </summary>
    public string TextoDaSecao(string? secao)
        => (secao ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "indicacao" => Indicacao,
            "tecnica" => Tecnica,
            "conclusao" => Conclusao,
            "recomendacoes" => Recomendacoes,
            "observacoes" => Observacoes,
            _ => Achados
        };

    /// <summary>
    /// Write counterpart of TextoDaSecao with the same fallback to Achados. The write goes through
    /// the property setter, so it can trigger a suggestions refresh.
    /// </summary>
    public void DefinirTextoDaSecao(string? secao, string? texto)
    {
        switch ((secao ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "indicacao": Indicacao = texto ?? string.Empty; break;
            case "tecnica": Tecnica = texto ?? string.Empty; break;
            case "conclusao": Conclusao = texto ?? string.Empty; break;
            case "recomendacoes": Recomendacoes = texto ?? string.Empty; break;
            case "observacoes": Observacoes = texto ?? string.Empty; break;
            default: Achados = texto ?? string.Empty; break;
        }
    }

    /// <summary>
    /// Sections may hold rich text. Suggestions and voice commands work on the plain text that
    /// LaudoTextoRico.TextoSimples extracts.
    /// </summary>
    public string TextoPuroDaSecao(string? secao) => LaudoTextoRico.TextoSimples(TextoDaSecao(secao));

    /// <summary>
    /// Loads the library before any procedure is chosen, so _temasDoExame is still empty for this
    /// filter pass. The status shows how many models and phrases ended up in the lists. When both
    /// lists are empty, the message says the library is unavailable, and this replaces any
    /// load-error text set during the reload.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await AtualizarBibliotecaAsync(cancellationToken).ConfigureAwait(true);
        if (Modelos.Count == 0 && Frases.Count == 0)
        {
            StatusMensagem = "A biblioteca de laudos ainda não está disponível neste computador.";
        }
        else
        {
            StatusMensagem = "Escolha um procedimento no histórico para escrever o laudo (" + Modelos.Count + " modelo(s) e " + Frases.Count + " frase(s) disponíveis).";
        }
    }

    /// <summary>
    /// Returns false without touching anything for a non-positive id. It also returns false, with a
    /// status message, when the procedure is not found; in that case _procedimento becomes null.
    /// Otherwise it replaces all per-procedure state, including the images, tracking,
    /// prescriptions, equipment, history, ready data and suggestions, and returns true.
    /// </summary>
    public async Task<bool> CarregarProcedimentoAsync(long procedureId, CancellationToken cancellationToken = default)
    {
        if (procedureId <= 0)
        {
            return false;
        }

        _procedimento = await _procedureService.GetByIdAsync(procedureId, cancellationToken).ConfigureAwait(true);
        if (_procedimento is null)
        {
            StatusMensagem = "Procedimento não encontrado neste computador.";
            return false;
        }

        var settings = await _settingsService.LoadAsync(cancellationToken).ConfigureAwait(true);
        // Without a stored report, a new draft exists only in memory. Nothing is written until the
        // first save.
        _laudo = await _laudoService.ObterLaudoAsync(procedureId, cancellationToken).ConfigureAwait(true)
                 ?? new LaudoRegistro
                 {
                     IdProcedimento = procedureId,
                     Status = "rascunho",
                     Titulo = LaudoService.SugerirTitulo(_procedimento),
                     ProfissionalNome = settings.ProfessionalName ?? string.Empty,
                     ProfissionalCRM = _procedimento.Crm ?? string.Empty
                 };

        Titulo = _laudo.Titulo;
        Indicacao = _laudo.Indicacao;
        Tecnica = _laudo.Tecnica;
        Achados = _laudo.Achados;
        Conclusao = _laudo.Conclusao;
        Recomendacoes = _laudo.Recomendacoes;
        Observacoes = _laudo.Observacoes;
        // Name and registry fall back to the clinic settings and to the procedure's own registry
        // when the report has none of its own.
        Profissional = string.IsNullOrWhiteSpace(_laudo.ProfissionalNome) ? settings.ProfessionalName ?? string.Empty : _laudo.ProfissionalNome;
        Registro = string.IsNullOrWhiteSpace(_laudo.ProfissionalCRM) ? _procedimento.Crm ?? string.Empty : _laudo.ProfissionalCRM;

        // The themes are computed before the library reload below, because
        // AtualizarBibliotecaAsync filters by them.
        _temasDoExame = LaudoFiltro.TemasDoProcedimento(_procedimento.ProcedureType, _procedimento.ProcedureName, Registro);
        ContextoDoExame = _temasDoExame.Count == 0
            ? "Biblioteca completa (nao identifiquei a especialidade pelo nome do procedimento)."
            : "Exame em andamento: " + (_procedimento.ProcedureName ?? string.Empty).Trim() + " -> biblioteca filtrada para " + LaudoFiltro.RotuloDosTemas(_temasDoExame) + ".";
        OnPropertyChanged(nameof(BibliotecaResumo));
        Imagens.Clear();
        // Only images whose file exists are listed. Each gets the next number starting at 1,
        // counting only existing files, so a missing file leaves no gap.
        var ordem = 1;
        foreach (var imagem in _procedimento.Images.Where(item => item.Exists))
        {
            Imagens.Add(new LaudoImagemViewModel(imagem, ordem++));
        }

        // The library is reloaded before the suggestions refresh below, because suggestions
        // are drawn from the filtered Modelos and Frases.
        await AtualizarBibliotecaAsync(cancellationToken).ConfigureAwait(true);
        await AtualizarRastreiosAsync(cancellationToken).ConfigureAwait(true);
        await AtualizarPrescricaoAsync(cancellationToken).ConfigureAwait(true);
        await AtualizarEquipamentoAsync(cancellationToken).ConfigureAwait(true);
        await AtualizarHistoricoPacienteAsync(cancellationToken).ConfigureAwait(true);
        AtualizarDadosProntos();
        AtualizarSugestoes();
        // Existe tells a stored report from a fresh draft. A missing update time is shown as a
        // dash.
        StatusMensagem = _laudo.Existe
            ? "Laudo carregado (" + StatusLaudo + "). Última alteração: " + (_laudo.AtualizadoUtc?.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("pt-BR")) ?? "—")
            : "Novo laudo. Aplique um modelo, dite os achados e salve o rascunho.";
        AtualizarEstado();
        return true;
    }

    /// <summary>
    /// Ensures the library exists, lists models and phrases with their own search texts, and then
    /// filters each list twice: first by favourite when SomenteFavoritos is on, then by
    /// LaudoFiltro.Combina against the themes. The counters feed the summary, for example 3 of 40
    /// models and 10 of 200 phrases shown.
    /// </summary>
    private async Task AtualizarBibliotecaAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await _laudoService.GarantirBibliotecaAsync(cancellationToken).ConfigureAwait(true);
            var modelos = await _laudoService.ListarModelosAsync(BuscaModelo, false, cancellationToken).ConfigureAwait(true);
            var frases = await _laudoService.ListarModelosAsync(BuscaFrase, true, cancellationToken).ConfigureAwait(true);
            var temas = _somenteDoExame ? _temasDoExame : Array.Empty<string>();
            var exibidosModelos = 0;
            var exibidasFrases = 0;

            Modelos.Clear();
            foreach (var modelo in modelos)
            {
                if (_somenteFavoritos && !modelo.Favorito)
                {
                    continue;
                }

                if (LaudoFiltro.Combina(modelo, temas))
                {
                    exibidosModelos++;
                    Modelos.Add(modelo);
                }
            }

            Frases.Clear();
            foreach (var frase in frases)
            {
                if (_somenteFavoritos && !frase.Favorito)
                {
                    continue;
                }

                if (LaudoFiltro.Combina(frase, temas))
                {
                    exibidasFrases++;
                    Frases.Add(frase);
                }
            }

            // With themes active, the summary shows shown-versus-listed counts and how to widen
            // the filter. Without themes, it shows only the list sizes.
            BibliotecaResumo = temas.Count > 0
                ? "Mostrando " + exibidosModelos + " de " + modelos.Count + " modelo(s) e " + exibidasFrases + " de " + frases.Count + " frase(s) do exame: " + LaudoFiltro.RotuloDosTemas(temas) + ". Desmarque \"Só do exame\" para ver todas as especialidades."
                : Modelos.Count + " modelo(s) e " + Frases.Count + " frase(s) da biblioteca completa.";

            // Fills a missing selection with the first item. An existing selection is kept as it
            // is, even when the new filter dropped it from the list.
            ModeloSelecionado ??= Modelos.FirstOrDefault();
            FraseSelecionada ??= Frases.FirstOrDefault();
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException)
        {
            StatusMensagem = "Não foi possível carregar a biblioteca de laudos: " + exception.Message;
        }
    }

    /// <summary>
    /// Reloads tracking only for a stored report, meaning Id above zero; for a new draft the list
    /// stays empty. The selection then moves to the first entry, or to null.
    /// </summary>
    private async Task AtualizarRastreiosAsync(CancellationToken cancellationToken = default)
    {
        Rastreios.Clear();
        if (_laudo?.Id > 0)
        {
            foreach (var rastreio in await _laudoService.ListarRastreiosAsync(_laudo.Id, cancellationToken).ConfigureAwait(true))
            {
                Rastreios.Add(rastreio);
            }
        }

        RastreioSelecionado = Rastreios.FirstOrDefault();
    }

    /// <summary>
    /// Replaces rather than appends. Indication, technique, findings, conclusion and
    /// recommendations are overwritten, and the title too when the model's exam type yields
    /// non-blank text; observations are left alone. Confirmation is asked only when findings,
    /// conclusion or technique already hold text.
    /// </summary>
    private async Task AplicarModeloAsync()
    {
        if (_modeloSelecionado is null || _procedimento is null)
        {
            return;
        }

        var modelo = _modeloSelecionado;
        if ((!string.IsNullOrWhiteSpace(Achados) || !string.IsNullOrWhiteSpace(Conclusao) || !string.IsNullOrWhiteSpace(Tecnica))
            && !_dialogService.Confirm("Substituir o conteúdo atual do laudo pelo modelo \"" + modelo.Nome + "\"?", "OblaVo"))
        {
            return;
        }

        var titulo = LaudoService.AplicarPlaceholders(modelo.TipoExame, _procedimento, Profissional, Registro);
        if (!string.IsNullOrWhiteSpace(titulo))
        {
            Titulo = titulo;
        }

        Indicacao = LaudoService.AplicarPlaceholders(modelo.Indicacao, _procedimento, Profissional, Registro);
        Tecnica = LaudoService.AplicarPlaceholders(modelo.Tecnica, _procedimento, Profissional, Registro);
        Achados = LaudoService.AplicarPlaceholders(modelo.Achados, _procedimento, Profissional, Registro);
        Conclusao = LaudoService.AplicarPlaceholders(modelo.Conclusao, _procedimento, Profissional, Registro);
        Recomendacoes = LaudoService.AplicarPlaceholders(modelo.Recomendacoes, _procedimento, Profissional, Registro);
        StatusMensagem = "Modelo \"" + modelo.Nome + "\" aplicado. Ajuste o que precisar e salve o rascunho.";
        // Usage is recorded only after the text has been applied, and no cancellation token is
        // passed.
        await _laudoService.RegistrarUsoModeloAsync(modelo.Id).ConfigureAwait(true);
    }

    /// <summary>
    /// Appends the phrase to the section named by the phrase itself, not to the active section. A
    /// blank or unknown section goes to Achados. The command is enabled only with a procedure
    /// loaded, so placeholders are filled from it.
    /// </summary>
    private async Task AplicarFraseAsync()
    {
        if (_fraseSelecionada is null)
        {
            return;
        }

        var frase = _fraseSelecionada;
        var texto = LaudoService.AplicarPlaceholders(frase.Conteudo, _procedimento, Profissional, Registro);
        switch ((frase.Secao ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "indicacao": Indicacao = Juntar(Indicacao, texto); break;
            case "tecnica": Tecnica = Juntar(Tecnica, texto); break;
            case "conclusao": Conclusao = Juntar(Conclusao, texto); break;
            case "recomendacoes": Recomendacoes = Juntar(Recomendacoes, texto); break;
            case "observacoes": Observacoes = Juntar(Observacoes, texto); break;
            default: Achados = Juntar(Achados, texto); break;
        }

        StatusMensagem = "Frase inserida: " + frase.Nome + ".";
        await _laudoService.RegistrarUsoModeloAsync(frase.Id).ConfigureAwait(true);
    }

    /// <summary>
    /// Appends with one blank line between the parts, trimming the seam. Example: atual "A  " and
    /// novo " B" give A, two newlines, then B. A blank novo returns atual unchanged, and a blank
    /// atual returns only the trimmed novo.
    /// </summary>
    private static string Juntar(string? atual, string? novo)
    {
        if (string.IsNullOrWhiteSpace(novo))
        {
            return atual ?? string.Empty;
        }

        return string.IsNullOrWhiteSpace(atual) ? novo.Trim() : atual.TrimEnd() + Environment.NewLine + Environment.NewLine + novo.Trim();
    }

    /// <summary>
    /// Records from the configured microphone, applies voice corrections, and then either runs a
    /// recognised voice command or appends the text to the named section. A blank section key or a
    /// missing microphone choice stops before recording starts.
    /// </summary>
    private async Task DitarAsync(string? campo)
    {
        if (_ditando)
        {
            return;
        }

        var alvo = (campo ?? string.Empty).Trim().ToLowerInvariant();
        if (alvo.Length == 0)
        {
            return;
        }

        // Settings are reloaded for every dictation, so microphone and duration changes apply
        // without reloading the report.
        var settings = await _settingsService.LoadAsync().ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(settings.DictationMicrophoneId))
        {
            _dialogService.ShowInformation("Escolha o microfone do ditado em Configurações → Modelos de documentos antes de ditar.", "OblaVo");
            return;
        }

        _ditando = true;
        DitarStatus = "Gravando do microfone por " + settings.DictationSeconds + " segundos...";
        AtualizarEstado();
        try
        {
            // Progress<T> is created here on the UI thread and posts each report back to it, so
            // DitarStatus is set on the UI thread.
            var progresso = new Progress<string>(mensagem => DitarStatus = mensagem);
            // CancellationToken.None means the recording runs for the configured seconds and
            // nothing here can cut it short.
            var texto = await _ditado.DitarAsync(settings.DictationMicrophoneId, settings.DictationSeconds, progresso, CancellationToken.None).ConfigureAwait(true);
            if (string.IsNullOrWhiteSpace(texto))
            {
                DitarStatus = "Nada foi entendido no ditado. Tente novamente mais perto do microfone.";
                return;
            }

            // Corrections run first, so command detection and the appended text both see the
            // corrected wording.
            var textoCorrigido = await _laudoService.AplicarCorrecoesVozAsync(texto).ConfigureAwait(true);
            var comando = LaudoAssistente.LerComandoVoz(textoCorrigido, TextoPuroDaSecao(alvo), alvo, BibliotecaParaSugestoes());
            // A recognised command never appends the dictated words. It either inserts the library
            // suggestion it found or only reports its message.
            if (comando.EhComando)
            {
                if (comando.Sugestao is not null)
                {
                    await InserirSugestaoAsync(comando.Sugestao).ConfigureAwait(true);
                    DitarStatus = comando.Mensagem.Length > 0 ? comando.Mensagem : "Frase da biblioteca inserida por comando de voz.";
                }
                else
                {
                    DitarStatus = comando.Mensagem.Length > 0 ? comando.Mensagem : "Nao entendi o comando ditado. Tente o nome da classificacao.";
                }
                return;
            }

            // Plain dictation appends to the section given as the command parameter, which need
            // not be the active one.
            switch (alvo)
            {
                case "indicacao": Indicacao = Juntar(Indicacao, textoCorrigido); break;
                case "tecnica": Tecnica = Juntar(Tecnica, textoCorrigido); break;
                case "conclusao": Conclusao = Juntar(Conclusao, textoCorrigido); break;
                case "recomendacoes": Recomendacoes = Juntar(Recomendacoes, textoCorrigido); break;
                case "observacoes": Observacoes = Juntar(Observacoes, textoCorrigido); break;
                default: Achados = Juntar(Achados, textoCorrigido); break;
            }

            DitarStatus = "Ditado aplicado em \"" + alvo + "\". Revise o texto.";
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or TimeoutException)
        {
            DitarStatus = "Não foi possível ditar agora: " + exception.Message;
        }
        finally
        {
            _ditando = false;
            AtualizarEstado();
        }
    }

    /// <summary>
    /// Saves a draft first when the report has no Id, so the entry can point at it. The entry
    /// starts as coletado, with the collection time set to now in UTC, and a bottle count of 0
    /// becomes null.
    /// </summary>
    private async Task AdicionarRastreioAsync()
    {
        if (_laudo is null)
        {
            return;
        }

        if (_laudo.Id <= 0)
        {
            await SalvarAsync("rascunho").ConfigureAwait(true);
        }

        var rastreio = new LaudoRastreio
        {
            IdLaudo = _laudo.Id,
            Tipo = NovoTipo,
            Local = NovoLocal,
            Frascos = NovoFrascos <= 0 ? null : NovoFrascos,
            Status = "coletado",
            DataColetaUtc = DateTimeOffset.UtcNow
        };
        await _laudoService.SalvarRastreioAsync(rastreio).ConfigureAwait(true);
        NovoLocal = string.Empty;
        // The reload resets the selection to the first entry; the line below then moves it to the
        // last one.
        await AtualizarRastreiosAsync().ConfigureAwait(true);
        RastreioSelecionado = Rastreios.LastOrDefault();
        StatusMensagem = "Material registrado no laudo: " + rastreio.Resumo + ".";
    }

    /// <summary>
    /// Saves the selected entry as the bound controls edited it in place. Setting status resultado,
    /// in any letter case, stamps the result time with the current UTC time only when none is set;
    /// an existing time is kept.
    /// </summary>
    private async Task SalvarRastreioSelecionadoAsync()
    {
        if (_rastreioSelecionado is null)
        {
            return;
        }

        if (string.Equals(_rastreioSelecionado.Status, "resultado", StringComparison.OrdinalIgnoreCase)
            && !_rastreioSelecionado.DataResultadoUtc.HasValue)
        {
            _rastreioSelecionado.DataResultadoUtc = DateTimeOffset.UtcNow;
        }

        await _laudoService.SalvarRastreioAsync(_rastreioSelecionado).ConfigureAwait(true);
        StatusMensagem = "Rastreio atualizado: " + _rastreioSelecionado.Resumo + ".";
        await AtualizarRastreiosAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Asks for confirmation, deletes by Id, and reloads, which moves the selection to the first
    /// remaining entry.
    /// </summary>
    private async Task RemoverRastreioAsync()
    {
        if (_rastreioSelecionado is null)
        {
            return;
        }

        if (!_dialogService.Confirm("Remover o rastreio \"" + _rastreioSelecionado.Resumo + "\" do laudo?", "OblaVo"))
        {
            return;
        }

        await _laudoService.RemoverRastreioAsync(_rastreioSelecionado.Id).ConfigureAwait(true);
        StatusMensagem = "Rastreio removido.";
        await AtualizarRastreiosAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Finalizing needs findings or conclusion text; a draft may be saved empty. Missing procedure
    /// or report returns silently.
    /// </summary>
    private async Task SalvarAsync(string status, CancellationToken cancellationToken = default)
    {
        if (_procedimento is null || _laudo is null)
        {
            return;
        }

        if (LaudoStatus.EstaFinalizado(status) && string.IsNullOrWhiteSpace(Achados) && string.IsNullOrWhiteSpace(Conclusao))
        {
            _dialogService.ShowInformation("Escreva ao menos os achados ou a conclusão antes de finalizar o laudo.", "OblaVo");
            return;
        }

        // Set before the first await, so save, export and sign commands disable while this save
        // runs. A save nested in a flow that already set the flag leaves it set for that flow.
        var fluxoEmAndamento = _salvando;
        _salvando = true;
        AtualizarEstado();
        try
        {
            // Status is set on the record before any await, so it is already changed if a later
            // step throws.
            _laudo.Status = status;
            // Runs for every save of a signed stored report, whatever the status, including the
            // save that export performs first. The in-memory signature fields are cleared to
            // match, and the bindings are notified.
            if (_laudo.Assinado && _laudo.Id > 0)
            {
                // Qualquer edição depois da assinatura invalida o selo digital.
                await _laudoService.LimparAssinaturaAsync(_laudo.Id, cancellationToken).ConfigureAwait(true);
                _laudo.AssinadoUtc = null;
                _laudo.AssinaturaTitular = string.Empty;
                _laudo.AssinaturaEmissor = string.Empty;
                _laudo.AssinaturaThumbprint = string.Empty;
                OnPropertyChanged(nameof(EstaAssinado));
                OnPropertyChanged(nameof(AssinaturaTexto));
            }
            // Placeholder replacement goes through the properties, so the screen shows the
            // filled-in text and, for the active section, suggestions refresh.
            var procedimentoAtual = _procedimento;
            if (procedimentoAtual is not null)
            {
                // Troca placeholders por valores digitados em qualquer etapa.
                Func<string?, string?> aplicar = text =>
                    LaudoService.AplicarPlaceholders(text, procedimentoAtual, Profissional, Registro);
                Indicacao = aplicar(Indicacao);
                Tecnica = aplicar(Tecnica);
                Achados = aplicar(Achados);
                Conclusao = aplicar(Conclusao);
                Recomendacoes = aplicar(Recomendacoes);
                Observacoes = aplicar(Observacoes);
            }

            _laudo.Titulo = Titulo;
            _laudo.Indicacao = Indicacao;
            _laudo.Tecnica = Tecnica;
            _laudo.Achados = Achados;
            _laudo.Conclusao = Conclusao;
            _laudo.Recomendacoes = Recomendacoes;
            _laudo.Observacoes = Observacoes;
            _laudo.ProfissionalNome = Profissional;
            _laudo.ProfissionalCRM = Registro;
            // The record is written only after every field has been copied from the screen.
            await _laudoService.SalvarLaudoAsync(_laudo, cancellationToken).ConfigureAwait(true);
            // Only images whose caption, inclusion flag or print order differ from the stored
            // record are written; unchanged images cost no call.
            foreach (var imagem in Imagens)
            {
                if (string.Equals(imagem.Midia.Caption, imagem.Legenda, StringComparison.Ordinal)
                    && imagem.Midia.IncludeInReport == imagem.Incluir
                    && imagem.Midia.PrintOrder == imagem.Ordem)
                {
                    continue;
                }

                await _laudoService.SalvarApresentacaoImagemAsync(_procedimento.Id, imagem.Midia.Id, imagem.Incluir, imagem.Ordem, imagem.Legenda, cancellationToken).ConfigureAwait(true);
                // The record now holds what was stored, so a later change back is seen as a change.
                imagem.Midia = imagem.Midia with { Caption = imagem.Legenda, IncludeInReport = imagem.Incluir, PrintOrder = imagem.Ordem };
            }
            // Reloaded after the save, because a first save is what gives the report the Id that
            // tracking entries hang off.
            await AtualizarRastreiosAsync(cancellationToken).ConfigureAwait(true);
            StatusMensagem = LaudoStatus.EstaFinalizado(status)
                ? "Laudo finalizado. Use o PDF para imprimir ou enviar ao paciente."
                : "Rascunho salvo. Você pode continuar depois.";
            OnPropertyChanged(nameof(StatusLaudo));
            OnPropertyChanged(nameof(EstaFinalizado));
            // The audit text names the professional typed on screen, or the operating-system user
            // when that field is blank.
            Auditar("laudo", LaudoStatus.EstaFinalizado(status) ? "finalizado" : "salvo", "Laudo " + LaudoStatus.Rotulo(status) + " por " + (string.IsNullOrWhiteSpace(Profissional) ? Environment.UserName : Profissional.Trim()));
            // Cloud sync starts last and is not awaited, so the save completes regardless of the
            // network.
            SincronizarEmSegundoPlano();
        }
        finally
        {
            _salvando = fluxoEmAndamento;
            AtualizarEstado();
        }
    }

    /// <summary>
    /// Refuses when every section on screen is blank, even if the stored report has text. Otherwise
    /// it saves with the current status, so exporting neither finalizes nor reopens, asks the
    /// procedure service for the file, audits it, and opens it with the system's default program.
    /// </summary>
    private async Task ExportarAsync(ReportExportFormat formato)
    {
        if (_procedimento is null)
        {
            return;
        }

        if (_laudo is null || TextoDaTelaVazio)
        {
            _dialogService.ShowInformation("Escreva o laudo antes de gerar o documento.", "OblaVo");
            return;
        }

        await SalvarAsync(_laudo.Status).ConfigureAwait(true);
        var caminho = await _procedureService.ExportReportAsync(_procedimento.Id, formato).ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(caminho))
        {
            _dialogService.ShowInformation("Não foi possível gerar o documento do laudo agora.", "OblaVo");
            return;
        }

        // Only PDFs are recorded on the report, and only for a stored report; Word files are never
        // recorded.
        if (_laudo.Id > 0 && formato == ReportExportFormat.Pdf)
        {
            await _laudoService.MarcarPdfAsync(_laudo.Id, caminho).ConfigureAwait(true);
        }

        StatusMensagem = "Documento gerado: " + Path.GetFileName(caminho);
        Auditar("documento", formato == ReportExportFormat.Pdf ? "pdf-gerado" : "word-gerado", Path.GetFileName(caminho));
        // A failure to launch a viewer keeps the generated file and only extends the status text.
        try
        {
            Process.Start(new ProcessStartInfo(caminho) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            StatusMensagem += " (não foi possível abrir o arquivo automaticamente)";
        }
    }

    /// <summary>
    /// Rebuilds the suggestion list from the plain text of the active section. A trailing slash
    /// shortcut found by LerAtalho switches to shortcut matches; otherwise LaudoAssistente.Sugerir
    /// ranks library items against the text. The first item is preselected, and the title tells
    /// which mode produced the list.
    /// </summary>
    private void AtualizarSugestoes()
    {
        if (_atualizandoSugestoes)
        {
            // A nested call, for example one raised by a setter during this refresh, only counts
            // itself. The outer call repeats the refresh once in its finally block, however many
            // calls were counted, because Exchange resets the counter to 0.
            Interlocked.Increment(ref _atualizacaoSugestoesPendente);
            return;
        }

        _atualizandoSugestoes = true;
        try
        {
            var biblioteca = BibliotecaParaSugestoes();
            var texto = TextoPuroDaSecao(_secaoAtiva);
            var atalho = LaudoAssistente.LerAtalho(texto);
            IReadOnlyList<LaudoSugestao> itens = !string.IsNullOrWhiteSpace(atalho)
                ? LaudoAssistente.PorAtalho(texto, _secaoAtiva, biblioteca)
                : LaudoAssistente.Sugerir(texto, _secaoAtiva, biblioteca, 8);

            Sugestoes.Clear();
            foreach (var item in itens)
            {
                Sugestoes.Add(item);
            }

            SugestaoSelecionada = Sugestoes.FirstOrDefault();
            SugestoesTitulo = !string.IsNullOrWhiteSpace(atalho)
                ? "Atalho /" + atalho + ": " + (Sugestoes.Count == 0 ? "nada encontrado na biblioteca." : Sugestoes.Count + " opcao(oes) - escolha e insira.")
                : Sugestoes.Count == 0
                    ? "Sugestoes: escreva ou dite no campo para eu procurar na biblioteca."
                    : "Sugestoes para " + SecaoAtivaRotulo + " (a partir do que voce escreveu ou ditou):";
            OnPropertyChanged(nameof(TemSugestoes));
            InserirSugestaoCommand.NotifyCanExecuteChanged();
        }
        finally
        {
            _atualizandoSugestoes = false;
            if (Interlocked.Exchange(ref _atualizacaoSugestoesPendente, 0) > 0)
            {
                AtualizarSugestoes();
            }
        }
    }

    /// <summary>
    /// Toggling the exam filter reloads the library without awaiting it.
    /// </summary>
    public bool SomenteDoExame
    {
        get => _somenteDoExame;
        set { if (SetProperty(ref _somenteDoExame, value)) { _ = AtualizarBibliotecaAsync(); } }
    }

    public string ContextoDoExame { get => _contextoDoExame; private set => SetProperty(ref _contextoDoExame, value); }
    public string BibliotecaResumo { get => _bibliotecaResumo; private set => SetProperty(ref _bibliotecaResumo, value); }

    /// <summary>
    /// Snapshot of what the lists currently show, phrases first and then models, so suggestions and
    /// voice commands respect the favourites and exam filters.
    /// </summary>
    private IReadOnlyList<LaudoModelo> BibliotecaParaSugestoes()
    {
        var lista = new List<LaudoModelo>(Frases.Count + Modelos.Count);
        lista.AddRange(Frases);
        lista.AddRange(Modelos);
        return lista;
    }

    /// <summary>
    /// The active section takes priority over the section the suggestion belongs to. The
    /// suggestion's own section is used only when no section is active, and achados when neither is
    /// set. Example: a conclusion phrase inserted while achados is active goes into Achados, and
    /// the status notes the mismatch.
    /// </summary>
    private async Task InserirSugestaoAsync(LaudoSugestao? sugestao)
    {
        if (sugestao is null)
        {
            return;
        }

        var campoAtivo = (_secaoAtiva ?? string.Empty).Trim().ToLowerInvariant();
        var campoDaSugestao = (sugestao.Secao ?? string.Empty).Trim().ToLowerInvariant();
        var campo = !string.IsNullOrWhiteSpace(campoAtivo) ? campoAtivo : (!string.IsNullOrWhiteSpace(campoDaSugestao) ? campoDaSugestao : "achados");
        var texto = LaudoService.AplicarPlaceholders(sugestao.Texto, _procedimento, Profissional, Registro);

        // Quem usou atalho ("/" + alias) leva o atalho para dentro do texto: sai daqui.
        var atual = TextoDaSecao(campo);
        // Stripping the shortcut and appending are two separate writes, so Juntar sees the text
        // without the slash shortcut.
        var limpo = LaudoAssistente.RemoverAtalho(atual);
        DefinirTextoDaSecao(campo, limpo);
        DefinirTextoDaSecao(campo, Juntar(TextoDaSecao(campo), texto));
        StatusMensagem = "Inserido em " + RotuloDaSecao(campo) + ": " + sugestao.Nome + "."
            + (campoDaSugestao.Length > 0 && !string.Equals(campoDaSugestao, campo, StringComparison.Ordinal)
                ? " (esta sugestao e da secao " + RotuloDaSecao(campoDaSugestao) + " - entrou na que voce estava)."
                : string.Empty);
        AtualizarSugestoes();
        // Usage is recorded only for library items with a positive Id; other suggestions have
        // none.
        if (sugestao.Id > 0)
        {
            await _laudoService.RegistrarUsoModeloAsync(sugestao.Id).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Works on the active section's text. With no trailing shortcut it only explains how to use
    /// one. With no match it strips the shortcut. One match is inserted at once. Several matches
    /// only fill the suggestion list.
    /// </summary>
    private async Task ExpandirAtalhoAsync()
    {
        var texto = TextoDaSecao(_secaoAtiva);
        var atalho = LaudoAssistente.LerAtalho(texto);
        if (string.IsNullOrWhiteSpace(atalho))
        {
            StatusMensagem = "Digite / e o atalho no fim do campo (ex.: /la, /hp, /forrest) e pressione Tab.";
            return;
        }

        var itens = LaudoAssistente.PorAtalho(texto, _secaoAtiva, BibliotecaParaSugestoes());
        if (itens.Count == 0)
        {
            StatusMensagem = "Nao achei nada na biblioteca para o atalho /" + atalho + ".";
            // mesmo sem frase, remove a barra para nao virar texto morto no laudo
            DefinirTextoDaSecao(_secaoAtiva, LaudoAssistente.RemoverAtalho(texto));
            AtualizarSugestoes();
            return;
        }

        // With several matches nothing is inserted and the shortcut stays in the text until the
        // user picks an item, whose insertion strips it.
        if (itens.Count == 1)
        {
            await InserirSugestaoAsync(itens[0]).ConfigureAwait(true);
        }
        else
        {
            Sugestoes.Clear();
            foreach (var item in itens)
            {
                Sugestoes.Add(item);
            }

            SugestaoSelecionada = itens[0];
            SugestoesTitulo = "Atalho /" + atalho + ": " + itens.Count + " opcao(oes) - escolha e insira.";
            OnPropertyChanged(nameof(TemSugestoes));
            StatusMensagem = "Atalho /" + atalho + ": " + itens.Count + " opcao(oes) na lista de sugestoes.";
        }
    }

    /// <summary>
    /// Appends a ready value, such as a procedure datum, to the active section; blank values are
    /// ignored.
    /// </summary>
    private void InserirDado(LaudoDadoPronto? dado)
    {
        if (dado is null || string.IsNullOrWhiteSpace(dado.Valor))
        {
            return;
        }

        var campo = string.IsNullOrWhiteSpace(_secaoAtiva) ? "achados" : _secaoAtiva;
        DefinirTextoDaSecao(campo, Juntar(TextoDaSecao(campo), dado.Valor));
        StatusMensagem = dado.Rotulo + " inserido em " + RotuloDaSecao(campo) + ".";
        AtualizarSugestoes();
    }

    /// <summary>
    /// Same key mapping as TextoDaSecao, but it returns the unaccented display label used in status
    /// messages.
    /// </summary>
    private static string RotuloDaSecao(string? secao)
        => (secao ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "indicacao" => "Indicacao",
            "tecnica" => "Tecnica",
            "conclusao" => "Conclusao",
            "recomendacoes" => "Recomendacoes",
            "observacoes" => "Observacoes",
            _ => "Achados"
        };

    /// <summary>
    /// Opens the cloud portal address in the default browser through the shell, then audits it. A
    /// launch failure only sets a status message.
    /// </summary>
    private void AbrirNoPortal()
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://portal.example/cloud/") { UseShellExecute = true });
            StatusMensagem = "Portal da nuvem aberto no navegador.";
            Auditar("entrega", "portal-aberto", "https://portal.example/cloud/");
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            StatusMensagem = "Nao consegui abrir o navegador: " + exception.Message;
        }
    }

    /// <summary>
    /// The audit task is discarded, so the calling flow never waits for it. Nothing is recorded
    /// without an audit service or a loaded procedure. The level defaults to informativo.
    /// </summary>
    private void Auditar(string categoria, string acao, string? descricao = null, string nivel = "informativo")
    {
        var procedimento = _procedimento;
        if (_auditoriaService is null || procedimento is null)
        {
            return;
        }

        _ = _auditoriaService.RegistrarAsync(categoria, acao, descricao, procedimento.Id, procedimento.PatientName, Profissional, nivel);
    }

    /// <summary>
    /// Needs a medicine name. A report without an Id is saved as a draft first; if it still has no
    /// Id, nothing is added and no message is shown. After saving, the inputs are cleared, the list
    /// is reloaded, and the last item is selected.
    /// </summary>
    private async Task AdicionarPrescricaoAsync()
    {
        if (_prescricaoService is null || _laudo is null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(NovaPrescricaoMedicamento))
        {
            _dialogService.ShowInformation("Informe o medicamento antes de adicionar na receita.", "OblaVo");
            return;
        }

        if (_laudo.Id <= 0)
        {
            await SalvarAsync("rascunho").ConfigureAwait(true);
            if (_laudo.Id <= 0)
            {
                return;
            }
        }

        var novo = new PrescricaoUiModel
        {
            IdLaudo = _laudo.Id,
            Medicamento = NovaPrescricaoMedicamento,
            Dose = NovaPrescricaoDose,
            Posologia = NovaPrescricaoPosologia,
            Quantidade = NovaPrescricaoQuantidade,
            Orientacao = NovaPrescricaoOrientacao
        };
        await _prescricaoService.SalvarAsync(novo).ConfigureAwait(true);
        NovaPrescricaoMedicamento = string.Empty;
        NovaPrescricaoDose = string.Empty;
        NovaPrescricaoPosologia = string.Empty;
        NovaPrescricaoQuantidade = string.Empty;
        NovaPrescricaoOrientacao = string.Empty;
        await AtualizarPrescricaoAsync().ConfigureAwait(true);
        PrescricaoSelecionada = Prescricoes.LastOrDefault();
        StatusMensagem = "Medicamento adicionado na receita: " + novo.Resumo + ".";
        Auditar("receita", "medicamento-adicionado", novo.Resumo);
    }

    /// <summary>
    /// Saves the selected item as edited in place by the bound controls, audits the change, and
    /// then reloads the list.
    /// </summary>
    private async Task SalvarPrescricaoAsync()
    {
        if (_prescricaoService is null || _prescricaoSelecionada is null)
        {
            return;
        }

        await _prescricaoService.SalvarAsync(_prescricaoSelecionada).ConfigureAwait(true);
        StatusMensagem = "Receita atualizada: " + _prescricaoSelecionada.Resumo + ".";
        Auditar("receita", "medicamento-alterado", _prescricaoSelecionada.Resumo);
        await AtualizarPrescricaoAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Removal is confirmed first and audited with the atencao level; additions and edits use the
    /// default level.
    /// </summary>
    private async Task RemoverPrescricaoAsync()
    {
        if (_prescricaoService is null || _prescricaoSelecionada is null)
        {
            return;
        }

        if (!_dialogService.Confirm("Remover \"" + _prescricaoSelecionada.Medicamento + "\" da receita?", "OblaVo"))
        {
            return;
        }

        await _prescricaoService.RemoverAsync(_prescricaoSelecionada.Id).ConfigureAwait(true);
        await AtualizarPrescricaoAsync().ConfigureAwait(true);
        StatusMensagem = "Medicamento removido da receita.";
        Auditar("receita", "medicamento-removido", null, "atencao");
    }

    /// <summary>
    /// Clears the list first, so an unsaved draft or a missing service shows no items. Recent
    /// medicines are refreshed only for a stored report; otherwise the previous list stays.
    /// TemPrescricao is announced on every path.
    /// </summary>
    private async Task AtualizarPrescricaoAsync(CancellationToken cancellationToken = default)
    {
        Prescricoes.Clear();
        if (_prescricaoService is null || _laudo is null || _laudo.Id <= 0)
        {
            OnPropertyChanged(nameof(TemPrescricao));
            return;
        }

        try
        {
            foreach (var item in await _prescricaoService.ListarAsync(_laudo.Id, cancellationToken).ConfigureAwait(true))
            {
                Prescricoes.Add(item);
            }

            MedicamentosRecentes.Clear();
            foreach (var med in await _prescricaoService.ListarMedicamentosRecentesAsync(30, cancellationToken).ConfigureAwait(true))
            {
                MedicamentosRecentes.Add(med);
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException)
        {
            StatusMensagem = "Nao foi possivel carregar a receita: " + exception.Message;
        }

        OnPropertyChanged(nameof(TemPrescricao));
    }

    /// <summary>
    /// Resets all equipment state first, so a failure part-way leaves only what loaded before it.
    /// The selection prefers the equipment already linked to the procedure, else the first
    /// available one.
    /// </summary>
    private async Task AtualizarEquipamentoAsync(CancellationToken cancellationToken = default)
    {
        EquipamentosDisponiveis.Clear();
        LimpezasDoExame.Clear();
        EquipamentoDoExame = null;
        EquipamentoSituacao = string.Empty;
        if (_equipamentosService is null || _procedimento is null)
        {
            OnPropertyChanged(nameof(LimpezaVencida));
            return;
        }

        try
        {
            foreach (var item in await _equipamentosService.ListarAsync(false, cancellationToken).ConfigureAwait(true))
            {
                EquipamentosDisponiveis.Add(item);
            }

            var doExame = await _equipamentosService.ObterEquipamentoDoProcedimentoAsync(_procedimento.Id, cancellationToken).ConfigureAwait(true);
            EquipamentoDoExame = doExame;
            EquipamentoSelecionado = doExame ?? EquipamentosDisponiveis.FirstOrDefault();
            // The situation text depends only on the equipment records, so it is computed before
            // the cleaning records load.
            AtualizarSituacaoEquipamento();

            foreach (var item in await _equipamentosService.ListarLimpezasAsync(null, _procedimento.Id, 40, cancellationToken).ConfigureAwait(true))
            {
                LimpezasDoExame.Add(item);
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException)
        {
            StatusMensagem = "Nao foi possivel carregar os equipamentos: " + exception.Message;
        }
    }

    /// <summary>
    /// Shows the linked equipment and its cleaning situation. With none linked, it says whether any
    /// equipment is registered at all. It re-announces the two derived flags.
    /// </summary>
    private void AtualizarSituacaoEquipamento()
    {
        if (_equipamentoDoExame is null)
        {
            EquipamentoSituacao = EquipamentosDisponiveis.Count == 0
                ? "Nenhum equipamento cadastrado. Cadastre em Configuracoes -> Equipamentos para acompanhar a limpeza."
                : "Escolha o equipamento usado neste exame para acompanhar a limpeza.";
        }
        else
        {
            EquipamentoSituacao = _equipamentoDoExame.Identificacao + " — " + _equipamentoDoExame.SituacaoLimpeza;
        }

        OnPropertyChanged(nameof(LimpezaVencida));
        OnPropertyChanged(nameof(TemEquipamentoDoExame));
    }

    /// <summary>
    /// Links the selected equipment to the procedure in storage, then mirrors that in
    /// EquipamentoDoExame without reloading.
    /// </summary>
    private async Task EscolherEquipamentoAsync()
    {
        if (_equipamentosService is null || _procedimento is null || _equipamentoSelecionado is null)
        {
            return;
        }

        await _equipamentosService.DefinirEquipamentoDoProcedimentoAsync(_procedimento.Id, _equipamentoSelecionado.Id).ConfigureAwait(true);
        EquipamentoDoExame = _equipamentoSelecionado;
        AtualizarSituacaoEquipamento();
        StatusMensagem = "Equipamento do exame: " + _equipamentoSelecionado.Identificacao + ".";
    }

    /// <summary>
    /// Uses the exam's equipment, or the selected one when none is linked, and links that one
    /// first, so a cleaning is never recorded against an unlinked procedure. A blank operator falls
    /// back to the professional's name.
    /// </summary>
    private async Task RegistrarLimpezaAsync()
    {
        if (_equipamentosService is null || _procedimento is null)
        {
            return;
        }

        var equipamento = _equipamentoDoExame ?? _equipamentoSelecionado;
        if (equipamento is null)
        {
            return;
        }

        if (_equipamentoDoExame is null)
        {
            await _equipamentosService.DefinirEquipamentoDoProcedimentoAsync(_procedimento.Id, equipamento.Id).ConfigureAwait(true);
            EquipamentoDoExame = equipamento;
        }

        await _equipamentosService.RegistrarLimpezaAsync(
            equipamento.Id,
            _procedimento.Id,
            LimpezaTipo,
            LimpezaProduto,
            LimpezaLote,
            string.IsNullOrWhiteSpace(LimpezaOperador) ? Profissional : LimpezaOperador).ConfigureAwait(true);

        // The product is kept for the audit text before its input is cleared. Type and operator
        // are left as typed for the next record.
        var produto = LimpezaProduto;
        LimpezaProduto = string.Empty;
        LimpezaLote = string.Empty;
        await AtualizarEquipamentoAsync().ConfigureAwait(true);
        // Reads _equipamentoDoExame after the reload, so the status shows the refreshed cleaning
        // situation.
        StatusMensagem = "Limpeza registrada para " + equipamento.Identificacao + ". " + (_equipamentoDoExame?.SituacaoLimpeza ?? string.Empty);
        Auditar("equipamento", "limpeza-registrada", equipamento.Identificacao + " · " + EquipamentoLimpezaTipo.Rotulo(LimpezaTipo) + (string.IsNullOrWhiteSpace(produto) ? string.Empty : " · " + produto));
    }

    /// <summary>
    /// Confirms with the record's summary, deletes by Id, and reloads all equipment state.
    /// </summary>
    private async Task RemoverLimpezaAsync()
    {
        if (_equipamentosService is null || _limpezaSelecionada is null)
        {
            return;
        }

        if (!_dialogService.Confirm("Remover este registro de limpeza?\n\n" + _limpezaSelecionada.Resumo, "OblaVo"))
        {
            return;
        }

        await _equipamentosService.RemoverLimpezaAsync(_limpezaSelecionada.Id).ConfigureAwait(true);
        await AtualizarEquipamentoAsync().ConfigureAwait(true);
        StatusMensagem = "Registro de limpeza removido.";
    }

    /// <summary>
    /// Refills the list of the patient's earlier exams, searched by patient name with the current
    /// procedure Id passed along. Without a history service or procedure the list stays empty.
    /// </summary>
    private async Task AtualizarHistoricoPacienteAsync(CancellationToken cancellationToken = default)
    {
        HistoricoPaciente.Clear();
        if (_historicoService is null || _procedimento is null)
        {
            OnPropertyChanged(nameof(TemHistoricoPaciente));
            return;
        }

        try
        {
            foreach (var item in await _historicoService.BuscarAsync(_procedimento.PatientName, _procedimento.Id, 12, cancellationToken).ConfigureAwait(true))
            {
                HistoricoPaciente.Add(item);
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException)
        {
            StatusMensagem = "Nao foi possivel buscar o historico do paciente: " + exception.Message;
        }

        OnPropertyChanged(nameof(TemHistoricoPaciente));
    }

    /// <summary>
    /// Loads the earlier exam into this same view model, replacing all current screen state.
    /// </summary>
    private async Task AbrirExameAnteriorAsync()
    {
        if (_exameAnteriorSelecionado is null)
        {
            return;
        }

        var idProcedimento = _exameAnteriorSelecionado.IdProcedimento;
        // Read before the load, which clears the history list and with it the selection.
        var resumo = _exameAnteriorSelecionado.Resumo;
        if (await CarregarProcedimentoAsync(idProcedimento).ConfigureAwait(true))
        {
            StatusMensagem = "Exame anterior carregado: " + resumo + ". Use o historico para voltar ao exame atual.";
        }
    }

    /// <summary>
    /// Toggles the favourite flag of the selected phrase, or of the selected model when no phrase
    /// is selected; items without a positive Id are skipped. Because library reloads fill an empty
    /// phrase selection with the first phrase, the phrase wins whenever any is listed. The reload
    /// afterwards reapplies the favourites filter.
    /// </summary>
    private async Task MarcarFavoritoAsync()
    {
        if (_laudoService is null)
        {
            return;
        }

        var alvo = _fraseSelecionada ?? _modeloSelecionado;
        if (alvo is null || alvo.Id <= 0)
        {
            return;
        }

        var novo = !alvo.Favorito;
        await _laudoService.MarcarFavoritoAsync(alvo.Id, novo).ConfigureAwait(true);
        StatusMensagem = novo ? "Favorito: " + alvo.Nome + " (aparece no topo da lista)." : "\"" + alvo.Nome + "\" deixou de ser favorito.";
        await AtualizarBibliotecaAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Rebuilt only when a procedure loads, from the procedure and the name and registry at that
    /// moment; later edits to those two fields do not update it.
    /// </summary>
    private void AtualizarDadosProntos()
    {
        DadosProntos.Clear();
        foreach (var (rotulo, chave, valor) in LaudoAssistente.DadosProntos(_procedimento, Profissional, Registro))
        {
            DadosProntos.Add(new LaudoDadoPronto { Rotulo = rotulo, Chave = chave, Valor = valor });
        }
    }

    /// <summary>
    /// Suggests a date-stamped JSON name in the user's Documents folder. A cancelled dialog, which
    /// returns a blank path, does nothing. The service reports how many items it wrote.
    /// </summary>
    private async Task ExportarModelosAsync()
    {
        if (_filePickerService is null)
        {
            return;
        }

        var nomeSugerido = "oblavo-modelos-laudo-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.GetCultureInfo("pt-BR")) + ".json";
        var pasta = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var caminho = _filePickerService.SelectSaveFile("Exportar modelos de laudo", nomeSugerido, "Biblioteca de laudos (*.json)|*.json|Todos os arquivos|*.*", ".json", pasta);
        if (string.IsNullOrWhiteSpace(caminho))
        {
            return;
        }

        _salvando = true;
        AtualizarEstado();
        try
        {
            var total = await _laudoService.ExportarBibliotecaAsync(caminho).ConfigureAwait(true);
            StatusMensagem = "Biblioteca exportada: " + Path.GetFileName(caminho) + " (" + total + " item(ns)).";
            _dialogService.ShowInformation("Biblioteca exportada com " + total + " item(ns):\n" + caminho, "OblaVo");
        }
        finally
        {
            _salvando = false;
            AtualizarEstado();
        }
    }

    /// <summary>
    /// Imports from a chosen JSON file, then reloads the library so new and updated items show at
    /// once. Voice corrections are mentioned only when any were imported.
    /// </summary>
    private async Task ImportarModelosAsync()
    {
        if (_filePickerService is null)
        {
            return;
        }

        var pasta = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var caminho = _filePickerService.SelectFile("Importar modelos de laudo", "Biblioteca de laudos (*.json)|*.json|Todos os arquivos|*.*", pasta);
        if (string.IsNullOrWhiteSpace(caminho))
        {
            return;
        }

        _salvando = true;
        AtualizarEstado();
        try
        {
            var resultado = await _laudoService.ImportarBibliotecaDeArquivoAsync(caminho).ConfigureAwait(true);
            await AtualizarBibliotecaAsync().ConfigureAwait(true);
            StatusMensagem = "Modelos importados: " + resultado.Modelos + " item(ns)" + (resultado.Correcoes > 0 ? " e " + resultado.Correcoes + " correcao(oes) de ditado." : ".");
            _dialogService.ShowInformation("Importacao concluida. Modelos atualizados: " + resultado.Modelos + (resultado.Correcoes > 0 ? "\nCorrecoes de ditado: " + resultado.Correcoes : string.Empty) + "\n\nModelos criados por voce com o mesmo nome sao preservados.", "OblaVo");
        }
        finally
        {
            _salvando = false;
            AtualizarEstado();
        }
    }

    /// <summary>
    /// Attaches the existing signed PDF when the report is signed and that file is still there.
    /// Otherwise it saves and exports a new PDF. PDF errors are caught, so the e-mail window still
    /// opens, just without an attachment.
    /// </summary>
    private async Task EnviarLaudoEmailAsync()
    {
        if (_emailService is null || _procedimento is null)
        {
            return;
        }

        var arquivos = new List<string>();
        try
        {
            // A signed PDF (name ending in "-assinado.pdf") that still exists is sent as is while
            // the signature stands. Re-exporting would produce an unsigned copy.
            if (_laudo is { Assinado: true } && !string.IsNullOrWhiteSpace(_laudo.PdfArquivo) && _laudo.PdfArquivo.EndsWith("-assinado.pdf", StringComparison.OrdinalIgnoreCase) && File.Exists(_laudo.PdfArquivo))
            {
                arquivos.Add(_laudo.PdfArquivo!);
            }
            else
            {
                // Saves unless both the stored record, per Vazio, and the screen are empty, so an
                // empty report is not written before export.
                if (_laudo is not null && (!_laudo.Vazio() || !TextoDaTelaVazio))
                {
                    await SalvarAsync(_laudo.Status).ConfigureAwait(true);
                }

                // The PDF is attached only when the export returned a path that exists.
                var pdf = await _procedureService.ExportReportAsync(_procedimento.Id, ReportExportFormat.Pdf).ConfigureAwait(true);
                if (!string.IsNullOrWhiteSpace(pdf) && File.Exists(pdf))
                {
                    arquivos.Add(pdf);
                    if (_laudo is not null && _laudo.Id > 0)
                    {
                        await _laudoService.MarcarPdfAsync(_laudo.Id, pdf).ConfigureAwait(true);
                    }
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            StatusMensagem = "Nao foi possivel gerar o PDF do laudo: " + exception.Message;
        }

        try
        {
            var owner = System.Windows.Application.Current?.MainWindow;
            // The e-mail body reuses the WhatsApp message context and its default result template.
            // If that template is missing, First throws InvalidOperationException, which the catch
            // below turns into a status message.
            var contexto = await ContextoDaMensagemWhatsAppAsync().ConfigureAwait(true);
            OblaVo.Desktop.Views.EmailEnvioWindow.Abrir(
                owner,
                _emailService,
                _dialogService,
                _procedimento.Email,
                null,
                MensagemPadraoDoResultado(contexto),
                arquivos);

            StatusMensagem = "Janela de envio por e-mail aberta" + (arquivos.Count > 0 ? " com o PDF do laudo." : " (sem o PDF; verifique o laudo).");
            Auditar("entrega", "email-aberto", arquivos.Count > 0 ? "PDF do laudo anexado" : "sem o PDF");
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            StatusMensagem = "Nao foi possivel abrir a janela de e-mail: " + exception.Message;
        }
    }

    /// <summary>
    /// Needs a certificate service and findings or conclusion text. The certificate is looked up by
    /// the registry typed on screen. Then the report is saved, a PDF made for signing is exported
    /// and signed, and the signature details are stored both in the database and on the record.
    /// </summary>
    private async Task AssinarPdfAsync()
    {
        if (_procedimento is null || _laudo is null)
        {
            return;
        }

        if (_certificadosService is null)
        {
            _dialogService.ShowInformation("A area de certificado digital nao esta disponivel nesta execucao.", "OblaVo");
            return;
        }

        if (string.IsNullOrWhiteSpace(Achados) && string.IsNullOrWhiteSpace(Conclusao))
        {
            _dialogService.ShowInformation("Escreva ao menos os achados ou a conclusao antes de assinar o laudo.", "OblaVo");
            return;
        }

        _salvando = true;
        AtualizarEstado();
        string? mensagemFinal = null;
        try
        {
            // Without a matching certificate, the user is told where to register one, and nothing
            // is saved or signed.
            var modelo = await _certificadosService.ProcurarPorRegistroAsync(Registro).ConfigureAwait(true);
            if (modelo is null)
            {
                var quem = string.IsNullOrWhiteSpace(Registro) ? "o registro do profissional" : Registro.Trim();
                StatusMensagem = "Nenhum certificado cadastrado para " + quem + ".";
                _dialogService.ShowInformation(
                    "Nao encontrei certificado digital cadastrado para " + quem + ".\n\n" +
                    "Abra Configuracoes -> Certificado digital, informe o profissional com esse registro e envie o arquivo .pfx (certificado A1) ou escolha o certificado do token.",
                    "OblaVo");
                return;
            }

            // The save runs with the flag already set, so it leaves the flag set. It also clears
            // any earlier signature before the new PDF is produced.
            await SalvarAsync(_laudo.Status).ConfigureAwait(true);
            var pdf = await _procedureService.ExportReportForSignatureAsync(_procedimento.Id).ConfigureAwait(true);
            if (string.IsNullOrWhiteSpace(pdf) || !File.Exists(pdf))
            {
                StatusMensagem = "Nao foi possivel gerar o PDF do laudo para assinar.";
                return;
            }

            // The opened certificate is disposed when the try block ends, whether signing succeeds
            // or throws.
            using var certificado = _certificadosService.Abrir(modelo);
            var resultado = await _pades.AssinarAsync(pdf, certificado).ConfigureAwait(true);
            // The signer's time is used when it reports one; otherwise the local current time is
            // used.
            var quando = resultado.AssinadoEm ?? DateTimeOffset.Now;
            await _laudoService.MarcarAssinaturaAsync(_laudo.Id, quando, resultado.Titular, resultado.Emissor, resultado.Thumbprint, resultado.CaminhoAssinado).ConfigureAwait(true);
            _laudo.AssinadoUtc = quando;
            _laudo.AssinaturaTitular = resultado.Titular;
            _laudo.AssinaturaEmissor = resultado.Emissor;
            _laudo.AssinaturaThumbprint = resultado.Thumbprint;
            // The signed file becomes the report's PDF, which the e-mail flow reuses while the
            // signature stands.
            _laudo.PdfArquivo = resultado.CaminhoAssinado;
            StatusMensagem = resultado.Mensagem + " Arquivo: " + Path.GetFileName(resultado.CaminhoAssinado);
            Auditar("laudo", "assinado-digitalmente", resultado.Titular + " · " + Path.GetFileName(resultado.CaminhoAssinado));
            OnPropertyChanged(nameof(EstaAssinado));
            OnPropertyChanged(nameof(AssinaturaTexto));
            mensagemFinal = "Laudo assinado digitalmente.\n\n" + AssinaturaTexto + "\n\nArquivo: " + resultado.CaminhoAssinado;
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            StatusMensagem = "Nao foi possivel assinar o laudo: " + exception.Message;
            _dialogService.ShowError(StatusMensagem, "OblaVo");
        }
        finally
        {
            _salvando = false;
            AtualizarEstado();
        }

        // The success dialog is shown after the finally block, so commands are re-enabled before
        // the modal dialog blocks.
        if (mensagemFinal is not null)
        {
            _dialogService.ShowInformation(mensagemFinal, "OblaVo");
        }
    }

    /// <summary>
    /// Same PDF preparation as the e-mail flow, except that a new PDF is always exported instead of
    /// reusing a signed one. The send window opens even without the PDF, with the patient's phone
    /// and name suggested.
    /// </summary>
    private async Task EnviarLaudoWhatsAppAsync()
    {
        if (_whatsAppService is null || _filePickerService is null || _procedimento is null)
        {
            return;
        }

        var arquivos = new List<string>();
        try
        {
            if (_laudo is not null && (!_laudo.Vazio() || !TextoDaTelaVazio))
            {
                await SalvarAsync(_laudo.Status).ConfigureAwait(true);
            }

            var pdf = await _procedureService.ExportReportAsync(_procedimento.Id, ReportExportFormat.Pdf).ConfigureAwait(true);
            if (!string.IsNullOrWhiteSpace(pdf) && File.Exists(pdf))
            {
                arquivos.Add(pdf);
                if (_laudo is not null && _laudo.Id > 0)
                {
                    await _laudoService.MarcarPdfAsync(_laudo.Id, pdf).ConfigureAwait(true);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            StatusMensagem = "Nao foi possivel gerar o PDF do laudo: " + exception.Message;
        }

        try
        {
            var owner = System.Windows.Application.Current?.MainWindow;
            var contexto = await ContextoDaMensagemWhatsAppAsync().ConfigureAwait(true);
            OblaVo.Desktop.Views.WhatsAppSendWindow.ShowFor(
                owner,
                _whatsAppService,
                _dialogService,
                _filePickerService,
                arquivos,
                caption: null,
                suggestedPhone: _procedimento.Phone,
                suggestedName: _procedimento.PatientName,
                context: contexto);
            StatusMensagem = "Janela de envio pelo WhatsApp aberta" + (arquivos.Count > 0 ? " com o PDF do laudo." : " (sem o PDF; verifique o laudo).");
            Auditar("entrega", "whatsapp-aberto", arquivos.Count > 0 ? "PDF do laudo anexado" : "sem o PDF");
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            StatusMensagem = "Nao foi possivel abrir a janela de envio: " + exception.Message;
        }
    }

    /// <summary>
    /// Builds the template values from the loaded procedure, the report's registry and the clinic
    /// settings. The exam prefers the procedure name over its type, and the date is local in
    /// dd/MM/yyyy. If settings cannot be read, the professional stays blank and the registry keeps
    /// no council prefix; a warning is logged.
    /// </summary>
    private async Task<WhatsAppMessageContext> ContextoDaMensagemWhatsAppAsync()
    {
        var procedimento = _procedimento;
        var exame = !string.IsNullOrWhiteSpace(procedimento?.ProcedureName)
            ? procedimento!.ProcedureName!.Trim()
            : (procedimento?.ProcedureType?.Trim() ?? string.Empty);

        var registro = _laudo?.ProfissionalCRM?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(registro))
        {
            // O CRM do procedimento e o de fallback quando o laudo nao tem registro proprio.
            registro = procedimento?.Crm?.Trim() ?? string.Empty;
        }

        var profissional = string.Empty;
        try
        {
            var settings = await _settingsService.LoadAsync().ConfigureAwait(true);
            profissional = settings.ProfessionalName?.Trim() ?? string.Empty;
            // Quando o CRM veio de tras (laudo ou tabela da clinica), o
            // conselho certo tem que viajar junto na assinatura da mensagem.
            registro = AjustarRegistro(registro, settings.ProfessionalRegistryType);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            OblaVoLog.Warn("WhatsApp", "Nao foi possivel ler as configuracoes da clinica: " + exception.Message);
        }

        return new WhatsAppMessageContext(
            Paciente: procedimento?.PatientName?.Trim() ?? string.Empty,
            Profissional: profissional,
            Registro: registro,
            Exame: exame,
            Local: procedimento?.Location?.Trim() ?? string.Empty,
            Data: procedimento?.ProcedureDate?.ToLocalTime().ToString("dd/MM/yyyy", CultureInfo.GetCultureInfo("pt-BR")) ?? string.Empty,
            Atendimento: procedimento?.AttendanceCode?.Trim() ?? string.Empty);
    }

    /// <summary>
    /// Fills the template whose id is resultado-padrao. First throws InvalidOperationException when
    /// no such template exists.
    /// </summary>
    private static string MensagemPadraoDoResultado(WhatsAppMessageContext contexto)
    {
        return WhatsAppMessageTemplates.Aplicar(
            WhatsAppMessageTemplates.Padrao.First(modelo => modelo.Id == "resultado-padrao").Texto,
            contexto);
    }

    // Conselho da assinatura + numero certo: o laudo pode trazer de tras um
    // registro sem prefixo e a assinatura paga o erro.
    private static string AjustarRegistro(string? registro, string? tipoCadastrado)
    {
        // Example: registry 12345 with registered type CRM gives CRM 12345, while crm 12345 and
        // CRM12345 are returned unchanged, because the prefix check ignores case and needs no
        // space. A blank registry or a blank type returns the registry as given.
        var tipo = tipoCadastrado?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(registro) || string.IsNullOrWhiteSpace(tipo))
        {
            return registro;
        }

        if (!registro.StartsWith(tipo, StringComparison.OrdinalIgnoreCase))
        {
            return tipo + " " + registro;
        }

        return registro;
    }

    /// <summary>
    /// Captures the report, the procedure Id and a new list of the tracking entries on the UI
    /// thread, then syncs on the thread pool. It syncs only when both cloud e-mail and activation
    /// code are set. The result message is posted back through the application dispatcher, because
    /// StatusMensagem is bound to the UI.
    /// </summary>
    private void SincronizarEmSegundoPlano()
    {
        if (_laudo is null || _procedimento is null)
        {
            return;
        }

        var laudo = _laudo;
        var procedimentoId = _procedimento.Id;
        var rastreios = Rastreios.ToList();
        _ = Task.Run(async () =>
        {
            try
            {
                var settings = await _settingsService.LoadAsync().ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(settings.CloudEmail) || string.IsNullOrWhiteSpace(settings.CloudActivationCode))
                {
                    return;
                }

                var resultado = await _laudoService.SincronizarComNuvemAsync(settings.CloudEmail, settings.CloudActivationCode, procedimentoId, laudo, rastreios).ConfigureAwait(false);
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    StatusMensagem = resultado.Ok
                        ? resultado.Mensagem + (resultado.Modelos > 0 ? " Biblioteca atualizada (" + resultado.Modelos + " itens)." : string.Empty)
                        : "Laudo salvo neste computador. " + resultado.Mensagem;
                });
            }
            catch (Exception exception) when (exception is InvalidOperationException or IOException or HttpRequestException)
            {
                // Falha de rede e tratada pela mensagem normal do laudo salvo.
            }
        });
    }

    /// <summary>
    /// Re-queries the commands that depend on _salvando, _ditando or the loaded procedure, and
    /// re-announces the derived read-only properties. Call it after changing those fields, because
    /// nothing else refreshes these bindings.
    /// </summary>
    private void AtualizarEstado()
    {
        SalvarRascunhoCommand.NotifyCanExecuteChanged();
        FinalizarCommand.NotifyCanExecuteChanged();
        ReabrirCommand.NotifyCanExecuteChanged();
        AplicarModeloCommand.NotifyCanExecuteChanged();
        AplicarFraseCommand.NotifyCanExecuteChanged();
        BuscarModelosCommand.NotifyCanExecuteChanged();
        ExportarPdfCommand.NotifyCanExecuteChanged();
        ExportarWordCommand.NotifyCanExecuteChanged();
        ExportarModelosCommand.NotifyCanExecuteChanged();
        ImportarModelosCommand.NotifyCanExecuteChanged();
        EnviarWhatsAppCommand.NotifyCanExecuteChanged();
        AssinarPdfCommand.NotifyCanExecuteChanged();
        AdicionarPrescricaoCommand.NotifyCanExecuteChanged();
        SalvarPrescricaoCommand.NotifyCanExecuteChanged();
        RemoverPrescricaoCommand.NotifyCanExecuteChanged();
        EscolherEquipamentoCommand.NotifyCanExecuteChanged();
        RegistrarLimpezaCommand.NotifyCanExecuteChanged();
        RemoverLimpezaCommand.NotifyCanExecuteChanged();
        AtualizarHistoricoPacienteCommand.NotifyCanExecuteChanged();
        AbrirExameAnteriorCommand.NotifyCanExecuteChanged();
        MarcarFavoritoCommand.NotifyCanExecuteChanged();
        EnviarEmailCommand.NotifyCanExecuteChanged();
        DitarCommand.NotifyCanExecuteChanged();
        AdicionarRastreioCommand.NotifyCanExecuteChanged();
        SalvarRastreioCommand.NotifyCanExecuteChanged();
        RemoverRastreioCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(TemProcedimento));
        OnPropertyChanged(nameof(NomePaciente));
        OnPropertyChanged(nameof(CabecalhoProcedimento));
        OnPropertyChanged(nameof(StatusLaudo));
        OnPropertyChanged(nameof(EstaFinalizado));
        OnPropertyChanged(nameof(PodeEnviarWhatsApp));
        OnPropertyChanged(nameof(PodeAssinar));
        OnPropertyChanged(nameof(EstaAssinado));
        OnPropertyChanged(nameof(AssinaturaTexto));
        OnPropertyChanged(nameof(TemPrescricao));
        OnPropertyChanged(nameof(TemEquipamentoDoExame));
        OnPropertyChanged(nameof(TemHistoricoPaciente));
        OnPropertyChanged(nameof(LimpezaVencida));
    }

    /// <summary>
    /// Error handler shared by the async commands. The exception message goes only to the status
    /// line, with no dialog.
    /// </summary>
    private void ShowError(Exception exception)
    {
        StatusMensagem = "Não foi possível concluir: " + exception.Message;
    }
}
