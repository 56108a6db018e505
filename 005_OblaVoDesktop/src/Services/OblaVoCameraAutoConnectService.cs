using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaVo.Capture.Contracts;

namespace OblaVo.Desktop.Services;

/// <summary>
/// O operador escolheu POV ou dentalPRO. Daqui em diante o programa faz sozinho:
/// procura a rede da câmera, entra nela, acha o endereço do vídeo, confere se o
/// vídeo responde e — quando tudo dá certo — deixa a câmera pronta para usar.
///
/// Esta classe só dá um passo curto por vez e escuta o estado da rede, do vídeo e
/// da própria captura. O que ela NUNCA faz é mexer na câmera enquanto alguém está
/// gravando, porque a câmera serve UMA conexão de vídeo por vez.
/// </summary>
public sealed class OblaVoCameraAutoConnectService
{
    /// <summary>
    /// Polling pauses between rounds, chosen by the current step: 3 s while searching or
    /// connecting, 30 s while testing video, 120 s once ready, and 20 s with no camera chosen.
    /// </summary>
    private static readonly TimeSpan IntervaloProcurando = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan IntervaloTestandoVideo = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan IntervaloPronto = TimeSpan.FromSeconds(120);
    private static readonly TimeSpan IntervaloSemCameraConfigurada = TimeSpan.FromSeconds(20);

    private readonly OblaVoCameraNetworkService _rede = new();
    private readonly OblaVoCameraRelayService _tunelDoVideo = new();
    private readonly ISettingsUiService _settings;
    /// <summary>
    /// Guards only `_estado`. The remaining fields are touched by the single background loop.
    /// </summary>
    private readonly object _trava = new();
    private readonly CancellationTokenSource _vida = new();
    /// <summary>
    /// Compares addresses case-insensitively, so the same address in different casing counts once.
    /// </summary>
    private readonly HashSet<string> _enderecosTestados = new(StringComparer.OrdinalIgnoreCase);
    private Task? _trabalho;

    /// <summary>
    /// Until the first round publishes, `Estado` reports "no camera configured".
    /// </summary>
    private EstadoCameraAssistente _estado = new(
        EtapaCameraOblaVo.SemCameraConfigurada,
        "Câmera OblaVo",
        "Escolha a câmera (POV ou dentalPRO) para o programa procurar e conectar sozinho.",
        string.Empty, string.Empty, string.Empty, false, DateTime.Now);

    /// <summary>Quando o vídeo da câmera responde, é este o endereço pronto para usar.</summary>
    public string UltimoEnderecoPronto { get; private set; } = string.Empty;

    /// <summary>
    /// Já apliquei nesta seção a fonte da captura? O operador pode escolher outra
    /// fonte manualmente; aí o programa respeita e só avisa, sem brigar.
    /// </summary>
    private bool _capturaJaAplicada;
    /// <summary>
    /// Makes the "other source chosen" log line appear once per service instance instead of every
    /// round.
    /// </summary>
    private bool _avisouFonteEscolhida;
    /// <summary>
    /// The camera source was saved but the preview has not been restarted on it yet.
    /// </summary>
    private bool _previaPendente;

