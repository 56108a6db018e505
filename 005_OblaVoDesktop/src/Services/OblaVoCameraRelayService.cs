using System.Net;
using System.Net.Sockets;

namespace OblaVo.Desktop.Services;

// Tunel TCP local do video da camera: o VLC do OblaVo conecta em 127.0.0.1 e este relay repassa os bytes para a camera na LAN,
// marcando a conexao de saida com o IP da Ethernet (Socket.Bind com o IP do adaptador do video), sem decodificacao/recodificacao.
//
// VLC <-> 127.0.0.1:porta-local(RTSP do canal) -> Aceitar -> (bind na Ethernet) -> ipCamera:portaCamera -> bytes em ambos sentidos.
// Se o IP de amarracao estiver indisponivel, conecta sem Bind (rota padrao). Cada relay serve um canal (as portas do RTSP da camera);
// mais de um canal = relays separados.
public sealed class OblaVoCameraRelayService : IAsyncDisposable
{
    private TcpListener? _escutando;
    private CancellationTokenSource? _vida;
    private string _ipDestino = string.Empty;
    private int _portaDestino;

    // Porta local (127.0.0.1) onde o VLC do OblaVo deve conectar. 0 = relay inativo.
    public int PortaLocal { get; private set; }

    // IP da camera que este relay aponta (para o log dizer por onde o video passou).
    public string IpDestino => _ipDestino;

    // Sobe o relay para ipDestino:portaDestino. ipLocalDoAdaptador (quando informado) amarra a conexao de saida ao IP da Ethernet.
    // Devolve a porta local escolhida (o VLC abre rtsp://127.0.0.1:porta/...).
    public async Task<int> IniciarAsync(string ipDestino, int portaDestino, string ipLocalDoAdaptador, CancellationToken cancellationToken = default)
    {
        // Restarting always tears down the previous listener and token first, so a second call
        // never leaves two relays accepting on different ports.
        await PararAsync().ConfigureAwait(false);

        _ipDestino = (ipDestino ?? string.Empty).Trim();
        _portaDestino = portaDestino;
        // Empty target or non-positive port leaves the relay stopped with PortaLocal already 0
        // from PararAsync, and the caller gets 0 back.
        if (_ipDestino.Length == 0 || portaDestino <= 0)
        {
            return 0;
        }

        _vida = new CancellationTokenSource();
        // Port 0 lets the OS pick a free loopback port; only local processes can reach it.
        _escutando = new TcpListener(IPAddress.Loopback, 0);
        _escutando.Start();
        PortaLocal = ((IPEndPoint)_escutando.LocalEndpoint).Port;
        // Fire-and-forget accept loop; it ends when the token is cancelled or the listener is
        // stopped.
        _ = AceitarAsync(_escutando, ipLocalDoAdaptador, _vida.Token);
        return PortaLocal;
    }

    // Caminho RTSP que o VLC abre na porta local: rtsp://127.0.0.1:porta + caminho do canal.
    public string UrlLocal(string caminho)
    {
        string caminhoFinal = (caminho ?? string.Empty).Trim();
        if (caminhoFinal.Length == 0)
        {
            caminhoFinal = "/";
        }
        else if (!caminhoFinal.StartsWith("/", StringComparison.Ordinal))
        {
            caminhoFinal = "/" + caminhoFinal;
        }

        // Reads PortaLocal at call time; before IniciarAsync or after PararAsync it yields port 0.
        return "rtsp://127.0.0.1:" + PortaLocal.ToString(System.Globalization.CultureInfo.InvariantCulture) + caminhoFinal;
    }

