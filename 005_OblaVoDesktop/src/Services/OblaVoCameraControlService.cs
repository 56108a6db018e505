/*
 * Controls a camera over PTP/IP. ConectarAsync opens a command connection, runs the init
 * handshake, opens a second event connection tied to the returned connection number, starts a
 * background listener on it and opens a session. From then on every operation goes through
 * ExecutarAsync, which runs one transaction at a time under a semaphore and numbers it from the
 * shared _transacao counter; ExigirAsync adds the OK check. Property steps read the camera's
 * DevicePropDesc, work out the next value from its range or list, write it and read it back.
 * Progress goes out as text through Mensagem.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Cliente PTP/IP (ISO 15740 sobre TCP, CIPA DC-X005) das câmeras iCatch: canal de comandos e canal de
/// eventos na mesma porta, sessão PTP, foto, gravação, zoom, exposição e propriedades cruas.
/// </summary>
public sealed class OblaVoCameraControlService : IAsyncDisposable
{
    // Tipos de pacote PTP/IP.
    private const uint InitCommandRequest = 1, InitCommandAck = 2, InitEventRequest = 3, InitEventAck = 4, InitFail = 5,
        OperationRequest = 6, OperationResponse = 7, PacoteEvento = 8, StartData = 9, Data = 10, EndData = 12,
        ProbeRequest = 13, ProbeResponse = 14;
    // Operações PTP usadas aqui.
    private const ushort OpGetDeviceInfo = 0x1001, OpOpenSession = 0x1002, OpCloseSession = 0x1003, OpInitiateCapture = 0x100E,
        OpGetDevicePropDesc = 0x1014, OpGetDevicePropValue = 0x1015, OpSetDevicePropValue = 0x1016,
        OpTerminateOpenCapture = 0x1018, OpInitiateOpenCapture = 0x101C;
    /// <summary>
    /// Only this code counts as success in ExigirAsync and AtualizarGravacaoAsync.
    /// </summary>
    private const ushort RespostaOk = 0x2001;

    public const uint PropriedadeBateria = 0x5001;
    /// <summary>Zoom óptico: a distância focal da lente que o fabricante montou.</summary>
    public const uint PropriedadeDistanciaFocal = 0x5008;
    public const uint PropriedadeExposicao = 0x5010;
    public const uint PropriedadeZoomDigital = 0x5016;
    /// <summary>Estado de gravação (código do fabricante que a tela relê depois de gravar/parar).</summary>
    public const uint PropriedadeGravacao = 0xE604;

    /// <summary>
    /// Time limit for each connect, each handshake exchange and each whole transaction; when it
    /// passes, a transaction is reported as a dropped link.
    /// </summary>
    private static readonly TimeSpan EsperaPorResposta = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Lets only one transaction use the command stream at a time, because ExecutarAsync takes the
    /// next packets it reads as its own response.
    /// </summary>
    private readonly SemaphoreSlim _trava = new(1, 1);
    private TcpClient? _comando;
    private TcpClient? _eventos;
    private NetworkStream? _fluxo;
    /// <summary>
    /// Cancelled on disconnect to stop the background event listener.
    /// </summary>
    private CancellationTokenSource? _vidaDosEventos;
    /// <summary>
    /// Next transaction id: reset to 0 before OpenSession and incremented by every ExecutarAsync
    /// call, including calls that fail.
    /// </summary>
    private uint _transacao;
    /// <summary>
    /// Id of the InitiateOpenCapture transaction that started recording, handed back to
    /// TerminateOpenCapture; null when this session has not opened one.
    /// </summary>
    private uint? _capturaAberta;

    public event EventHandler<string>? Mensagem;

    public bool Conectado { get; private set; }
    public string IpConectado { get; private set; } = string.Empty;
    /// <summary>
    /// Null until it is read or set; otherwise the last value read from the recording property, or
    /// the last state requested.
    /// </summary>
    public bool? GravandoDetectado { get; private set; }
    public int? ExposicaoAtual { get; private set; }

    public async Task ConectarAsync(string ip, int porta, CancellationToken cancellationToken = default, string? ipLocal = null)
    {
        if (string.IsNullOrWhiteSpace(ip)) throw new ArgumentException("Informe o IP da camera.", nameof(ip));
        // Any previous connection is closed first, so a reconnect does not leave old sockets or an
        // old listener running.
        await DesconectarAsync().ConfigureAwait(false);
        try
        {
            _comando = await AbrirAsync(ip, porta, ipLocal, cancellationToken).ConfigureAwait(false);
            _fluxo = _comando.GetStream();
            // Init_Command_Request: GUID deste computador, nome e versão 1.0 do protocolo.
            var nome = Encoding.Unicode.GetBytes("OblaVo\0");
            // The body is the 16-byte GUID, the NUL-terminated UTF-16 name and a 32-bit version.
            // "OblaVo\0" takes 14 bytes, so the body is 34 bytes.
            var pedido = new byte[16 + nome.Length + 4];
            Guid.NewGuid().TryWriteBytes(pedido);
            nome.CopyTo(pedido, 16);
            BinaryPrimitives.WriteUInt32LittleEndian(pedido.AsSpan(16 + nome.Length), 0x00010000);
            var (tipo, corpo) = await TrocarAsync(_fluxo, InitCommandRequest, pedido, cancellationToken).ConfigureAwait(false);
            // InitFail carries its reason code in the first four bytes of the body.
            if (tipo == InitFail) throw new InvalidOperationException($"a camera recusou a conexao PTP/IP (motivo 0x{U32(corpo, 0):X})");
            if (tipo != InitCommandAck) throw new IOException($"resposta PTP/IP inesperada na conexao (tipo {tipo})");
            uint conexao = U32(corpo, 0);

            // O canal de eventos leva o número da conexão que a câmera acabou de dar.
            _eventos = await AbrirAsync(ip, porta, ipLocal, cancellationToken).ConfigureAwait(false);
            var fluxoDeEventos = _eventos.GetStream();
            (tipo, _) = await TrocarAsync(fluxoDeEventos, InitEventRequest, BitConverter.GetBytes(conexao), cancellationToken).ConfigureAwait(false);
            if (tipo != InitEventAck) throw new IOException($"a camera nao abriu o canal de eventos PTP/IP (tipo {tipo})");
            _vidaDosEventos = new CancellationTokenSource();
            // The listener runs without being awaited for the life of the connection; its
            // exceptions are handled inside it.
            _ = OuvirEventosAsync(fluxoDeEventos, _vidaDosEventos.Token);

            // OpenSession é a transação 0; as seguintes contam a partir de 1.
            _transacao = 0;
            // The single parameter is the session id, 1.
            await ExigirAsync(OpOpenSession, "abrir sessao", cancellationToken, null, 1).ConfigureAwait(false);
            Conectado = true;
            IpConectado = ip;
            Registrar($"controle conectado em {ip}:{porta.ToString(CultureInfo.InvariantCulture)} (PTP/IP, conexao {conexao.ToString(CultureInfo.InvariantCulture)})");
            // The silent read logs only if the state changes; since it was null before, it logs
            // whenever the camera answers the property.
            await AtualizarGravacaoAsync(cancellationToken, silencioso: true).ConfigureAwait(false);
        }
        catch
        {
            // On any failure, the sockets opened so far and the listener are torn down before
            // rethrowing.
            await DesconectarAsync().ConfigureAwait(false);
            throw;
        }
    }

    public async Task FotoAsync(CancellationToken cancellationToken = default)
    {
        // StorageID 0 e formato 0: a câmera escolhe o cartão e o formato.
        await ExigirAsync(OpInitiateCapture, "foto", cancellationToken, null, 0, 0).ConfigureAwait(false);
        Registrar("foto -> OK (a imagem fica no cartao da camera)");
    }

    public async Task AtualizarGravacaoAsync(CancellationToken cancellationToken = default, bool silencioso = false)
    {
        // ExecutarAsync is used instead of ExigirAsync so that a camera rejecting the property
        // leaves the state unchanged rather than throwing.
        var (codigo, dados) = await ExecutarAsync(OpGetDevicePropValue, null, cancellationToken, PropriedadeGravacao).ConfigureAwait(false);
        var anterior = GravandoDetectado;
        // Sem a propriedade, vale o que esta sessão abriu ou fechou.
        GravandoDetectado = codigo == RespostaOk && dados.Length > 0 ? dados.Any(b => b != 0) : GravandoDetectado;
        // A silent refresh logs only on a change; a non-OK answer is added to the message.
        if (!silencioso || anterior != GravandoDetectado)
            Registrar("estado da camera: " + OblaVoCameraG1ControlService.DescreverEstado(GravandoDetectado) +
                      (codigo == RespostaOk ? string.Empty : $" (a camera respondeu {DescreverResposta(codigo)})"));
    }

    public async Task DefinirGravacaoAsync(bool gravar, CancellationToken cancellationToken = default)
    {
        if (gravar)
        {
            // The id is captured before the call because ExecutarAsync increments _transacao. For
            // example, with _transacao at 5 the capture opens as transaction 5, and 5 is later
            // passed to TerminateOpenCapture.
            uint id = _transacao;
            await ExigirAsync(OpInitiateOpenCapture, "gravar", cancellationToken, null, 0, 0).ConfigureAwait(false);
            _capturaAberta = id;
        }
        else
        {
            // TerminateOpenCapture leva a transação que abriu a gravação.
            await ExigirAsync(OpTerminateOpenCapture, "parar", cancellationToken, null, _capturaAberta ?? 0).ConfigureAwait(false);
            // Cleared only after the camera confirms the stop; when no open capture was recorded,
            // 0 was sent instead.
            _capturaAberta = null;
        }
        // The requested state is stored first so that a camera without the recording property
        // still shows it; the refresh below replaces it whenever the property answers.
        GravandoDetectado = gravar;
        Registrar("gravar/parar -> OK (pedido: " + OblaVoCameraG1ControlService.DescreverEstado(gravar) + ")");
        await AtualizarGravacaoAsync(cancellationToken, silencioso: true).ConfigureAwait(false);
    }

    public Task AjustarZoomAsync(int passo, CancellationToken cancellationToken = default)
        => DarPassoAsync(PropriedadeZoomDigital, passo, cancellationToken);

    /// <summary>
    /// Both zoom kinds step through DarPassoAsync, so each call moves at most one value in the
    /// camera's range or list.
    /// </summary>
    public Task AjustarZoomFabricanteAsync(int passo, CancellationToken cancellationToken = default)
        => DarPassoAsync(PropriedadeDistanciaFocal, passo, cancellationToken);

    public async Task<int?> AjustarExposicaoAsync(int passo, CancellationToken cancellationToken = default)
    {
        // Stores the value read back after the write, which may differ from the value requested.
        ExposicaoAtual = await DarPassoAsync(PropriedadeExposicao, passo, cancellationToken).ConfigureAwait(false);
        return ExposicaoAtual;
    }

    public async Task AtualizarExposicaoAsync(CancellationToken cancellationToken = default)
    {
        var descricao = await LerDescricaoAsync(PropriedadeExposicao, cancellationToken).ConfigureAwait(false);
        ExposicaoAtual = descricao.ValorAtual;
        Registrar($"{NomeDaPropriedade(PropriedadeExposicao)} = {descricao.ValorAtual.ToString(CultureInfo.InvariantCulture)}");
    }

    public async Task<byte[]> LerPropriedadeAsync(uint codigo, CancellationToken cancellationToken = default)
    {
        var dados = await ExigirAsync(OpGetDevicePropValue, NomeDaPropriedade(codigo), cancellationToken, null, codigo).ConfigureAwait(false);
        Registrar($"{NomeDaPropriedade(codigo)} = {DescreverValor(dados)}");
        return dados;
    }

    public async Task EscreverPropriedadeAsync(uint codigo, byte[] valor, CancellationToken cancellationToken = default)
    {
        await ExigirAsync(OpSetDevicePropValue, NomeDaPropriedade(codigo), cancellationToken, valor, codigo).ConfigureAwait(false);
        Registrar($"{NomeDaPropriedade(codigo)} <- {DescreverValor(valor)}");
    }

    public async Task DiagnosticarAsync(CancellationToken cancellationToken = default)
    {
        Registrar("--- diagnostico PTP/IP ---");
        // DeviceInfo is parsed by skipping its fields in a fixed order, so every later read
        // depends on the offsets before it.
        var info = await ExigirAsync(OpGetDeviceInfo, "informacoes da camera", cancellationToken, null).ConfigureAwait(false);
        // DeviceInfo: versão (2), extensão do fabricante (4+2+texto), modo (2), listas e textos.
        int p = 8;
        // Offset 8 lands on the extension text, after fields of 2, 4 and 2 bytes.
        string extensao = LerTexto(info, ref p);
        // Skips the 16-bit functional mode.
        p += 2;
        var operacoes = LerLista(info, ref p);
        // Events supported; read only to move past them.
        LerLista(info, ref p);
        var propriedades = LerLista(info, ref p);
        // Capture and image formats; read only to reach the manufacturer, model and version
        // strings.
        LerLista(info, ref p);
        LerLista(info, ref p);
        string fabricante = LerTexto(info, ref p), modelo = LerTexto(info, ref p), versao = LerTexto(info, ref p);
        Registrar($"camera: {fabricante} {modelo} (versao {versao}, extensao \"{extensao}\"), {operacoes.Count} operacoes, {propriedades.Count} propriedades");
        // Each advertised property is read in turn. A non-OK answer is logged and the loop goes
        // on, while an IOException ends it.
        foreach (var codigo in propriedades)
        {
            try { await LerPropriedadeAsync(codigo, cancellationToken).ConfigureAwait(false); }
            catch (InvalidOperationException excecao) { Registrar(excecao.Message); }
        }
    }

    /// <summary>
    /// Procura o anúncio do serviço PTP/IP (_ptp._tcp, mDNS) e devolve o IP de quem respondeu; null quando
    /// ninguém respondeu no tempo dado.
    /// </summary>
    public static async Task<string?> DescobrirAsync(TimeSpan espera)
    {
        // One deadline covers the send and every receive; when it expires the loop ends by
        // cancellation and null is returned.
        using var limite = new CancellationTokenSource(espera);
        try
        {
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            // Pergunta PTR por _ptp._tcp.local pedindo resposta direta (bit QU), como manda o mDNS.
            byte[] pergunta = [0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 4, .. "_ptp"u8, 4, .. "_tcp"u8, 5, .. "local"u8, 0, 0, 12, 0x80, 1];
            await udp.SendAsync(pergunta, new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353), limite.Token).ConfigureAwait(false);
            // Unrelated mDNS traffic that reaches this socket is skipped until a matching answer
            // arrives or time runs out.
            while (true)
            {
                var resposta = await udp.ReceiveAsync(limite.Token).ConfigureAwait(false);
                // Só conta uma resposta (bit QR) que fale do serviço PTP/IP.
                if (resposta.Buffer.Length > 12 && (resposta.Buffer[2] & 0x80) != 0 && resposta.Buffer.AsSpan().IndexOf("_ptp"u8) >= 0)
                    return resposta.RemoteEndPoint.Address.ToString();
            }
        }
        catch (Exception excecao) when (excecao is OperationCanceledException or SocketException)
        {
            // A timeout and a socket failure both mean that no camera was found.
            return null;
        }
    }

    /// <summary>
    /// Standard names cover 0x5001 through 0x501F. The recording code is matched before the range
    /// check; other codes from 0xD000 to 0xFFFF are labelled as manufacturer functions, and
    /// anything else is shown in hex.
    /// </summary>
    public static string NomeDaPropriedade(uint codigo) => codigo switch
    {
        PropriedadeBateria => "Bateria",
        0x5002 => "Modo de funcionamento",
        0x5003 => "Tamanho da imagem",
        0x5004 => "Compressao",
        0x5005 => "Balanco de branco",
        0x5006 => "Ganho RGB",
        0x5007 => "Abertura (F)",
        PropriedadeDistanciaFocal => "Distancia focal",
        0x5009 => "Distancia de foco",
        0x500A => "Modo de foco",
        0x500B => "Medicao da exposicao",
        0x500C => "Flash",
        0x500D => "Tempo de exposicao",
        0x500E => "Programa de exposicao",
        0x500F => "ISO",
        PropriedadeExposicao => "Exposicao (EV)",
        0x5011 => "Data e hora",
        0x5012 => "Atraso da captura",
        0x5013 => "Modo de captura",
        0x5014 => "Contraste",
        0x5015 => "Nitidez",
        PropriedadeZoomDigital => "Zoom digital",
        0x5017 => "Efeito",
        0x5018 => "Fotos em sequencia",
        0x5019 => "Intervalo da sequencia",
        0x501A => "Fotos do time-lapse",
        0x501B => "Intervalo do time-lapse",
        0x501C => "Medicao do foco",
        0x501D => "Endereco de envio",
        0x501E => "Autor",
        0x501F => "Direitos autorais",
        PropriedadeGravacao => "Gravacao",
        >= 0xD000 and <= 0xFFFF => "Funcao do fabricante 0x" + codigo.ToString("X4", CultureInfo.InvariantCulture),
        _ => "Propriedade 0x" + codigo.ToString("X4", CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Texto PTP (tamanho + UTF-16LE com NUL) vira o texto; 1, 2 ou 4 bytes viram o número (LSB primeiro);
    /// o resto sai em hexadecimal.
    /// </summary>
    public static string DescreverValor(byte[] valor)
    {
        if (valor is null || valor.Length == 0) return "(vazio)";
        // A PTP string begins with its character count. For example, a 5-byte value whose first
        // byte is 2 is read as two UTF-16 units. A 3-byte value starting with 1 is also taken as
        // text, so it never reaches the number cases.
        if (valor.Length == 1 + 2 * valor[0] && valor[0] > 0)
            return "\"" + Encoding.Unicode.GetString(valor, 1, valor.Length - 1).TrimEnd('\0') + "\"";
        string hex = string.Join(" ", valor.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
        // Two-byte and four-byte values are read as signed, so FF FF shows as "-1 (FF FF)"; a
        // single byte is shown unsigned.
        return valor.Length switch
        {
            1 => valor[0].ToString(CultureInfo.InvariantCulture),
            2 => BinaryPrimitives.ReadInt16LittleEndian(valor).ToString(CultureInfo.InvariantCulture) + " (" + hex + ")",
            4 => BinaryPrimitives.ReadInt32LittleEndian(valor).ToString(CultureInfo.InvariantCulture) + " (" + hex + ")",
            _ => hex,
        };
    }

    public async Task DesconectarAsync()
    {
        // CloseSession is attempted only while connected, with a one-second limit, and its failure
        // is ignored so the teardown below still runs.
        if (Conectado)
        {
            try
            {
                using var limite = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                await ExecutarAsync(OpCloseSession, null, limite.Token).ConfigureAwait(false);
            }
            catch { }
        }
        // Cancelling first makes the listener's socket error fall into its silent catch, instead
        // of being reported as the camera closing the channel.
        try { _vidaDosEventos?.Cancel(); } catch { }
        try { _fluxo?.Dispose(); } catch { }
        try { _comando?.Dispose(); } catch { }
        try { _eventos?.Dispose(); } catch { }
        _vidaDosEventos = null;
        _fluxo = null;
        _comando = null;
        _eventos = null;
        _capturaAberta = null;
        Conectado = false;
        GravandoDetectado = null;
        ExposicaoAtual = null;
        // The end is logged only when an address was set, which happens only after a connect
        // succeeds.
        if (IpConectado.Length > 0) Registrar("controle PTP/IP encerrado com " + IpConectado);
        IpConectado = string.Empty;
    }

    public async ValueTask DisposeAsync() => await DesconectarAsync().ConfigureAwait(false);

    /// <summary>Anda um passo (só o sinal conta) na faixa ou na lista que a câmera informa, e relê.</summary>
    private async Task<int> DarPassoAsync(uint codigo, int passo, CancellationToken cancellationToken)
    {
        // The descriptor is read first, so the write uses the camera's own data type, limits and
        // writability.
        var descricao = await LerDescricaoAsync(codigo, cancellationToken).ConfigureAwait(false);
        if (!descricao.PodeEscrever) throw new InvalidOperationException($"{NomeDaPropriedade(codigo)}: a camera nao deixa alterar");
        int novo = ProximoValor(descricao, passo);
        // When the value is already at an edge, nothing is written; the read-back still logs and
        // returns the camera's value.
        if (novo != descricao.ValorAtual)
            await EscreverPropriedadeAsync(codigo, Codificar(descricao.Tipo, novo), cancellationToken).ConfigureAwait(false);
        var depois = await LerDescricaoAsync(codigo, cancellationToken).ConfigureAwait(false);
        Registrar($"{NomeDaPropriedade(codigo)} = {depois.ValorAtual.ToString(CultureInfo.InvariantCulture)}");
        return depois.ValorAtual;
    }

    /// <summary>
    /// Only the sign of passo counts, and 0 keeps the current value. With a range of min 0, max 10
    /// and step 2 and a current value of 9, a step of +1 gives 11, which is clamped to 10.
    /// </summary>
    internal static int ProximoValor(DescricaoPropriedadePtp descricao, int passo)
    {
        int sentido = Math.Sign(passo);
        if (descricao.ValoresAceitos is { Count: > 0 } aceitos)
        {
            // The list is sorted so that neighbours follow numeric order rather than the order the
            // camera sent.
            var lista = aceitos.Order().ToList();
            int i = lista.IndexOf(descricao.ValorAtual);
            if (i >= 0) return lista[Math.Clamp(i + sentido, 0, lista.Count - 1)];
            // Valor atual fora da lista: o vizinho no sentido pedido, quando existe.
            int j = sentido > 0 ? lista.FindIndex(v => v > descricao.ValorAtual) : lista.FindLastIndex(v => v < descricao.ValorAtual);
            // For example, with the list {0, 4, 8} and a current value of 5, +1 gives 8 and -1
            // gives 4; with no neighbour in that direction the current value stays.
            return j >= 0 && sentido != 0 ? lista[j] : descricao.ValorAtual;
        }
        // The sum is done in long so it cannot overflow int before clamping; a missing step, or
        // one below 1, counts as 1.
        long novo = descricao.ValorAtual + (long)sentido * Math.Max(descricao.Passo ?? 1, 1);
        return (int)Math.Clamp(novo, descricao.Minimo ?? int.MinValue, descricao.Maximo ?? int.MaxValue);
    }

    private async Task<DescricaoPropriedadePtp> LerDescricaoAsync(uint codigo, CancellationToken cancellationToken)
        => LerDescricao(await ExigirAsync(OpGetDevicePropDesc, NomeDaPropriedade(codigo), cancellationToken, null, codigo).ConfigureAwait(false));

    /// <summary>DevicePropDesc: código, tipo, get/set, padrão, atual, forma (1 = faixa, 2 = lista).</summary>
    internal static DescricaoPropriedadePtp LerDescricao(byte[] dados)
    {
        // Reading starts at offset 4, after the 16-bit property code and the 16-bit type read at
        // offset 2.
        int p = 4;
        ushort tipo = BinaryPrimitives.ReadUInt16LittleEndian(dados.AsSpan(2));
        bool podeEscrever = dados[p++] != 0;
        int padrao = LerValor(dados, ref p, tipo), atual = LerValor(dados, ref p, tipo);
        // A descriptor that ends after the current value has no form byte, which is treated as 0,
        // meaning neither a range nor a list.
        byte forma = p < dados.Length ? dados[p++] : (byte)0;
        int? minimo = null, maximo = null, passo = null;
        List<int>? aceitos = null;
        if (forma == 1)
        {
            minimo = LerValor(dados, ref p, tipo);
            maximo = LerValor(dados, ref p, tipo);
            passo = LerValor(dados, ref p, tipo);
        }
        else if (forma == 2)
        {
            // The list form is a 16-bit count followed by that many values of the property's own
            // type.
            int quantos = BinaryPrimitives.ReadUInt16LittleEndian(dados.AsSpan(p));
            p += 2;
            aceitos = [];
            for (int i = 0; i < quantos; i++) aceitos.Add(LerValor(dados, ref p, tipo));
        }
        // The property code is read from offset 0.
        return new DescricaoPropriedadePtp(BinaryPrimitives.ReadUInt16LittleEndian(dados), tipo, podeEscrever, padrao, atual, forma, minimo, maximo, passo, aceitos);
    }

    /// <summary>Tamanho em bytes dos tipos inteiros PTP (1/2 = 8 bits, 3/4 = 16, 5/6 = 32, 7/8 = 64; ímpar = com sinal).</summary>
    private static int TamanhoDoTipo(ushort tipo) => tipo switch
    {
        1 or 2 => 1,
        3 or 4 => 2,
        5 or 6 => 4,
        7 or 8 => 8,
        _ => throw new InvalidDataException($"tipo PTP 0x{tipo:X4} nao tratado"),
    };

    private static int LerValor(byte[] dados, ref int p, ushort tipo)
    {
        // Texto (0xFFFF): só o tamanho é pulado, o valor numérico fica 0.
        if (tipo == 0xFFFF)
        {
            // A string value is skipped as one count byte plus two bytes per character.
            p += 1 + 2 * dados[p];
            return 0;
        }
        int tamanho = TamanhoDoTipo(tipo);
        long valor = 0;
        // Bytes are assembled from the last one backwards, which reads them little-endian; for
        // example, 34 12 gives 0x1234.
        for (int i = tamanho - 1; i >= 0; i--) valor = valor << 8 | dados[p + i];
        p += tamanho;
        // Odd types are signed. The XOR-and-subtract extends the sign: one byte of 0xFF gives (255
        // ^ 128) - 128 = -1.
        if (tipo % 2 == 1 && tamanho < 8)
        {
            long sinal = 1L << (8 * tamanho - 1);
            valor = (valor ^ sinal) - sinal;
        }
        return (int)valor;
    }

    /// <summary>
    /// Keeps the first TamanhoDoTipo bytes of the 64-bit form. On a little-endian host these are
    /// the low bytes, so -1 written as a 16-bit type becomes FF FF.
    /// </summary>
    private static byte[] Codificar(ushort tipo, int valor)
        => BitConverter.GetBytes((long)valor).AsSpan(0, TamanhoDoTipo(tipo)).ToArray();

    private static string LerTexto(byte[] dados, ref int p)
    {
        // One count byte (which includes the NUL), then that many UTF-16LE units.
        int letras = dados[p++];
        string texto = Encoding.Unicode.GetString(dados, p, 2 * letras).TrimEnd('\0');
        p += 2 * letras;
        return texto;
    }

    private static List<uint> LerLista(byte[] dados, ref int p)
    {
        // A PTP array is a 32-bit count followed by 16-bit codes.
        int quantos = (int)U32(dados, p);
        p += 4;
        var lista = new List<uint>(quantos);
        for (int i = 0; i < quantos; i++, p += 2) lista.Add(BinaryPrimitives.ReadUInt16LittleEndian(dados.AsSpan(p)));
        return lista;
    }

    private async Task<byte[]> ExigirAsync(ushort operacao, string nome, CancellationToken cancellationToken, byte[]? envio, params uint[] parametros)
    {
        var (codigo, dados) = await ExecutarAsync(operacao, envio, cancellationToken, parametros).ConfigureAwait(false);
        // Any non-OK answer becomes InvalidOperationException, which DiagnosticarAsync catches for
        // each property.
        if (codigo != RespostaOk) throw new InvalidOperationException($"{nome}: a camera respondeu {DescreverResposta(codigo)}");
        return dados;
    }

    /// <summary>Uma transação por vez: pedido, fase de dados (enviada ou recebida) e resposta.</summary>
    private async Task<(ushort Codigo, byte[] Dados)> ExecutarAsync(ushort operacao, byte[]? envio, CancellationToken cancellationToken, params uint[] parametros)
    {
        // Checked before waiting on the lock, so a call made while disconnected fails at once.
        var fluxo = _fluxo ?? throw new InvalidOperationException("O controle PTP/IP nao esta conectado.");
        await _trava.WaitAsync(cancellationToken).ConfigureAwait(false);
        // The time limit covers sending and all reading, but not the wait for the lock.
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limite.CancelAfter(EsperaPorResposta);
        try
        {
            uint id = _transacao++;
            // Request layout: a 4-byte data-phase flag, a 2-byte operation code, a 4-byte
            // transaction id, then 4 bytes per parameter. Two parameters make 18 bytes.
            var pedido = new byte[10 + 4 * parametros.Length];
            // Fase de dados: 1 = nenhuma ou vinda da câmera, 2 = enviada à câmera.
            BinaryPrimitives.WriteUInt32LittleEndian(pedido, envio is null ? 1u : 2u);
            BinaryPrimitives.WriteUInt16LittleEndian(pedido.AsSpan(4), operacao);
            BinaryPrimitives.WriteUInt32LittleEndian(pedido.AsSpan(6), id);
            for (int i = 0; i < parametros.Length; i++) BinaryPrimitives.WriteUInt32LittleEndian(pedido.AsSpan(10 + 4 * i), parametros[i]);
            await EscreverPacoteAsync(fluxo, OperationRequest, pedido, limite.Token).ConfigureAwait(false);
            if (envio is not null)
            {
                var inicio = new byte[12];
                BinaryPrimitives.WriteUInt32LittleEndian(inicio, id);
                BinaryPrimitives.WriteUInt64LittleEndian(inicio.AsSpan(4), (ulong)envio.Length);
                await EscreverPacoteAsync(fluxo, StartData, inicio, limite.Token).ConfigureAwait(false);
                // StartData announces the total length; the payload then goes in a single EndData
                // packet prefixed with the transaction id.
                await EscreverPacoteAsync(fluxo, EndData, [.. BitConverter.GetBytes(id), .. envio], limite.Token).ConfigureAwait(false);
            }
            var recebidos = new List<byte>();
            while (true)
            {
                var (tipo, corpo) = await LerPacoteAsync(fluxo, limite.Token).ConfigureAwait(false);
                // StartData only announces the length and carries nothing to keep.
                if (tipo == StartData) continue;
                // Incoming data packets begin with the 4-byte transaction id, which is skipped;
                // the payload is collected until OperationResponse arrives.
                if (tipo is Data or EndData) { recebidos.AddRange(corpo.Skip(4)); continue; }
                if (tipo != OperationResponse) throw new IOException($"pacote PTP/IP inesperado (tipo {tipo})");
                // The response code is the first two bytes; any response parameters after it are
                // ignored.
                return (BinaryPrimitives.ReadUInt16LittleEndian(corpo), recebidos.ToArray());
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // O canal fica fora de sincronia depois de uma resposta perdida: vale como conexão caída.
            throw new IOException($"a camera nao respondeu a operacao PTP 0x{operacao:X4} a tempo");
        }
        finally
        {
            // Released in finally, so a failed or timed-out transaction does not block the next
            // one.
            _trava.Release();
        }
    }

    private async Task OuvirEventosAsync(NetworkStream fluxo, CancellationToken cancellationToken)
    {
        try
        {
            // Loops until disconnect cancels the token or a read fails.
            while (!cancellationToken.IsCancellationRequested)
            {
                var (tipo, corpo) = await LerPacoteAsync(fluxo, cancellationToken).ConfigureAwait(false);
                // A câmera sonda se o computador segue vivo; sem resposta ela derruba a conexão.
                if (tipo == ProbeRequest) await EscreverPacoteAsync(fluxo, ProbeResponse, [], cancellationToken).ConfigureAwait(false);
                else if (tipo == PacoteEvento && corpo.Length >= 6)
                    Registrar($"evento da camera 0x{BinaryPrimitives.ReadUInt16LittleEndian(corpo):X4}" +
                              (corpo.Length >= 10 ? $" ({NomeDaPropriedade(U32(corpo, 6))})" : string.Empty));
            }
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // A failure that our own cancellation did not cause marks the control as disconnected;
            // the command socket stays open until DesconectarAsync closes it.
            Conectado = false;
            Registrar("a camera fechou o canal de eventos PTP/IP");
        }
        catch (Exception)
        {
        }
    }

    private static async Task<TcpClient> AbrirAsync(string ip, int porta, string? ipLocal, CancellationToken cancellationToken)
    {
        // ipLocal is passed to CriarClienteAmarrado; if the connect fails, the client is disposed
        // before rethrowing.
        var cliente = OblaVoCameraG1ControlService.CriarClienteAmarrado(ipLocal);
        try
        {
            using var limite = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            limite.CancelAfter(EsperaPorResposta);
            // IPAddress.Parse accepts only a literal address, so a host name in ip throws.
            await cliente.ConnectAsync(new IPEndPoint(IPAddress.Parse(ip), porta), limite.Token).ConfigureAwait(false);
            return cliente;
        }
        catch
        {
            cliente.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A single deadline covers one send and one read; it is used for the two init handshakes.
    /// </summary>
    private static async Task<(uint Tipo, byte[] Corpo)> TrocarAsync(NetworkStream fluxo, uint tipo, byte[] corpo, CancellationToken cancellationToken)
    {
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limite.CancelAfter(EsperaPorResposta);
        await EscreverPacoteAsync(fluxo, tipo, corpo, limite.Token).ConfigureAwait(false);
        return await LerPacoteAsync(fluxo, limite.Token).ConfigureAwait(false);
    }

    /// <summary>Pacote PTP/IP: tamanho total (4), tipo (4) e corpo, tudo LSB primeiro.</summary>
    private static async Task EscreverPacoteAsync(NetworkStream fluxo, uint tipo, byte[] corpo, CancellationToken cancellationToken)
    {
        var pacote = new byte[8 + corpo.Length];
        // The length field includes the 8-byte header, so an empty probe response is 8 bytes in
        // total.
        BinaryPrimitives.WriteUInt32LittleEndian(pacote, (uint)pacote.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(pacote.AsSpan(4), tipo);
        corpo.CopyTo(pacote, 8);
        await fluxo.WriteAsync(pacote, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<(uint Tipo, byte[] Corpo)> LerPacoteAsync(NetworkStream fluxo, CancellationToken cancellationToken)
    {
        var cabecalho = new byte[8];
        await fluxo.ReadExactlyAsync(cabecalho, cancellationToken).ConfigureAwait(false);
        uint tamanho = U32(cabecalho, 0);
        // Lengths smaller than the header or larger than 64 MiB are rejected before any memory is
        // allocated, and the exception ends the current read.
        if (tamanho < 8 || tamanho > 64 * 1024 * 1024) throw new IOException($"pacote PTP/IP invalido ({tamanho} bytes)");
        var corpo = new byte[tamanho - 8];
        await fluxo.ReadExactlyAsync(corpo, cancellationToken).ConfigureAwait(false);
        return (U32(cabecalho, 4), corpo);
    }

    private static uint U32(byte[] dados, int p) => BinaryPrimitives.ReadUInt32LittleEndian(dados.AsSpan(p));

    private static string DescreverResposta(ushort codigo) => codigo switch
    {
        RespostaOk => "OK",
        0x2002 => "erro geral (0x2002)",
        0x2003 => "sessao nao aberta (0x2003)",
        0x2005 => "operacao nao suportada (0x2005)",
        0x200A => "propriedade nao suportada (0x200A)",
        0x2018 => "captura ja encerrada (0x2018)",
        0x2019 => "camera ocupada (0x2019)",
        0x201C => "valor invalido (0x201C)",
        0x201D => "parametro invalido (0x201D)",
        _ => "0x" + codigo.ToString("X4", CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Raised on whichever thread logs, which includes the event listener's thread.
    /// </summary>
    private void Registrar(string linha) => Mensagem?.Invoke(this, linha);
}
