using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Controle por HTTP simples, para as câmeras que o app oficial controla por chamadas "GET".
/// Antes de mexer na exposição, o programa lê o mapa de parâmetros da própria câmera (/app/getparamitems):
/// os valores disponíveis variam de firmware para firmware, e o programa nunca chuta valor. Quando a câmera
/// não informa uma lista reconhecida, ou o comando ainda não foi confirmado (como o zoom), ele avisa no log
/// e desiste.
/// </summary>
public sealed class OblaVoCameraHttpControlService : IDisposable
{
    static readonly TimeSpan PausaEntreAssinaturas = TimeSpan.FromMilliseconds(300);
    public event EventHandler<string>? Mensagem;
    private readonly List<string> _log = [];
    private string _mapaDeParametros = string.Empty;
    private HttpClient _http;

    /// <summary>
    /// A null timeout means 4 seconds.
    /// </summary>
    public OblaVoCameraHttpControlService(TimeSpan? tempoLimite = null) => _http = CriarClienteHttp(null, tempoLimite ?? TimeSpan.FromSeconds(4));

    public IReadOnlyList<string> Log => _log;
    public BackendCameraOblaVo Backend { get; private set; }
    public string Detalhe { get; private set; } = string.Empty;
    public string Ip { get; private set; } = string.Empty;
    /// <summary>rtsp que a própria câmera informa na Yizhi ("/app/getmediainfo"). Informativo, não é usado para conectar.</summary>
    public string UrlRtspInformada { get; private set; } = string.Empty;
    public bool? Gravando { get; private set; }
    /// <summary>Passo de exposição atual que a câmera informou (índice na lista da própria câmera); null = não sabe.</summary>
    public int? ExposicaoAtual { get; private set; }
    /// <summary>Legenda lida da lista nativa da câmera (ex.: "EV +0.3"); vazia quando não sabe.</summary>
    public string EtiquetaExposicao { get; private set; } = string.Empty;

    /// <summary>
    /// Only the Yizhi path reports an EV list that can be written.
    /// </summary>
    public bool SuportaExposicaoHttp => Backend == BackendCameraOblaVo.YizhiHttp;

    public string AvisoExposicaoHttp => Backend switch
    {
        BackendCameraOblaVo.YizhiHttp => "Luz da POV: indice de EV lido da propria camera (/app/getparamitems).",
        BackendCameraOblaVo.NovatekHttp => "Luz da POV neste caminho: o aplicativo do fabricante usa cmd=2005&par=INDICE, mas a leitura das legendas EV nao foi identificada - nada e enviado para nao chutar valor.",
        _ => "Luz da POV: ajuste nao disponivel neste caminho.",
    };

    /// <summary>
    /// Tenta as assinaturas de identificação que o programa conhece, na ordem (Yizhi, depois Novatek).
    /// Se nenhuma responder, registra no log e devolve Desconhecido.
    /// </summary>
    public async Task<BackendCameraOblaVo> DetectarAsync(string ip, CancellationToken cancellationToken = default)
    {
        Ip = ip;
        Backend = BackendCameraOblaVo.Desconhecido;
        Detalhe = string.Empty;
        // Cleared so that a map from a previously detected camera is never reused for a new
        // address.
        _mapaDeParametros = string.Empty;

        if (await TentarYizhiAsync(ip, cancellationToken).ConfigureAwait(false))
        {
            Backend = BackendCameraOblaVo.YizhiHttp;
            return Backend;
        }

        // pausa curta entre uma assinatura e outra: sondagens encadeadas sem pausa podem travar câmeras pequenas
        await Task.Delay(PausaEntreAssinaturas, cancellationToken).ConfigureAwait(false);

        if (await TentarNovatekAsync(ip, cancellationToken).ConfigureAwait(false))
        {
            Backend = BackendCameraOblaVo.NovatekHttp;
            return Backend;
        }

        Registrar($"nenhum backend HTTP conhecido respondeu em {ip} (tambem vou conferir o PTP/IP)");
        return Backend;
    }

