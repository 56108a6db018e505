// Câmera substituta: stands in for the clinic's network camera, which can't be had here. It answers, on one
// address of this machine, the three control protocols that OblaVo.Desktop's camera clients speak: the binary
// G1 frames on TCP 8888, PTP/IP (ISO 15740 over TCP) on 15740 with its command and event channels, and the
// HTTP paths of the Yizhi and Novatek kinds. It keeps its own state: recording, photos taken, G1 zoom factor,
// the Yizhi EV index and a table of PTP properties (battery, exposure, digital zoom, recording). No video.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace OblaVo.CameraStandIn;

public sealed class CameraSubstituta : IDisposable
{
    private sealed record Propriedade(ushort Tipo, bool PodeEscrever, int Padrao, int Minimo, int Maximo, int Passo);

    private static readonly Dictionary<uint, Propriedade> Propriedades = new()
    {
        [0x5001] = new(0x0002, false, 100, 0, 100, 1),      // bateria, UINT8 em %
        [0x5010] = new(0x0003, true, 0, -2000, 2000, 500),  // exposição, INT16 em milésimos de EV
        [0x5016] = new(0x0002, true, 10, 10, 40, 1),        // zoom digital, UINT8 (10 = 1x)
        [0xE604] = new(0x0002, false, 0, 0, 1, 1),          // gravação, só leitura
    };
    private static readonly string[] EtiquetasEv = ["EV -1.0", "EV -0.5", "EV 0", "EV +0.5", "EV +1.0"];

    private readonly object _trava = new();
    private readonly Dictionary<uint, int> _valores = Propriedades.ToDictionary(p => p.Key, p => p.Value.Padrao);
    private readonly ConcurrentDictionary<uint, NetworkStream> _canaisDeEventos = new();
    private readonly List<TcpListener> _escutas = [];
    private readonly CancellationTokenSource _vida = new();
    private uint _conexoes;

    public CameraSubstituta(IPAddress ip, int portaG1 = 8888, int portaPtpIp = 15740, int portaHttp = 80)
    {
        Ip = ip;
        Escutar(portaG1, AtenderG1Async);
        Escutar(portaPtpIp, AtenderPtpIpAsync);
        PortaHttp = ((IPEndPoint)Escutar(portaHttp, AtenderHttpAsync).LocalEndpoint).Port;
    }

    public IPAddress Ip { get; }
    public int PortaHttp { get; }
    public bool Gravando { get; private set; }
    public int Fotos { get; private set; }
    public int ZoomMilesimos { get; private set; } = 1000;
    public int IndiceEv { get; private set; } = 2;
    public int ValorPtp(uint codigo) { lock (_trava) return codigo == 0xE604 ? (Gravando ? 1 : 0) : _valores[codigo]; }

    public void Dispose()
    {
        _vida.Cancel();
        foreach (var escuta in _escutas) escuta.Stop();
    }

    private TcpListener Escutar(int porta, Func<NetworkStream, CancellationToken, Task> atender)
    {
        var escuta = new TcpListener(Ip, porta);
        escuta.Start();
        _escutas.Add(escuta);
        _ = Task.Run(async () =>
        {
            while (!_vida.IsCancellationRequested)
            {
                var cliente = await escuta.AcceptTcpClientAsync(_vida.Token).ConfigureAwait(false);
                _ = Task.Run(async () =>
                {
                    using (cliente)
                    {
                        try { await atender(cliente.GetStream(), _vida.Token).ConfigureAwait(false); }
                        catch (Exception e) when (e is IOException or OperationCanceledException or SocketException or EndOfStreamException) { }
                    }
                });
            }
        });
        return escuta;
    }

    // ---------- G1: pedido AA LL cmd [params] crc; resposta 55 LL cmd erro tipo [dados] crc ----------

    private async Task AtenderG1Async(NetworkStream fluxo, CancellationToken ct)
    {
        var cabecalho = new byte[2];
        while (true)
        {
            await fluxo.ReadExactlyAsync(cabecalho, ct).ConfigureAwait(false);
            var quadro = new byte[Math.Max((int)cabecalho[1], 4)];
            cabecalho.CopyTo(quadro, 0);
            await fluxo.ReadExactlyAsync(quadro.AsMemory(2), ct).ConfigureAwait(false);
            await fluxo.WriteAsync(ResponderG1(quadro), ct).ConfigureAwait(false);
        }
    }

