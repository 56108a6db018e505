/*
 * Backs a WPF panel that controls an OblaVo Wi-Fi camera. It exposes connection state, commands
 * and display text bound to the screen, and sends all camera work through a single router
 * instance. AtualizarAsync decides the model, RTSP address and availability from the saved
 * settings and the active capture source, then starts ConectarAsync when the panel is available
 * but not connected. ConectarAsync tries candidate IPs and then network discovery. After the first
 * success it starts a 4-second state poll, while a 30-second timer keeps retrying while
 * disconnected. Each command sets a shared busy flag, refreshes the CanExecute state, awaits the
 * router, and in finally clears the flag and copies router state back into the properties.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Threading;
using OblaVo.Desktop.Infrastructure;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;

namespace OblaVo.Desktop.ViewModels;

/// <summary>
/// Controle operacional da camera OblaVo (POV/dentalPRO): zoom, gravacao, foto e
/// diagnostico.
/// </summary>
public sealed class CameraControlViewModel : ObservableObject
{
    private readonly ISettingsUiService _settingsService;
    /// <summary>
    /// Created once per view model. Its Conectado, SuportaZoom, SuportaExposicao and
    /// SuportaFuncoesPtp values feed the command predicates and the panel text, so every camera
    /// exchange in this class goes through this object.
    /// </summary>
    private readonly OblaVoCameraControlRouter _camera = new();
    private readonly OblaVoCameraNetworkService _rede = new();
    /// <summary>
    /// The capture service whose StateChanged is currently subscribed. It is kept so the handler
    /// can be detached when the composition hands out a different instance.
    /// </summary>
    private ICaptureUiService? _capturaAcompanhada;

    private bool _conectado;
    /// <summary>
    /// Busy flag set at the start of each camera command and cleared in its finally block. The
    /// command predicates, both timers and the auto-connect paths read it to avoid overlapping
    /// exchanges with the camera. It is a plain field touched on the UI thread, not a lock.
    /// </summary>
    private bool _ocupado;
    private bool _gravando;
    private bool _fotoNoCartao;
    private DispatcherTimer? _relogioDoAvisoDeFoto;
    private DispatcherTimer? _relogioDeReconexao;
    private DispatcherTimer? _relogioDeEstado;
    /// <summary>
    /// Set while a poll tick is awaiting the camera, so a slow read is not overlapped by the next
    /// 4-second tick.
    /// </summary>
    private bool _lendoEstado;
    /// <summary>
    /// Model id passed to the router and matched against OblaVoCameraNetworkService.Modelos. It is
    /// set by AtualizarAsync to the detected model ("POV" or "DENTALPRO") or else to the settings
    /// model.
    /// </summary>
    private string _idModelo = string.Empty;
    /// <summary>
    /// Last non-blank capture device name seen. It lets repeated events skip refreshes, and
    /// ModeloDaFonteDaCaptura prefers it over asking the capture service again.
    /// </summary>
    private string _ultimaFonteDaCaptura = string.Empty;
    private bool _mostrarFuncoesAvancadas;
    private bool _disponivel;
    private string _status = "Conecte a câmera (Wi-Fi) para controlar zoom, gravação e foto por aqui.";
    private string _endereco = string.Empty;
    private string _modelo = string.Empty;
    private string _bateria = "-";
    private string _zoom = "-";
    /// <summary>
    /// Starting text of the advanced fields. The user edits both, and they are parsed only when Ler
    /// or Aplicar runs.
    /// </summary>
    private string _codigoAvancado = "0x5016";
    private string _valorAvancado = "1";
    private string _backendDescricao = string.Empty;
    private string _exposicao = "-";
    private string _notaExposicao = string.Empty;
    private string _ultimaRespostaDaCamera = "Nenhum comando enviado ainda.";
    private string _estadoGravacao = "não informado";
    private string _statusMonitorDaCamera = string.Empty;

    /// <summary>Funcoes da camera reveladas por diagnostico (uma linha por codigo).</summary>
    public ObservableCollection<CameraFuncaoViewModel> Funcoes { get; } = new();

    /// <summary>Historico curto do que o app fez (para suporte remoto).</summary>
    public ObservableCollection<string> Log { get; } = new();

    public CameraControlViewModel(ISettingsUiService settingsService)
    {
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        // The router may raise Mensagem off the UI thread, so each line is posted to the
        // dispatcher before it touches the ObservableCollection. The oldest lines are dropped to
        // keep at most 300, so readings that AtualizarBateriaEZoom parses from this log can age
        // out.
        _camera.Mensagem += (_, linha) => UiDispatchers.CurrentActive().BeginInvoke(() =>
        {
            Log.Add(linha);
            while (Log.Count > 300)
            {
                Log.RemoveAt(0);
            }
        });

        // Every async command gets MostrarErro as its error callback. The predicates read fields
        // directly, so AtualizarComandos must run after _ocupado or _conectado changes or the
        // buttons keep a stale enabled state. Zoom and light also require the router's support
        // flags.
        ConectarCommand = new AsyncRelayCommand(ConectarAsync, () => !_ocupado, MostrarErro);
        ZoomMaisCommand = new AsyncRelayCommand(() => ZoomAsync(+1), () => _conectado && !_ocupado && _camera.SuportaZoom, MostrarErro);
        ZoomMenosCommand = new AsyncRelayCommand(() => ZoomAsync(-1), () => _conectado && !_ocupado && _camera.SuportaZoom, MostrarErro);
        AlternarGravacaoCommand = new AsyncRelayCommand(AlternarGravacaoAsync, () => _conectado && !_ocupado, MostrarErro);
        FotoCommand = new AsyncRelayCommand(FotoAsync, () => _conectado && !_ocupado, MostrarErro);
        LuzMenosCommand = new AsyncRelayCommand(() => AjustarExposicaoAsync(-1), () => _conectado && !_ocupado && _camera.SuportaExposicao, MostrarErro);
        LuzMaisCommand = new AsyncRelayCommand(() => AjustarExposicaoAsync(+1), () => _conectado && !_ocupado && _camera.SuportaExposicao, MostrarErro);
        DiagnosticoCommand = new AsyncRelayCommand(DiagnosticoAsync, () => _conectado && !_ocupado, MostrarErro);
        AplicarAvancadoCommand = new AsyncRelayCommand(AplicarAvancadoAsync, () => _conectado && !_ocupado, MostrarErro);
        LerAvancadoCommand = new AsyncRelayCommand(LerAvancadoAsync, () => _conectado && !_ocupado, MostrarErro);
        // Clearing also removes the lines AtualizarBateriaEZoom reads. Values already on screen
        // stay until a new matching line arrives.
        LimparLogCommand = new RelayCommand(() => Log.Clear());

        // One row per known code, in array order. Each row gets this instance so it can call
        // LerValorAsync, EscreverValorAsync and Dizer. The static array is initialised before any
        // constructor runs.
        foreach (var codigo in FuncoesConhecidas)
        {
            Funcoes.Add(new CameraFuncaoViewModel(this, codigo));
        }

        // O assistente ja aponta para a camera assim que e ligada (sem esperar
        // ninguem abrir o painel ou apertar Conectar).
        var assistente = DesktopComposition.CameraAssistenteAtual;
        // Applies the assistant's current state at once as well as on later changes. At this point
        // Disponivel is still false, so this first call cannot start a connection.
        if (assistente is not null)
        {
            assistente.EstadoMudou += Assistente_EstadoMudou;
            Assistente_EstadoMudou(assistente, assistente.Estado);
        }
    }

    /// <summary>
    /// Auto-connects when the assistant reports the Pronta stage and the panel is available, not
    /// connected and not busy. For the monitor text, Pronta gives "Câmera pronta: …", any other
    /// non-default stage gives "title — orientation", and the default stage keeps the previous
    /// text.
    /// </summary>
    private void Assistente_EstadoMudou(object? remetente, EstadoCameraAssistente estado)
    {
        var trabalho = () =>
        {
            if (estado.Etapa == EtapaCameraOblaVo.Pronta && Disponivel && !_conectado && !_ocupado)
            {
                _ = ConectarAsync();
            }

            StatusMonitorDaCamera = estado.Etapa == EtapaCameraOblaVo.Pronta
                ? $"Câmera pronta: {estado.Orientacao}"
                : estado.Etapa != default(EtapaCameraOblaVo)
                    ? $"{estado.Titulo} — {estado.Orientacao}"
                    : StatusMonitorDaCamera;
        };
        // Runs inline when already on the dispatcher thread, such as the constructor's direct
        // call, and otherwise posts the work so bound properties change on the UI thread.
        var despachador = UiDispatchers.CurrentActive();
        if (despachador.CheckAccess())
        {
            trabalho();
        }
        else
        {
            despachador.BeginInvoke(trabalho);
        }
    }

    /// <summary>Telemetria curta da câmera mostrada no log OblaVo.</summary>
    public string StatusMonitorDaCamera
    {
        get => _statusMonitorDaCamera;
        private set => SetProperty(ref _statusMonitorDaCamera, value);
    }

    /// <summary>Conecta ao controle da camera selecionada nas configuracoes.</summary>
    public AsyncRelayCommand ConectarCommand { get; }

    /// <summary>Zoom digital para mais (aproxima).</summary>
    public AsyncRelayCommand ZoomMaisCommand { get; }

    /// <summary>Zoom digital para menos (afasta).</summary>
    public AsyncRelayCommand ZoomMenosCommand { get; }

    /// <summary>Liga/desliga a gravacao na propria camera (cartao da camera).</summary>
    public AsyncRelayCommand AlternarGravacaoCommand { get; }

    /// <summary>Tira foto na camera.</summary>
    public AsyncRelayCommand FotoCommand { get; }

    /// <summary>Menos luz na camera (negativo).</summary>
    public AsyncRelayCommand LuzMenosCommand { get; }

    /// <summary>Mais luz na camera (positivo).</summary>
    public AsyncRelayCommand LuzMaisCommand { get; }

    /// <summary>Diagnostico: tenta ler as funcoes principais da camera.</summary>
    public AsyncRelayCommand DiagnosticoCommand { get; }

    /// <summary>Aplica um codigo/valor avancado indicado por quem conhece a camera.</summary>
    public AsyncRelayCommand AplicarAvancadoCommand { get; }

    /// <summary>Le o valor atual do codigo avancado indicado.</summary>
    public AsyncRelayCommand LerAvancadoCommand { get; }

    /// <summary>Limpa o historico de comandos.</summary>
    public RelayCommand LimparLogCommand { get; }

    public bool Disponivel
    {
        get => _disponivel;
        private set => SetProperty(ref _disponivel, value);
    }

    public string BackendDescricao
    {
        get => _backendDescricao;
        private set => SetProperty(ref _backendDescricao, value);
    }

    public bool MostrarFuncoesAvancadas
    {
        get => _mostrarFuncoesAvancadas;
        private set => SetProperty(ref _mostrarFuncoesAvancadas, value);
    }

    /// <summary>Texto amigavel do estado de gravacao lido da camera.</summary>
    public string EstadoGravacao
    {
        get => _estadoGravacao;
        private set => SetProperty(ref _estadoGravacao, value);
    }

    /// <summary>Deixa claro que Gravar/Parar atua dentro da camera.</summary>
    public string FonteDaGravacao => "Grava no cartão da câmera (não é a gravação do OblaVo)";

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string Endereco
    {
        get => _endereco;
        private set => SetProperty(ref _endereco, value);
    }

    public string Modelo
    {
        get => _modelo;
        private set => SetProperty(ref _modelo, value);
    }

    /// <summary>
    /// Only a real change refreshes the commands and NotaControle, because SetProperty returns
    /// false when the value is unchanged.
    /// </summary>
    public bool Conectado
    {
        get => _conectado;
        private set
        {
            if (SetProperty(ref _conectado, value))
            {
                AtualizarComandos();
                OnPropertyChanged(nameof(NotaControle));
            }
        }
    }

    /// <summary>
    /// Empty while connected. Otherwise it holds guidance text that the view can show next to the
    /// disabled buttons.
    /// </summary>
    public string NotaControle => _conectado
        ? string.Empty
        : "Os botoes enviam comando quando a camera responde ao controle; o programa continua tentando sozinho. Se nao ativar, confira na tela Cameras OblaVo se o computador esta na rede da camera e use \"Enviar logs\" (Configuracoes) para o suporte ver o que a camera respondeu.";

    /// <summary>True quando a camera esta gravando no proprio cartao.</summary>
    public bool Gravando
    {
        // RotuloGravacao, AvisoGravacaoNoCartao and GravandoNoCartao are computed from _gravando,
        // so they are raised here whenever the value flips.
        get => _gravando;
        private set
        {
            if (SetProperty(ref _gravando, value))
            {
                OnPropertyChanged(nameof(RotuloGravacao));
                OnPropertyChanged(nameof(AvisoGravacaoNoCartao));
                OnPropertyChanged(nameof(GravandoNoCartao));
            }
        }
    }

    public string RotuloGravacao => _gravando ? "■ Parar" : "● Gravar";

    /// <summary>Explica de forma clara onde a gravacao esta acontecendo.</summary>
    public string AvisoGravacaoNoCartao => _gravando
        ? "● GRAVANDO NO CARTÃO DE MEMÓRIA DA CÂMERA"
        : "Gravação na câmera parada — o botão Gravar grava no cartão de memória da câmera.";

    /// <summary>Vermelho/animado na propria camera enquanto gravar.</summary>
    public bool GravandoNoCartao => _gravando;

    /// <summary>Confirmacao de que a ultima foto ficou salva na camera.</summary>
    public bool FotoNoCartao
    {
        get => _fotoNoCartao;
        private set => SetProperty(ref _fotoNoCartao, value);
    }

    private string _avisoFotoNoCartao = string.Empty;
    public string AvisoFotoNoCartao
    {
        get => _avisoFotoNoCartao;
        private set => SetProperty(ref _avisoFotoNoCartao, value);
    }

    public string Bateria
    {
        get => _bateria;
        private set => SetProperty(ref _bateria, value);
    }

    public string Zoom
    {
        get => _zoom;
        private set => SetProperty(ref _zoom, value);
    }

    public string Exposicao
    {
        get => _exposicao;
        private set => SetProperty(ref _exposicao, value);
    }

    public string NotaExposicao
    {
        get => _notaExposicao;
        private set => SetProperty(ref _notaExposicao, value);
    }

    public string UltimaRespostaDaCamera
    {
        get => _ultimaRespostaDaCamera;
        private set => SetProperty(ref _ultimaRespostaDaCamera, value);
    }

    public string CodigoAvancado
    {
        get => _codigoAvancado;
        set => SetProperty(ref _codigoAvancado, value);
    }

    public string ValorAvancado
    {
        get => _valorAvancado;
        set => SetProperty(ref _valorAvancado, value);
    }

    /// <summary>
    /// Atualiza o painel com a camera escolhida nas configuracoes e conecta.
    /// </summary>
    public async Task AtualizarAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Continuations stay on the captured UI context, because every property set after this
            // await is bound to the view.
            var ajustes = await _settingsService.LoadAsync(cancellationToken).ConfigureAwait(true);
            var endereco = (ajustes.NetworkCameraUrl ?? string.Empty).Trim();
            var modelo = (ajustes.NetworkCameraModel ?? string.Empty).Trim();
            // When the source name is new, this schedules another AtualizarAsync. That inner run
            // finds the name already recorded and stops there, so the recursion ends after one
            // level.
            AcompanharFonteDaCaptura();
            // Starts the reconnect timer the first time only. Later calls return at once.
            GarantirReconexaoDoControle();

            // A prioridade e a fonte de captura OblaVo que esta ativa agora.
            // Assim o mesmo painel serve para POV ou dentalPRO.
            var modeloDaFonteDaCaptura = ModeloDaFonteDaCaptura();
            // The active capture source's name takes priority. The saved capture device id is used
            // only when that name identifies no OblaVo model.
            if (modeloDaFonteDaCaptura.Length == 0)
            {
                modeloDaFonteDaCaptura = CaptureDeviceSelectionPolicy.OblaVoCameraModel(ajustes.CaptureDeviceId);
            }

            if (modeloDaFonteDaCaptura.Length > 0)
            {
                modelo = modeloDaFonteDaCaptura;
                if (!endereco.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase))
                {
                    endereco = EnderecoPadraoDoModelo(modeloDaFonteDaCaptura);
                }
            }

            var oblavo = modeloDaFonteDaCaptura.Length > 0;
            _idModelo = modelo;

            Endereco = endereco;
            // Maps the known ids to display names, ignoring case. Any other id is shown exactly as
            // stored.
            Modelo = modelo.ToUpperInvariant() switch
            {
                "POV" => "OblaVo POV",
                "DENTALPRO" => "OblaVo dentalPRO",
                _ => modelo,
            };
            Disponivel = oblavo && endereco.Length > 0
                && endereco.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase);

            // When unavailable, this clears the displayed connection and exposure state, and
            // setting Conectado refreshes the commands. The router is not told to disconnect.
            if (!Disponivel)
            {
                Status = "Esta fonte não é uma câmera OblaVo por Wi-Fi. Escolha a POV ou a dentalPRO em Câmeras OblaVo.";
                Conectado = false;
                BackendDescricao = string.Empty;
                MostrarFuncoesAvancadas = false;
                Exposicao = "-";
                NotaExposicao = string.Empty;
                return;
            }

            // Fire-and-forget connect. ConectarAsync catches its own failures, and the _ocupado
            // check avoids starting a second attempt while one is running.
            if (!Conectado)
            {
                Status = $"Câmera {(Modelo.Length > 0 ? Modelo : "OblaVo")} em {Endereco}. Procurando o controle...";
                if (!_ocupado)
                {
                    _ = ConectarAsync();
                }
            }
        }
        catch (Exception excecao)
        {
            // Any failure in the refresh, including the settings load, only changes the status
            // text. Connection state is left as it was.
            Status = $"Não consegui ler a fonte de captura: {excecao.Message}";
        }
    }

    /// <summary>
    /// Does nothing without a capture service. When the composition returns a different instance,
    /// the handler moves from the old one to the new one, so events are never received from two
    /// services at once.
    /// </summary>
    private void AcompanharFonteDaCaptura()
    {
        var captura = DesktopComposition.CaptureUiServiceAtual;
        if (captura is null)
        {
            return;
        }

        if (!ReferenceEquals(_capturaAcompanhada, captura))
        {
            if (_capturaAcompanhada is not null)
            {
                _capturaAcompanhada.StateChanged -= Captura_StateChanged;
            }

            _capturaAcompanhada = captura;
            captura.StateChanged += Captura_StateChanged;
        }

        AnotarFonteDaCaptura(captura.CurrentState?.DeviceName);
    }

    /// <summary>
    /// This can fire on any thread. AnotarFonteDaCaptura does the dedupe and dispatcher
    /// marshalling.
    /// </summary>
    private void Captura_StateChanged(object? remetente, CaptureStateChangedEventArgs evento)
        => AnotarFonteDaCaptura(evento.State?.DeviceName);

    /// <summary>
    /// Stopping the previous timer first means a second photo restarts the full 10-second window
    /// instead of being cleared early by the older timer. Only the FotoNoCartao flag is reset, and
    /// the AvisoFotoNoCartao text stays.
    /// </summary>
    private void MostrarAvisoDeFotoPorAlgunsSegundos()
    {
        _relogioDoAvisoDeFoto?.Stop();
        _relogioDoAvisoDeFoto = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(10),
        };
        _relogioDoAvisoDeFoto.Tick += (_, _) =>
        {
            _relogioDoAvisoDeFoto?.Stop();
            FotoNoCartao = false;
        };
        _relogioDoAvisoDeFoto.Start();
    }

    /// <summary>
    /// Created once, after the first successful connection. Each tick skips when disconnected, busy
    /// or still reading. Any failure sets Conectado to false, and the reconnect timer then retries
    /// within 30 seconds.
    /// </summary>
    private void GarantirLeituraDoEstadoDaCamera()
    {
        if (_relogioDeEstado is not null)
        {
            return;
        }

        _relogioDeEstado = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(4)
        };
        _relogioDeEstado.Tick += async (_, _) =>
        {
            if (!Conectado || _ocupado || _lendoEstado)
            {
                return;
            }

            _lendoEstado = true;
            try
            {
                await _camera.AtualizarEstadoAsync(silencioso: true).ConfigureAwait(true);
                // Gravando on the router is nullable here. Only true counts as recording, so an
                // unknown state shows the Gravar label, while DescreverEstado still receives the
                // raw value.
                Gravando = _camera.Gravando == true;
                EstadoGravacao = OblaVoCameraG1ControlService.DescreverEstado(_camera.Gravando);
            }
            catch
            {
                // Leitura silenciosa: se perder a conexao, o proximo Conectar volta a ter estado conhecido.
                Conectado = false;
            }
            finally
            {
                _lendoEstado = false;
            }
        };
        _relogioDeEstado.Start();
    }

    private void GarantirReconexaoDoControle()
    {
        if (_relogioDeReconexao is not null)
        {
            return;
        }

        _relogioDeReconexao = new DispatcherTimer(DispatcherPriority.Background)
        {
            // Apenas volta a procurar a camera se ela caiu, trocou de rede
            // ou acabou de ficar disponivel.
            Interval = TimeSpan.FromSeconds(30)
        };
        // Retries only when the panel is available, disconnected and idle. It does nothing while
        // connected, so a working connection is never reopened.
        _relogioDeReconexao.Tick += (_, _) =>
        {
            if (Disponivel && !Conectado && !_ocupado)
            {
                _ = ConectarAsync();
            }
        };
        _relogioDeReconexao.Start();
    }

    /// <summary>
    /// Blank names and repeats are ignored. The comparison is ordinal, so a name that differs only
    /// in case counts as a new source. The name is stored before the refresh is dispatched, so a
    /// second event carrying the same name is dropped even if the refresh has not run yet.
    /// </summary>
    private void AnotarFonteDaCaptura(string? nomeDaFonte)
    {
        if (string.IsNullOrWhiteSpace(nomeDaFonte) || string.Equals(nomeDaFonte, _ultimaFonteDaCaptura, StringComparison.Ordinal))
        {
            return;
        }

        _ultimaFonteDaCaptura = nomeDaFonte;
        // The task is discarded. AtualizarAsync catches its own exceptions.
        var trabalho = () => { _ = AtualizarAsync(); };
        var despachador = UiDispatchers.CurrentActive();
        if (despachador.CheckAccess())
        {
            trabalho();
        }
        else
        {
            despachador.BeginInvoke(trabalho);
        }
    }

    private string ModeloDaFonteDaCaptura()
    {
        // The last recorded name wins. The capture service's current device is consulted only when
        // nothing has been recorded yet.
        var nome = !string.IsNullOrWhiteSpace(_ultimaFonteDaCaptura)
            ? _ultimaFonteDaCaptura
            : DesktopComposition.CaptureUiServiceAtual?.CurrentState?.DeviceName ?? string.Empty;
        // "dentalPRO" is checked before "OblaVo POV". A name containing both resolves to
        // DENTALPRO.
        if (nome.IndexOf("dentalPRO", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "DENTALPRO";
        }

        if (nome.IndexOf("OblaVo POV", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "POV";
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns empty text when no listed model has this id, ignoring case.
    /// </summary>
    private static string EnderecoPadraoDoModelo(string modelo)
        => OblaVoCameraNetworkService.Modelos
            .FirstOrDefault(item => string.Equals(item.Id, modelo, StringComparison.OrdinalIgnoreCase))
            ?.UrlRtspPadrao ?? string.Empty;

    /// <summary>
    /// Builds an ordered list of IPs, tries each with the router, then falls back to discovery. On
    /// success it copies state into the panel and starts polling. The finally block always clears
    /// _ocupado and refreshes the commands, including on the early returns.
    /// </summary>
    private async Task ConectarAsync()
    {
        _ocupado = true;
        AtualizarComandos();
        try
        {
            // Keeps only the host part of the video URL. An empty result just means the first
            // candidate is skipped.
            var ip = IpDoEndereco(_endereco);

            // A failure to read the adapter IP is logged and the connection continues. In that
            // case IpLocalDoAdaptador keeps whatever value it held before, because the assignment
            // never completes.
            try
            {
                var ajustes = await _settingsService.LoadAsync(CancellationToken.None).ConfigureAwait(true);
                var adaptador = (ajustes.NetworkCameraAdapter ?? string.Empty).Trim();
                _camera.IpLocalDoAdaptador = adaptador.Length > 0
                    ? await _rede.LerIpDoAdaptadorAsync(adaptador).ConfigureAwait(true)
                    : string.Empty;
            }
            catch (Exception falha)
            {
                OblaVoLog.Error("Camera", $"Nao consegui ler o adaptador da camera para o controle: {falha.Message}", falha);
            }

            // Candidates are trimmed and deduplicated ordinally, keeping first-seen order. The
            // address host goes first, then any IPs the network service lists for the model.
            var candidatos = new List<string>();
            void AdicionarCandidato(string? valor)
            {
                var limpo = (valor ?? string.Empty).Trim();
                if (limpo.Length > 0 && !candidatos.Contains(limpo, StringComparer.Ordinal))
                {
                    candidatos.Add(limpo);
                }
            }
            AdicionarCandidato(ip);

            var modelo = OblaVoCameraNetworkService.Modelos
                .FirstOrDefault(m => string.Equals(m.Id, _idModelo, StringComparison.OrdinalIgnoreCase));
            // Extra candidates come only when _idModelo matches a known model. Any exception while
            // listing them leaves just the address host in the list.
            if (modelo is not null)
            {
                try
                {
                    foreach (var candidato in await _rede.ListarCandidatosAsync(modelo).ConfigureAwait(true))
                    {
                        AdicionarCandidato(candidato);
                    }
                }
                catch (Exception)
                {
                }
            }

            // With no candidate at all, discovery is not attempted and the method returns with a
            // status naming the video address.
            if (candidatos.Count == 0)
            {
                Status = $"Não achei o IP da câmera no endereço de vídeo ({Endereco}).";
                return;
            }

            Exception? ultimoErro = null;
            var conectou = false;
            // Tries candidates in order and stops at the first one where the router reports a
            // connection. Exceptions are kept so the final message shows the last one. A candidate
            // that returns without connecting and without throwing leaves that message unchanged.
            foreach (var candidato in candidatos)
            {
                Status = $"Tentando falar com a câmera em {candidato}...";
                try
                {
                    await _camera.ConectarAsync(_idModelo, candidato).ConfigureAwait(true);
                    if (_camera.Conectado)
                    {
                        conectou = true;
                        break;
                    }
                }
                catch (Exception falha)
                {
                    ultimoErro = falha;
                }
            }

            if (!conectou)
            {
                // Se nenhum IP informado conectou, tenta o anuncio da camera,
                // ainda sem derrubar a configuracao salva.
                Status = "Nenhum endereço respondeu. Procurando o anúncio da câmera na rede...";
                // Waits up to 8 seconds for an announcement. Any address found is tried once.
                var descoberto = await OblaVoCameraControlService.DescobrirAsync(TimeSpan.FromSeconds(8)).ConfigureAwait(true);
                if (!string.IsNullOrWhiteSpace(descoberto))
                {
                    Status = $"Câmera anunciada em {descoberto}. Conectando...";
                    // An exception from this attempt is not caught locally. It reaches the outer
                    // catch, which marks the panel disconnected and logs the failure.
                    await _camera.ConectarAsync(_idModelo, descoberto).ConfigureAwait(true);
                    conectou = _camera.Conectado;
                }
            }

            if (!conectou)
            {
                Status = $"Não consegui falar com a câmera{(ultimoErro is null ? "." : $" ({ultimoErro.Message}).")} Confira se o computador está no Wi-Fi da câmera (tela Câmeras OblaVo mostra a rede).";
                return;
            }

            // From here the router is known to be connected. The backend, PTP support, exposure
            // and recording state are copied in this order before the status announces that
            // control is ready.
            Conectado = _camera.Conectado;
            BackendDescricao = _camera.BackendDescricao;
            MostrarFuncoesAvancadas = _camera.SuportaFuncoesPtp;
            await AtualizarExposicaoDaCameraAsync().ConfigureAwait(true);
            Gravando = _camera.Gravando == true;
            EstadoGravacao = OblaVoCameraG1ControlService.DescreverEstado(_camera.Gravando);
            // The battery text is everything after the first '=' in the router's last matching log
            // line. If that line has no '=', IndexOf returns -1, so the slice starts at 0 and the
            // whole line is shown. AtualizarBateriaEZoom may then replace it with a value from the
            // panel log.
            var linhaBateria = _camera.Log.LastOrDefault(l => l.Contains("Bateria", StringComparison.OrdinalIgnoreCase));
            Bateria = linhaBateria is null ? "-" : linhaBateria[(linhaBateria.IndexOf('=') + 1)..].Trim();
            AtualizarBateriaEZoom();
            Status = $"Controle pronto em {_camera.IpConectado} ({_camera.BackendDescricao}). Zoom, gravação e foto liberados.";

            // Reads every known function row one after another. This happens only for PTP-capable
            // backends.
            if (_camera.SuportaFuncoesPtp)
            {
                await LerFuncoesAsync().ConfigureAwait(true);
            }

            // Later reconnections find the timer already running and reuse it.
            GarantirLeituraDoEstadoDaCamera();
        }
        catch (Exception excecao)
        {
            Conectado = false;
            Status = $"Não consegui controlar a câmera agora: {excecao.Message}";
            App.LogFailure("CameraControl", excecao);
        }
        finally
        {
            _ocupado = false;
            AtualizarDepoisDoComando();
        }
    }

    /// <summary>
    /// No catch here, so a router failure goes back to the command, which was built with
    /// MostrarErro. The finally block still frees the panel.
    /// </summary>
    private async Task ZoomAsync(int passo)
    {
        _ocupado = true;
        AtualizarComandos();
        try
        {
            await _camera.AjustarZoomAsync(passo).ConfigureAwait(true);
            // With PTP, the zoom row is re-read so it matches the camera's reply. The status then
            // shows Zoom after AtualizarBateriaEZoom.
            if (_camera.SuportaFuncoesPtp)
            {
                await LerFuncaoAsync(OblaVoCameraControlService.PropriedadeZoomDigital).ConfigureAwait(true);
            }

            AtualizarBateriaEZoom();
            Status = $"Zoom {(passo > 0 ? "aumentado" : "diminuído")} na câmera (agora: {Zoom}).";
        }
        finally
        {
            _ocupado = false;
            AtualizarDepoisDoComando();
        }
    }

    /// <summary>
    /// Unlike the other commands, this one catches its own failures and puts the message into both
    /// NotaExposicao and Status, so MostrarErro is not involved. A step of 0 or more is reported as
    /// brighter.
    /// </summary>
    private async Task AjustarExposicaoAsync(int passo)
    {
        _ocupado = true;
        AtualizarComandos();
        try
        {
            var exposicao = await _camera.AjustarExposicaoAsync(passo).ConfigureAwait(true);
            Exposicao = exposicao?.ToString(CultureInfo.InvariantCulture) ?? "-";
            NotaExposicao = "Negativo escurece e positivo clareia (exposicao na propria camera).";
            if (_camera.SuportaFuncoesPtp) await LerFuncaoAsync(OblaVoCameraControlService.PropriedadeExposicao).ConfigureAwait(true);
            Status = passo >= 0
                ? $"Imagem mais clara: a camera informou exposicao {Exposicao}."
                : $"Imagem mais escura: a camera informou exposicao {Exposicao}.";
        }
        catch (Exception excecao)
        {
            NotaExposicao = excecao.Message;
            Status = excecao.Message;
        }
        finally
        {
            _ocupado = false;
            AtualizarDepoisDoComando();
        }
    }

    /// <summary>
    /// Called during connection. When the backend cannot adjust exposure, the note shows the
    /// router's own notice instead of the usage hint.
    /// </summary>
    private async Task AtualizarExposicaoDaCameraAsync()
    {
        await _camera.AtualizarExposicaoAsync().ConfigureAwait(true);
        var exposicao = _camera.ExposicaoAtual;
        Exposicao = exposicao?.ToString(CultureInfo.InvariantCulture) ?? "-";
        NotaExposicao = _camera.SuportaExposicao
            ? "Luz da camera: use os botoes para abrir (mais claro) ou fechar (mais escuro)."
            : _camera.AvisoExposicao;
    }

    private async Task AlternarGravacaoAsync()
    {
        _ocupado = true;
        AtualizarComandos();
        try
        {
            // State is re-read after the toggle, not inverted locally, so the label and text
            // reflect what the camera reports.
            await _camera.AlternarGravacaoAsync().ConfigureAwait(true);
            await _camera.AtualizarEstadoAsync().ConfigureAwait(true);
            if (_camera.SuportaFuncoesPtp)
            {
                await LerFuncaoAsync(OblaVoCameraControlService.PropriedadeGravacao).ConfigureAwait(true);
            }

            Gravando = _camera.Gravando == true;
            EstadoGravacao = OblaVoCameraG1ControlService.DescreverEstado(_camera.Gravando);
            Status = Gravando ? $"A câmera está GRAVANDO no cartão dela ({EstadoGravacao}). Toque de novo para parar." : $"Gravação na câmera parada ({EstadoGravacao}).";
        }
        finally
        {
            _ocupado = false;
            AtualizarDepoisDoComando();
        }
    }

    /// <summary>
    /// Only the router call can fail. If it throws, none of the photo notice fields change.
    /// </summary>
    private async Task FotoAsync()
    {
        _ocupado = true;
        AtualizarComandos();
        try
        {
            await _camera.FotoAsync().ConfigureAwait(true);
            var horario = DateTime.Now;
            // Uses the local clock, formatted as HH:mm:ss with the invariant culture.
            AvisoFotoNoCartao = $"✔ Foto tirada às {horario.ToString("HH:mm:ss", CultureInfo.InvariantCulture)} — a imagem fica no cartão de memória da câmera.";
            FotoNoCartao = true;
            Status = $"Foto tirada na câmera ({_camera.BackendDescricao}). A imagem fica no cartão de memória dela.";
            MostrarAvisoDeFotoPorAlgunsSegundos();
        }
        finally
        {
            _ocupado = false;
            AtualizarDepoisDoComando();
        }
    }

    private async Task DiagnosticoAsync()
    {
        _ocupado = true;
        AtualizarComandos();
        try
        {
            await _camera.DiagnosticarAsync().ConfigureAwait(true);
            Status = "Diagnóstico concluído: veja no log quais funções esta câmera respondeu.";
        }
        finally
        {
            _ocupado = false;
            AtualizarDepoisDoComando();
        }
    }

    /// <summary>
    /// The code is validated before the busy flag is set, so bad input only changes the status and
    /// never reaches the camera.
    /// </summary>
    private async Task LerAvancadoAsync()
    {
        var codigo = LerCodigo(_codigoAvancado);
        if (codigo is null)
        {
            Status = "Informe o código no formato 0x5016 (ou 20502 em decimal).";
            return;
        }

        _ocupado = true;
        AtualizarComandos();
        try
        {
            // The raw reply is turned into display text, which also overwrites the value field.
            // Pressing Aplicar right after a read therefore sends that text back through
            // ConverterValor.
            var valor = await _camera.LerPropriedadeAsync(codigo.Value).ConfigureAwait(true);
            ValorAvancado = OblaVoCameraControlService.DescreverValor(valor);
            Status = $"{OblaVoCameraControlService.NomeDaPropriedade(codigo.Value)} = {ValorAvancado}";
        }
        finally
        {
            _ocupado = false;
            AtualizarDepoisDoComando();
        }
    }

    /// <summary>
    /// Same validation order as LerAvancadoAsync. The value is converted inside the try, after the
    /// panel is marked busy.
    /// </summary>
    private async Task AplicarAvancadoAsync()
    {
        var codigo = LerCodigo(_codigoAvancado);
        if (codigo is null)
        {
            Status = "Informe o código no formato 0x5016 (ou 20502 em decimal).";
            return;
        }

        _ocupado = true;
        AtualizarComandos();
        try
        {
            var valor = ConverterValor(_valorAvancado);
            await _camera.EscreverPropriedadeAsync(codigo.Value, valor).ConfigureAwait(true);
            Status = $"Enviado para a câmera: {OblaVoCameraControlService.NomeDaPropriedade(codigo.Value)} = {OblaVoCameraControlService.DescreverValor(valor)}";
        }
        finally
        {
            _ocupado = false;
            AtualizarDepoisDoComando();
        }
    }

    /// <summary>
    /// Reads the rows strictly one at a time in collection order, because each row talks to the
    /// same router.
    /// </summary>
    internal async Task LerFuncoesAsync()
    {
        foreach (var funcao in Funcoes)
        {
            await funcao.LerAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Does nothing when the code has no row in Funcoes.
    /// </summary>
    internal async Task LerFuncaoAsync(uint codigo)
    {
        var alvo = Funcoes.FirstOrDefault(f => f.Codigo == codigo);
        if (alvo is not null)
        {
            await alvo.LerAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Used by the function rows. It returns the same display text the advanced read shows.
    /// </summary>
    internal async Task<string> LerValorAsync(uint codigo)
    {
        var valor = await _camera.LerPropriedadeAsync(codigo).ConfigureAwait(true);
        return OblaVoCameraControlService.DescreverValor(valor);
    }

    /// <summary>
    /// Uses the same text-to-bytes rules as the advanced write, so a row and the advanced field
    /// send identical bytes for identical input.
    /// </summary>
    internal async Task EscreverValorAsync(uint codigo, string texto)
    {
        var valor = ConverterValor(texto);
        await _camera.EscreverPropriedadeAsync(codigo, valor).ConfigureAwait(true);
    }

    /// <summary>
    /// Lets the function rows report into the panel's single status line.
    /// </summary>
    internal void Dizer(string mensagem) => Status = mensagem;

    /// <summary>Aviso breve mostrado junto da pré-visualização do POV.</summary>
    public string NotaPrevia
        => "Prévia em qualidade reduzida (acompanhamento e transmissão). O vídeo gravado sai na qualidade total da câmera.";

    /// <summary>
    /// Order here is the order of the function rows and of the reads in LerFuncoesAsync. The zoom,
    /// exposure and battery entries are also the targets of LerFuncaoAsync after commands.
    /// </summary>
    private static readonly uint[] FuncoesConhecidas =
    {
        OblaVoCameraControlService.PropriedadeZoomDigital,
        OblaVoCameraControlService.PropriedadeExposicao,
        20493u,
        20495u,
        54789u,
        20483u,
        20485u,
        54790u,
        54791u,
        54804u,
        54801u,
        20507u,
        54805u,
        20498u,
        OblaVoCameraControlService.PropriedadeBateria,
        20510u,
        20511u,
    };

    /// <summary>
    /// Parses the panel Log, not the router log, and only takes lines containing '='. The value is
    /// the trimmed text after the first '='. A known FatorZoom always wins over the log for zoom,
    /// formatted to three decimals, so 1.5 becomes "1.500x".
    /// </summary>
    internal void AtualizarBateriaEZoom()
    {
        // Lê do log os valores que a camera informou.
        var bateria = Log.LastOrDefault(l => l.Contains("Bateria", StringComparison.OrdinalIgnoreCase));
        if (bateria is not null && bateria.Contains('='))
        {
            Bateria = bateria[(bateria.IndexOf('=') + 1)..].Trim();
        }

        var zoom = Log.LastOrDefault(l => l.Contains("Zoom digital", StringComparison.OrdinalIgnoreCase));
        if (zoom is not null && zoom.Contains('='))
        {
            Zoom = zoom[(zoom.IndexOf('=') + 1)..].Trim();
        }
        if (_camera.FatorZoom is double fator)
        {
            Zoom = $"{fator.ToString("0.000", CultureInfo.InvariantCulture)}x";
        }
    }

    /// <summary>Fecha o controle (chamado ao trocar de tela ou fechar o app).</summary>
    public void Desconectar() => _ = _camera.DesconectarAsync();

    /// <summary>
    /// Only an absolute URI with a non-empty host yields a value. Anything else returns empty text,
    /// leaving ConectarAsync to rely on the model's network candidates.
    /// </summary>
    private static string IpDoEndereco(string endereco)
    {
        try
        {
            if (Uri.TryCreate(endereco, UriKind.Absolute, out var uri) && uri.Host.Length > 0)
            {
                return uri.Host;
            }
        }
        catch
        {
            // endereco invalido vira string vazia
        }

        return string.Empty;
    }

    /// <summary>
    /// A "0x" prefix, in either case, means hex and anything else means decimal. For example,
    /// "0x10" and "16" both give 16. A bare "0x", negative text or any non-numeric text gives null.
    /// </summary>
    private static uint? LerCodigo(string texto)
    {
        var valor = (texto ?? string.Empty).Trim();
        if (valor.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            return uint.TryParse(valor[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex)
                ? hex
                : null;
        }

        return uint.TryParse(valor, NumberStyles.Integer, CultureInfo.InvariantCulture, out var decimalValue)
            ? decimalValue
            : null;
    }

    /// <summary>
    /// Chooses the value width from its magnitude. A number up to 0xFF gives 1 byte, up to 0xFFFF
    /// gives 2 bytes, and above that gives 4 bytes, all in the machine's byte order from
    /// BitConverter. For example, "0x1F4" and "500" both give 2 bytes. Any negative decimal such as
    /// "-1" gives 4 bytes.
    /// </summary>
    private static byte[] ConverterValor(string texto)
    {
        var valor = (texto ?? string.Empty).Trim();
        if (valor.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            && uint.TryParse(valor[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex))
        {
            return hex <= 0xFF ? new[] { (byte)hex }
                : hex <= 0xFFFF ? BitConverter.GetBytes((ushort)hex)
                : BitConverter.GetBytes(hex);
        }

        if (int.TryParse(valor, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numero))
        {
            return numero is >= 0 and <= 0xFF ? new[] { (byte)numero }
                : numero is >= 0 and <= 0xFFFF ? BitConverter.GetBytes((ushort)numero)
                : BitConverter.GetBytes(numero);
        }

        // Texto: prefixa o tamanho e codifica em UTF-16LE com NUL.
        var bytes = new List<byte> { (byte)(valor.Length + 1) };
        // For example, "ab" becomes the prefix 3 followed by six bytes for 'a', 'b' and the
        // terminating NUL, two bytes each.
        bytes.AddRange(System.Text.Encoding.Unicode.GetBytes(valor + "\0"));
        return bytes.ToArray();
    }

    /// <summary>
    /// LimparLogCommand is left out because it is always executable.
    /// </summary>
    private void AtualizarComandos()
    {
        ConectarCommand.NotifyCanExecuteChanged();
        ZoomMaisCommand.NotifyCanExecuteChanged();
        ZoomMenosCommand.NotifyCanExecuteChanged();
        LuzMenosCommand.NotifyCanExecuteChanged();
        LuzMaisCommand.NotifyCanExecuteChanged();
        AlternarGravacaoCommand.NotifyCanExecuteChanged();
        FotoCommand.NotifyCanExecuteChanged();
        DiagnosticoCommand.NotifyCanExecuteChanged();
        AplicarAvancadoCommand.NotifyCanExecuteChanged();
        LerAvancadoCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Runs in every command's finally block. An empty router reply keeps the previous text, so the
    /// panel shows the most recent non-empty answer.
    /// </summary>
    private void AtualizarDepoisDoComando()
    {
        BackendDescricao = _camera.BackendDescricao;
        MostrarFuncoesAvancadas = _camera.SuportaFuncoesPtp;
        UltimaRespostaDaCamera = _camera.UltimaResposta.Length > 0
            ? _camera.UltimaResposta
            : UltimaRespostaDaCamera;
        AtualizarComandos();
    }

    /// <summary>
    /// Error callback for the async commands. It shows the message in the status line and also
    /// records the exception in the app failure log.
    /// </summary>
    private void MostrarErro(Exception excecao)
    {
        Status = $"Não deu certo: {excecao.Message}";
        App.LogFailure("CameraControl", excecao);
    }
}