    private async Task<bool> TentarYizhiAsync(string ip, CancellationToken cancellationToken)
    {
        // 1) o mapa de parâmetros da própria câmera (lista de EVs, proporções, qualidades...)
        try
        {
            var mapa = await _http.GetAsync($"http://{ip}/app/getparamitems?param=all", cancellationToken).ConfigureAwait(false);
            if (mapa.IsSuccessStatusCode)
            {
                var corpo = await mapa.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                // Counts as a parameter map only if the body starts with '{' after leading
                // whitespace and is longer than 8 characters. A bare "{}" or a short error object
                // falls through to the getmediainfo probe.
                if (corpo.TrimStart().StartsWith('{') && corpo.Length > 8)
                {
                    _mapaDeParametros = corpo;
                    Detalhe = "Yizhi HTTP (mapa de parametros em /app/getparamitems)";
                    Registrar($"backend identificado: Yizhi HTTP (mapa de parametros, {corpo.Length.ToString(CultureInfo.InvariantCulture)} bytes)");
                    return true;
                }
                Registrar("Yizhi: /app/getparamitems respondeu, mas sem JSON de parametros");
            }
            else
            {
                Registrar($"Yizhi: /app/getparamitems respondeu HTTP {(int)mapa.StatusCode}");
            }
        }
        catch (Exception ex)
        {
            Registrar($"Yizhi: /app/getparamitems sem resposta ({ex.GetType().Name})");
        }

        // 2) fallback: getmediainfo, que informa o rtsp
        try
        {
            var response = await _http.GetAsync($"http://{ip}/app/getmediainfo", cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                Registrar($"Yizhi: /app/getmediainfo respondeu HTTP {(int)response.StatusCode}");
                return false;
            }
            var texto = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var rtsp = ExtrairRtsp(texto);
            if (rtsp.Length == 0)
            {
                Registrar("Yizhi: respondeu, mas sem campo rtsp no JSON");
                return false;
            }
            UrlRtspInformada = rtsp;
            Detalhe = $"Yizhi HTTP (rtsp informado: {rtsp})";
            Registrar($"backend identificado: Yizhi HTTP - rtsp {rtsp}");
            return true;
        }
        catch (Exception ex)
        {
            Registrar($"Yizhi: /app/getmediainfo sem resposta ({ex.GetType().Name})");
            return false;
        }
    }

    private async Task<bool> TentarNovatekAsync(string ip, CancellationToken cancellationToken)
    {
        // assinatura: GET /?custom=1&cmd=3015 devolve um XML com File, Folder ou Function
        try
        {
            var response = await _http.GetAsync($"http://{ip}/?custom=1&cmd=3015", cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                Registrar($"Novatek: cmd=3015 respondeu HTTP {(int)response.StatusCode}");
                return false;
            }
            var corpo = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // Any one of the three words, case-insensitive, is enough to accept the reply as the
            // Novatek listing.
            if (corpo.IndexOf("File", StringComparison.OrdinalIgnoreCase) < 0 &&
                corpo.IndexOf("Folder", StringComparison.OrdinalIgnoreCase) < 0 &&
                corpo.IndexOf("Function", StringComparison.OrdinalIgnoreCase) < 0)
            {
                Registrar("Novatek: respondeu, mas sem File/Folder no XML");
                return false;
            }
            Detalhe = "Novatek HTTP (XML de lista em cmd=3015)";
            Registrar("backend identificado: Novatek HTTP");
            return true;
        }
        catch (Exception ex)
        {
            Registrar($"Novatek: sem resposta ({ex.GetType().Name})");
            return false;
        }
    }

    /// <summary>Câmeras com TCP preso (porta 15740 aceita mas não fala PTP) engasgam: o programa confere só se a porta SE ABRE antes de qualquer trânsito.</summary>
    public static async Task<bool> PortaPtpIpAbertaAsync(string ip, CancellationToken cancellationToken = default) => await PortaPtpIpAbertaAsync(ip, null, cancellationToken).ConfigureAwait(false);

    public static async Task<bool> PortaPtpIpAbertaAsync(string ip, string? ipLocal, CancellationToken cancellationToken = default)
    {
        try
        {
            // Only IPv4 is used. An unparsable ip makes IPAddress.Parse throw, and that is
            // reported as "closed".
            using var cliente = new TcpClient(AddressFamily.InterNetwork);
            if (!string.IsNullOrWhiteSpace(ipLocal) && IPAddress.TryParse(ipLocal, out var endereco))
                cliente.Client.Bind(new IPEndPoint(endereco, 0));

            using var limite = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Linked to the caller's token with its own 3-second cap, so a silent host cannot hold
            // the probe longer than that.
            limite.CancelAfter(TimeSpan.FromSeconds(3));
            // Only the TCP connection is opened, and no PTP/IP bytes are written. The socket is
            // closed on return.
            await cliente.ConnectAsync(new IPEndPoint(IPAddress.Parse(ip), 15740), limite.Token).ConfigureAwait(false);
            return true;
        }
        catch (Exception)
        {
            // Every failure, including cancellation, is reported as "not open".
            return false;
        }
    }