    private byte[] ResponderG1(byte[] quadro)
    {
        byte comando = quadro[2], tipo = quadro.Length > 4 ? quadro[3] : (byte)0;
        if (quadro[0] != 0xAA) return QuadroG1(comando, 0x01, tipo);
        if (Crc8(quadro.AsSpan(0, quadro.Length - 1)) != quadro[^1]) return QuadroG1(comando, 0x04, tipo);
        lock (_trava)
        {
            switch (comando, tipo)
            {
                case (0x00, 0x01): return QuadroG1(comando, 0, tipo, Encoding.ASCII.GetBytes("SUBST-1.0"));
                case (0x00, 0x02): return QuadroG1(comando, 0, tipo, Encoding.ASCII.GetBytes("G1"));
                case (0x00, 0x03): return QuadroG1(comando, 0, tipo, Gravando ? (byte)0x11 : (byte)0x05);
                case (0x00, 0x06): return QuadroG1(comando, 0, tipo, Encoding.ASCII.GetBytes("14.2GB"));
                case (0x00, 0x08): return QuadroG1(comando, 0, tipo, BitConverter.GetBytes(ZoomMilesimos));
                case (0x01, 0x04): Fotos++; return QuadroG1(comando, 0, tipo);
                case (0x01, 0x05): Gravando = !Gravando; return QuadroG1(comando, 0, tipo);
                case (0x01, 0x0A) when quadro.Length > 5:
                    ZoomMilesimos = Math.Clamp(ZoomMilesimos + (quadro[4] == 0x01 ? 250 : -250), 1000, 4000);
                    return QuadroG1(comando, 0, tipo);
                default: return QuadroG1(comando, 0x02, tipo);
            }
        }
    }

    private static byte[] QuadroG1(byte comando, byte erro, byte tipo, params byte[] dados)
    {
        byte[] quadro = [0x55, (byte)(6 + dados.Length), comando, erro, tipo, .. dados, 0];
        quadro[^1] = Crc8(quadro.AsSpan(0, quadro.Length - 1));
        return quadro;
    }