    private async Task AceitarAsync(TcpListener escutando, string ipLocalDoAdaptador, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            TcpClient atendido;
            try
            {
                atendido = await escutando.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Stop() or cancellation makes the accept throw; any accept failure ends the loop
                // rather than spinning.
                break;
            }

            // Each accepted client runs on its own task so one slow camera session never blocks
            // new connections.
            _ = AtenderAsync(atendido, ipLocalDoAdaptador, cancellationToken);
        }
    }

    private async Task AtenderAsync(TcpClient atendido, string ipLocalDoAdaptador, CancellationToken cancellationToken)
    {
        TcpClient? camera = null;
        try
        {
            // Desliga o Nagle nas duas pontas: cada leitura de RTSP do VLC segue na hora, sem espera de agregacao.
            atendido.NoDelay = true;
            camera = CriarClienteAmarrado(ipLocalDoAdaptador);
            camera.NoDelay = true;
            // Target is read from the fields at connect time, so a restart with a new camera
            // affects sessions not yet connected.
            await camera.ConnectAsync(_ipDestino, _portaDestino, cancellationToken).ConfigureAwait(false);
            using NetworkStream origem = atendido.GetStream();
            using NetworkStream destino = camera.GetStream();
            using CancellationTokenSource acabou = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            Task subida = origem.CopyToAsync(destino, acabou.Token);
            Task descida = destino.CopyToAsync(origem, acabou.Token);
            // As soon as either direction ends (EOF or error), the other copy is cancelled so a
            // half-closed session does not linger.
            await Task.WhenAny(subida, descida).ConfigureAwait(false);
            try
            {
                acabou.Cancel();
            }
            catch (Exception)
            {
            }

            // Both copies are awaited so their exceptions are observed; cancellation of the
            // surviving side is expected and not logged.
            foreach (Task lado in new[] { subida, descida })
            {
                try
                {
                    await lado.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception falha)
                {
                    OblaVoLog.Info("Camera", "Tunel local do video encerrado: " + falha.Message);
                }
            }
        }
        catch (Exception erro)
        {
            OblaVoLog.Error("Camera", "Tunel local do video: " + erro.Message, erro);
        }
        finally
        {
            // Both sockets are disposed even on connect failure, and disposal errors are swallowed
            // so cleanup never throws.
            try
            {
                atendido.Dispose();
            }
            catch
            {
            }

            try
            {
                camera?.Dispose();
            }
            catch
            {
            }
        }
    }

    // Conexao de saida amarrada ao adaptador de video: com ipLocalDoAdaptador, o Bind forca a saida pelo cabo da camera.
    // Sem IP informado (ou invalido), devolve um TcpClient sem Bind: a rota padrao do Windows escolhe.
    public static TcpClient CriarClienteAmarrado(string? ipLocal)
    {
        // An address that does not parse falls back to an unbound client instead of failing the
        // session.
        if (!string.IsNullOrWhiteSpace(ipLocal) && IPAddress.TryParse(ipLocal.Trim(), out IPAddress? origem))
        {
            // Port 0 keeps the source port ephemeral; only the source address is fixed.
            return new TcpClient(new IPEndPoint(origem, 0));
        }

        return new TcpClient();
    }

    // Decide se o relay local ja esta de pe atendendo esse endereco (tunel subiu no antecipado e reaproveita).
    // Sonda rapida a porta no 127.0.0.1: se o TCP estabelece em ate 400ms, o tunel responde.
    public static bool TunelAtivo(string? urlLocal)
    {
        if (string.IsNullOrWhiteSpace(urlLocal) || !Uri.TryCreate(urlLocal.Trim(), UriKind.Absolute, out Uri? uri) || !uri.Host.Equals("127.0.0.1", StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            using TcpClient sondado = new TcpClient();
            // Blocks the caller up to 400 ms; a timed-out connect returns false and the pending
            // attempt is dropped with the client.
            return sondado.ConnectAsync(IPAddress.Loopback, uri.Port).Wait(TimeSpan.FromMilliseconds(400)) && sondado.Connected;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Idempotent: safe to call when nothing is running; sessions already connected stop through
    /// their linked tokens.
    /// </summary>
    public Task PararAsync()
    {
        try
        {
            _vida?.Cancel();
        }
        catch
        {
            // Desligando.
        }

        try
        {
            _escutando?.Stop();
        }
        catch
        {
            // Ja encerrado.
        }

        _escutando = null;
        try
        {
            _vida?.Dispose();
        }
        catch
        {
            // Ignorado.
        }

        _vida = null;
        PortaLocal = 0;
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        await PararAsync().ConfigureAwait(false);
    }
}
