/*
 * Drives a camera through its G1 control protocol over TCP port 8888. Connecting opens a socket,
 * optionally bound to a local address, and then reads the firmware version, the recording state
 * and the zoom; if any of these steps fails, the connection is torn down. Every command goes
 * through ExecutarAsync. Under a one-slot semaphore it drains stale bytes, writes a frame and
 * reads one length-prefixed reply within a per-command timeout, returning null when no valid reply
 * arrives. Gravando, FatorZoom and VersaoFirmware are refreshed from those replies, and each step
 * is written to a timestamped log of up to 400 lines and raised through Mensagem.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using OblaVo.Capture;

namespace OblaVo.Desktop.Services;

public sealed class OblaVoCameraG1ControlService : IAsyncDisposable
{
    public const int PortaControleG1 = 8888;
    /// <summary>
    /// One slot, so only one write-and-read exchange runs at a time and a reply is never picked up
    /// by another command's reader.
    /// </summary>
    private readonly SemaphoreSlim _trava = new(1, 1);
    /// <summary>
    /// Registrar keeps only the newest 400 entries.
    /// </summary>
    private readonly List<string> _log = [];
    private TcpClient? _cliente;
    private NetworkStream? _fluxo;

    public event EventHandler<string>? Mensagem;

    public IReadOnlyList<string> Log => _log;

    /// <summary>
    /// TcpClient.Connected reflects the last socket operation, not a live check; it is false when
    /// there is no client.
    /// </summary>
    public bool Conectado => _cliente?.Connected ?? false;

    /// <summary>
    /// Null means unknown: never read, read before a recognised reply, or reset by
    /// DesconectarAsync.
    /// </summary>
    public bool? Gravando { get; private set; }

    public string IpConectado { get; private set; } = string.Empty;

    public double FatorZoom { get; private set; } = 1.000;

    public string VersaoFirmware { get; private set; } = string.Empty;

    public async Task ConectarAsync(string ip, CancellationToken cancellationToken = default, string? ipLocal = null)
    {
        if (string.IsNullOrWhiteSpace(ip))
            throw new ArgumentException("Informe o IP da camera.", nameof(ip));
        // Any earlier connection is closed first, so calling this again reconnects instead of
        // leaving the old socket open.
        await DesconectarAsync().ConfigureAwait(false);
        try
        {
            // Com o IP local informado, a ligacao nasce pela placa de rede escolhida.
            var cliente = CriarClienteAmarrado(ipLocal);
            using (var limite = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // The connect attempt is capped at 5 seconds on top of the caller's token; a
                // timeout surfaces as an exception and is handled by the catch below.
                limite.CancelAfter(TimeSpan.FromSeconds(5));
                await cliente.ConnectAsync(new IPEndPoint(IPAddress.Parse(ip), PortaControleG1), limite.Token)
                             .ConfigureAwait(false);
            }
            // The client and stream are stored only after the connect succeeds; ExecutarAsync
            // needs _fluxo to be set before the version request.
            _cliente = cliente;
            _fluxo = cliente.GetStream();
            IpConectado = ip;
            Registrar($"controle conectado em {ip}:{PortaControleG1.ToString(CultureInfo.InvariantCulture)} (protocolo G1)");

            // The version request works as a handshake: a null reply (a 2.5 s timeout or an
            // unparseable frame) becomes an exception, so connecting fails.
            var versao = await ExecutarAsync(CameraG1Protocol.VersaoFirmware(), TimeSpan.FromSeconds(2.5),
                                             cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException(
                    "A camera nao respondeu ao pedido de versao no controle G1 (" + ip + ":" +
                    PortaControleG1.ToString(CultureInfo.InvariantCulture) + ").");
            // Text from the reply is preferred; the hex of the data is used when there is no text.
            VersaoFirmware = versao.Texto.Length > 0 ? versao.Texto : versao.Hex;
            Registrar($"versao da camera: {VersaoFirmware}");
            await AtualizarEstadoAsync(cancellationToken, silencioso: false).ConfigureAwait(false);
            await AtualizarZoomAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Any failure, including cancellation, closes the socket and resets the state before
            // the exception is rethrown.
            await DesconectarAsync().ConfigureAwait(false);
            throw;
        }
    }

    public async Task ZoomAsync(int passo, CancellationToken cancellationToken = default)
    {
        // The zoom is read before and after the step so the log can show the change; a failed read
        // leaves FatorZoom unchanged, so both values may match.
        await AtualizarZoomAsync(cancellationToken).ConfigureAwait(false);
        double antes = FatorZoom;
        // Zero or any positive value zooms in and negative values zoom out; one step frame is sent
        // whatever the magnitude.
        byte[] quadro = passo >= 0 ? CameraG1Protocol.ZoomMais() : CameraG1Protocol.ZoomMenos();
        CameraG1Protocol.RespostaG1? resposta = await ExecutarAsync(quadro, TimeSpan.FromSeconds(1.2), cancellationToken)
            .ConfigureAwait(false);
        await AtualizarZoomAsync(cancellationToken).ConfigureAwait(false);
        Registrar((resposta is null
                      ? "zoom " + (passo >= 0 ? "+" : "-") + " enviado (sem resposta - a camera aceita o comando assim mesmo)"
                      : "zoom " + (passo >= 0 ? "+" : "-") + " -> " + DescreverResposta(resposta)) +
                  " | fator: " + antes.ToString("0.000", CultureInfo.InvariantCulture) + "x -> " +
                  FatorZoom.ToString("0.000", CultureInfo.InvariantCulture) + "x");
    }

    public async Task FotoAsync(CancellationToken cancellationToken = default)
    {
        var resposta = await ExecutarAsync(CameraG1Protocol.Foto(), TimeSpan.FromSeconds(2), cancellationToken)
                            .ConfigureAwait(false);
        Registrar((resposta is null
                      ? "foto rapida enviada (sem resposta - a camera costuma aceitar assim mesmo)"
                      : "foto rapida -> " + DescreverResposta(resposta)) +
                  " | o arquivo no cartao NAO e confirmado por este caminho");
    }

    public async Task AlternarGravacaoAsync(CancellationToken cancellationToken = default)
    {
        await AtualizarEstadoAsync(cancellationToken, silencioso: false).ConfigureAwait(false);
        // An unknown state counts as stopped, so the toggle asks to start recording.
        await DefinirGravacaoAsync(!(Gravando ?? false), cancellationToken).ConfigureAwait(false);
    }

    public async Task DefinirGravacaoAsync(bool gravando, CancellationToken cancellationToken = default)
    {
        await AtualizarEstadoAsync(cancellationToken, silencioso: false).ConfigureAwait(false);
        var antes = Gravando;
        // When the state is unknown (null), it never equals the request, so the toggle command is
        // sent.
        if (antes == gravando)
        {
            Registrar("gravar/parar: a camera ja esta " + DescreverEstado(antes) +
                      " - nenhum comando enviado (evita alternancia as cegas)");
            return;
        }
        // The camera is given a toggle command rather than a target state, which is why the
        // current state is compared first.
        var resposta = await ExecutarAsync(CameraG1Protocol.AlternarGravacao(), TimeSpan.FromSeconds(2), cancellationToken)
            .ConfigureAwait(false);
        Registrar("gravar/parar enviado (pedido: " + DescreverEstado(gravando) +
                  "; estado antes: " + DescreverEstado(antes) + ")" +
                  (resposta is null ? " sem resposta" : " -> " + DescreverResposta(resposta)));
        // The pause gives the camera time to switch before its state is read back.
        await Task.Delay(700, cancellationToken).ConfigureAwait(false);
        // A missing or unrecognised reply leaves Gravando at the value it had before.
        await AtualizarEstadoAsync(cancellationToken, silencioso: false).ConfigureAwait(false);
        if (Gravando is null && antes is not null)
        {
            Registrar("a camera nao informou o novo estado; considerando o inverso do anterior");
            Gravando = !antes;
        }
    }

    public async Task AtualizarEstadoAsync(CancellationToken cancellationToken = default, bool silencioso = false)
    {
        var resposta = await ExecutarAsync(CameraG1Protocol.Estado(), TimeSpan.FromSeconds(1.5), cancellationToken)
            .ConfigureAwait(false);
        // With no reply, Gravando keeps its previous value.
        if (resposta is null)
        {
            if (!silencioso)
                Registrar("estado: sem resposta");
            return;
        }
        var leitura = CameraG1Protocol.LerGravando(resposta);
        if (leitura is bool valor)
        {
            var anterior = Gravando;
            Gravando = valor;
            // In silent mode, only changes of state are logged; missing and unrecognised replies
            // produce no log lines.
            if (silencioso && anterior == valor) return;
            Registrar("estado da camera: " + DescreverEstado(valor) + " (" + resposta.Hex + ")");
        }
        else if (!silencioso)
        {
            Registrar("estado da camera (valor ainda nao reconhecido): " + resposta.Hex);
        }
    }

    public async Task AtualizarZoomAsync(CancellationToken cancellationToken = default)
    {
        var resposta = await ExecutarAsync(CameraG1Protocol.FatorDeZoom(), TimeSpan.FromSeconds(1.2), cancellationToken)
            .ConfigureAwait(false);
        // Only a reply that parses to a factor updates FatorZoom; otherwise the old value stays
        // and nothing is logged.
        if (resposta?.FatorZoom is double fator)
        {
            FatorZoom = fator;
            Registrar("zoom atual: " + fator.ToString("0.000", CultureInfo.InvariantCulture) + "x");
        }
    }

    public async Task<string> LerEspacoDoCartaoAsync(CancellationToken cancellationToken = default)
    {
        var resposta = await ExecutarAsync(CameraG1Protocol.EspacoDoCartao(), TimeSpan.FromSeconds(1.5), cancellationToken)
            .ConfigureAwait(false);
        // An empty string is returned both for no reply and for a reply without text.
        string texto = resposta?.Texto ?? string.Empty;
        Registrar("espaco livre do cartao: " + (texto.Length > 0 ? texto : "(sem resposta)"));
        return texto;
    }

    /// <summary>
    /// Sends any prebuilt frame and returns the same description it logs.
    /// </summary>
    public async Task<string> LerComandoAsync(byte[] quadro, string nome, CancellationToken cancellationToken = default)
    {
        var resposta = await ExecutarAsync(quadro, TimeSpan.FromSeconds(1.5), cancellationToken).ConfigureAwait(false);
        string texto = resposta is null ? "(sem resposta)" : DescreverResposta(resposta);
        Registrar($"{nome}: {texto}");
        return texto;
    }

    private async Task<CameraG1Protocol.RespostaG1?> ExecutarAsync(byte[] quadro, TimeSpan espera,
        CancellationToken cancellationToken)
    {
        // This is checked before the lock is taken, and it throws while disconnected.
        var fluxo = _fluxo ?? throw new InvalidOperationException("O controle da camera nao esta conectado.");
        await _trava.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Leftover bytes, such as a late reply to a command that timed out, are discarded so
            // the next read belongs to this request.
            await LimparPendenteAsync(fluxo, cancellationToken).ConfigureAwait(false);
            await fluxo.WriteAsync(quadro, cancellationToken).ConfigureAwait(false);
            await fluxo.FlushAsync(cancellationToken).ConfigureAwait(false);
            // The reply is read inside the lock, so the next command waits until this one is
            // answered or has timed out.
            return await LerQuadroAsync(fluxo, espera, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _trava.Release();
        }
    }

    private async Task LimparPendenteAsync(NetworkStream fluxo, CancellationToken cancellationToken)
    {
        try
        {
            // Reads in 256-byte chunks only while bytes are already buffered, and logs each chunk
            // it discards.
            while (fluxo.DataAvailable)
            {
                byte[] lixo = new byte[256];
                int lidos = await fluxo.ReadAsync(lixo, cancellationToken).ConfigureAwait(false);
                if (lidos <= 0)
                    break;
                Registrar("(descartei " + lidos.ToString(CultureInfo.InvariantCulture) + " byte(s) de resposta anterior)");
            }
        }
        catch (Exception)
        {
        }
    }

    private async Task<CameraG1Protocol.RespostaG1?> LerQuadroAsync(NetworkStream fluxo, TimeSpan espera,
        CancellationToken cancellationToken)
    {
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One timeout covers the header and the body together.
        limite.CancelAfter(espera);
        try
        {
            byte[] cabecalho = new byte[2];
            if (!await LerExatoAsync(fluxo, cabecalho, limite.Token).ConfigureAwait(false))
                return null;
            // The second header byte is the total frame length, header included; for example, a
            // length of 7 means 5 more bytes are read.
            byte tamanho = cabecalho[1];
            // The buffer holds at least 5 bytes. For a length of 3, one byte is read and bytes 3
            // and 4 stay zero, so the parser always receives at least 5 bytes.
            byte[] quadro = new byte[Math.Max((int)tamanho, 5)];
            quadro[0] = cabecalho[0];
            quadro[1] = cabecalho[1];
            if (tamanho > 2)
            {
                // Reads tamanho - 2 bytes; the buffer is never shorter than tamanho, so Math.Min
                // always picks tamanho - 2.
                if (!await LerExatoAsync(fluxo, quadro.AsMemory(2, Math.Min(tamanho - 2, quadro.Length - 2)), limite.Token)
                        .ConfigureAwait(false))
                {
                    return null;
                }
            }
            // Frames the parser rejects are logged with a hex dump and treated as no reply.
            if (!CameraG1Protocol.TentarLerResposta(quadro, out var resposta, out string motivo) || resposta is null)
            {
                Registrar("resposta do controle G1 descartada: " + motivo + " (bytes: " +
                          string.Join(" ", quadro.Select(b => b.ToString("X2", CultureInfo.InvariantCulture))) + ")");
                return null;
            }
            return resposta;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    private static async Task<bool> LerExatoAsync(NetworkStream fluxo, Memory<byte> destino, CancellationToken cancellationToken)
    {
        int lidos = 0;
        while (lidos < destino.Length)
        {
            int leitura = await fluxo.ReadAsync(destino[lidos..], cancellationToken).ConfigureAwait(false);
            // A read of zero bytes means the peer closed the stream, which is reported as a
            // failure so the caller sees no reply.
            if (leitura <= 0)
                return false;
            lidos += leitura;
        }
        return true;
    }

    public async Task DesconectarAsync()
    {
        try
        {
            // Disposal errors are swallowed so that the state reset below always runs.
            _fluxo?.Dispose();
        }
        catch
        {
        }
        try
        {
            _cliente?.Dispose();
        }
        catch
        {
        }
        _fluxo = null;
        _cliente = null;
        // The recording state is forgotten, while FatorZoom and VersaoFirmware keep their last
        // values.
        Gravando = null;
        if (IpConectado.Length > 0)
            Registrar("controle encerrado com " + IpConectado);
        IpConectado = string.Empty;
        // The method does no asynchronous work.
        await Task.CompletedTask.ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        await DesconectarAsync().ConfigureAwait(false);
    }

    private void Registrar(string linha)
    {
        string entrada = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + linha;
        _log.Add(entrada);
        // Drops the oldest entries so the log never exceeds 400.
        if (_log.Count > 400)
            _log.RemoveRange(0, _log.Count - 400);
        // Subscribers are called synchronously on the caller's thread, after the entry has been
        // stored.
        Mensagem?.Invoke(this, entrada);
    }

    public static string DescreverResposta(CameraG1Protocol.RespostaG1 resposta)
    {
        string erro = CameraG1Protocol.DescreverErro(resposta.Erro);
        // A failure shows the error description followed by its code in two hex digits.
        if (!resposta.Sucesso)
            return erro + " (0x" + resposta.Erro.ToString("X2", CultureInfo.InvariantCulture) + ")";
        // On success, the text payload comes first, then the hex of the data, and otherwise the
        // error description alone.
        return resposta.Texto.Length > 0
            ? erro + " - " + resposta.Texto
            : resposta.Dados.Length == 0
                ? erro
                : erro + " - " + resposta.Hex;
    }

    public static string DescreverEstado(bool? gravando)
    {
        return gravando is true ? "gravando" : gravando is false ? "prévia (parada)" : "não informado";
    }

    /// <summary>
    /// Cria o cliente do controle ja amarrado a placa de rede local, se ela vier e for um IP
    /// valido. Sem isso (ou com valor estranho) devolve o cliente TCP comum de uma vez so.
    /// </summary>
    public static TcpClient CriarClienteAmarrado(string? ipLocal)
    {
        // A parseable local IP becomes the source endpoint with port 0, so the system picks the
        // port; anything else gives a plain IPv4 client. NoDelay sends small frames at once.
        if (!string.IsNullOrWhiteSpace(ipLocal) && IPAddress.TryParse(ipLocal.Trim(), out var ipOrigem))
            return new TcpClient(new IPEndPoint(ipOrigem, 0)) { NoDelay = true };
        return new TcpClient(AddressFamily.InterNetwork) { NoDelay = true };
    }
}