    private static byte Crc8(ReadOnlySpan<byte> dados)
    {
        byte crc = 0;
        foreach (byte b in dados)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++) crc = (byte)((crc & 0x80) != 0 ? (crc << 1) ^ 0xD5 : crc << 1);
        }
        return crc;
    }

    // ---------- PTP/IP: pacotes [tamanho u32][tipo u32][corpo], tudo LSB primeiro ----------

    private async Task AtenderPtpIpAsync(NetworkStream fluxo, CancellationToken ct)
    {
        var (tipo, corpo) = await LerPacoteAsync(fluxo, ct).ConfigureAwait(false);
        if (tipo == 3)
        {
            // Init_Event_Request: o canal de eventos da conexão dada fica aberto até o cliente fechar.
            uint numero = BinaryPrimitives.ReadUInt32LittleEndian(corpo);
            _canaisDeEventos[numero] = fluxo;
            await EscreverPacoteAsync(fluxo, 4, [], ct).ConfigureAwait(false);
            try { while (true) await LerPacoteAsync(fluxo, ct).ConfigureAwait(false); }
            finally { _canaisDeEventos.TryRemove(numero, out _); }
        }
        if (tipo != 1) return;
        uint conexao = Interlocked.Increment(ref _conexoes);
        await EscreverPacoteAsync(fluxo, 2, [.. BitConverter.GetBytes(conexao), .. new byte[16], .. Encoding.Unicode.GetBytes("Camera substituta\0"), .. BitConverter.GetBytes(0x00010000)], ct).ConfigureAwait(false);
        bool sessao = false;
        while (true)
        {
            (tipo, corpo) = await LerPacoteAsync(fluxo, ct).ConfigureAwait(false);
            if (tipo != 6) continue;
            uint fase = BinaryPrimitives.ReadUInt32LittleEndian(corpo);
            ushort operacao = BinaryPrimitives.ReadUInt16LittleEndian(corpo.AsSpan(4));
            uint id = BinaryPrimitives.ReadUInt32LittleEndian(corpo.AsSpan(6));
            var parametros = Enumerable.Range(0, (corpo.Length - 10) / 4).Select(i => BinaryPrimitives.ReadUInt32LittleEndian(corpo.AsSpan(10 + 4 * i))).ToArray();
            var recebidos = new List<byte>();
            while (fase == 2)
            {
                (tipo, corpo) = await LerPacoteAsync(fluxo, ct).ConfigureAwait(false);
                if (tipo is 10 or 12) recebidos.AddRange(corpo.Skip(4));
                if (tipo == 12) break;
            }
            ushort resposta;
            byte[]? dados = null;
            if (operacao is not (0x1001 or 0x1002) && !sessao) resposta = 0x2003;
            else lock (_trava) resposta = Operar(operacao, parametros, recebidos.ToArray(), ref sessao, out dados);
            if (dados is not null)
            {
                await EscreverPacoteAsync(fluxo, 9, [.. BitConverter.GetBytes(id), .. BitConverter.GetBytes((ulong)dados.Length)], ct).ConfigureAwait(false);
                await EscreverPacoteAsync(fluxo, 12, [.. BitConverter.GetBytes(id), .. dados], ct).ConfigureAwait(false);
            }
            await EscreverPacoteAsync(fluxo, 7, [.. BitConverter.GetBytes(resposta), .. BitConverter.GetBytes(id)], ct).ConfigureAwait(false);
            // CaptureComplete (0x400D) no canal de eventos depois de foto ou do fim da gravação.
            if (resposta == 0x2001 && operacao is 0x100E or 0x1018 && _canaisDeEventos.TryGetValue(conexao, out var eventos))
                await EscreverPacoteAsync(eventos, 8, [.. BitConverter.GetBytes((ushort)0x400D), .. BitConverter.GetBytes(id)], ct).ConfigureAwait(false);
        }
    }

    private ushort Operar(ushort operacao, uint[] parametros, byte[] recebidos, ref bool sessao, out byte[]? dados)
    {
        dados = null;
        Propriedade? propriedade = null;
        if (operacao is 0x1014 or 0x1015 or 0x1016 && (parametros.Length == 0 || !Propriedades.TryGetValue(parametros[0], out propriedade)))
            return 0x200A;
        switch (operacao)
        {
            case 0x1001:
                dados = [.. BitConverter.GetBytes((ushort)100), 0, 0, 0, 0, 0, 0, 0, 0, 0,
                    .. Lista(0x1001, 0x1002, 0x1003, 0x100E, 0x1014, 0x1015, 0x1016, 0x1018, 0x101C), .. Lista(0x400D),
                    .. Lista([.. Propriedades.Keys]), .. Lista(0x3801), .. Lista(0x3801),
                    .. Texto("OblaVo"), .. Texto("Camera substituta"), .. Texto("1.0"), .. Texto("0001")];
                return 0x2001;
            case 0x1002:
                if (sessao) return 0x201E;
                sessao = true;
                return 0x2001;
            case 0x1003:
                sessao = false;
                return 0x2001;
            case 0x100E:
                Fotos++;
                return 0x2001;
            case 0x101C:
                if (Gravando) return 0x2019;
                Gravando = true;
                return 0x2001;
            // The operation's parameter is ignored here, and any running recording ends. In PTP,
            // the parameter of TerminateOpenCapture gives the transaction ID of the
            // InitiateOpenCapture that it ends.
            case 0x1018:
                if (!Gravando) return 0x2018;
                Gravando = false;
                return 0x2001;
            case 0x1014:
                dados = [.. BitConverter.GetBytes((ushort)parametros[0]), .. BitConverter.GetBytes(propriedade!.Tipo), (byte)(propriedade.PodeEscrever ? 1 : 0),
                    .. Valor(propriedade, propriedade.Padrao), .. Valor(propriedade, ValorPtpSemTrava(parametros[0])), 1,
                    .. Valor(propriedade, propriedade.Minimo), .. Valor(propriedade, propriedade.Maximo), .. Valor(propriedade, propriedade.Passo)];
                return 0x2001;
            case 0x1015:
                dados = Valor(propriedade!, ValorPtpSemTrava(parametros[0]));
                return 0x2001;
            case 0x1016:
                if (!propriedade!.PodeEscrever) return 0x200F;
                int tamanho = Valor(propriedade, 0).Length;
                if (recebidos.Length != tamanho) return 0x201C;
                long valor = 0;
                for (int i = tamanho - 1; i >= 0; i--) valor = valor << 8 | recebidos[i];
                if (propriedade.Tipo % 2 == 1) { long sinal = 1L << (8 * tamanho - 1); valor = (valor ^ sinal) - sinal; }
                if (valor < propriedade.Minimo || valor > propriedade.Maximo) return 0x201C;
                _valores[parametros[0]] = (int)valor;
                return 0x2001;
            default:
                return 0x2005;
        }
    }

    private int ValorPtpSemTrava(uint codigo) => codigo == 0xE604 ? (Gravando ? 1 : 0) : _valores[codigo];

    private static byte[] Valor(Propriedade propriedade, int valor)
        => BitConverter.GetBytes((long)valor).AsSpan(0, propriedade.Tipo switch { 1 or 2 => 1, 3 or 4 => 2, _ => 4 }).ToArray();

    private static byte[] Lista(params uint[] codigos) => [.. BitConverter.GetBytes(codigos.Length), .. codigos.SelectMany(c => BitConverter.GetBytes((ushort)c))];

    private static byte[] Texto(string texto) => [(byte)(texto.Length + 1), .. Encoding.Unicode.GetBytes(texto + "\0")];

    private static async Task<(uint Tipo, byte[] Corpo)> LerPacoteAsync(NetworkStream fluxo, CancellationToken ct)
    {
        var cabecalho = new byte[8];
        await fluxo.ReadExactlyAsync(cabecalho, ct).ConfigureAwait(false);
        uint tamanho = BinaryPrimitives.ReadUInt32LittleEndian(cabecalho);
        if (tamanho is < 8 or > 1 << 20) throw new IOException("pacote PTP/IP invalido");
        var corpo = new byte[tamanho - 8];
        await fluxo.ReadExactlyAsync(corpo, ct).ConfigureAwait(false);
        return (BinaryPrimitives.ReadUInt32LittleEndian(cabecalho.AsSpan(4)), corpo);
    }

    private static Task EscreverPacoteAsync(NetworkStream fluxo, uint tipo, byte[] corpo, CancellationToken ct)
        => fluxo.WriteAsync((byte[])[.. BitConverter.GetBytes(8 + corpo.Length), .. BitConverter.GetBytes(tipo), .. corpo], ct).AsTask();

    // ---------- HTTP: GET dos caminhos Yizhi (/app/...) e Novatek (/?custom=1&cmd=...) ----------

    private async Task AtenderHttpAsync(NetworkStream fluxo, CancellationToken ct)
    {
        var pedido = new StringBuilder();
        var buffer = new byte[1024];
        while (!pedido.ToString().Contains("\r\n\r\n", StringComparison.Ordinal))
        {
            int lidos = await fluxo.ReadAsync(buffer, ct).ConfigureAwait(false);
            if (lidos <= 0) return;
            pedido.Append(Encoding.ASCII.GetString(buffer, 0, lidos));
        }
        var alvo = pedido.ToString().Split(' ', 3) is [_, var caminho, ..] ? caminho : "/";
        string? corpo;
        lock (_trava) corpo = ResponderHttp(alvo);
        var bytes = Encoding.UTF8.GetBytes(corpo ?? "nao encontrado");
        var cabecalho = $"HTTP/1.1 {(corpo is null ? "404 Not Found" : "200 OK")}\r\nContent-Type: {(alvo.StartsWith("/?", StringComparison.Ordinal) ? "text/xml" : "application/json")}\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
        await fluxo.WriteAsync((byte[])[.. Encoding.ASCII.GetBytes(cabecalho), .. bytes], ct).ConfigureAwait(false);
    }

    private string? ResponderHttp(string alvo)
    {
        var partes = alvo.Split('?', 2);
        var consulta = (partes.Length > 1 ? partes[1] : string.Empty).Split('&').Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : string.Empty);
        string Ok() => "{\"result\":0}";
        switch (partes[0])
        {
            case "/app/getparamitems":
                var itens = string.Join(",", EtiquetasEv.Select((e, i) => $"{{\"label\":\"{e}\",\"id\":{i}}}"));
                return $"{{\"ev\":{{\"value\":{IndiceEv},\"items\":[{itens}]}},\"rec\":{{\"value\":{(Gravando ? 1 : 0)}}}}}";
            case "/app/getmediainfo":
                return $"{{\"rtsp\":\"rtsp://{Ip}:554/\"}}";
            case "/app/getparamvalue" when consulta.GetValueOrDefault("param") == "rec":
                return $"{{\"result\":0,\"value\":\"{(Gravando ? 1 : 0)}\"}}";
            case "/app/setparamvalue" when consulta.GetValueOrDefault("param") == "ev" && int.TryParse(consulta.GetValueOrDefault("value"), out var indice) && indice >= 0 && indice < EtiquetasEv.Length:
                IndiceEv = indice;
                return Ok();
            case "/app/snapshot":
                Fotos++;
                return Ok();
            case "/app/enterrecorder":
                Gravando = true;
                return Ok();
            case "/app/exitrecorder":
                Gravando = false;
                return Ok();
            case "/" when consulta.GetValueOrDefault("custom") == "1":
                switch (consulta.GetValueOrDefault("cmd"))
                {
                    case "3015": return "<?xml version=\"1.0\"?><LIST><ALLFile><File><NAME>VID0001.MP4</NAME></File></ALLFile></LIST>";
                    case "1001": Fotos++; break;
                    case "2001": Gravando = consulta.GetValueOrDefault("par") == "1"; break;
                    default: return null;
                }
                return "<?xml version=\"1.0\"?><Function><Status>0</Status></Function>";
            default:
                return null;
        }
    }
}