    public async Task FotoAsync(CancellationToken cancellationToken = default)
    {
        switch (Backend)
        {
            case BackendCameraOblaVo.YizhiHttp:
                await EnviarAsync("/app/snapshot", "foto", cancellationToken).ConfigureAwait(false);
                break;
            case BackendCameraOblaVo.NovatekHttp:
                await EnviarAsync("/?custom=1&cmd=1001", "foto", cancellationToken).ConfigureAwait(false);
                break;
            default:
                throw new InvalidOperationException("Nao sei mandar foto para esta camera (backend nao identificado).");
        }
    }

    public async Task AlternarGravacaoAsync(CancellationToken cancellationToken = default)
    {
        // A null state (never read or never confirmed) is treated as "not recording", so the first
        // toggle always sends the start command.
        var gravando = Gravando != true;
        switch (Backend)
        {
            case BackendCameraOblaVo.YizhiHttp:
                await EnviarAsync(gravando ? "/app/enterrecorder" : "/app/exitrecorder", gravando ? "gravar" : "parar", cancellationToken).ConfigureAwait(false);
                break;
            case BackendCameraOblaVo.NovatekHttp:
                await EnviarAsync("/?custom=1&cmd=2001&par=" + (gravando ? "1" : "0"), gravando ? "gravar" : "parar", cancellationToken).ConfigureAwait(false);
                break;
            default:
                throw new InvalidOperationException("Nao sei gravar nesta camera (backend nao identificado).");
        }
        // The state is flipped locally before any confirmation. EnviarAsync throws on an HTTP
        // error, on no response and on cancellation, so this runs only if the camera accepted.
        // For Yizhi the reread below can overwrite it; for Novatek it stays as set here.
        Gravando = gravando;
        Registrar("gravacao na camera: " + (gravando ? "iniciada" : "parada"));
        await ConfirmarGravacaoAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Lê o estado de gravação na própria câmera (/app/getparamvalue?param=rec). Vale só para a Yizhi;
    /// nas outras, o estado segue o que o comando respondeu.
    /// </summary>
    public async Task ConfirmarGravacaoAsync(CancellationToken cancellationToken = default)
    {
        if (Backend != BackendCameraOblaVo.YizhiHttp) return;
        try
        {
            var bruto = await LerTextoAsync("/app/getparamvalue?param=rec", cancellationToken).ConfigureAwait(false);
            // An empty read has already been logged by LerTextoAsync and leaves Gravando
            // unchanged.
            if (bruto.Length == 0) return;
            var valor = ExtrairValorSimples(bruto);
            if (valor.Length == 0)
            {
                Registrar("gravacao: a camera nao informou o valor de rec (\"" + Resumir(bruto, 80) + "\")");
                return;
            }
            // The accepted words are lowercase because ExtrairValorSimples lowercases what it
            // returns. Any other non-empty value counts as stopped.
            var gravandoDeFato = valor == "1" || valor == "true" || valor == "recording" || valor == "on";
            Gravando = gravandoDeFato;
            Registrar("gravacao confirmada pela camera: " + (gravandoDeFato ? "gravando" : "parada") + " (rec=" + valor + ")");
        }
        catch (Exception ex)
        {
            Registrar("gravacao: nao consegui confirmar o estado na camera (" + ex.GetType().Name + ")");
        }
    }

    /// <summary>
    /// Zoom da POV: o app oficial usa GET /app/zoom?param=N, mas o significado de N não está documentado.
    /// O programa registra no log e NÃO manda nada.
    /// </summary>
    public Task ZoomAsync(int passo, CancellationToken cancellationToken = default)
    {
        Registrar("zoom da POV: comando ainda NAO confirmado (o aplicativo do fabricante usa /app/zoom?param=N, mas o valor de N nao esta documentado). Nada foi enviado.");
        // Always throws, so no request is ever built from passo.
        throw new InvalidOperationException("Zoom da POV ainda nao confirmado: o programa nao manda um valor de N desconhecido. Use o zoom do proprio aparelho; o valor de N precisa ser medido em ensaio controlado.");
    }

    /// <summary>Lê onde a exposição está de verdade na câmera; "luz" não é uma lista de valores, é um nó de EV.</summary>
    public async Task AtualizarExposicaoAsync(CancellationToken cancellationToken = default)
    {
        if (Backend != BackendCameraOblaVo.YizhiHttp)
        {
            ExposicaoAtual = null;
            EtiquetaExposicao = string.Empty;
            Registrar("luz: " + AvisoExposicaoHttp);
            return;
        }
        var estado = await LerExposicaoAsync(cancellationToken).ConfigureAwait(false);
        if (estado is null)
        {
            ExposicaoAtual = null;
            EtiquetaExposicao = string.Empty;
            Registrar("luz: a camera nao informou a lista de EV (nada sera enviado)");
            return;
        }
        ExposicaoAtual = estado.Indice;
        EtiquetaExposicao = estado.Etiqueta;
        Registrar($"luz da camera: indice {estado.Indice.ToString(CultureInfo.InvariantCulture)} ({(estado.Etiqueta.Length > 0 ? estado.Etiqueta : "sem etiqueta")}), {estado.Opcoes.Count.ToString(CultureInfo.InvariantCulture)} opcoes informadas pela camera");
    }

    /// <summary>
    /// "Luz da POV" só é escrevível quando a câmera informa a lista de opções do próprio nó de EV
    /// (YizhiHttp, vindo de /app/getparamitems). Anda uma posição na lista e confirma na câmera.
    /// </summary>
    public async Task<int?> AjustarExposicaoAsync(int passo, CancellationToken cancellationToken = default)
    {
        if (Backend != BackendCameraOblaVo.YizhiHttp)
            throw new InvalidOperationException(AvisoExposicaoHttp);

        var estado = await LerExposicaoAsync(cancellationToken).ConfigureAwait(false);
        if (estado is null || estado.Opcoes.Count < 2)
            throw new InvalidOperationException("A camera nao informou a lista de EV (/app/getparamitems): nada foi enviado, para nao escolher um valor no chute. Veja \"Avancado e log\" e envie o diagnostico para o suporte.");

        // qual opção corresponde ao que a própria câmera informou agora (não assume posição na lista)
        var posicao = -1;
        for (var i = 0; i < estado.Opcoes.Count; i++)
        {
            // Matches by the camera's own code, not by list position. Codes may be sparse or out
            // of order, such as 13 and 15.
            if (estado.Opcoes[i].Indice == estado.Indice) { posicao = i; break; }
        }
        // A current code that is absent from the list aborts before sending. Stepping from an
        // unknown position would pick a value blindly.
        if (posicao < 0)
            throw new InvalidOperationException($"A camera informou o EV {estado.Indice.ToString(CultureInfo.InvariantCulture)}, que nao esta na lista de opcoes dela: nada foi enviado.");

        // Only the sign of passo matters: any value >= 0, zero included, moves one position
        // forward, and a negative value moves one back. The result is clamped to the list. With 5
        // options at position 4 and passo 3, the result is still 4, so nothing is sent.
        var novaPosicao = Math.Clamp(posicao + (passo >= 0 ? 1 : -1), 0, estado.Opcoes.Count - 1);
        if (novaPosicao == posicao)
        {
            Registrar($"luz: a camera ja esta no limite da lista de EV ({estado.Etiqueta})");
            return estado.Indice;
        }
        var escolhida = estado.Opcoes[novaPosicao];
        // The value sent is the option's code, not its position in the list.
        await EnviarAsync("/app/setparamvalue?param=ev&value=" + escolhida.Indice.ToString(CultureInfo.InvariantCulture), "luz", cancellationToken).ConfigureAwait(false);

        // confirma na própria câmera o que mudou, em vez de só acreditar no "enviado": busca o mapa de novo
        var depois = await LerExposicaoAsync(cancellationToken).ConfigureAwait(false);
        // A null reread does not undo the send. The state then falls back to the option that was
        // just requested.
        if (depois is not null)
        {
            ExposicaoAtual = depois.Indice;
            EtiquetaExposicao = depois.Etiqueta;
            Registrar($"luz da camera confirmada: indice {depois.Indice.ToString(CultureInfo.InvariantCulture)} ({(depois.Etiqueta.Length > 0 ? depois.Etiqueta : "sem etiqueta")})");
            return depois.Indice;
        }
        ExposicaoAtual = escolhida.Indice;
        EtiquetaExposicao = escolhida.Etiqueta;
        return escolhida.Indice;
    }

    private async Task<EstadoDeExposicao?> LerExposicaoAsync(CancellationToken cancellationToken)
    {
        // o mapa de parâmetros vem da própria câmera e é relido a cada chamada, para refletir o EV atual
        _mapaDeParametros = await LerTextoAsync("/app/getparamitems?param=all", cancellationToken).ConfigureAwait(false);
        if (_mapaDeParametros.Length == 0)
            _mapaDeParametros = await LerTextoAsync("/app/getparamvalue?param=all", cancellationToken).ConfigureAwait(false);
        if (_mapaDeParametros.Length == 0) return null;

        var estado = InterpretarExposicao(_mapaDeParametros);
        if (estado is null)
            Registrar("luz: nao consegui ler a lista de EV da camera (\"" + Resumir(_mapaDeParametros, 200) + "\")");
        return estado;
    }

    /// <summary>
    /// Interpreta o mapa de parâmetros que a câmera entrega em "/app/getparamitems" procurando o nó de
    /// exposição (ev) e a lista de opções que ela própria informa. Nada é inventado: uma câmera que não
    /// se reconhece devolve null e o programa não escreve nem seleciona na câmera.
    /// </summary>
    public static EstadoDeExposicao? InterpretarExposicao(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        var blob = ExtrairBlobDeEv(json);
        if (blob.Length == 0) return null;

        var opcoes = LerListaDeOpcoes(blob);
        // Fewer than 2 options means there is nothing to step through, so this is treated as "not
        // recognised" and nothing will be written.
        if (opcoes.Count < 2) return null;

        var atual = LerValorAtual(blob);
        // When the blob has no readable current value, nothing is reported, so no position is
        // guessed.
        if (atual is null) return null;
        var indice = atual.Value;
        var etiqueta = opcoes.FirstOrDefault(o => o.Indice == indice)?.Etiqueta ?? string.Empty;
        return new EstadoDeExposicao(indice, etiqueta, opcoes);
    }

    /// <summary>
    /// Procura o nó "ev" (também "EV" ou "Ev") e devolve o valor dele: a lista ou o objeto inteiro, com
    /// colchetes/chaves equilibrados, ou então até 200 caracteres a partir do valor.
    /// </summary>
    private static string ExtrairBlobDeEv(string json)
    {
        // The keys are tried in this order with case-sensitive matching, and the first one that is
        // followed by a value returns.
        foreach (var chave in new[] { "\"ev\"", "\"EV\"", "\"Ev\"" })
        {
            var m = json.IndexOf(chave, StringComparison.Ordinal);
            if (m < 0) continue;
            var inicio = json.IndexOf(':', m + chave.Length);
            if (inicio < 0) continue;
            var abre = inicio + 1;
            while (abre < json.Length && char.IsWhiteSpace(json[abre])) abre++;
            if (abre >= json.Length) continue;

            if (json[abre] == '[' || json[abre] == '{')
            {
                var fecha = json[abre] == '{' ? '}' : ']';
                // localizar o fechamento equilibrado a partir do "abre"
                var profundidade = 0;
                for (var i = abre; i < json.Length; i++)
                {
                    if (json[i] == json[abre]) profundidade++;
                    else if (json[i] == fecha)
                    {
                        profundidade--;
                        if (profundidade == 0) return json[abre..(i + 1)];
                    }
                }
            }
            // A scalar value, or a bracket that never balances, yields a raw slice of at most 200
            // characters from the value onward.
            return json[abre..Math.Min(json.Length, abre + 200)];
        }
        return string.Empty;
    }

    private static List<OpcaoDeExposicao> LerListaDeOpcoes(string blob)
    {
        var opcoes = new List<OpcaoDeExposicao>();

        // 1) Se o blob tem uma lista explícita de opções ("options": [...]) ou "items": [...], usa dela.
        foreach (var chave in new[] { "\"options\"", "\"items\"", "\"list\"", "\"values\"", "\"menu\"", "\"enums\"", "\"array\"" })
        {
            var m = blob.IndexOf(chave, StringComparison.OrdinalIgnoreCase);
            if (m < 0) continue;
            var abre = blob.IndexOf('[', m + chave.Length);
            if (abre < 0) continue;
            var fecha = FecharDe(blob, abre, '[', ']');
            if (fecha <= abre) continue;
            // Lists under the known keys are tried in order, and the first with at least 2 entries
            // wins. A 1-entry result is kept but does not stop the search.
            opcoes = LerElementosDaLista(blob[(abre + 1)..fecha]);
            if (opcoes.Count >= 2) return opcoes;
        }

        // 2) Senão, se o blob em si é uma lista (ex.: ["0","1","2"] ou [{...},{...},...]), usa ela.
        if (opcoes.Count == 0 && blob.TrimStart().StartsWith('['))
        {
            var fechaTodo = FecharDe(blob, 0, '[', ']');
            if (fechaTodo > 0)
                opcoes = LerElementosDaLista(blob[1..fechaTodo]);
        }

        return opcoes;
    }

    private static List<OpcaoDeExposicao> LerElementosDaLista(string trecho)
    {
        var lista = new List<OpcaoDeExposicao>();
        // lista de objetos, ex.:
        //   [{"label":"EV +0.3","id":13}, { "label":"EV -0.3","id":15}, ...]
        if (trecho.Contains('{', StringComparison.Ordinal))
        {
            foreach (var bruto in SepararObjetos(trecho))
            {
                var etiqueta = LerTextoDeChaves(bruto, ["\"label\"", "\"name\"", "\"title\"", "\"desc\"", "\"text\"", "\"caption\""]);
                var codigo = LerInteiroDeChaves(bruto, ["\"id\"", "\"index\"", "\"value\"", "\"val\"", "\"key\"", "\"code\""]);
                // sem código: pode ser lista sem índices explícitos (segue a posição)
                if (codigo is null && etiqueta.Length > 0) codigo = lista.Count;
                if (codigo is not null) lista.Add(new OpcaoDeExposicao(codigo.Value, etiqueta));
            }
            return lista;
        }
        // lista de valores simples entre aspas ou números soltos: ["EV_0","EV_+0.3",...]. Posição = código.
        var posicao = 0;
        foreach (var item in trecho.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var valor = item.Trim().Trim('"').Trim();
            if (valor.Length == 0) continue;
            // A purely numeric item is its own code and anything else takes its position.
            // ["EV_0","EV_+0.3"] gives codes 0 and 1, while ["0","5"] gives 0 and 5. The position
            // counter still advances on numeric items.
            var codigo = int.TryParse(valor, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : posicao;
            lista.Add(new OpcaoDeExposicao(codigo, valor));
            posicao++;
        }
        return lista;
    }

    private static IEnumerable<string> SepararObjetos(string trecho)
    {
        var profundidade = 0;
        var inicio = -1;
        for (var i = 0; i < trecho.Length; i++)
        {
            if (trecho[i] == '{')
            {
                if (profundidade == 0) inicio = i;
                profundidade++;
            }
            else if (trecho[i] == '}')
            {
                profundidade--;
                if (profundidade == 0 && inicio >= 0)
                {
                    yield return trecho[inicio..(i + 1)];
                    inicio = -1;
                }
            }
        }
    }

    private static int? LerValorAtual(string blob)
    {
        var atual = LerInteiroDeChaves(SemListas(blob), ["\"value\"", "\"current\"", "\"index\"", "\"val\"", "\"selected\"", "\"sel\"", "\"now\""]);
        if (atual is not null) return atual;

        // 2) Senão, um número logo após o nó "ev".
        foreach (var chave in new[] { "\"ev\"" })
        {
            var m = blob.IndexOf(chave, StringComparison.OrdinalIgnoreCase);
            if (m < 0) continue;
            var inicio = blob.IndexOf(':', m + chave.Length);
            if (inicio < 0) continue;
            var abre = inicio + 1;
            while (abre < blob.Length && char.IsWhiteSpace(blob[abre])) abre++;
            var fim = abre;
            while (fim < blob.Length && (char.IsDigit(blob[fim]) || blob[fim] == '-')) fim++;
            // This fallback reads a bare number placed directly after "ev", for maps where ev is a
            // plain value rather than a node.
            if (fim > abre && int.TryParse(blob[abre..fim], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) return n;
        }
        return null;
    }

    private static string SemListas(string texto)
    {
        var sb = new StringBuilder();
        var profundidade = 0;
        foreach (var c in texto)
        {
            if (c == '[') profundidade++;
            else if (c == ']') { if (profundidade > 0) profundidade--; }
            else if (profundidade == 0) sb.Append(c);
        }
        return sb.ToString();
    }

    private static int? LerInteiroDeChaves(string texto, IReadOnlyList<string> chaves)
    {
        foreach (var chave in chaves)
        {
            var m = texto.IndexOf(chave, StringComparison.OrdinalIgnoreCase);
            if (m < 0) continue;
            var inicio = texto.IndexOf(':', m + chave.Length);
            if (inicio < 0) continue;
            var abre = inicio + 1;
            while (abre < texto.Length && (char.IsWhiteSpace(texto[abre]) || texto[abre] == '"')) abre++;
            var fim = abre;
            while (fim < texto.Length && (char.IsDigit(texto[fim]) || (fim == abre && texto[fim] == '-'))) fim++;
            if (fim > abre && int.TryParse(texto[abre..fim], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) return n;
        }
        return null;
    }

    private static string LerTextoDeChaves(string texto, IReadOnlyList<string> chaves)
    {
        foreach (var chave in chaves)
        {
            var m = texto.IndexOf(chave, StringComparison.OrdinalIgnoreCase);
            if (m < 0) continue;
            var inicio = texto.IndexOf(':', m + chave.Length);
            if (inicio < 0) continue;
            var abreAspas = texto.IndexOf('"', inicio + 1);
            if (abreAspas < 0) continue;
            var fechaAspas = texto.IndexOf('"', abreAspas + 1);
            // Takes the first quoted string after the colon, even if it lies beyond this key's own
            // value.
            if (fechaAspas > abreAspas) return texto[(abreAspas + 1)..fechaAspas].Trim();
        }
        return string.Empty;
    }

    private static int FecharDe(string texto, int abre, char abertura, char fechamento)
    {
        var profundidade = 0;
        for (var i = abre; i < texto.Length; i++)
        {
            if (texto[i] == abertura) profundidade++;
            else if (texto[i] == fechamento)
            {
                profundidade--;
                if (profundidade == 0) return i;
            }
        }
        return -1;
    }

    private async Task<string> LerTextoAsync(string caminho, CancellationToken cancellationToken)
    {
        try
        {
            var response = await _http.GetAsync($"http://{Ip}{caminho}", cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                Registrar($"leitura {caminho} -> HTTP {(int)response.StatusCode}");
                return string.Empty;
            }
            return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Registrar($"leitura {caminho} sem resposta ({ex.GetType().Name})");
            return string.Empty;
        }
    }

    private async Task EnviarAsync(string caminho, string nome, CancellationToken cancellationToken)
    {
        var url = $"http://{Ip}{caminho}";
        try
        {
            var response = await _http.GetAsync(url, cancellationToken).ConfigureAwait(false);
            // The status code is logged, and a refusal is raised to the caller.
            Registrar($"{nome} enviado ({caminho}) -> HTTP {(int)response.StatusCode}");
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException($"A camera recusou o comando {nome} (HTTP {(int)response.StatusCode}).");
        }
        catch (Exception ex) when (ex is not InvalidOperationException)
        {
            // Network errors, timeouts and cancellation are logged and raised to the caller.
            Registrar($"{nome} enviado ({caminho}) mas sem resposta: {ex.Message}");
            throw;
        }
    }

    /// <summary>Lê o campo rtsp do JSON (ex.: "rtsp":"rtsp://192.168.100.1:554/..."); só aceita valores que começam com rtsp://.</summary>
    public static string ExtrairRtsp(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return string.Empty;
        foreach (var chave in new[] { "\"rtsp\"", "\"rtspUrl\"", "\"Rtsp\"", "\"RTSP\"" })
        {
            var index = json.IndexOf(chave, StringComparison.OrdinalIgnoreCase);
            if (index < 0) continue;
            var dois = json.IndexOf(':', index + chave.Length);
            if (dois < 0) continue;
            var ap1 = json.IndexOf('"', dois + 1);
            if (ap1 < 0) continue;
            var ap2 = json.IndexOf('"', ap1 + 1);
            if (ap2 <= ap1) continue;
            var valor = json[(ap1 + 1)..ap2].Trim();
            if (valor.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase)) return valor;
        }
        return string.Empty;
    }

    /// <summary>Reaponta as chamadas para sair pela interface local informada (Wi-Fi da câmera, em geral).</summary>
    public void DefinirIpLocal(string? ipLocal)
    {
        // The new client is built before the old one is disposed, and it keeps the old timeout.
        var anterior = _http;
        _http = CriarClienteHttp(ipLocal, anterior.Timeout);
        anterior.Dispose();
    }

    private static HttpClient CriarClienteHttp(string? ipLocal, TimeSpan tempoLimite)
    {
        // A zero or negative timeout falls back to 4 seconds.
        var tempo = tempoLimite <= TimeSpan.Zero ? TimeSpan.FromSeconds(4) : tempoLimite;
        IPAddress? endereco = null;
        // An unparsable local address leaves endereco null, so calls use the system's default
        // route.
        if (!string.IsNullOrWhiteSpace(ipLocal)) IPAddress.TryParse(ipLocal.Trim(), out endereco);

        var http = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = tempo,
            ConnectCallback = async (contexto, cancellationToken) =>
            {
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                // Port 0 lets the system choose the local port. Only the outgoing interface is
                // pinned.
                if (endereco is not null) socket.Bind(new IPEndPoint(endereco, 0));
                await socket.ConnectAsync(contexto.DnsEndPoint, cancellationToken).ConfigureAwait(false);
                // ownsSocket makes disposing the stream close the socket too.
                return new NetworkStream(socket, ownsSocket: true);
            },
        });
        // The same value bounds both connection setup and the whole request.
        http.Timeout = tempo;
        return http;
    }

    public void Dispose() => _http.Dispose();

    private static string Resumir(string texto, int limite)
    {
        var limpo = (texto ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        return limpo.Length <= limite ? limpo : limpo[..limite] + "...";
    }

    /// <summary>
    /// Formato visto: {"result":"ok","data":{"value":"1"}}; também aceita o valor cru.
    /// </summary>
    private static string ExtrairValorSimples(string corpo)
    {
        var bruto = corpo.Trim();
        if (bruto.StartsWith('{'))
        {
            var porChave = LerTextoDeChaves(bruto, ["\"value\"", "\"rec\"", "\"result\"", "\"status\""]);
            if (porChave.Length > 0) return porChave.ToLowerInvariant();
        }
        var limpo = bruto.Trim('"', ' ', '\r', '\n', '\t');
        // A raw body is taken as the value only if it is 1 to 16 characters long after trimming
        // and contains no '{'. Example: "1" or "on".
        if (limpo.Length > 0 && limpo.Length <= 16 && limpo.IndexOf('{', StringComparison.Ordinal) < 0)
            return limpo.ToLowerInvariant();
        // último recurso: varre o JSON procurando "value", "rec" ou "result" na raiz
        try
        {
            // A non-object root such as an array makes EnumerateObject throw
            // InvalidOperationException, which this catch does not handle.
            using var doc = JsonDocument.Parse(bruto);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                if (prop.Name.Equals("value", StringComparison.OrdinalIgnoreCase) ||
                    prop.Name.Equals("rec", StringComparison.OrdinalIgnoreCase) ||
                    prop.Name.Equals("result", StringComparison.OrdinalIgnoreCase))
                    return prop.Value.ToString().Trim().ToLowerInvariant();
            }
        }
        catch (JsonException) { }
        return string.Empty;
    }

    private void Registrar(string linha)
    {
        var texto = $"{DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture)}  {linha}";
        _log.Add(texto);
        // The log keeps only the newest 200 lines and drops the oldest.
        if (_log.Count > 200) _log.RemoveRange(0, _log.Count - 200);
        // Raised on the caller's thread, which may be a thread-pool thread because of
        // ConfigureAwait(false).
        Mensagem?.Invoke(this, texto);
    }
}