    public OblaVoCameraAutoConnectService(ISettingsUiService settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    public EstadoCameraAssistente Estado { get { lock (_trava) return _estado; } }

    public event EventHandler<EstadoCameraAssistente>? EstadoMudou;

    public void Iniciar()
    {
        // Repeated calls do not start a second loop. `Parar` does not clear `_trabalho`, so this
        // instance cannot be restarted after it stops.
        if (_trabalho is not null)
            return;

        _trabalho = Task.Run(() => RodarAsync(_vida.Token));
    }

    public void Parar()
    {
        // O fio do vídeo some junto com a seção: aberto sem ninguém, só entope a câmera.
        _tunelDoVideo.PararAsync();

        // Cancellation ends the loop at its next await, in the check or in the delay.
        try { _vida.Cancel(); }
        catch { /* a seção já se encerrou */ }
    }

    private async Task RodarAsync(CancellationToken cancellationToken)
    {
        // Each round is one short check followed by a wait, so the loop never blocks for long on a
        // single step.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await VerificarAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the loop quietly. Any other exception is published as the
                // "turn on the camera" step, and the loop goes on.
                break;
            }
            catch (Exception erro)
            {
                // Uma falha de rede não derruba o acompanhamento: o programa tenta de novo.
                Publicar(new EstadoCameraAssistente(
                    EtapaCameraOblaVo.LigarACamera,
                    "Câmera OblaVo",
                    "Não consegui falar com o Wi-Fi do computador agora. Vou tentar de novo em instantes.",
                    erro.Message,
                    Estado.Modelo,
                    Estado.RedeEsperada,
                    false,
                    DateTime.Now));
            }

            // The wait is chosen from the state published in this round, so a ready camera is
            // checked only every two minutes.
            var intervalo = Estado.Etapa switch
            {
                EtapaCameraOblaVo.SemCameraConfigurada => IntervaloSemCameraConfigurada,
                EtapaCameraOblaVo.Pronta => IntervaloPronto,
                EtapaCameraOblaVo.TestandoOVideo => IntervaloTestandoVideo,
                _ => IntervaloProcurando,
            };

            try
            {
                await Task.Delay(intervalo, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task VerificarAsync(CancellationToken cancellationToken)
    {
        var settings = await _settings.LoadAsync(cancellationToken).ConfigureAwait(false);
        // The model is compared upper-cased, so "pov" and "POV" select the same branch.
        var modelo = (settings.NetworkCameraModel ?? string.Empty).Trim().ToUpperInvariant();
        var url = (settings.NetworkCameraUrl ?? string.Empty).Trim();
        var adaptador = (settings.NetworkCameraAdapter ?? string.Empty).Trim();

        // The model must be set. Without it, the round only publishes the "not configured" state.
        if (modelo.Length == 0)
        {
            Publicar(new EstadoCameraAssistente(
                EtapaCameraOblaVo.SemCameraConfigurada,
                "Nenhuma câmera escolhida",
                "Abra Câmeras OblaVo e escolha POV ou dentalPRO para o programa procurar a câmera sozinho.",
                string.Empty, string.Empty, string.Empty, false, DateTime.Now));
            return;
        }

        // Any model other than "POV" is treated as dentalPRO for display text.
        var nomeDoModelo = modelo == "POV" ? "OblaVo POV" : "OblaVo dentalPRO";
        var redeEsperada = RedeDaCamera(modelo);
        var orientacaoLigar = modelo == "POV"
            ? "Ligue a câmera POV e ATIVE O WI-FI dela (botão de Wi-Fi/menu da câmera). Depois o programa entra na rede dela e testa o vídeo sozinho."
            : "Ligue a câmera dentalPRO: ela LIGA O WI-FI SOZINHA. O programa entra na rede dela e testa o vídeo automaticamente.";

        // 1) O computador já está na rede da câmera?
        var rede = await _rede.EstadoWifiAsync(AdaptadorOuNulo(adaptador), cancellationToken).ConfigureAwait(false);

        // When the current SSID is already a camera network, the whole search-and-join block is
        // skipped and the round goes straight to testing the video.
        if (!OblaVoCameraNetworkService.EhRedeDeCamera(rede.Ssid))
        {
            Publicar(new EstadoCameraAssistente(
                EtapaCameraOblaVo.ProcurandoARede,
                nomeDoModelo + " - procurando a câmera",
                orientacaoLigar,
                "Procurando a rede " + redeEsperada + " (o computador está em: " +
                (rede.Ssid.Length > 0 ? rede.Ssid : "sem rede") + ").",
                modelo, redeEsperada, true, DateTime.Now));

            // Se a rede da câmera não aparece na lista, o programa avisa e espera a
            // próxima rodada em vez de insistir agora.
            var redes = await _rede.ListarRedesAsync(AdaptadorOuNulo(adaptador), cancellationToken).ConfigureAwait(false);
            // Takes the first camera network in the list, which is not necessarily the one named
            // in `redeEsperada`.
            var daCamera = redes.FirstOrDefault(r => OblaVoCameraNetworkService.EhRedeDeCamera(r.Ssid));

            if (daCamera is null)
            {
                Publicar(new EstadoCameraAssistente(
                    EtapaCameraOblaVo.LigarACamera,
                    nomeDoModelo + " - ligue a câmera",
                    orientacaoLigar,
                    "Ainda não achei a rede da câmera. Confira: câmera ligada, Wi-Fi ligado, bateria carregada e o computador perto dela.",
                    modelo, redeEsperada, true, DateTime.Now));
                return;
            }

            Publicar(new EstadoCameraAssistente(
                EtapaCameraOblaVo.Conectando,
                nomeDoModelo + " - conectando",
                "Achei a câmera (" + daCamera.Ssid + "). Entrando na rede dela...",
                "Senha padrão da câmera usada automaticamente.",
                modelo, daCamera.Ssid, true, DateTime.Now));

            // A join failure is only logged. The Wi-Fi state re-read just after this block decides
            // whether the round continues.
            try
            {
                await _rede
                    .ConectarComAutenticacaoAsync(
                        daCamera.Ssid,
                        OblaVoCameraNetworkService.SenhaPadrao,
                        AdaptadorOuNulo(adaptador),
                        daCamera.Tipo,
                        cancellationToken)
                    .ConfigureAwait(false);
                // Read right after joining only for the log line. The decision uses the separate
                // read that follows.
                var depois = await _rede.EstadoWifiAsync(AdaptadorOuNulo(adaptador), cancellationToken).ConfigureAwait(false);
                OblaVoLog.Info(
                    "Camera",
                    "Tentativa de conexão em " + daCamera.Ssid +
                    " (segurança lida: " + daCamera.Tipo +
                    ") -> rede atual: " + (depois.Ssid.Length > 0 ? depois.Ssid : "nenhuma") +
                    (depois.Estado.Length > 0 ? " (" + depois.Estado + ")" : string.Empty) +
                    " no adaptador \"" + (adaptador.Length > 0 ? adaptador : "padrão do Windows") + "\"");
            }
            catch (Exception erro)
            {
                OblaVoLog.Error("Camera", "Falha ao conectar em " + daCamera.Ssid + ": " + erro.Message, erro);
            }

            // Joining may return before Windows finishes associating, so the state is read again.
            // If it is not on a camera network yet, the round ends and the next one retries.
            rede = await _rede.EstadoWifiAsync(AdaptadorOuNulo(adaptador), cancellationToken).ConfigureAwait(false);
            if (!OblaVoCameraNetworkService.EhRedeDeCamera(rede.Ssid))
            {
                Publicar(new EstadoCameraAssistente(
                    EtapaCameraOblaVo.Conectando,
                    nomeDoModelo + " - não conectou",
                    orientacaoLigar,
                    "A rede da câmera apareceu, mas o Windows ainda não confirmou a conexão. Vou tentar de novo.",
                    modelo, daCamera.Ssid, true, DateTime.Now));
                return;
            }
        }

        // 2) Dentro da rede da câmera: procurar e conferir o endereço do vídeo.
        Publicar(new EstadoCameraAssistente(
            EtapaCameraOblaVo.TestandoOVideo,
            nomeDoModelo + " - testando o vídeo",
            "Conectado na câmera. Procurando o endereço do vídeo e testando...",
            "Rede: " + rede.Ssid,
            modelo, rede.Ssid, true, DateTime.Now));

        // An id not in the known model list ends the round silently, leaving the published state
        // at "testing the video".
        var modeloConhecido = OblaVoCameraNetworkService.Modelos.FirstOrDefault(m => string.Equals(m.Id, modelo, StringComparison.OrdinalIgnoreCase));
        if (modeloConhecido is null)
            return;
        // `UltimoEnderecoPronto` is set only when validation finds the camera. A failed round
        // leaves the previous address in place.
        var validacao = await _rede.ValidarAsync(modeloConhecido, null, AdaptadorOuNulo(adaptador), cancellationToken).ConfigureAwait(false);

        if (validacao.Encontrada)
        {
            var endereco = OblaVoCameraNetworkService.MontarUrl(validacao.Ip, validacao.Porta, validacao.CaminhoRtsp);
            UltimoEnderecoPronto = endereco;

            // Salvo o endereço achado nas configurações para as próximas rodadas.
            if (url.Length == 0)
            {
                try
                {
                    var atual = await _settings.LoadAsync(cancellationToken).ConfigureAwait(false);
                    atual.NetworkCameraUrl = endereco;
                    atual.NetworkCameraModel = modelo;
                    await _settings.SaveAsync(atual, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Sem salvar, a próxima rodada procura de novo.
                }
            }

            await AplicarCameraNaCapturaAsync(modelo, endereco, cancellationToken).ConfigureAwait(false);

            Publicar(new EstadoCameraAssistente(
                EtapaCameraOblaVo.Pronta,
                nomeDoModelo + " - pronta para usar",
                "Câmera pronta! O vídeo está respondendo em " + validacao.Ip + " (" + validacao.Codec + "). Você pode gravar pela câmera ou usar o painel de controle para zoom e foto.",
                "Endereço de vídeo: " + endereco,
                modelo, rede.Ssid, false, DateTime.Now));
        }
        else
        {
            Publicar(new EstadoCameraAssistente(
                EtapaCameraOblaVo.TestandoOVideo,
                nomeDoModelo + " - sem resposta no vídeo",
                orientacaoLigar,
                validacao.Mensagem,
                modelo,
                rede.Ssid,
                true,
                DateTime.Now));
        }
    }

    /// <summary>
    /// The model's known SSID is preferred. Otherwise a text hint for the user is returned, not a
    /// real network name.
    /// </summary>
    private static string RedeDaCamera(string modelo)
    {
        var modeloConhecido = OblaVoCameraNetworkService.Modelos.FirstOrDefault(m => string.Equals(m.Id, modelo, StringComparison.OrdinalIgnoreCase));
        if (modeloConhecido is not null && !string.IsNullOrWhiteSpace(modeloConhecido.SsidConhecido))
            return modeloConhecido.SsidConhecido;

        return modelo == "POV" ? "POVxxxx ou HPXxxxx" : "HPXxxxx ou EP8xxxx";
    }

    /// <summary>
    /// Blank names become null, which the network service receives as "no specific adapter".
    /// </summary>
    private static string? AdaptadorOuNulo(string adaptador) =>
        string.IsNullOrWhiteSpace(adaptador) ? null : adaptador.Trim();

    /// <summary>
    /// A câmera validada vira a fonte da captura sozinha: o operador não tem que
    /// descobrir qual item da lista de fontes é a câmera nem clicar em nada.
    /// Só mexe quando é seguro: se ele já escolheu outra fonte ou já está gravando,
    /// o programa respeita, avisa uma vez e segue só acompanhando.
    /// </summary>
    private async Task AplicarCameraNaCapturaAsync(string modelo, string endereco, CancellationToken cancellationToken)
    {
        // After a successful apply, later rounds skip this method, which avoids reloading settings
        // and restarting the preview every two minutes.
        if (_capturaJaAplicada)
            return;

        try
        {
            // Each model maps to a fixed capture device id. These ids are what
            // `CaptureDeviceSelectionPolicy` is expected to recognise as camera sources.
            var idCamera = string.Equals(modelo, "POV", StringComparison.OrdinalIgnoreCase)
                ? "20000"
                : "20001";

            var settings = await _settings.LoadAsync(cancellationToken).ConfigureAwait(false);
            var fonteAtual = (settings.CaptureDeviceId ?? string.Empty).Trim();
            // An empty source, or one that is already a camera id, may be replaced. Any other
            // source chosen by the operator is left as it is.
            if (fonteAtual.Length > 0 &&
                !OblaVo.Desktop.Models.CaptureDeviceSelectionPolicy.IsOblaVoCameraId(fonteAtual))
            {
                if (!_avisouFonteEscolhida)
                {
                    _avisouFonteEscolhida = true;
                    OblaVoLog.Info("Camera", "Câmera pronta, mas a fonte escolhida na captura é outra (id " + fonteAtual + "): a captura desta máquina continua nela, sem troca automática.");
                }
                return;
            }

            var adaptador = (settings.NetworkCameraAdapter ?? string.Empty).Trim();
            // Records the camera adapter for HTTP route selection elsewhere, so internet traffic
            // stays off the camera's network.
            OblaVo.Desktop.Services.InternetHttpRoute.AnotarAdaptadorDaCamera(adaptador);

            // O vídeo passa por um túnel local preso à placa da câmera, sem tirar a
            // rota da internet do lugar.
            var ipLocalDoAdaptador = adaptador.Length == 0
                ? string.Empty
                : await _rede.LerIpDoAdaptadorAsync(adaptador, cancellationToken).ConfigureAwait(false);
            var enderecoDeCaptura = await PrepararTunelDoVideoAsync(endereco, ipLocalDoAdaptador, cancellationToken).ConfigureAwait(false);

            // When every saved value already matches and no preview restart is pending, nothing is
            // written or restarted, and the work is marked as done.
            if (!_previaPendente &&
                string.Equals(settings.CaptureDeviceId, idCamera, StringComparison.Ordinal) &&
                string.Equals(settings.NetworkCameraUrl, endereco, StringComparison.OrdinalIgnoreCase) &&
                settings.NetworkCameraManterConectado &&
                string.Equals(settings.NetworkCameraCaptureUrl, enderecoDeCaptura, StringComparison.OrdinalIgnoreCase))
            {
                _capturaJaAplicada = true;
                return;
            }

            settings.CaptureDeviceId = idCamera;
            settings.NetworkCameraModel = modelo;
            settings.NetworkCameraUrl = endereco;
            settings.NetworkCameraCaptureUrl = enderecoDeCaptura;
            settings.NetworkCameraManterConectado = true;
            await _settings.SaveAsync(settings, cancellationToken).ConfigureAwait(false);
            _previaPendente = true;
            OblaVoLog.Info("Camera", "Câmera pronta: captura definida para " + modelo + " (" + endereco + ") e \"manter conectado\" ligado automaticamente.");

            // Se a prévia já está aberta e não há gravação, reinicializa na hora para a câmera
            // aparecer sem o operador ter que apertar nada.
            var captureUi = DesktopComposition.CaptureUiServiceAtual;
            // With no capture UI yet, the settings are saved but the flag stays false, so a later
            // round can restart the preview once the UI exists.
            if (captureUi is null)
            {
                _capturaJaAplicada = false;
                return;
            }

            // The camera serves one video connection at a time, so the preview is never restarted
            // during a recording. The flag stays false so that a later round applies it.
            if (captureUi.CurrentState.CaptureSettingsLocked)
            {
                OblaVoLog.Info("Camera", "Há gravação em andamento: a câmera entra na captura quando a gravação terminar.");
                _capturaJaAplicada = false;
                return;
            }

            try
            {
                await captureUi.StartPreviewAsync(idCamera, cancellationToken).ConfigureAwait(false);
                _capturaJaAplicada = true;
                _previaPendente = false;
                OblaVoLog.Info("Camera", "Prévia reiniciada já usando a câmera OblaVo.");
            }
            catch (Exception erroPrevia)
            {
                // A fonte já foi salva; a prévia fica para uma próxima tentativa.
                _capturaJaAplicada = false;
                OblaVoLog.Error("Camera", "A fonte foi salva, mas não consegui reiniciar a prévia agora: " + erroPrevia.Message, erroPrevia);
            }
        }
        catch (Exception erro)
        {
            OblaVoLog.Error("Camera", "Não consegui deixar a câmera na captura automaticamente: " + erro.Message, erro);
            // O operador ainda pode escolher a fonte na tela de Captura.
        }
    }

    /// <summary>
    /// Returns an empty string when there is no adapter IP, the URL is invalid, the tunnel cannot
    /// start, or any error occurs. An empty capture URL means no tunnel.
    /// </summary>
    private async Task<string> PrepararTunelDoVideoAsync(
        string enderecoCamera,
        string ipLocalDoAdaptador,
        CancellationToken cancellationToken)
    {
        if (ipLocalDoAdaptador.Length == 0 || enderecoCamera.Length == 0)
            return string.Empty;
        try
        {
            if (!Uri.TryCreate(enderecoCamera, UriKind.Absolute, out var uriCamera))
                return string.Empty;

            // Port 554 is the standard RTSP port, used when the URL gives none.
            var porta = uriCamera.Port > 0 ? uriCamera.Port : 554;
            // A tunnel already running to the same host is reused rather than reopened, even if
            // the camera port changed.
            if (_tunelDoVideo.PortaLocal > 0 &&
                string.Equals(_tunelDoVideo.IpDestino, uriCamera.Host, StringComparison.OrdinalIgnoreCase))
            {
                // Only the path and query are carried over. The host and port come from the local
                // tunnel.
                return _tunelDoVideo.UrlLocal(uriCamera.PathAndQuery);
            }

            var portaLocal = await _tunelDoVideo
                .IniciarAsync(uriCamera.Host, porta, ipLocalDoAdaptador, cancellationToken)
                .ConfigureAwait(false);
            if (portaLocal <= 0)
                return string.Empty;

            var urlLocal = _tunelDoVideo.UrlLocal(uriCamera.PathAndQuery);
            OblaVoLog.Info(
                "Camera",
                "Tunel local do video aberto: " + urlLocal + " -> " + uriCamera.Host + ":" +
                porta.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " pela placa " + ipLocalDoAdaptador);
            return urlLocal;
        }
        catch (Exception erro)
        {
            OblaVoLog.Error("Camera", "Nao consegui abrir o tunel local do video: " + erro.Message, erro);
            return string.Empty;
        }
    }

    /// <summary>
    /// The state is swapped under the lock, but the event is raised outside it, so a slow handler
    /// does not block readers of `Estado`. Handlers run on the background thread.
    /// </summary>
    private void Publicar(EstadoCameraAssistente estado)
    {
        lock (_trava)
            _estado = estado;

        try
        {
            EstadoMudou?.Invoke(this, estado);
        }
        catch
        {
            // Um ouvinte com defeito não pode derrubar o acompanhamento da câmera.
        }
    }
}
