/*
 * Drives the screen that takes the user from picking an OblaVo camera model to recording through
 * that camera over Wi-Fi. Commands call OblaVoCameraNetworkService to list adapters and networks,
 * join the camera's network, find its IP and check its video stream, and they call the settings
 * service to store the adapter, the "keep connected" flag, the stream address and the capture
 * source. The screen also subscribes to a shared camera assistant and copies its stage into the
 * wizard properties. Nothing is searched or connected until ModeloSelecionado is set, and
 * CarregarAsync must run before model changes start the assistant. The Ocupado flag and
 * _fluxoEmAndamento keep the long network operations from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaVo.Desktop.Infrastructure;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;

namespace OblaVo.Desktop.ViewModels;

// Tela que leva o cliente do "ainda nao liguei a camera" ate capturar com ela,
// o mais automatico que o Windows permitir.
public sealed class CamerasOblaVoViewModel : PageViewModel
{
    private readonly ISettingsUiService _settingsService;
    private readonly ICaptureUiService _captureService;
    private readonly IUserDialogService _dialogService;
    /// <summary>
    /// This view model creates its own network service instance instead of receiving one, and every
    /// network call on this screen goes through it.
    /// </summary>
    private readonly OblaVoCameraNetworkService _network = new();

    /// <summary>
    /// Each injected service is required and a null argument throws at once; the base call gives
    /// the page title and subtitle, and the commands are built here so their CanExecute predicates
    /// can read the fields below.
    /// </summary>
    public CamerasOblaVoViewModel(
        ISettingsUiService settingsService,
        ICaptureUiService captureService,
        IUserDialogService dialogService)
        : base("Câmeras OblaVo", "POV e dentalPRO por Wi-Fi")
    {
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _captureService = captureService ?? throw new ArgumentNullException(nameof(captureService));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));

        // Besides the model rule, a network search also needs an adapter to be chosen, because the
        // search is run on that adapter's name.
        ProcurarRedesCommand = new AsyncRelayCommand(
            ProcurarRedesAsync,
            // a busca só faz sentido depois de escolher o modelo da câmera.
            () => _adaptadorSelecionado is not null && TemModeloSelecionado && !Ocupado,
            MostrarErro);
        ProcurarAdaptadoresCommand = new AsyncRelayCommand(
            ProcurarAdaptadoresAsync,
            () => !Ocupado,
            MostrarErro);
        // Connect, Validate and Use-in-capture share one rule: they are enabled only when nothing
        // is running and a model is chosen. MostrarErro is handed to each command together with
        // its action.
        ConectarCommand = new AsyncRelayCommand(
            ConectarAsync,
            () => !Ocupado && TemModeloSelecionado,
            MostrarErro);
        ValidarCommand = new AsyncRelayCommand(
            ValidarAsync,
            () => !Ocupado && TemModeloSelecionado,
            MostrarErro);
        UsarNaCapturaCommand = new AsyncRelayCommand(
            UsarNaCapturaAsync,
            () => !Ocupado && TemModeloSelecionado,
            MostrarErro);
        // Restore and Send diagnostic need only the screen to be idle, so they stay available even
        // before any model is picked.
        RestaurarCommand = new AsyncRelayCommand(RestaurarAsync, () => !Ocupado, MostrarErro);
        EnviarDiagnosticoCommand = new AsyncRelayCommand(EnviarDiagnosticoAsync, () => !Ocupado, MostrarErro);

        // Any change to the full list, including each Clear and Add made during a search, rebuilds
        // the visible list, so RedesVisiveis and the selection stay in step with Redes.
        Redes.CollectionChanged += (_, _) => ReaplicarFiltroDeRedes();
    }

    /// <summary>
    /// The list of models is read from the service's static list, so every instance of this screen
    /// offers the same choices.
    /// </summary>
    public IReadOnlyList<OblaVoCameraModel> Modelos => OblaVoCameraNetworkService.Modelos;

    private OblaVoCameraModel? _modeloSelecionado;
    // true depois que as configurações salvas foram carregadas.
    private bool _carregado;

    // Mostra o que o assistente da câmera está fazendo: aguardando câmera /
    // conectando / pronta.
    private string _statusMonitor = "Nenhuma câmera escolhida ainda - escolha o modelo para o programa procurar a câmera sozinho.";
    public string StatusMonitor
    {
        get => _statusMonitor;
        private set => SetProperty(ref _statusMonitor, value);
    }

    private string _assistenteTitulo = "Assistente da câmera";
    public string AssistenteTitulo
    {
        get => _assistenteTitulo;
        private set => SetProperty(ref _assistenteTitulo, value);
    }

    private string _assistenteOrientacao =
        "Escolha a câmera e o programa procura a rede dela, conecta e testa o vídeo sozinho.";
    public string AssistenteOrientacao
    {
        get => _assistenteOrientacao;
        private set => SetProperty(ref _assistenteOrientacao, value);
    }

    private string _assistenteDetalhe = string.Empty;
    public string AssistenteDetalhe
    {
        get => _assistenteDetalhe;
        private set => SetProperty(ref _assistenteDetalhe, value);
    }

    private int _assistenteEtapa;
    public int AssistenteEtapa
    {
        get => _assistenteEtapa;
        private set => SetProperty(ref _assistenteEtapa, value);
    }

    private bool _monitorLigado = true;
    // Já nasce ligado: o cliente escolhe o modelo e o programa cuida do resto.
    public bool MonitorAutomatico
    {
        get => _monitorLigado;
        set
        {
            // Only a real change updates the status text; turning the search on starts the
            // assistant only when a model is already chosen, so switching it on before choosing a
            // model only changes the text.
            if (SetProperty(ref _monitorLigado, value))
            {
                StatusMonitor = value
                    ? "Procurando câmera OblaVo por perto..."
                    : "Busca automática desligada.";
                if (value && TemModeloSelecionado)
                {
                    IniciarMonitor();
                }
            }
        }
    }

    private DateTime _descansoAte = DateTime.MinValue;

    /// <summary>
    /// Filled by CarregarAsync and by the adapter search, and each time it is cleared and refilled
    /// from the service's answer.
    /// </summary>
    public ObservableCollection<OblaVoWifiAdapter> Adaptadores { get; } = new();

    public AsyncRelayCommand ProcurarRedesCommand { get; }
    public AsyncRelayCommand ProcurarAdaptadoresCommand { get; }
    public AsyncRelayCommand ConectarCommand { get; }
    public AsyncRelayCommand ValidarCommand { get; }
    public AsyncRelayCommand UsarNaCapturaCommand { get; }
    public AsyncRelayCommand RestaurarCommand { get; }
    public AsyncRelayCommand EnviarDiagnosticoCommand { get; }

    public OblaVoCameraModel? ModeloSelecionado
    {
        get => _modeloSelecionado;
        set
        {
            // Setting the same model again does nothing at all, so no defaults are reapplied and
            // the assistant is not restarted.
            if (!SetProperty(ref _modeloSelecionado, value))
            {
                return;
            }

            // DicaSsid, the green title and TemModeloSelecionado all depend on the model, and the
            // four commands that require a model must re-check CanExecute.
            OnPropertyChanged(nameof(DicaSsid));
            OnPropertyChanged(nameof(CameraOkTitulo));
            OnPropertyChanged(nameof(TemModeloSelecionado));
            ProcurarRedesCommand.NotifyCanExecuteChanged();
            ConectarCommand.NotifyCanExecuteChanged();
            ValidarCommand.NotifyCanExecuteChanged();
            UsarNaCapturaCommand.NotifyCanExecuteChanged();

            if (value is null)
            {
                return; // voltou para "sem escolher": nada de padrões, nada de busca
            }

            // Defaults are applied before the assistant restarts; during CarregarAsync _carregado
            // is still false, so the assistant is started only once, at the end of loading.
            AplicarPadroesDoModelo();
            // A troca de modelo (POV ↔ dentalPRO) reinicia o assistente para o
            // modelo novo.
            if (_carregado && _monitorLigado)
            {
                IniciarMonitor();
            }
        }
    }

    // Sem escolher o modelo a tela fica quieta: ninguém procura rede nem conecta em
    // câmera nenhuma antes de o cliente dizer qual câmera é (regra do produto).
    public bool TemModeloSelecionado => _modeloSelecionado is not null;

    // Preenche IP e endereço de vídeo com os padrões do modelo escolhido. Mas só
    // quando o que está lá ainda é vazio ou um padrão que nós mesmos aplicamos -
    // senão trocar de modelo apagaria um endereço personalizado.
    private readonly HashSet<string> _padroesAplicados =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Example: IpInformado is empty and POV is chosen, so POV's default IP is written and
    /// remembered; when the user switches to dentalPRO, the field still holds a remembered default
    /// and is replaced. If the user had typed their own IP, it is not in the set and stays.
    /// </summary>
    private void AplicarPadroesDoModelo()
    {
        var modelo = ModeloSelecionado;
        if (modelo is null)
        {
            return;
        }

        // Comparison is on the trimmed text and is case-insensitive, because the set was built
        // with OrdinalIgnoreCase.
        var ipTroca = string.IsNullOrWhiteSpace(_ipInformado)
            || _padroesAplicados.Contains(_ipInformado.Trim());
        var urlTroca = string.IsNullOrWhiteSpace(_urlRtsp)
            || _padroesAplicados.Contains(_urlRtsp.Trim());

        // A model without a default IP or stream address leaves the current field untouched even
        // when that field may be replaced.
        if (ipTroca && !string.IsNullOrWhiteSpace(modelo.IpPadrao))
        {
            IpInformado = modelo.IpPadrao;
            _padroesAplicados.Add(modelo.IpPadrao);
        }

        if (urlTroca && !string.IsNullOrWhiteSpace(modelo.UrlRtspPadrao))
        {
            UrlRtsp = modelo.UrlRtspPadrao;
            _padroesAplicados.Add(modelo.UrlRtspPadrao);
        }
    }

    public ObservableCollection<OblaVoWifiNetwork> Redes { get; } = new();

    // Por padrão só mostramos o que parece ser câmera da OblaVo - uma clínica pode
    // ter dezenas de redes do vizinho e a tela ficava ilegível (reclamação do cliente).
    // O checkbox traz a lista inteira de volta para quem quiser caçar uma rede específica.
    public ObservableCollection<OblaVoWifiNetwork> RedesVisiveis { get; } = new();

    private bool _mostrarTodasAsRedes;
    public bool MostrarTodasAsRedes
    {
        get => _mostrarTodasAsRedes;
        set
        {
            // Changing the checkbox rebuilds the visible list at once, and that rebuild may drop a
            // selection that is no longer shown.
            if (SetProperty(ref _mostrarTodasAsRedes, value))
            {
                ReaplicarFiltroDeRedes();
            }
        }
    }

    private string _avisoRedes = string.Empty;
    public string AvisoRedes
    {
        get => _avisoRedes;
        private set => SetProperty(ref _avisoRedes, value);
    }

    private OblaVoWifiAdapter? _adaptadorSelecionado;
    public OblaVoWifiAdapter? AdaptadorSelecionado
    {
        get => _adaptadorSelecionado;
        set
        {
            // The search command depends on the adapter, so its CanExecute is refreshed; choosing
            // null only refreshes the command and saves nothing.
            if (SetProperty(ref _adaptadorSelecionado, value))
            {
                ProcurarRedesCommand.NotifyCanExecuteChanged();
                if (value is not null)
                {
                    Status = "Adaptador escolhido: " + value.Resumo + ". Agora procure as redes da camera.";
                    // The save is started without waiting; SalvarAdaptadorAsync catches and logs
                    // its own errors, so a failed save does not reach the setter.
                    _ = SalvarAdaptadorAsync(value.Nome);
                }
            }
        }
    }

    // O adaptador escolhido precisa valer nas outras chamadas da câmera que rodam
    // ao mesmo tempo no aplicativo (monitor automático, auto-reconexão, assistente):
    // é nas configurações que elas leem, então é para lá que o escolhido é gravado.
    private async Task SalvarAdaptadorAsync(string nome)
    {
        try
        {
            // Settings are loaded fresh on each save, and an unchanged name (exact, case-sensitive
            // match) ends the method without writing.
            var settings = await _settingsService.LoadAsync(System.Threading.CancellationToken.None).ConfigureAwait(true);
            if (string.Equals(settings.NetworkCameraAdapter, nome, StringComparison.Ordinal))
            {
                return;
            }
            settings.NetworkCameraAdapter = nome ?? string.Empty;
            await _settingsService.SaveAsync(settings, System.Threading.CancellationToken.None).ConfigureAwait(true);
            // After a successful save the saved name is passed to
            // InternetHttpRoute.AnotarAdaptadorDaCamera, and then the choice is logged.
            InternetHttpRoute.AnotarAdaptadorDaCamera(settings.NetworkCameraAdapter);
            OblaVoLog.Info("Camera", "Adaptador Wi-Fi escolhido para a câmera: " + nome);
        }
        catch (Exception erro)
        {
            OblaVoLog.Error("Camera", "Não consegui salvar o adaptador da câmera: " + erro.Message, erro);
        }
    }

    /// <summary>
    /// With no model, or a model without a known SSID, the generic hint is shown instead.
    /// </summary>
    public string DicaSsid => !string.IsNullOrWhiteSpace(ModeloSelecionado?.SsidConhecido)
        ? "A rede desta câmera é " + ModeloSelecionado.SsidConhecido + "."
        : "Procure a rede criada pela câmera (o nome costuma começar com HPX).";

    private OblaVoWifiNetwork? _redeSelecionada;
    public OblaVoWifiNetwork? RedeSelecionada
    {
        get => _redeSelecionada;
        set
        {
            // Clearing the selection does nothing more. A new network fills the factory password
            // only when the field is empty, so a typed password is kept, and then the automatic
            // connect-and-test flow is attempted.
            if (SetProperty(ref _redeSelecionada, value) && value is not null)
            {
                if (string.IsNullOrWhiteSpace(_senha))
                {
                    Senha = OblaVoCameraNetworkService.SenhaPadrao;
                }
                Status = "Rede selecionada: " + value.Ssid + ". Conectando na câmera...";
                DispararFluxoAutomatico();
            }
        }
    }

    // De fábrica as câmeras OblaVo usam 12345678 (a mesma do POV e do dentalPRO).
    private string _senha = OblaVoCameraNetworkService.SenhaPadrao;
    public string Senha
    {
        get => _senha;
        set => SetProperty(ref _senha, value);
    }

    private string _ipInformado = string.Empty;
    public string IpInformado
    {
        get => _ipInformado;
        set => SetProperty(ref _ipInformado, value);
    }

    private string _urlRtsp = string.Empty;
    public string UrlRtsp
    {
        get => _urlRtsp;
        set => SetProperty(ref _urlRtsp, value);
    }

    private string _status = "Escolha o modelo da câmera e procure as redes Wi-Fi.";
    public string Status
    {
        get => _status;
        set => SetProperty(ref _status, value);
    }

    private string _detalhe = string.Empty;
    public string Detalhe
    {
        get => _detalhe;
        set => SetProperty(ref _detalhe, value);
    }

    private string _estadoRede = string.Empty;
    public string EstadoRede
    {
        get => _estadoRede;
        set => SetProperty(ref _estadoRede, value);
    }

    // "Manter conectado": com a opção ligada, o OblaVo reconecta sozinho na
    // câmera se a conexão cair.
    private bool _manterConectado;
    public bool ManterConectado
    {
        get => _manterConectado;
        set
        {
            if (SetProperty(ref _manterConectado, value))
            {
                Status = value
                    ? "Manter conectado ligado: o OblaVo reconecta na câmera se a conexão cair."
                    : "Manter conectado desligado: se a câmera cair, reconecte pelo botão Conectar na câmera.";
                _ = SalvarManterConectadoAsync(value);
            }
        }
    }

    /// <summary>
    /// Written only once, by the first connect that finds a current network, so later hops between
    /// camera networks never overwrite the network that RestaurarAsync returns to.
    /// </summary>
    private string _ssidOriginal = string.Empty; // para voltar para a rede do cliente ao final

    /// <summary>
    /// Works like SalvarAdaptadorAsync: loads the settings, skips the write when the value already
    /// matches, and logs any error instead of throwing.
    /// </summary>
    private async Task SalvarManterConectadoAsync(bool ligado)
    {
        try
        {
            var settings = await _settingsService.LoadAsync(System.Threading.CancellationToken.None)
                                                 .ConfigureAwait(true);
            if (settings.NetworkCameraManterConectado == ligado)
            {
                return;
            }
            settings.NetworkCameraManterConectado = ligado;
            await _settingsService.SaveAsync(settings, System.Threading.CancellationToken.None)
                                  .ConfigureAwait(true);
        }
        catch (Exception erro)
        {
            OblaVoLog.Error("Camera", "Não consegui salvar o \"manter conectado\": " + erro.Message, erro);
        }
    }

    private bool _ocupado;
    public bool Ocupado
    {
        get => _ocupado;
        set
        {
            // Five of the commands re-check CanExecute whenever the busy flag flips, so buttons
            // grey out during an operation and come back when it ends.
            if (SetProperty(ref _ocupado, value))
            {
                ProcurarRedesCommand.NotifyCanExecuteChanged();
                ConectarCommand.NotifyCanExecuteChanged();
                ValidarCommand.NotifyCanExecuteChanged();
                UsarNaCapturaCommand.NotifyCanExecuteChanged();
                RestaurarCommand.NotifyCanExecuteChanged();
            }
        }
    }

    private bool _cameraOk;
    public bool CameraOk
    {
        get => _cameraOk;
        private set
        {
            // The green title depends on CameraOk, so it is refreshed whenever the flag really
            // changes.
            if (SetProperty(ref _cameraOk, value))
            {
                OnPropertyChanged(nameof(CameraOkTitulo));
            }
        }
    }

    // Falha em alguma etapa do assistente - sinaliza no título da tela para o
    // cliente perceber mesmo com a página rolada lá embaixo onde a mensagem corre.
    private bool _cameraFalhou;
    public bool CameraFalhou
    {
        get => _cameraFalhou;
        private set
        {
            if (SetProperty(ref _cameraFalhou, value))
            {
                OnPropertyChanged(nameof(CameraOkTitulo));
            }
        }
    }

    // O destaque verde: o modelo escolhido decide qual câmera foi achada
    // ("Câmera funcionando: OblaVo POV" / "...dentalPRO").
    public string CameraOkTitulo => CameraOk && ModeloSelecionado is { } modelo
        ? "Câmera funcionando: " + modelo.Nome
        : string.Empty;

    // Painel "Captura" (só leitura): o que importa para o cliente entender se a
    // captura está na câmera ou em outra fonte.
    public bool CapturaUsandoEstaCamera { get; private set; }

    /// <summary>
    /// The button label and the capture status line depend only on CapturaUsandoEstaCamera, which
    /// AtualizarStatusDaCapturaAsync sets and announces.
    /// </summary>
    public string RotuloAcaoDaCaptura => CapturaUsandoEstaCamera
        ? "Voltar a gravar pela placa USB"
        : "Usar esta câmera na captura";

    public string StatusDaCaptura => CapturaUsandoEstaCamera
        ? "Captura: usando esta câmera."
        : "Captura: outra fonte (placa USB/webcam). Clique no botão abaixo para gravar por esta câmera.";

    /// <summary>
    /// Reads the saved stream address and capture source to decide whether capture is on this
    /// camera. Errors are only logged, and the flag keeps its last value.
    /// </summary>
    private async Task AtualizarStatusDaCapturaAsync()
    {
        try
        {
            var settings = await _settingsService.LoadAsync(CancellationToken.None).ConfigureAwait(true);
            var url = (settings.NetworkCameraUrl ?? string.Empty).Trim();
            var id = IdDaCameraDoModeloSelecionado();
            CapturaUsandoEstaCamera = url.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase)
                                      && (id.Length == 0 || string.Equals(settings.CaptureDeviceId, id, StringComparison.Ordinal));
            // CapturaUsandoEstaCamera is an auto-property, so it and the two texts derived from it
            // are announced by hand.
            OnPropertyChanged(nameof(CapturaUsandoEstaCamera));
            OnPropertyChanged(nameof(RotuloAcaoDaCaptura));
            OnPropertyChanged(nameof(StatusDaCaptura));
        }
        catch (Exception erro)
        {
            OblaVoLog.Error("Camera", "Não consegui conferir se a captura está na câmera: " + erro.Message, erro);
        }
    }

    /// <summary>
    /// Restores the screen from the saved settings: model, stream address, keep-connected flag,
    /// capture status, Wi-Fi state and adapter. Only then is _carregado set and the assistant
    /// started. Any error outside the adapter listing goes to MostrarErro.
    /// </summary>
    public async Task CarregarAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var settings = await _settingsService.LoadAsync(cancellationToken).ConfigureAwait(true);
            // The saved model id is matched case-insensitively; an unknown or empty id leaves the
            // screen in its "choose a model" state.
            var modelo = OblaVoCameraNetworkService.Modelos.FirstOrDefault(m =>
                string.Equals(m.Id, settings.NetworkCameraModel, StringComparison.OrdinalIgnoreCase));
            // Sem modelo escolhido a tela fica no estado de início: ninguém conecta
            // em câmera nenhuma antes da escolha.
            if (modelo is null)
            {
                ModeloSelecionado = null;
                _padroesAplicados.Clear();
                Status = "Escolha o modelo da câmera acima (POV ou dentalPRO) para começar. Nada é procurado nem conectado antes disso.";
                StatusMonitor = "Nenhuma câmera escolhida ainda - escolha o modelo para o programa procurar a câmera sozinho.";
            }
            else
            {
                // Setting the model here already applies its defaults, but the assistant does not
                // start yet because _carregado is still false.
                ModeloSelecionado = modelo;
            }

            // The saved address overwrites whatever the model's defaults wrote a moment ago, so a
            // stored custom address wins.
            UrlRtsp = settings.NetworkCameraUrl ?? string.Empty;
            // The field is set directly and then announced, so loading does not run the setter's
            // status message and does not trigger a save.
            _manterConectado = settings.NetworkCameraManterConectado;
            OnPropertyChanged(nameof(ManterConectado));

            await AtualizarStatusDaCapturaAsync().ConfigureAwait(true);
            // Defaults are applied again after the saved address is in place, so they only fill
            // fields that are still empty or hold a remembered default.
            AplicarPadroesDoModelo();

            if (!string.IsNullOrWhiteSpace(UrlRtsp))
            {
                Detalhe = "A captura está usando esta câmera. Para voltar à placa USB, limpe a URL e clique em \"Usar esta câmera na captura\".";
            }

            await AtualizarEstadoRedeAsync(cancellationToken).ConfigureAwait(true);

            try
            {
                // Adapter listing has its own try, so a failure here still lets the filter run and
                // the assistant start.
                var adapters = await _network.ListarAdaptadoresAsync(cancellationToken).ConfigureAwait(true);
                Adaptadores.Clear();
                foreach (var adaptador in adapters)
                {
                    Adaptadores.Add(adaptador);
                }
                if (AdaptadorSelecionado is null && Adaptadores.Count > 0)
                {
                    // Order of choice: the adapter whose name matches the saved one (ignoring
                    // case), then the only adapter if there is exactly one, then the first whose
                    // state text contains "conect". Any choice made here goes through the setter
                    // and is saved only if it differs.
                    var lembrado = string.IsNullOrWhiteSpace(settings.NetworkCameraAdapter)
                        ? null
                        : Adaptadores.FirstOrDefault(a => string.Equals(a.Nome, settings.NetworkCameraAdapter, StringComparison.OrdinalIgnoreCase));
                    AdaptadorSelecionado = lembrado ?? (Adaptadores.Count == 1
                        ? Adaptadores[0]
                        : Adaptadores.FirstOrDefault(a => a.Estado.Contains("conect", StringComparison.OrdinalIgnoreCase)));
                }
            }
            catch
            {
                // Mantém a tela utilizável mesmo se a listagem falhar.
            }

            // The visible list is rebuilt before _carregado is set, and the assistant starts only
            // when the search is on and a model is chosen.
            ReaplicarFiltroDeRedes();
            _carregado = true;
            if (_monitorLigado && TemModeloSelecionado)
            {
                IniciarMonitor();
            }
        }
        catch (Exception erro)
        {
            MostrarErro(erro);
        }
    }

    /// <summary>
    /// Without a model it only explains why and returns. Otherwise it lists networks on the chosen
    /// adapter, sorts them by Pontuar and suggests one. The finally clears Ocupado even when
    /// listing fails.
    /// </summary>
    private async Task ProcurarRedesAsync()
    {
        var modelo = ModeloSelecionado;
        if (modelo is null)
        {
            Status = "Escolha o modelo da câmera acima (POV ou dentalPRO) antes de procurar as redes.";
            return;
        }

        Ocupado = true;
        Status = "Procurando as redes Wi-Fi...";
        try
        {
            await AtualizarEstadoRedeAsync().ConfigureAwait(true);
            var encontradas = await _network.ListarRedesAsync(AdaptadorSelecionado?.Nome).ConfigureAwait(true);
            Redes.Clear();
            // OrderByDescending is stable, so networks with equal scores keep the order the
            // service returned.
            foreach (var rede in encontradas.OrderByDescending(r => Pontuar(r, modelo)))
            {
                Redes.Add(rede);
            }
            ReaplicarFiltroDeRedes();

            // A sugestão (a escolhida) sai da lista que o cliente VÊ - com a
            // lista cheia de redes de vizinho ela podia cair numa rede de fora
            // do filtro.
            var sugerida = RedesVisiveis.Where(r => OblaVoCameraNetworkService.EhRedeDeCamera(r.Ssid)).ToList();
            // Fallback chain: a visible camera-looking network that matches the model, then any
            // visible camera-looking network, then any visible network that matches the model's
            // patterns; if all fail, nothing is selected.
            var escolhida = sugerida.FirstOrDefault(r => Combina(r.Ssid, modelo))
                            ?? sugerida.FirstOrDefault()
                            ?? RedesVisiveis.FirstOrDefault(r => Combina(r.Ssid, modelo));

            if (escolhida is not null)
            {
                // Ocupado is still true here, so DispararFluxoAutomatico returns at once: the
                // suggestion is only selected and never joined during the search. The count in the
                // message is the full list, not just the visible networks.
                RedeSelecionada = escolhida;
                Status = $"Encontrei {Redes.Count} redes. A da câmera parece ser \"{escolhida.Ssid}\".";
            }
            else
            {
                Status = RedesVisiveis.Count == 0
                    ? "Nenhuma rede de câmera OblaVo por perto. Ligue a câmera e clique em Procurar redes de novo (ou marque \"Mostrar todas\" para ver as outras redes)."
                    : $"Encontrei {RedesVisiveis.Count} redes de câmera. Selecione a da sua câmera na lista.";
            }
        }
        finally
        {
            Ocupado = false;
        }
    }

    /// <summary>
    /// Refreshes the adapter list on demand. It picks the adapter by itself only when none is
    /// chosen and exactly one exists; otherwise the user picks from the list.
    /// </summary>
    private async Task ProcurarAdaptadoresAsync()
    {
        Ocupado = true;
        Status = "Procurando os adaptadores Wi-Fi do computador...";
        try
        {
            var adaptadores = await _network.ListarAdaptadoresAsync().ConfigureAwait(true);
            Adaptadores.Clear();
            foreach (var adaptador in adaptadores)
            {
                Adaptadores.Add(adaptador);
            }

            if (Adaptadores.Count == 0)
            {
                Status = "Nenhum adaptador Wi-Fi encontrado. Confira se o adaptador esta ligado e se o driver esta instalado.";
                return;
            }

            // With several adapters nothing is chosen automatically, because the screen cannot
            // tell which one faces the camera.
            if (AdaptadorSelecionado is null && Adaptadores.Count == 1)
            {
                AdaptadorSelecionado = Adaptadores[0];
            }

            Status = Adaptadores.Count == 1
                ? "Um adaptador Wi-Fi encontrado: " + Adaptadores[0].Resumo + ". Agora procure as redes da camera."
                : "Encontrei " + Adaptadores.Count + " adaptadores. Escolha o que esta ligado a camera e clique em Procurar redes.";
        }
        finally
        {
            Ocupado = false;
        }
    }

    private async Task ConectarAsync()
    {
        // Botão "Conectar na câmera": conecta na rede E já testa o vídeo.
        if (ModeloSelecionado is null)
        {
            _dialogService.ShowInformation("Escolha o modelo da câmera (POV ou dentalPRO) antes de conectar.", "OblaVo");
            return;
        }
        if (RedeSelecionada is null)
        {
            _dialogService.ShowInformation("Selecione a rede da câmera na lista (use Procurar redes Wi-Fi).", "OblaVo");
            return;
        }
        if (string.IsNullOrWhiteSpace(Senha))
        {
            _dialogService.ShowInformation("Informe a senha da câmera (ela vem no manual do equipamento).", "OblaVo");
            return;
        }

        Ocupado = true;
        Status = $"Conectando em {RedeSelecionada.Ssid}...";
        try
        {
            // The current network is read before switching, so the clinic network can be restored
            // later; it is kept only if nothing was recorded before.
            var anterior = await _network.EstadoWifiAsync(CancellationToken.None).ConfigureAwait(true);
            if (!string.IsNullOrWhiteSpace(anterior.Ssid) && _ssidOriginal.Length == 0)
            {
                _ssidOriginal = anterior.Ssid;
            }

            // The service's answer text becomes the status. An exception here skips validation and
            // goes to the command's error handler.
            var resultado = await _network.ConectarAsync(RedeSelecionada.Ssid, Senha, AdaptadorSelecionado?.Nome).ConfigureAwait(true);
            Status = resultado;
            Detalhe = "Rede conectada. Procurando a câmera e o endereço do vídeo...";
            await AtualizarEstadoRedeAsync().ConfigureAwait(true);
        }
        finally
        {
            // Busy is cleared before validation because ValidarInternoAsync sets and clears
            // Ocupado on its own.
            Ocupado = false;
        }

        // Only these two exception types are turned into a failure message here; any other error
        // from validation propagates.
        try
        {
            await ValidarInternoAsync().ConfigureAwait(true); // garante o destaque "Câmera funcionando!"
        }
        catch (Exception erro) when (erro is InvalidOperationException or TimeoutException)
        {
            CameraFalhou = true;
            Status = "Conectei na rede, mas não consegui testar a câmera: " + erro.Message;
        }
    }

    private async Task ValidarAsync()
    {
        await ValidarInternoAsync().ConfigureAwait(true);
    }

    // Descobre o IP da câmera na rede e confirma que o vídeo (RTSP) responde.
    private async Task ValidarInternoAsync()
    {
        var modelo = ModeloSelecionado;
        if (modelo is null)
        {
            _dialogService.ShowInformation("Escolha o modelo da câmera (POV ou dentalPRO) antes de testar a conexão.", "OblaVo");
            return;
        }

        // Clears both result flags first, so the green title and the failure mark never show an
        // old result while the new test runs.
        Ocupado = true;
        Status = "Procurando a câmera na rede...";
        CameraOk = false;
        CameraFalhou = false;
        try
        {
            // The service searches for the camera using the typed IP and the chosen adapter; its
            // message is shown even when the camera is not found.
            var resultado = await _network.ValidarAsync(modelo, IpInformado, AdaptadorSelecionado?.Nome).ConfigureAwait(true);
            Detalhe = resultado.Mensagem;

            if (!resultado.Encontrada)
            {
                Status = "Câmera não encontrada.";
                CameraFalhou = true;
                return;
            }

            // The found IP and the stream address built from IP, port and path replace the fields,
            // so "Use in capture" saves what was just tested.
            IpInformado = resultado.Ip;
            UrlRtsp = OblaVoCameraNetworkService.MontarUrl(resultado.Ip, resultado.Porta, resultado.CaminhoRtsp);
            // O endereço validado passou a ser "nosso": quando o cliente trocar de
            // modelo AplicarPadroesDoModelo reescreve, em vez de tratá-lo como
            // preenchimento do cliente e preservá-lo por engano.
            _padroesAplicados.Clear();
            Status = "Câmera funcionando! Vídeo em " + IpInformado + " (" + resultado.Codec + ").";
            Detalhe = "Endereço de vídeo: " + UrlRtsp + " — confira a imagem e clique em \"Usar esta câmera na captura\".";
            CameraOk = true;
            OnPropertyChanged(nameof(CameraOkTitulo));
        }
        finally
        {
            Ocupado = false;
        }
    }

    // Ao escolher uma rede de câmera na lista, conecta e testa sozinho.
    private void DispararFluxoAutomatico()
    {
        // Nothing runs while another operation or an automatic flow is active, which is also why a
        // selection made during a network search does not connect.
        if (_ocupado || _fluxoEmAndamento || ModeloSelecionado is null)
        {
            return; // sem escolher o modelo ninguém conectou em câmera nenhuma
        }

        var redeClicada = RedeSelecionada;
        if (redeClicada is null)
        {
            return;
        }

        // Clicou numa rede que não é de câmera (por exemplo a da clínica): nunca
        // comandamos o rádio sozinhos - o cliente confirma pelo botão Conectar.
        if (!OblaVoCameraNetworkService.EhRedeDeCamera(redeClicada.Ssid) && !Combina(redeClicada.Ssid, ModeloSelecionado))
        {
            Status = $"Rede selecionada: {redeClicada.Ssid}. Clique em Conectar na câmera quando quiser trocar.";
            return;
        }

        // The flow is started without waiting, since a property setter cannot await; it handles
        // its own errors.
        _ = ExecutarFluxoAutomaticoAsync();
    }

    // Etapa 2->3: se a rede da câmera é visível, tenta entrar nela com a senha
    // padrão da OblaVo. Aí repete a etapa 3 (validar vídeo).
    // - redeEscolhida: se null, usa a já selecionada pelo cliente.
    private async Task ExecutarFluxoAutomaticoAsync(OblaVoWifiNetwork? redeEscolhida = null)
    {
        // Two guards: there must be a network to join, and a second automatic flow never starts
        // while one is running.
        var rede = redeEscolhida ?? RedeSelecionada;
        if (rede is null || _fluxoEmAndamento)
        {
            return;
        }

        // Both flags are set before the first await, so a click that arrives during the connection
        // is ignored by DispararFluxoAutomatico.
        _fluxoEmAndamento = true;
        Ocupado = true;
        try
        {
            if (string.IsNullOrWhiteSpace(Senha))
            {
                Senha = OblaVoCameraNetworkService.SenhaPadrao;
            }

            var estado = await _network.EstadoWifiAsync(AdaptadorSelecionado?.Nome).ConfigureAwait(true);
            // The SSIDs are compared without regard to case; when the adapter is already on the
            // camera network, the connect call is skipped and validation runs directly.
            if (!string.Equals(estado.Ssid, rede.Ssid, StringComparison.OrdinalIgnoreCase))
            {
                if (_ssidOriginal.Length == 0 && !string.IsNullOrWhiteSpace(estado.Ssid))
                {
                    _ssidOriginal = estado.Ssid;
                }

                Status = "Conectando em " + rede.Ssid + "...";
                var resultado = await _network.ConectarAsync(rede.Ssid, Senha, AdaptadorSelecionado?.Nome).ConfigureAwait(true);
                Status = resultado;
            }
            else
            {
                Status = "Já conectado em " + rede.Ssid + ". Conferindo a câmera...";
            }

            await AtualizarEstadoRedeAsync().ConfigureAwait(true);
        }
        catch (Exception erro)
        {
            CameraFalhou = true;
            Status = "Não consegui conectar na câmera: " + erro.Message;
            Detalhe = "Confira a senha (12345678 é a de fábrica) e se a câmera está ligada. Você pode tentar de novo pelo botão Conectar na câmera.";
            // After a failed connect, validation is skipped; the finally below still clears both
            // flags.
            return;
        }
        finally
        {
            // The flags are released before validation because ValidarInternoAsync sets Ocupado
            // itself and would otherwise find it already set.
            _fluxoEmAndamento = false;
            Ocupado = false;
        }

        // Etapa 3: já na rede da câmera, valida o vídeo.
        try
        {
            // Validation runs only after a successful join or when the adapter was already on the
            // network; any error from it is shown as a failure.
            await ValidarInternoAsync().ConfigureAwait(true);
        }
        catch (Exception erro)
        {
            CameraFalhou = true;
            Status = "Conectei na rede, mas não consegui testar a câmera: " + erro.Message;
        }
    }

    // Fonte da CAPTURA de cada câmera: POV = "20000", dentalPRO = "20001".
    private string IdDaCameraDoModeloSelecionado()
    {
        // Model ids are compared without regard to case; any other model gets an empty id, which
        // callers take to mean "no camera source to select".
        var id = ModeloSelecionado?.Id;
        if (string.Equals(id, "POV", StringComparison.OrdinalIgnoreCase))
        {
            return CaptureDeviceSelectionPolicy.OblaVoPovDeviceId;
        }
        if (string.Equals(id, "DENTALPRO", StringComparison.OrdinalIgnoreCase))
        {
            return CaptureDeviceSelectionPolicy.OblaVoDentalProDeviceId;
        }
        return string.Empty;
    }

    /// <summary>
    /// Finds the source used to return to physical capture. On error it logs and returns null, and
    /// callers then leave the saved source unchanged.
    /// </summary>
    private async Task<string?> PrimeiraFonteFisicaAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Ordering is by the policy's DevicePriority, then by numeric id, with non-numeric ids
            // last. Example with equal priority: ids "3", "12" and "abc" come out in that order,
            // and "3" is returned. An empty list gives null.
            var fontes = await _captureService.GetVideoDevicesAsync(cancellationToken).ConfigureAwait(true);
            // Nunca devolve a fonte de uma câmera OblaVo nem a fonte 10000.
            return fontes
                .Where(fonte => !CaptureDeviceSelectionPolicy.IsOblaVoCameraId(fonte.Id) &&
                                !string.Equals(fonte.Id, CaptureDeviceSelectionPolicy.TestCameraDeviceId, StringComparison.Ordinal))
                .OrderBy(CaptureDeviceSelectionPolicy.DevicePriority)
                .ThenBy(fonte => int.TryParse(fonte.Id, out var numero) ? numero : int.MaxValue)
                .FirstOrDefault()?.Id;
        }
        catch (Exception erro)
        {
            OblaVoLog.Error("Camera", "Nao consegui listar as fontes fisicas para voltar a placa USB: " + erro.Message, erro);
            return null;
        }
    }

    // Grava o endereço e a fonte da câmera nas configurações e reinicia o preview
    // nela; endereço vazio volta para a captura física.
    private async Task UsarNaCapturaAsync()
    {
        // An empty address is accepted and means going back to physical capture; a non-empty one
        // must start with one of the listed schemes, compared without regard to case.
        var url = (UrlRtsp ?? string.Empty).Trim();
        if (url.Length > 0 &&
            !url.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("rtsps://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("udp://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("tcp://", StringComparison.OrdinalIgnoreCase))
        {
            _dialogService.ShowInformation("O endereço do vídeo deve começar com rtsp:// (ou http/udp). Use o botão Testar conexão para descobrir o endereço.", "OblaVo");
            return;
        }

        Ocupado = true;
        try
        {
            var settings = await _settingsService.LoadAsync(CancellationToken.None).ConfigureAwait(true);
            settings.NetworkCameraUrl = url;
            // O que diz QUAL câmera é a da captura ("POV"/"DENTALPRO"): vazio
            // limpa o rastro de uma câmera que já tenha sido usada antes.
            settings.NetworkCameraModel = string.IsNullOrWhiteSpace(url)
                ? string.Empty
                : ModeloSelecionado?.Id ?? string.Empty;
            // With an address, the model's camera source is chosen when the model has one. With an
            // empty address, a new physical source is looked up only when the saved source is
            // empty or belongs to an OblaVo camera, so a physical source chosen earlier is kept.
            if (url.Length > 0)
            {
                // O pipeline lê a camera pela fonte escolhida (20000 = POV): quem não
                // grava a escolha continua gravando pela placa USB mesmo com o endereço.
                var fonte = IdDaCameraDoModeloSelecionado();
                if (fonte.Length > 0)
                {
                    settings.CaptureDeviceId = fonte;
                }
            }
            else if (string.IsNullOrWhiteSpace(settings.CaptureDeviceId) ||
                     CaptureDeviceSelectionPolicy.IsOblaVoCameraId(settings.CaptureDeviceId))
            {
                // Limpar o campo significa "voltar para a captura física": sem isso ficava
                // preso na fonte da câmera e o cliente não conseguia desligá-la.
                var fisica = await PrimeiraFonteFisicaAsync(CancellationToken.None).ConfigureAwait(true);
                if (!string.IsNullOrWhiteSpace(fisica))
                {
                    settings.CaptureDeviceId = fisica!;
                }
            }
            await _settingsService.SaveAsync(settings, CancellationToken.None).ConfigureAwait(true);

            // O preview já está rodando - reinicia na fonte nova.
            try
            {
                // One 30-second token covers both the stop and the start, so together they get 30
                // seconds, not 30 each.
                using var tempo = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                await _captureService.StopPreviewAsync(tempo.Token).ConfigureAwait(true);
                await _captureService.StartPreviewAsync(settings.CaptureDeviceId, tempo.Token).ConfigureAwait(true);
            }
            catch (Exception erro) when (erro is InvalidOperationException or TimeoutException)
            {
                // The settings were already saved before the restart, so a failed restart leaves
                // the new source ready for the next start of capture.
                Detalhe = "A configuração foi salva. A captura vai usar esta fonte na próxima abertura. (" + erro.Message + ")";
            }

            // The capture status is re-read from the saved settings afterwards, so the capture
            // panel shows what was actually stored.
            Status = url.Length == 0
                ? "Captura de volta para a placa USB."
                : "Captura usando a câmera OblaVo por rede.";
            if (url.Length > 0)
            {
                Detalhe = "Endereço em uso: " + url;
            }
            await AtualizarStatusDaCapturaAsync().ConfigureAwait(true);
        }
        finally
        {
            Ocupado = false;
        }
    }

    private bool _fluxoEmAndamento;

    // Solta o diagnóstico da câmera e da rede no log e envia o log para o suporte,
    // que devolve um protocolo de atendimento.
    private async Task EnviarDiagnosticoAsync()
    {
        // Builds the diagnostic text, logs it line by line, then sends the log. Errors skip the
        // remaining steps, and the finally clears Ocupado.
        Ocupado = true;
        Status = "Levantando as informações da câmera e da rede...";
        try
        {
            var texto = await _network.GerarDiagnosticoAsync(AdaptadorSelecionado?.Nome).ConfigureAwait(true);
            // Cada linha do diagnóstico vira um registro de informação no log.
            OblaVoLog.Info("Camera", "Diagnóstico da câmera pedido pelo cliente.");
            // The text is split on line feeds and a trailing carriage return is trimmed, so both
            // LF and CRLF line ends give clean entries; blank lines are skipped.
            foreach (var linha in texto.Split('\n'))
            {
                if (!string.IsNullOrWhiteSpace(linha))
                {
                    OblaVoLog.Info("Camera", linha.TrimEnd('\r'));
                }
            }

            Status = "Enviando o diagnóstico para a OblaVo...";
            // The service's answer is shown in three places: the status line, the wizard detail
            // and an information dialog.
            var resposta = await new EnvioDeLogsService().EnviarComIdentificacaoDoComputadorAsync().ConfigureAwait(true);
            Status = resposta;
            AssistenteDetalhe = resposta;
            _dialogService.ShowInformation(
                resposta + Environment.NewLine + Environment.NewLine +
                "Se precisar falar com o suporte, informe este protocolo.",
                "Diagnóstico da câmera");
        }
        finally
        {
            Ocupado = false;
        }
    }

    private async Task RestaurarAsync()
    {
        // Nothing changes unless the user confirms.
        var confirmou = _dialogService.Confirm(
            "Voltar o Wi-Fi do computador para a rede de antes e remover o perfil da câmera?",
            "OblaVo");
        if (!confirmou)
        {
            return;
        }

        Ocupado = true;
        try
        {
            // The camera SSID to remove is the selected network if there is one, otherwise the
            // model's known SSID; the network to return to is the one recorded at the first
            // connect.
            var resultado = await _network.RestaurarAsync(_ssidOriginal, RedeSelecionada?.Ssid ?? ModeloSelecionado?.SsidConhecido).ConfigureAwait(true);
            Status = resultado;
            _descansoAte = DateTime.UtcNow.AddMinutes(30);
            StatusMonitor = "Busca automática pausada por 30 minutos (você voltou para a rede da clínica).";
            CameraOk = false;
            await AtualizarEstadoRedeAsync().ConfigureAwait(true);
        }
        finally
        {
            Ocupado = false;
        }
    }

    /// <summary>
    /// Builds the one-line Wi-Fi summary for the screen and never throws: a failed read becomes the
    /// summary text, so callers can keep going.
    /// </summary>
    private async Task AtualizarEstadoRedeAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var estado = await _network.EstadoWifiAsync(cancellationToken).ConfigureAwait(true);
            // Example: connected to a network with an IP and a gateway, it shows "Wi-Fi: name • IP
            // … • gateway …". Parts that are empty are left out, and the adapter state is shown
            // only when there is no network.
            EstadoRede = string.IsNullOrWhiteSpace(estado.Ssid)
                ? "Wi-Fi: sem rede conectada" + (estado.Estado.Length > 0 ? " (" + estado.Estado + ")" : string.Empty)
                : "Wi-Fi: " + estado.Ssid + (estado.Ip.Length > 0 ? " • IP " + estado.Ip : string.Empty) + (estado.Gateway.Length > 0 ? " • gateway " + estado.Gateway : string.Empty);
        }
        catch (Exception erro)
        {
            EstadoRede = "Wi-Fi: não foi possível ler o estado (" + erro.Message + ")";
        }
    }

    private void AtualizarEstado(string resumo)
    {
        EstadoRede = resumo;
    }

    /// <summary>
    /// Rebuilds RedesVisiveis from Redes, showing either every network or only the ones that look
    /// like camera networks. It also drops a selection that is no longer shown and sets the warning
    /// text for an empty result.
    /// </summary>
    private void ReaplicarFiltroDeRedes()
    {
        // The filtered list is copied with ToList, so it can be counted and walked while the bound
        // collection is cleared and refilled.
        var visiveis = (_mostrarTodasAsRedes
                ? Redes
                : Redes.Where(r => OblaVoCameraNetworkService.EhRedeDeCamera(r.Ssid))).ToList();

        // A escolhida precisa estar na lista que o cliente VÊ: se ela saiu do
        // filtro, deixa de ser a escolhida.
        var escolhida = _redeSelecionada;
        RedesVisiveis.Clear();
        foreach (var rede in visiveis)
        {
            RedesVisiveis.Add(rede);
        }
        // Clearing the selection here goes through the setter with null, which starts no
        // connection.
        if (escolhida is not null && !RedesVisiveis.Contains(escolhida))
        {
            RedeSelecionada = null;
        }

        // The warning is empty whenever something is visible; otherwise its wording depends on
        // whether the full list was being shown.
        AvisoRedes = visiveis.Count > 0
            ? string.Empty
            : _mostrarTodasAsRedes
                ? "Nenhuma rede encontrada. Ligue a câmera e clique em Procurar redes de novo."
                : "Nenhuma rede de câmera OblaVo (POV/HPX/EP8) encontrada. Ligue a câmera e clique em Procurar redes de novo.";
    }

    /// <summary>
    /// Adds a network at the top of the list only if no entry has the same SSID (ignoring case),
    /// then selects the list's entry, which may start the automatic flow.
    /// </summary>
    private OblaVoWifiNetwork? GarantirRedeNaLista(OblaVoWifiNetwork rede)
    {
        var existente = Redes.FirstOrDefault(r => string.Equals(r.Ssid, rede.Ssid, StringComparison.OrdinalIgnoreCase));
        if (existente is null)
        {
            Redes.Insert(0, rede);
            ReaplicarFiltroDeRedes();
            existente = rede;
        }
        RedeSelecionada = existente;
        return existente;
    }

    private void IniciarMonitor()
    {
        var assistente = DesktopComposition.CameraAssistenteAtual;
        if (assistente is null)
        {
            StatusMonitor = "Assistente da câmera indisponível nesta instalação.";
            return;
        }

        // Removing the handler before adding it keeps exactly one subscription, even though this
        // method runs again on every model change, search toggle and load.
        assistente.EstadoMudou -= Assistente_EstadoMudou;
        assistente.EstadoMudou += Assistente_EstadoMudou;
        // The assistant's current state is applied right away, so the screen does not wait for the
        // next change event.
        AplicarEstadoDoAssistente(assistente.Estado);
    }

    /// <summary>
    /// The event may be raised off the UI thread; in that case the state is handed to the active UI
    /// dispatcher, because the properties it sets are bound to the screen.
    /// </summary>
    private void Assistente_EstadoMudou(object? remetente, EstadoCameraAssistente estado)
    {
        if (Infrastructure.UiDispatchers.CurrentActive().CheckAccess())
        {
            AplicarEstadoDoAssistente(estado);
        }
        else
        {
            Infrastructure.UiDispatchers.CurrentActive().BeginInvoke(() => AplicarEstadoDoAssistente(estado));
        }
    }

    /// <summary>
    /// Copies the assistant's texts and stage into the wizard properties, and for some stages also
    /// updates the camera flags, the status and the stream address.
    /// </summary>
    private void AplicarEstadoDoAssistente(EstadoCameraAssistente estado)
    {
        AssistenteTitulo = estado.Titulo;
        AssistenteOrientacao = estado.Orientacao;
        AssistenteDetalhe = estado.Detalhe;
        // The stage is exposed as an integer, taken from the enum's underlying value.
        AssistenteEtapa = (int)estado.Etapa;
        StatusMonitor = estado.Titulo + " - " + estado.Orientacao;

        // O assistente já deixa a captura na câmera ao conectar: manter conectado passa a
        // proteger a sessão em vez de só valer para o botão Conectar na câmera.
        if (estado.Etapa == EtapaCameraOblaVo.Pronta && !_manterConectado)
        {
            ManterConectado = true; // dispara SalvarManterConectadoAsync
        }

        // The stored address exists once the assistant is ready, so the capture panel is
        // refreshed; the refresh is not awaited and logs its own errors.
        if (estado.Etapa == EtapaCameraOblaVo.Pronta)
        {
            _ = AtualizarStatusDaCapturaAsync(); // a URL só existe depois de o vídeo validar
        }

        // Stages not listed here leave CameraOk and CameraFalhou as they were.
        switch (estado.Etapa)
        {
            case EtapaCameraOblaVo.Pronta:
            {
                CameraOk = true;
                CameraFalhou = false;
                Status = "Câmera pronta para usar!";
                if (estado.Detalhe.StartsWith("Endereço de vídeo: ", StringComparison.OrdinalIgnoreCase))
                {
                    UrlRtsp = estado.Detalhe[19..].Trim();
                }
                break;
            }

            case EtapaCameraOblaVo.LigarACamera:
            {
                CameraOk = false;
                // Falha na etapa que EXIGE ligar a câmera: sinaliza no título da
                // tela sem depender da mensagem (que corre embaixo, fora da vista).
                CameraFalhou = true;
                break;
            }

            case EtapaCameraOblaVo.Conectando:
            case EtapaCameraOblaVo.TestandoOVideo:
            {
                CameraOk = false;
                break;
            }
        }
    }

    /// <summary>
    /// Ranks a network for the given model: 100 for an exact known-SSID match, 50 for a pattern
    /// match, plus up to 10 from the signal. Example: the known SSID at "87%" scores 100 + 50 + 8 =
    /// 158.
    /// </summary>
    private static int Pontuar(OblaVoWifiNetwork rede, OblaVoCameraModel modelo)
    {
        var pontos = 0;
        if (!string.IsNullOrWhiteSpace(modelo.SsidConhecido) && string.Equals(rede.Ssid, modelo.SsidConhecido, StringComparison.OrdinalIgnoreCase))
        {
            pontos += 100;
        }
        if (Combina(rede.Ssid, modelo))
        {
            pontos += 50;
        }
        // The percent sign is removed before parsing; unreadable signal text adds nothing, and the
        // tenths are clamped to 0..10.
        if (int.TryParse(rede.Sinal.Replace("%", string.Empty).Trim(), out var sinal))
        {
            pontos += Math.Clamp(sinal / 10, 0, 10);
        }
        return pontos;
    }

    /// <summary>
    /// True when the SSID contains the fixed part of any of the model's patterns, ignoring case; a
    /// bare "*" pattern is skipped so it cannot match every network.
    /// </summary>
    private static bool Combina(string ssid, OblaVoCameraModel modelo)
    {
        foreach (var padrao in modelo.SsidPadroes)
        {
            if (padrao == "*")
            {
                continue;
            }
            // Only the asterisks at the ends are removed, so "HPX*" matches any SSID containing
            // "HPX"; a pattern that is all asterisks becomes empty and is skipped.
            var fixo = padrao.Trim('*');
            if (fixo.Length > 0 && ssid.Contains(fixo, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Clears the busy flag so the buttons come back, then shows the exception message both in the
    /// status line and in an error dialog.
    /// </summary>
    private void MostrarErro(Exception excecao)
    {
        Ocupado = false;
        Status = "Não foi possível concluir: " + excecao.Message;
        _dialogService.ShowError(excecao.Message, "Câmeras OblaVo");
    }
}
