/*
 * Routes camera control commands (zoom, photo, recording, exposure, PTP properties, diagnostics)
 * to one of several control services: G1, iCatch PTP/IP, or HTTP (Novatek or Yizhi). ConectarAsync
 * must run first, because it probes the camera in an order that depends on the model and sets
 * Backend, IpConectado and Conectado. Every command method then switches on Backend. When a
 * command fails, the router first checks whether the error looks like a lost connection; if so, it
 * reconnects the same backend and retries once. Otherwise it probes the other backends once per
 * session and moves Backend to the first one that answers. Exposure on backends other than iCatch
 * uses a second PTP/IP channel opened on demand. Every service's messages go into one capped log
 * and the Mensagem event.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

namespace OblaVo.Desktop.Services
{
    public sealed class OblaVoCameraControlRouter : IAsyncDisposable
    {
        /// <summary>
        /// Set when an attempt to open the exposure channel starts. It is cleared on reconnect, on
        /// disconnect, or when an active recording blocks the attempt. Together with
        /// _exposicaoFalhouEm it enforces the 15-second wait before another try.
        /// </summary>
        private bool _canalDeExposicaoTentado;
        /// <summary>
        /// Set the first time DescobrirCaminhoAlternativoAsync runs and cleared only by
        /// DesconectarAsync, so the other backends are probed at most once per connection.
        /// </summary>
        private bool _caminhosAlternativosTestados;
        /// <summary>
        /// Main PTP/IP session; commands use it only while Backend is IcatchPtpIp.
        /// </summary>
        private readonly OblaVoCameraControlService _icatch = new();

        // Canal do controle de exposição: um segundo canal PTP/IP do MESMO protocolo (iCatch),
        // criado sob demanda para ajustar a exposição da câmera em funcionamento
        // sem derrubar a conexão de vídeo — a pré-visualização continua ao vivo.
        private readonly OblaVoCameraControlService _exposicaoPtp = new();
        // Marca a última tentativa falha de abrir o canal da luz; as perguntas repetidas
        // dentro de 15 segundos falham de imediato, sem nova tentativa de abertura.
        private DateTime _exposicaoFalhouEm = DateTime.MinValue;

        private readonly OblaVoCameraG1ControlService _g1 = new();
        private readonly OblaVoCameraHttpControlService _http = new();
        /// <summary>
        /// Shared log of every service's messages; Registrar keeps at most the newest 400 lines.
        /// </summary>
        private readonly List<string> _log = new();
        private string _ipLocalDoAdaptador = string.Empty;

        /// <summary>
        /// Empty until some backend connects. Reconnection, the exposure channel and alternative
        /// probing all read it and give up when it is blank.
        /// </summary>
        public string IpConectado { get; private set; } = string.Empty;
        /// <summary>
        /// Filled by whichever backend connected: the firmware version for G1, a fixed label for
        /// iCatch, and the detection detail for HTTP.
        /// </summary>
        public string Identificacao { get; private set; } = string.Empty;

        public OblaVoCameraControlRouter()
        {
            // All four services feed Registrar, so the main session, the exposure channel, G1 and
            // HTTP share one log and one Mensagem stream.
            _icatch.Mensagem += (_, linha) => Registrar(linha);
            _exposicaoPtp.Mensagem += (_, linha) => Registrar(linha);
            _g1.Mensagem += (_, linha) => Registrar(linha);
            _http.Mensagem += (_, linha) => Registrar(linha);
        }

        public event EventHandler<string>? Mensagem;
        /// <summary>
        /// Exposes the live list rather than a snapshot, so it changes as Registrar adds and trims
        /// lines.
        /// </summary>
        public IReadOnlyList<string> Log => _log;
        public bool Conectado { get; private set; }
        // IP do adaptador da rede (DHCP/USB NCM) usado para alcançar a câmera:
        // os canais de controle ligam por este endereço.
        public string IpLocalDoAdaptador
        {
            get => _ipLocalDoAdaptador;
            set
            {
                // A null value becomes empty and whitespace is trimmed. Only the HTTP service is
                // told immediately; G1 and both PTP/IP sessions receive the address as an argument
                // on their next connect.
                _ipLocalDoAdaptador = (value ?? string.Empty).Trim();
                _http.DefinirIpLocal(_ipLocalDoAdaptador);
            }
        }
        /// <summary>
        /// Newest log line, or empty when nothing has been logged yet.
        /// </summary>
        public string UltimaResposta => _log.Count == 0 ? string.Empty : _log[^1];
        public BackendCameraOblaVo Backend { get; private set; } = BackendCameraOblaVo.Desconhecido;

        public string BackendDescricao => Backend switch
        {
            BackendCameraOblaVo.G1 => "controle G1 (dentalPRO)",
            BackendCameraOblaVo.IcatchPtpIp => "iCatch PTP/IP",
            BackendCameraOblaVo.NovatekHttp => "Novatek HTTP",
            BackendCameraOblaVo.YizhiHttp => "Yizhi HTTP",
            _ => "sem controle"
        };

        /// <summary>
        /// Null when no backend is active or when the active service has not yet read the state.
        /// </summary>
        public bool? Gravando => Backend switch
        {
            BackendCameraOblaVo.G1 => _g1.Gravando,
            BackendCameraOblaVo.IcatchPtpIp => _icatch.GravandoDetectado,
            BackendCameraOblaVo.NovatekHttp or BackendCameraOblaVo.YizhiHttp => _http.Gravando,
            _ => null
        };

        /// <summary>
        /// Only G1 reports a zoom factor; every other backend yields null.
        /// </summary>
        public double? FatorZoom => Backend == BackendCameraOblaVo.G1 ? _g1.FatorZoom : null;

        /// <summary>
        /// Matches the cases ZoomNoCaminhoAtualAsync handles. Novatek is left out, and a zoom
        /// request there throws and then goes through alternative probing.
        /// </summary>
        public bool SuportaZoom => Backend is
            BackendCameraOblaVo.G1 or BackendCameraOblaVo.IcatchPtpIp or BackendCameraOblaVo.YizhiHttp;

        /// <summary>
        /// Any detected backend counts, because FotoNoCaminhoAtualAsync sends everything other than
        /// iCatch and G1 to the HTTP service.
        /// </summary>
        public bool SuportaFoto => Backend != BackendCameraOblaVo.Desconhecido;

        public bool SuportaGravacao => Backend != BackendCameraOblaVo.Desconhecido;

        // Funções PTP/IP expostas pela própria câmera (exposição, balanço de branco, zoom de
        // fabricante etc.): só o iCatch as oferece.
        public bool SuportaFuncoesPtp => Backend == BackendCameraOblaVo.IcatchPtpIp;

        /// <summary>
        /// True for every detected backend, because backends other than iCatch can fall back to the
        /// separate PTP/IP exposure channel.
        /// </summary>
        public bool SuportaExposicao => Backend != BackendCameraOblaVo.Desconhecido;

        // Exposição atual: do iCatch, do caminho HTTP do Yizhi quando ele a informa,
        // ou do canal PTP/IP de controle da luz.
        public int? ExposicaoAtual => Backend switch
        {
            BackendCameraOblaVo.IcatchPtpIp => _icatch.ExposicaoAtual,
            BackendCameraOblaVo.YizhiHttp when _http.ExposicaoAtual is not null => _http.ExposicaoAtual,
            _ => _exposicaoPtp.ExposicaoAtual
        };

        /// <summary>
        /// Hint text for the exposure control, chosen by backend. G1 and Novatek share the default
        /// message about the PTP/IP channel.
        /// </summary>
        public string AvisoExposicao => Backend switch
        {
            BackendCameraOblaVo.IcatchPtpIp => "Luz da camera: um passo por toque (negativo escurece, positivo clareia).",
            BackendCameraOblaVo.YizhiHttp => "Luz da POV: o programa le a lista de EV da propria camera e escolhe a opcao vizinha (comando candidato do aplicativo do fabricante).",
            _ => "Luz da camera: o ajuste vai pelo canal de controle iCatch (PTP/IP 15740); se a camera nao responder, o log mostra o que ela disse."
        };

        /// <summary>
        /// Disconnects first, even when ip is then rejected, so no state from the previous session
        /// survives. DENTALPRO tries G1 then iCatch and never HTTP. Any other model tries iCatch,
        /// then HTTP detection, then G1. Returns false when nothing answered.
        /// </summary>
        public async Task<bool> ConectarAsync(string modelo, string ip, CancellationToken cancellationToken = default)
        {
            await DesconectarAsync().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(ip)) throw new ArgumentException("Informe o IP da camera.", nameof(ip));

            // The model comparison trims and ignores case, so " dentalpro " also selects the
            // G1-first order.
            if (string.Equals((modelo ?? string.Empty).Trim(), "DENTALPRO", StringComparison.OrdinalIgnoreCase))
            {
                // O modelo selecionado define a ordem: primeiro o controle G1, depois o PTP/IP.
                if (await TentarG1Async(ip, cancellationToken).ConfigureAwait(false)) return true;
                Registrar("o controle G1 nao respondeu; tentando o PTP/IP como alternativa");
                if (await TentarIcatchAsync(ip, cancellationToken).ConfigureAwait(false)) return true;
                return false;
            }
            else
            {
                if (await TentarIcatchAsync(ip, cancellationToken).ConfigureAwait(false)) return true;
            }

            // Reached only for models other than DENTALPRO, after the iCatch attempt has failed.
            var http = await _http.DetectarAsync(ip, cancellationToken).ConfigureAwait(false);
            if (http != BackendCameraOblaVo.Desconhecido)
            {
                Backend = http;
                Conectado = true;
                IpConectado = ip;
                Identificacao = _http.Detalhe;
                Registrar($"controle pronto: {BackendDescricao} em {ip}");
                return true;
            }
            // G1 is the last resort for models other than DENTALPRO.
            if (await TentarG1Async(ip, cancellationToken).ConfigureAwait(false)) return true;
            return false;
        }

        /// <summary>
        /// Records the backend and IP before returning _g1.Conectado. Any exception, cancellation
        /// included, becomes a log line and false, so ConectarAsync moves on to its next candidate.
        /// </summary>
        private async Task<bool> TentarG1Async(string ip, CancellationToken cancellationToken)
        {
            try
            {
                await _g1.ConectarAsync(ip, cancellationToken, IpLocalDoAdaptador).ConfigureAwait(false);
                Backend = BackendCameraOblaVo.G1;
                Conectado = _g1.Conectado;
                IpConectado = ip;
                Identificacao = _g1.VersaoFirmware;
                Registrar($"controle pronto: {BackendDescricao} em {ip}");
                return Conectado;
            }
            catch (Exception excecao)
            {
                Registrar($"controle G1 em {ip} nao respondeu: {excecao.Message}");
                return false;
            }
        }

        private async Task<bool> TentarIcatchAsync(string ip, CancellationToken cancellationToken)
        {
            // The port probe comes first, so a closed 15740 is logged and skipped without starting
            // a PTP/IP session.
            if (!await OblaVoCameraHttpControlService.PortaPtpIpAbertaAsync(ip, IpLocalDoAdaptador, cancellationToken).ConfigureAwait(false))
            {
                Registrar($"porta PTP/IP (15740) fechada em {ip}");
                return false;
            }

            try
            {
                // 15740 is the standard PTP/IP port, the same one the port probe checked.
                await _icatch.ConectarAsync(ip, 15740, cancellationToken, IpLocalDoAdaptador).ConfigureAwait(false);
                Backend = BackendCameraOblaVo.IcatchPtpIp;
                Conectado = _icatch.Conectado;
                IpConectado = ip;
                Identificacao = "iCatch PTP/IP";
                Registrar($"controle pronto: {BackendDescricao} em {ip}");
                return Conectado;
            }
            catch (Exception excecao)
            {
                Registrar($"PTP/IP em {ip} nao completou a sessao: {excecao.Message}");
                return false;
            }
        }

        /// <summary>
        /// Recovery order: retry once after a successful reconnect of the same backend, otherwise
        /// probe the other backends. Example: on Novatek the step throws "Zoom nao disponivel",
        /// which is not a connection error. Probing then skips HTTP, tries G1 and retries if G1
        /// answers. When the caller's token is cancelled, the exception passes through untouched.
        /// </summary>
        public async Task AjustarZoomAsync(int passo, CancellationToken cancellationToken = default)
        {
            try
            {
                await ZoomNoCaminhoAtualAsync(passo, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception excecao) when (!cancellationToken.IsCancellationRequested)
            {
                // Caso já visto em campo: a câmera fecha a sessão (só um cliente por vez) e o
                // internal error nasce dela em todo comando seguinte dentro do mesmo passo.
                // Reconecta na mesma marca e repete o comando uma única vez.
                if (PareceFalhaDeConexao(excecao) && await ReconectarCaminhoAtualAsync(cancellationToken).ConfigureAwait(false))
                {
                    // If this single retry fails, the exception goes straight to the caller and no
                    // alternative probing follows.
                    await ZoomNoCaminhoAtualAsync(passo, cancellationToken).ConfigureAwait(false);
                    return;
                }

                // The lambda captures passo so that the alternative path repeats the same step.
                await RepetirComOutroCaminhoAsync("zoom", excecao, token => ZoomNoCaminhoAtualAsync(passo, token), cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sends one zoom step to the active backend. Novatek and unknown backends throw, and
        /// callers treat that as a reason to look for another path.
        /// </summary>
        private async Task ZoomNoCaminhoAtualAsync(int passo, CancellationToken cancellationToken)
        {
            switch (Backend)
            {
                case BackendCameraOblaVo.G1:
                    await _g1.ZoomAsync(passo, cancellationToken).ConfigureAwait(false);
                    return;
                case BackendCameraOblaVo.IcatchPtpIp:
                    // Tries the manufacturer zoom first; any exception from it is logged and the
                    // same step is sent as digital zoom instead.
                    try { await _icatch.AjustarZoomFabricanteAsync(passo, cancellationToken).ConfigureAwait(false); }
                    catch (Exception excecao)
                    {
                        Registrar($"zoom de fabricante recusado ({excecao.Message}); usando o zoom digital");
                        await _icatch.AjustarZoomAsync(passo, cancellationToken).ConfigureAwait(false);
                    }
                    return;
                case BackendCameraOblaVo.YizhiHttp:
                    await _http.ZoomAsync(passo, cancellationToken).ConfigureAwait(false);
                    return;
                default:
                    throw new InvalidOperationException($"Zoom nao disponivel nesta camera (backend {BackendDescricao}).");
            }
        }

        /// <summary>
        /// Same recovery chain as AjustarZoomAsync: reconnect and retry once, otherwise look for an
        /// alternative path.
        /// </summary>
        public async Task FotoAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                await FotoNoCaminhoAtualAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception excecao) when (!cancellationToken.IsCancellationRequested)
            {
                if (PareceFalhaDeConexao(excecao) && await ReconectarCaminhoAtualAsync(cancellationToken).ConfigureAwait(false))
                {
                    await FotoNoCaminhoAtualAsync(cancellationToken).ConfigureAwait(false);
                    return;
                }

                await RepetirComOutroCaminhoAsync("foto", excecao, FotoNoCaminhoAtualAsync, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task FotoNoCaminhoAtualAsync(CancellationToken cancellationToken)
        {
            switch (Backend)
            {
                case BackendCameraOblaVo.IcatchPtpIp:
                    await _icatch.FotoAsync(cancellationToken).ConfigureAwait(false);
                    return;
                case BackendCameraOblaVo.G1:
                    await _g1.FotoAsync(cancellationToken).ConfigureAwait(false);
                    return;
                default:
                    // Covers Novatek, Yizhi and also Desconhecido; the HTTP service handles or
                    // rejects the request itself.
                    await _http.FotoAsync(cancellationToken).ConfigureAwait(false);
                    return;
            }
        }

        /// <summary>
        /// Same recovery chain as the other commands. Because each step reads the state before
        /// toggling, the retry after reconnecting acts on the camera's current recording state.
        /// </summary>
        public async Task AlternarGravacaoAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                await GravacaoNoCaminhoAtualAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception excecao) when (!cancellationToken.IsCancellationRequested)
            {
                if (PareceFalhaDeConexao(excecao) && await ReconectarCaminhoAtualAsync(cancellationToken).ConfigureAwait(false))
                {
                    await GravacaoNoCaminhoAtualAsync(cancellationToken).ConfigureAwait(false);
                    return;
                }

                await RepetirComOutroCaminhoAsync("gravar/parar", excecao, GravacaoNoCaminhoAtualAsync, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task GravacaoNoCaminhoAtualAsync(CancellationToken cancellationToken)
        {
            switch (Backend)
            {
                case BackendCameraOblaVo.IcatchPtpIp:
                    // Lê o estado real antes de alternar.
                    await _icatch.AtualizarGravacaoAsync(cancellationToken, silencioso: false).ConfigureAwait(false);
                    // An unknown state (null) is treated as not recording, so the toggle starts a
                    // recording.
                    await _icatch.DefinirGravacaoAsync(!(_icatch.GravandoDetectado ?? false), cancellationToken).ConfigureAwait(false);
                    return;
                case BackendCameraOblaVo.G1:
                    // Lê o estado real antes de alternar: iniciar gravação
                    // com ela já em curso só manteria a gravação, nunca pararia.
                    await _g1.AtualizarEstadoAsync(cancellationToken, silencioso: false).ConfigureAwait(false);
                    await _g1.DefinirGravacaoAsync(!(_g1.Gravando ?? false), cancellationToken).ConfigureAwait(false);
                    return;
                default:
                    // The HTTP service performs the toggle itself, with no state read here.
                    await _http.AlternarGravacaoAsync(cancellationToken).ConfigureAwait(false);
                    return;
            }
        }

        /// <summary>
        /// Walks the InnerException chain from the outer exception inward and stops at the first
        /// link that decides the result. Cancellation returns false. Socket, IO and disposed-object
        /// errors return true. Otherwise certain Portuguese or English substrings decide. Example:
        /// an InvalidOperationException wrapping an IOException gives true at the second link;
        /// "Connection refused" gives true through "connection".
        /// </summary>
        internal static bool PareceFalhaDeConexao(Exception excecao)
        {
            for (Exception? corrente = excecao; corrente is not null; corrente = corrente.InnerException)
            {
                // A cancellation found before any socket error wins, so a cancelled operation
                // never triggers a reconnect.
                if (corrente is OperationCanceledException) return false;
                if (corrente is SocketException or IOException or ObjectDisposedException) return true;
                var mensagem = corrente.Message ?? string.Empty;
                if (mensagem.Contains("nao esta conectado", StringComparison.OrdinalIgnoreCase)
                    || mensagem.Contains("não está conectado", StringComparison.OrdinalIgnoreCase)
                    || mensagem.Contains("host inacess", StringComparison.OrdinalIgnoreCase)
                    || mensagem.Contains("conexao", StringComparison.OrdinalIgnoreCase)
                    || mensagem.Contains("conexão", StringComparison.OrdinalIgnoreCase)
                    || mensagem.Contains("connection", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reconnects only iCatch and G1. The HTTP and unknown backends fall through to false,
        /// which sends the caller to alternative probing. Exceptions are logged and also end in
        /// false.
        /// </summary>
        private async Task<bool> ReconectarCaminhoAtualAsync(CancellationToken cancellationToken)
        {
            string ip = IpConectado;
            if (string.IsNullOrWhiteSpace(ip)) return false;

            try
            {
                switch (Backend)
                {
                    case BackendCameraOblaVo.IcatchPtpIp:
                        // Clears the exposure-channel flag so the light control may try to open
                        // its channel again after the reconnect.
                        _canalDeExposicaoTentado = false;
                        await _icatch.ConectarAsync(ip, 15740, cancellationToken, IpLocalDoAdaptador).ConfigureAwait(false);
                        if (_icatch.Conectado)
                        {
                            Conectado = true;
                            Registrar($"controle reconectado em {ip} (PTP/IP)");
                            return true;
                        }
                        break;
                    case BackendCameraOblaVo.G1:
                        _canalDeExposicaoTentado = false;
                        await _g1.ConectarAsync(ip, cancellationToken, IpLocalDoAdaptador).ConfigureAwait(false);
                        if (_g1.Conectado)
                        {
                            Conectado = true;
                            Registrar($"controle reconectado em {ip} (G1)");
                            return true;
                        }
                        break;
                }
            }
            catch (Exception excecao)
            {
                Registrar($"reconexao do controle: {excecao.Message}");
            }
            return false;
        }

        /// <summary>
        /// A marca atual deixou de controlar a câmera (aceita a conexão mas rejeita os
        /// comandos, ou vice-versa): reconecta o caminho que realmente responde e repete.
        /// Evita depender de o usuário acertar o caminho sozinho (dado de campo: câmera
        /// fechando a sessão PTP/IP e respondendo internal error aos comandos seguintes).
        /// </summary>
        private async Task RepetirComOutroCaminhoAsync(
            string nome,
            Exception erroDoCaminhoAtual,
            Func<CancellationToken, Task> repetir,
            CancellationToken cancellationToken)
        {
            // Only a found alternative leads to a retry. If nothing else answers, the caller gets
            // an InvalidOperationException whose inner exception is the original error.
            Registrar($"{nome}: {BackendDescricao} nao aceitou ({erroDoCaminhoAtual.Message}). Testando os outros caminhos da camera...");
            BackendCameraOblaVo? outro = await DescobrirCaminhoAlternativoAsync(cancellationToken).ConfigureAwait(false);
            if (outro is null)
            {
                throw new InvalidOperationException(
                    $"{nome}: nenhum caminho desta camera aceitou o comando. Abra \"Avancado e log\" e envie o diagnostico da camera para o suporte.",
                    erroDoCaminhoAtual);
            }

            // Switches backend without changing IpConectado or Identificacao. The retry below runs
            // once, and its failure propagates.
            Backend = outro.Value;
            Conectado = true;
            Registrar($"{nome}: seguindo agora pelo caminho {BackendDescricao}");
            await repetir(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Procura os OUTROS caminhos de controle da mesma câmera: ela pode responder em mais
        /// de um protocolo ao mesmo tempo (PTP/IP e HTTP), e o log de campo mostrou que em
        /// modelo desconhecido a detecção fixa um caminho que pode não controlar a câmera.
        /// Só é feito uma vez por sessão, para não repetir as sondagens a cada botão.
        /// </summary>
        private async Task<BackendCameraOblaVo?> DescobrirCaminhoAlternativoAsync(CancellationToken cancellationToken)
        {
            // A second call in the same session returns null at once, so later failures go
            // straight to the "no path accepted" error.
            if (_caminhosAlternativosTestados) return null;
            _caminhosAlternativosTestados = true;

            string ip = IpConectado;
            if (string.IsNullOrWhiteSpace(ip)) return null;

            // HTTP is probed only when the active backend is not HTTP, and G1 only when it is not
            // G1. iCatch is never probed as an alternative.
            if (Backend != BackendCameraOblaVo.YizhiHttp && Backend != BackendCameraOblaVo.NovatekHttp)
            {
                try
                {
                    var http = await _http.DetectarAsync(ip, cancellationToken).ConfigureAwait(false);
                    if (http == BackendCameraOblaVo.YizhiHttp || http == BackendCameraOblaVo.NovatekHttp)
                    {
                        Registrar($"outro caminho respondeu: {(http == BackendCameraOblaVo.YizhiHttp ? "Yizhi HTTP" : "Novatek HTTP")}");
                        return http;
                    }
                    Registrar("os caminhos HTTP documentados nao responderam nesta camera");
                }
                catch (Exception excecao)
                {
                    Registrar($"caminhos HTTP: {excecao.Message}");
                }
            }

            if (Backend != BackendCameraOblaVo.G1)
            {
                try
                {
                    // If G1 connects, the caller switches Backend to it. Errors are only logged,
                    // so probing ends with null.
                    await _g1.ConectarAsync(ip, cancellationToken, IpLocalDoAdaptador).ConfigureAwait(false);
                    if (_g1.Conectado)
                    {
                        Registrar($"o controle G1 respondeu a esta camera (versao {_g1.VersaoFirmware})");
                        return BackendCameraOblaVo.G1;
                    }
                }
                catch (Exception excecao)
                {
                    Registrar($"controle G1: {excecao.Message}");
                }
            }
            return null;
        }

        public async Task AtualizarEstadoAsync(CancellationToken cancellationToken = default, bool silencioso = false)
        {
            try
            {
                // HTTP and unknown backends have no state poll here, so the call does nothing for
                // them.
                if (Backend == BackendCameraOblaVo.G1)
                    await _g1.AtualizarEstadoAsync(cancellationToken, silencioso).ConfigureAwait(false);
                else if (Backend == BackendCameraOblaVo.IcatchPtpIp)
                    await _icatch.AtualizarGravacaoAsync(cancellationToken, silencioso).ConfigureAwait(false);
            }
            // A failed silent poll reaches the caller, which then counts the control as lost.
            catch (Exception) when (!silencioso) { }
        }

        /// <summary>
        /// Property access goes only through the main iCatch session. The separate exposure channel
        /// is never used for it, even when it is open.
        /// </summary>
        public Task<byte[]> LerPropriedadeAsync(uint codigo, CancellationToken cancellationToken = default)
        {
            if (Backend != BackendCameraOblaVo.IcatchPtpIp)
                throw new InvalidOperationException($"Esta camera nao expoe funcoes PTP/IP ({BackendDescricao}).");
            return _icatch.LerPropriedadeAsync(codigo, cancellationToken);
        }

        public Task EscreverPropriedadeAsync(uint codigo, byte[] valor, CancellationToken cancellationToken = default)
        {
            if (Backend != BackendCameraOblaVo.IcatchPtpIp)
                throw new InvalidOperationException($"Esta camera nao expoe funcoes PTP/IP ({BackendDescricao}).");
            return _icatch.EscreverPropriedadeAsync(codigo, valor, cancellationToken);
        }

        /// <summary>
        /// Tries the paths in order: the main iCatch session, then the Yizhi HTTP path when the
        /// HTTP service supports it (a failure there is only logged), then the PTP/IP exposure
        /// channel. Errors from opening the channel propagate to the caller.
        /// </summary>
        public async Task<int?> AjustarExposicaoAsync(int passo, CancellationToken cancellationToken = default)
        {
            if (Backend == BackendCameraOblaVo.IcatchPtpIp)
                return await _icatch.AjustarExposicaoAsync(passo, cancellationToken).ConfigureAwait(false);

            // When the backend is not iCatch, the HTTP path is tried whenever the HTTP service
            // reports support, whichever backend is active.
            if (_http.SuportaExposicaoHttp)
            {
                try
                {
                    return await _http.AjustarExposicaoAsync(passo, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception excecao)
                {
                    Registrar($"luz: caminho HTTP do Yizhi nao aceitou ({excecao.Message}); tentando o canal PTP/IP");
                }
            }

            await GarantirCanalDeExposicaoAsync(cancellationToken).ConfigureAwait(false);
            return await _exposicaoPtp.AjustarExposicaoAsync(passo, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Errors from the iCatch and HTTP reads propagate. Only the exposure-channel fallback at
        /// the end is protected. HTTP support ends the method only when it actually produced a
        /// value; otherwise the channel is tried.
        /// </summary>
        public async Task AtualizarExposicaoAsync(CancellationToken cancellationToken = default)
        {
            if (Backend == BackendCameraOblaVo.IcatchPtpIp)
            {
                await _icatch.AtualizarExposicaoAsync(cancellationToken).ConfigureAwait(false);
                return;
            }
            else if (_http.SuportaExposicaoHttp)
            {
                await _http.AtualizarExposicaoAsync(cancellationToken).ConfigureAwait(false);
                if (_http.ExposicaoAtual is not null) return;
            }

            try
            {
                await GarantirCanalDeExposicaoAsync(cancellationToken).ConfigureAwait(false);
                await _exposicaoPtp.AtualizarExposicaoAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception excecao)
            {
                // A falha só vai para o log: se o canal da luz não abrir, a
                // pré-visualização segue normalmente.
                Registrar($"luz: nao consegui abrir o canal de controle iCatch ({excecao.Message})");
            }
        }

        /// <summary>
        /// Abre o canal PTP/IP de controle da exposição junto da conexão de controle
        /// principal. Não derruba nem toca a conexão de vídeo, então a pré-visualização
        /// segue ao vivo durante o ajuste. Não é aberto com gravação em andamento.
        /// </summary>
        private async Task GarantirCanalDeExposicaoAsync(CancellationToken cancellationToken)
        {
            // Reuses the channel only if it is still connected to the same camera IP, compared by
            // exact text. A different IP forces a new open.
            if (_exposicaoPtp.Conectado && string.Equals(_exposicaoPtp.IpConectado, IpConectado, StringComparison.Ordinal))
                return;

            // Câmera que já recusou a luz não recebe nova tentativa durante 15 segundos;
            // a nova pergunta falha de imediato, sem novo tempo de espera de abertura.
            if (_canalDeExposicaoTentado && !_exposicaoPtp.Conectado
                && DateTime.UtcNow - _exposicaoFalhouEm < TimeSpan.FromSeconds(15))
            {
                throw new InvalidOperationException("A camera nao respondeu no canal de controle iCatch (PTP/IP 15740), que e o caminho da luz. Veja em \"Avancado e log\" o que foi tentado.");
            }
            // Example: an open fails at time T, so a request at T+5s throws immediately, while one
            // at T+16s proceeds to a new attempt.
            _canalDeExposicaoTentado = true;

            // When no capture UI service is current, the recording lock is not checked and the
            // channel may open.
            var estado = DesktopComposition.CaptureUiServiceAtual?.CurrentState;
            if (estado is not null && estado.CaptureSettingsLocked)
            {
                // Clears the flag so that a refusal caused by recording does not start the
                // 15-second wait.
                _canalDeExposicaoTentado = false;
                throw new InvalidOperationException("Ha gravacao em andamento: a luz da camera nao e ajustada no meio do procedimento.");
            }

            Registrar("luz: abrindo o canal de controle iCatch (PTP/IP 15740) para ajustar a exposicao");
            try
            {
                // Opens only the extra channel. Backend, Conectado and the main session stay
                // untouched.
                await _exposicaoPtp.ConectarAsync(IpConectado, 15740, cancellationToken, IpLocalDoAdaptador).ConfigureAwait(false);
            }
            catch (Exception excecao)
            {
                // Stored in UTC to match the DateTime.UtcNow comparison in the wait check.
                _exposicaoFalhouEm = DateTime.UtcNow;
                throw new InvalidOperationException(
                    $"Nao consegui abrir o canal da luz da camera (PTP/IP 15740): {excecao.Message}",
                    excecao);
            }
        }

        /// <summary>
        /// Runs the backend's own diagnostic and then always refreshes the exposure reading. In the
        /// G1 case the reads run in sequence, and any failing read stops the rest and propagates.
        /// </summary>
        public async Task DiagnosticarAsync(CancellationToken cancellationToken = default)
        {
            switch (Backend)
            {
                case BackendCameraOblaVo.IcatchPtpIp:
                    await _icatch.DiagnosticarAsync(cancellationToken).ConfigureAwait(false);
                    break;
                case BackendCameraOblaVo.G1:
                    Registrar("--- diagnostico do controle G1 ---");
                    await _g1.LerComandoAsync(CameraG1Protocol.VersaoFirmware(),
                        "firmware", cancellationToken).ConfigureAwait(false);
                    await _g1.LerComandoAsync(CameraG1Protocol.VersaoProtocolo(),
                        "versao do protocolo", cancellationToken).ConfigureAwait(false);
                    await _g1.LerComandoAsync(CameraG1Protocol.Estado(),
                        "estado", cancellationToken).ConfigureAwait(false);
                    await _g1.LerComandoAsync(CameraG1Protocol.FatorDeZoom(),
                        "fator de zoom", cancellationToken).ConfigureAwait(false);
                    await _g1.LerEspacoDoCartaoAsync(cancellationToken).ConfigureAwait(false);
                    break;
                default:
                    Registrar($"--- diagnostico {BackendDescricao} ---");
                    Registrar("esta camera responde por HTTP; o log acima mostra o que ela aceitou");
                    break;
            }

            // Runs for every backend, so the diagnostic log also shows what the exposure path
            // answered.
            await AtualizarExposicaoAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Clears both per-session flags, so the next connection may probe alternatives and open
        /// the exposure channel again. Each service's disconnect error is swallowed so the others
        /// still run. The HTTP service is not called here, and the log is kept.
        /// </summary>
        public async Task DesconectarAsync()
        {
            _caminhosAlternativosTestados = false;
            _canalDeExposicaoTentado = false;
            try { await _exposicaoPtp.DesconectarAsync().ConfigureAwait(false); } catch { }
            try { await _g1.DesconectarAsync().ConfigureAwait(false); } catch { }
            try { await _icatch.DesconectarAsync().ConfigureAwait(false); } catch { }
            Conectado = false;
            IpConectado = string.Empty;
            Identificacao = string.Empty;
            Backend = BackendCameraOblaVo.Desconhecido;
        }

        /// <summary>
        /// Disconnects first, so the sessions are closed before the exposure channel and the HTTP
        /// service are disposed.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await DesconectarAsync().ConfigureAwait(false);
            await _exposicaoPtp.DisposeAsync().ConfigureAwait(false);
            _http.Dispose();
        }

        /// <summary>
        /// Appends, then trims to the newest 400 lines; with 401 lines the oldest one is removed.
        /// The line goes to the application log under "Camera", and Mensagem is raised
        /// synchronously on the calling thread.
        /// </summary>
        private void Registrar(string linha)
        {
            _log.Add(linha);
            if (_log.Count > 400) _log.RemoveRange(0, _log.Count - 400);
            OblaVoLog.Info("Camera", $"Controle: {linha}");
            Mensagem?.Invoke(this, linha);
        }
    }
}
