/*
 * Runs Windows command-line tools (netsh, arp, ipconfig) and parses their Portuguese or English
 * text output. With that it lists Wi-Fi adapters and networks, reads connection state, joins a
 * camera network through a temporary profile, and later deletes that profile and reconnects to the
 * earlier network. Camera discovery builds a list of candidate IPs from the typed IP, fixed
 * addresses, the gateway and ARP neighbours. It then probes each with a TCP connect on the RTSP
 * port and an RTSP DESCRIBE over a list of paths, using clients made for the chosen adapter's
 * local IP. The only state is static, so instances share nothing mutable and calls need no set
 * order.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace OblaVo.Desktop.Services;

public sealed class OblaVoCameraNetworkService
{
    /// <summary>
    /// For each IP with the RTSP port open, these paths are tried in this order. The first path
    /// whose DESCRIBE gets a 200 reply is returned, so earlier entries take precedence.
    /// </summary>
    private static readonly string[] CaminhosRtsp = ["/", "/11", "/live", "/stream", "/hello.mov", "/av0", "/ch0", "/h264", "/main"];

    /// <summary>
    /// OBLAVO_CAMERA_IP (ex.: 127.0.0.1) aponta os endereços fixos das câmeras para esta máquina,
    /// onde roda a câmera substituta de stubs/OblaVo.CameraStandIn.
    /// </summary>
    private static readonly string? IpDeTeste = Environment.GetEnvironmentVariable("OBLAVO_CAMERA_IP")?.Trim() is { Length: > 0 } ip ? ip : null;

    private static string[] Ips(params string[] fixos) => IpDeTeste is { } ip ? [ip] : fixos;

    /// <summary>
    /// GerarDiagnosticoAsync tests every entry. The last entry's SSID pattern "*" matches any name,
    /// and it carries the widest list of fixed IPs.
    /// </summary>
    public static IReadOnlyList<OblaVoCameraModel> Modelos { get; } =
    [
        new("POV", "OblaVo POV", "OD-Cam", string.Empty, ["*POV*", "HPX*", "OblaVo*"], 554, Ips("192.168.1.1"), "/11"),
        new("DENTALPRO", "OblaVo dentalPRO", "iSmart DV2", "HPXDENTALPRO", ["HPX*", "OblaVo*", "*DENTAL*"], 554, Ips("192.168.1.1", "192.168.1.64", "192.168.1.254"), "/"),
        new("OUTRA", "Outra câmera", "-", string.Empty, ["*"], 554, Ips("192.168.1.1", "192.168.1.254", "192.168.169.1", "192.168.43.22"), "/")
    ];

    public const string SenhaPadrao = "12345678";
    /// <summary>
    /// Added second to every model's candidate list, right after the typed IP. The test override
    /// replaces it as well.
    /// </summary>
    public static readonly string IpPadraoIcatch = IpDeTeste ?? "192.168.1.254";

    /// <summary>
    /// Passes no adapter, so netsh gets no interface filter and uses its own default.
    /// </summary>
    public async Task<IReadOnlyList<OblaVoWifiNetwork>> ListarRedesAsync(CancellationToken cancellationToken)
        => await ListarRedesAsync(null, cancellationToken).ConfigureAwait(false);

    public async Task<IReadOnlyList<OblaVoWifiAdapter>> ListarAdaptadoresAsync(CancellationToken cancellationToken = default)
    {
        // No interface filter is added here, so the listing covers every adapter netsh reports.
        var saida = await ExecutarAsync("netsh", "wlan show interfaces", cancellationToken).ConfigureAwait(false);
        var adaptadores = new List<OblaVoWifiAdapter>();
        string? nome = null;
        var descricao = string.Empty;
        var estado = string.Empty;

        foreach (var linha in QuebrarLinhas(saida))
        {
            var texto = linha.Trim();
            if (texto.Length == 0) continue;
            // A Name line starts a new adapter block. The previous block is closed first so its
            // collected description and state are saved with it.
            var matchNome = Regex.Match(texto, @"^(Nome|Name)\s*:\s*(.*)$", RegexOptions.IgnoreCase);
            if (matchNome.Success)
            {
                FecharAdaptador(ref nome, ref descricao, ref estado, adaptadores);
                nome = matchNome.Groups[2].Value.Trim();
                continue;
            }

            // Lines before the first Name header are skipped because there is no adapter to attach
            // them to.
            if (nome is null) continue;
            // The dots stand in for the accented letters of "Descrição".
            var matchDescricao = Regex.Match(texto, @"^(Descri..o|Description)\s*:\s*(.*)$", RegexOptions.IgnoreCase);
            if (matchDescricao.Success) { descricao = matchDescricao.Groups[2].Value.Trim(); continue; }
            var matchEstado = Regex.Match(texto, @"^(Estado|State)\s*:\s*(.*)$", RegexOptions.IgnoreCase);
            if (matchEstado.Success) estado = matchEstado.Groups[2].Value.Trim();
        }
        // Saves the last adapter, since no later Name line triggers it. With no Name lines at all,
        // the list stays empty.
        FecharAdaptador(ref nome, ref descricao, ref estado, adaptadores);
        return adaptadores;
    }

    /// <summary>
    /// Adds the pending adapter only when a name was seen. It then resets all three accumulators
    /// through ref, so the caller's loop starts the next block clean.
    /// </summary>
    private static void FecharAdaptador(ref string? nome, ref string descricao, ref string estado, List<OblaVoWifiAdapter> lista)
    {
        if (nome is not null) lista.Add(new OblaVoWifiAdapter(nome, descricao, estado));
        nome = null;
        descricao = string.Empty;
        estado = string.Empty;
    }

    /// <summary>
    /// Case-insensitive prefix test on the trimmed SSID; null becomes empty and returns false. For
    /// example, " hpx_dental" gives true, but "MyPOV" gives false because only prefixes count.
    /// </summary>
    public static bool EhRedeDeCamera(string? ssid)
    {
        var nome = (ssid ?? string.Empty).Trim();
        return nome.StartsWith("HPX", StringComparison.OrdinalIgnoreCase)
            || nome.StartsWith("EP8", StringComparison.OrdinalIgnoreCase)
            || nome.StartsWith("POV", StringComparison.OrdinalIgnoreCase);
    }

    public async Task<IReadOnlyList<OblaVoWifiNetwork>> ListarRedesAsync(string? adaptador, CancellationToken cancellationToken = default)
    {
        // When an adapter is given, netsh gets the interface filter, and the output is also cut
        // down to that interface's section by RecortarSecaoDaInterface.
        var saida = RecortarSecaoDaInterface(
            await ExecutarAsync("netsh", "wlan show networks mode=bssid" + FiltroAdaptador(adaptador), cancellationToken).ConfigureAwait(false),
            adaptador);
        var redes = new List<OblaVoWifiNetwork>();
        string? ssid = null;
        var sinais = string.Empty;
        var seguranca = string.Empty;

        foreach (var linha in QuebrarLinhas(saida))
        {
            var texto = linha.Trim();
            if (texto.Length == 0) continue;

            // Each "SSID n : name" line opens a new network. The previous network is saved with
            // the signal and authentication read since its header.
            var match = Regex.Match(texto, @"^SSID\s+\d+\s*:\s*(.*)$", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                if (ssid is not null) redes.Add(new OblaVoWifiNetwork(ssid, sinais, seguranca));
                ssid = match.Groups[1].Value.Trim();
                sinais = string.Empty;
                seguranca = string.Empty;
                continue;
            }

            if (ssid is null) continue;
            // With mode=bssid, a network can list one Signal line per BSSID. Each one overwrites
            // the last, so the value kept is the last one seen.
            var matchSinal = Regex.Match(texto, @"^(Sinal|Signal)\s*:\s*(.*)$", RegexOptions.IgnoreCase);
            if (matchSinal.Success) { sinais = matchSinal.Groups[2].Value.Trim(); continue; }

            // The dots stand in for the accented letters of "Autenticação".
            var matchSeguranca = Regex.Match(texto, @"^(Autentica..o|Authentication)\s*:\s*(.*)$", RegexOptions.IgnoreCase);
            if (matchSeguranca.Success) seguranca = matchSeguranca.Groups[2].Value.Trim();
        }

        // Saves the final network, which no following SSID header would flush.
        if (ssid is not null) redes.Add(new OblaVoWifiNetwork(ssid, sinais, seguranca));
        return redes;
    }

    public async Task<OblaVoWifiState> EstadoWifiAsync(CancellationToken cancellationToken)
        => await EstadoWifiAsync(null, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Fields missing from the output stay empty, so a disconnected adapter gives an empty SSID.
    /// ConectarComAutenticacaoAsync reads an empty SSID as not connected.
    /// </summary>
    public async Task<OblaVoWifiState> EstadoWifiAsync(string? adaptador, CancellationToken cancellationToken = default)
    {
        var bruto = await ExecutarAsync("netsh", "wlan show interfaces" + FiltroAdaptador(adaptador), cancellationToken).ConfigureAwait(false);
        var saida = SelecionarBlocoDeInterface(bruto, adaptador);
        string ssid = string.Empty, estado = string.Empty, ip = string.Empty, gateway = string.Empty;
        foreach (var linha in QuebrarLinhas(saida))
        {
            var texto = linha.Trim();
            // A BSSID line also matches, but only the exact key SSID is stored, so the access
            // point's MAC never lands in the SSID.
            var matchSsid = Regex.Match(texto, @"^(SSID|BSSID)\s*:\s*(.*)$", RegexOptions.IgnoreCase);
            if (matchSsid.Success && matchSsid.Groups[1].Value.Equals("SSID", StringComparison.OrdinalIgnoreCase)) { ssid = matchSsid.Groups[2].Value.Trim(); continue; }

            var matchEstado = Regex.Match(texto, @"^(Estado|State)\s*:\s*(.*)$", RegexOptions.IgnoreCase);
            if (matchEstado.Success) { estado = matchEstado.Groups[2].Value.Trim(); continue; }

            // The dots cover the accented letters in "Endereço IP"; the gateway pattern below does the
            // same for "Gateway padrão".
            var matchIp = Regex.Match(texto, @"^(Endere.. IP|IP address)\s*:\s*(.*)$", RegexOptions.IgnoreCase);
            if (matchIp.Success) { ip = matchIp.Groups[2].Value.Trim(); continue; }

            var matchGateway = Regex.Match(texto, @"^(Gateway padr..|Default Gateway)\s*:\s*(.*)$", RegexOptions.IgnoreCase);
            if (matchGateway.Success) gateway = matchGateway.Groups[2].Value.Trim();
        }

        return new OblaVoWifiState(ssid, estado, ip, gateway);
    }

    /// <summary>
    /// Splits the interfaces output into blocks that begin at each Name line. It returns the block
    /// whose name equals the adapter, otherwise the first block whose state is Connected, otherwise
    /// the whole text unchanged.
    /// </summary>
    private static string SelecionarBlocoDeInterface(string saida, string? adaptador)
    {
        var linhas = QuebrarLinhas(saida).ToList();
        var blocos = new List<(string Nome, List<string> Linhas)>();
        List<string>? bloco = null;
        foreach (var item in linhas)
        {
            var matchNome = Regex.Match(item.Trim(), @"^(Nome|Name)\s*:\s*(.*)$", RegexOptions.IgnoreCase);
            // Lines before the first Name line leave bloco null, so the null-conditional Add drops
            // them.
            if (matchNome.Success) { bloco = []; blocos.Add((matchNome.Groups[2].Value.Trim(), bloco)); }
            bloco?.Add(item);
        }

        // With no Name lines, such as when netsh prints only an error, there is nothing to split
        // and the raw text is parsed as it is.
        if (blocos.Count == 0) return saida;
        if (!string.IsNullOrWhiteSpace(adaptador))
        {
            var escolhido = blocos.FirstOrDefault(b => string.Equals(b.Nome, adaptador.Trim(), StringComparison.OrdinalIgnoreCase));
            // The tuple is a value type, so a failed FirstOrDefault yields a default tuple whose
            // Linhas is null. That null is the not-found test here and below.
            if (escolhido.Linhas is not null) return string.Join(Environment.NewLine, escolhido.Linhas);
        }

        var conectado = blocos.FirstOrDefault(b => b.Linhas.Any(l => Regex.IsMatch(l.Trim(), @"^(Estado|State)\s*:\s*(Conectado|Connected)", RegexOptions.IgnoreCase)));
        return conectado.Linhas is null ? saida : string.Join(Environment.NewLine, conectado.Linhas);
    }

    // Limita o resultado às linhas do adaptador escolhido.
    private static string RecortarSecaoDaInterface(string saida, string? adaptador)
    {
        if (string.IsNullOrWhiteSpace(adaptador)) return saida;
        var linhas = QuebrarLinhas(saida).ToList();
        var inicio = -1;
        var fim = linhas.Count;
        for (var i = 0; i < linhas.Count; i++)
        {
            var match = Regex.Match(linhas[i].Trim(), @"^(Nome da interface|Interface name)\s*:\s*(.*)$", RegexOptions.IgnoreCase);
            if (!match.Success) continue;
            if (string.Equals(match.Groups[2].Value.Trim(), adaptador.Trim(), StringComparison.OrdinalIgnoreCase)) inicio = i;
            else if (inicio >= 0) { fim = i; break; }
        }

        // If no header matches, the whole output comes back, so an unknown adapter name still
        // yields every network listed.
        return inicio >= 0 ? string.Join(Environment.NewLine, linhas.GetRange(inicio, fim - inicio)) : saida;
    }

    public async Task<string> ConectarAsync(string ssid, string senha, CancellationToken cancellationToken)
        => await ConectarAsync(ssid, senha, null, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// A null authentication type makes the profile WPA2-PSK with the given password.
    /// </summary>
    public Task<string> ConectarAsync(string ssid, string senha, string? adaptador, CancellationToken cancellationToken = default)
        => ConectarComAutenticacaoAsync(ssid, senha, adaptador, null, cancellationToken);

    public async Task<string> ConectarComAutenticacaoAsync(string ssid, string senha, string? adaptador, string? tipoAutenticacao, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(ssid)) throw new ArgumentException("Informe o nome da rede da câmera.", nameof(ssid));
        // A new GUID per call gives each connection attempt its own temporary profile file.
        var perfil = Path.Combine(Path.GetTempPath(), "oblavo-camera-" + Guid.NewGuid().ToString("N") + ".xml");
        try
        {
            var tipo = tipoAutenticacao ?? string.Empty;
            // Only a type containing Aberta or Open gives an open profile. Anything else,
            // including null, builds WPA2PSK/AES with the password as an unprotected passphrase.
            var seguranca = tipo.Contains("Aberta", StringComparison.OrdinalIgnoreCase)
                || tipo.Contains("Open", StringComparison.OrdinalIgnoreCase)
                ? "<authEncryption><authentication>open</authentication><encryption>none</encryption><useOneX>false</useOneX></authEncryption>"
                : "<authEncryption><authentication>WPA2PSK</authentication><encryption>AES</encryption><useOneX>false</useOneX></authEncryption><sharedKey><keyType>passPhrase</keyType><protected>false</protected><keyMaterial>" + Xml(senha) + "</keyMaterial></sharedKey>";
            // The profile name equals the SSID. The connect command below refers to it by that
            // name, and RestaurarAsync deletes it by that name.
            var xml = "<?xml version=\"1.0\"?><WLANProfile xmlns=\"http://www.microsoft.com/networking/WLAN/profile/v1\"><name>" + Xml(ssid) + "</name><SSIDConfig><SSID><name>" + Xml(ssid) + "</name></SSID></SSIDConfig><connectionType>ESS</connectionType><connectionMode>manual</connectionMode><MSM><security>" + seguranca + "</security></MSM></WLANProfile>";
            await File.WriteAllTextAsync(perfil, xml, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
            // Once netsh has imported the profile the file is not needed. The finally block
            // removes it even when writing or importing throws, and ignores an IOException from
            // the delete.
            await ExecutarAsync("netsh", "wlan add profile filename=\"" + perfil + "\" user=current", cancellationToken).ConfigureAwait(false);
        }
        finally { try { if (File.Exists(perfil)) File.Delete(perfil); } catch (IOException) { } }

        await ExecutarAsync("netsh", "wlan connect name=\"" + SemAspas(ssid) + "\" ssid=\"" + SemAspas(ssid) + "\"" + FiltroAdaptador(adaptador), cancellationToken).ConfigureAwait(false);
        // Polls once a second, up to 14 times, until the adapter reports the requested SSID.
        // Cancellation surfaces as an OperationCanceledException from Task.Delay.
        for (var tentativa = 0; tentativa < 14; tentativa++)
        {
            await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
            var estado = await EstadoWifiAsync(adaptador, cancellationToken).ConfigureAwait(false);
            if (string.Equals(estado.Ssid, ssid, StringComparison.OrdinalIgnoreCase))
            {
                // The IP comes from the adapter's own address listing, so it is empty when no
                // adapter name was given.
                var ip = await LerIpDoAdaptadorAsync(adaptador, cancellationToken).ConfigureAwait(false);
                return "Conectado em " + estado.Ssid + (ip.Length > 0 ? " (IP " + ip + ")" : string.Empty) + ".";
            }
        }

        // One last read after the polling: an empty SSID gives the retry advice, and any other
        // SSID is reported as the current network.
        var atual = await EstadoWifiAsync(adaptador, cancellationToken).ConfigureAwait(false);
        return string.IsNullOrWhiteSpace(atual.Ssid)
            ? "O Windows ainda não confirmou a conexão. Verifique a senha e tente novamente."
            : "Conectado em " + atual.Ssid + ".";
    }

    /// <summary>
    /// Returns the first dotted address listed for the named interface. It returns empty when no
    /// adapter is given, nothing matches or netsh fails, because every exception is caught.
    /// </summary>
    public async Task<string> LerIpDoAdaptadorAsync(string? adaptador, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(adaptador)) return string.Empty;
        try
        {
            var saida = await ExecutarAsync("netsh", "interface ip show address name=\"" + SemAspas(adaptador.Trim()) + "\"", cancellationToken).ConfigureAwait(false);
            foreach (var linha in QuebrarLinhas(saida))
            {
                // The [0-9.]+ capture keeps only digits and dots, dropping any text that follows
                // on the line.
                var match = Regex.Match(linha.Trim(), @"^(Endere.. IP|IP Address)\s*:\s*([0-9.]+)", RegexOptions.IgnoreCase);
                if (match.Success) return match.Groups[2].Value.Trim();
            }
        }
        catch (Exception) { }
        return string.Empty;
    }

    /// <summary>
    /// Escapes &amp;, &lt; and &gt; for element text. &amp; goes first, otherwise the &amp; inside
    /// the other entities would be escaped again. For example, "a&lt;b" becomes "a&amp;lt;b".
    /// </summary>
    private static string Xml(string valor) => valor.Replace("&", "&amp;", StringComparison.Ordinal).Replace("<", "&lt;", StringComparison.Ordinal).Replace(">", "&gt;", StringComparison.Ordinal);
    /// <summary>
    /// Gives the interface="name" suffix that the netsh wlan commands share, or nothing when no
    /// adapter is chosen so netsh picks its own.
    /// </summary>
    private static string FiltroAdaptador(string? adaptador) => string.IsNullOrWhiteSpace(adaptador) ? string.Empty : " interface=\"" + SemAspas(adaptador.Trim()) + "\"";
    /// <summary>
    /// Removes double quotes, CR and LF so a value stays inside one quoted netsh argument. For
    /// example, Cam"A becomes CamA.
    /// </summary>
    private static string SemAspas(string valor) => valor.Replace("\"", string.Empty, StringComparison.Ordinal).Replace("\r", string.Empty, StringComparison.Ordinal).Replace("\n", string.Empty, StringComparison.Ordinal);

    /// <summary>
    /// Deletes the camera profile first, then connects to the earlier network's saved profile.
    /// netsh output is not read, so each notice records that the command ran.
    /// </summary>
    public async Task<string> RestaurarAsync(string? ssidOriginal, string? ssidCamera, CancellationToken cancellationToken = default)
    {
        var avisos = new List<string>();
        if (!string.IsNullOrWhiteSpace(ssidCamera)) { await ExecutarAsync("netsh", "wlan delete profile name=\"" + SemAspas(ssidCamera) + "\"", cancellationToken).ConfigureAwait(false); avisos.Add("perfil da câmera removido"); }
        if (!string.IsNullOrWhiteSpace(ssidOriginal)) { await ExecutarAsync("netsh", "wlan connect name=\"" + SemAspas(ssidOriginal) + "\"", cancellationToken).ConfigureAwait(false); avisos.Add("reconectado em " + ssidOriginal); }
        return avisos.Count == 0 ? "Nada para restaurar." : string.Join("; ", avisos) + ".";
    }

    public async Task<OblaVoCameraValidation> ValidarAsync(OblaVoCameraModel modelo, string? ipInformado, CancellationToken cancellationToken)
        => await ValidarAsync(modelo, ipInformado, null, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Returns the first IP and path that answer DESCRIBE with a 200, with the codec read from the
    /// SDP. Otherwise it returns a not-found result carrying the first tested IP, or empty when
    /// there were no candidates.
    /// </summary>
    public async Task<OblaVoCameraValidation> ValidarAsync(OblaVoCameraModel modelo, string? ipInformado, string? adaptador, CancellationToken cancellationToken = default)
    {
        var candidatos = await ListarCandidatosAsync(modelo, ipInformado, adaptador, cancellationToken).ConfigureAwait(false);
        var testados = new List<string>();
        // Cada teste passa pelo adaptador escolhido: sem isso o Windows
        // responde por outro adaptador e perde o caminho até a câmera.
        var ipLocalDoAdaptador = await LerIpDoAdaptadorAsync(adaptador, cancellationToken).ConfigureAwait(false);
        // Each candidate is recorded in testados before the limit check. That list feeds the
        // failure message count and its fallback IP, and probing stops past 24 entries.
        foreach (var ip in candidatos.Distinct(StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            testados.Add(ip);
            if (testados.Count > 24) break;
            // A 2-second TCP connect screens out closed ports before the path loop. Each DESCRIBE
            // there can wait up to 3 seconds.
            if (!await PortaAbertaAsync(ip, modelo.PortaRtsp, ipLocalDoAdaptador, cancellationToken).ConfigureAwait(false)) continue;
            foreach (var caminho in CaminhosRtsp)
            {
                var resposta = await DescreverRtspAsync(ip, modelo.PortaRtsp, caminho, ipLocalDoAdaptador, cancellationToken).ConfigureAwait(false);
                // Only a 200 status counts; any other reply, or none, moves on to the next path.
                if (resposta is null || !resposta.Contains("RTSP/1.0 200", StringComparison.Ordinal)) continue;
                var codec = "desconhecido";
                // The first rtpmap attribute names the encoding. For example, "a=rtpmap:96
                // H264/90000" gives the codec "H264/90000".
                var match = Regex.Match(resposta, @"a=rtpmap:\d+\s+(\S+)", RegexOptions.IgnoreCase);
                if (match.Success) codec = match.Groups[1].Value;
                return new OblaVoCameraValidation(true, ip, modelo.PortaRtsp, caminho, codec, "Câmera encontrada em " + ip + ", stream " + caminho + " (" + codec + ").");
            }
        }

        return new OblaVoCameraValidation(false, testados.Count > 0 ? testados[0] : string.Empty, modelo.PortaRtsp, string.Empty, string.Empty, "Nenhuma câmera respondeu (testei " + testados.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " endereços na rede). Confirme se o computador está na rede da câmera e se ela está ligada.");
    }

    public async Task<IReadOnlyList<string>> ListarCandidatosAsync(OblaVoCameraModel modelo, string? ipInformado = null, string? adaptador = null, CancellationToken cancellationToken = default)
    {
        var candidatos = new List<string>();
        void Adicionar(string? valor)
        {
            var texto = (valor ?? string.Empty).Trim();
            if (texto.Length > 0 && !candidatos.Contains(texto, StringComparer.Ordinal)) candidatos.Add(texto);
        }

        Adicionar(ipInformado);
        Adicionar(IpPadraoIcatch);
        foreach (var ip in modelo.IpsProvaveis) Adicionar(ip);

        // A failed state read only loses the gateway candidate. IOException and
        // InvalidOperationException are ignored; other exceptions propagate.
        try { Adicionar((await EstadoWifiAsync(adaptador, cancellationToken).ConfigureAwait(false)).Gateway); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException) { }

        foreach (var ip in await ListarVizinhosArpAsync(cancellationToken).ConfigureAwait(false)) Adicionar(ip);
        return candidatos;
    }

    /// <summary>
    /// Matches ARP rows as an IPv4 address followed by a 17-character dash-separated MAC. Addresses
    /// ending in .255 or starting with 224., 239. or 255. are dropped. If arp cannot run, the list
    /// comes back empty.
    /// </summary>
    private async Task<IReadOnlyList<string>> ListarVizinhosArpAsync(CancellationToken cancellationToken)
    {
        var ips = new List<string>();
        try
        {
            var saida = await ExecutarAsync("arp", "-a", cancellationToken).ConfigureAwait(false);
            foreach (Match match in Regex.Matches(saida, @"(\d{1,3}(?:\.\d{1,3}){3})\s+([0-9a-fA-F-]{17})"))
            {
                var ip = match.Groups[1].Value;
                if (ip.EndsWith(".255", StringComparison.Ordinal) || ip.StartsWith("224.", StringComparison.Ordinal) || ip.StartsWith("239.", StringComparison.Ordinal) || ip.StartsWith("255.", StringComparison.Ordinal)) continue;
                ips.Add(ip);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
        return ips;
    }

    public static string MontarUrl(string ip, int porta, string caminho)
    {
        var live = string.IsNullOrWhiteSpace(caminho) ? "/" : caminho.Trim();
        if (!live.StartsWith('/')) live = "/" + live;
        return "rtsp://" + ip + ":" + porta.ToString() + live;
    }

    /// <summary>
    /// The client comes from CriarClienteAmarrado with the adapter's local IP. A linked token adds
    /// a 2-second limit on top of the caller's token. Refusals, timeouts and even caller
    /// cancellation return false instead of throwing.
    /// </summary>
    private static async Task<bool> PortaAbertaAsync(string ip, int porta, string? ipLocal, CancellationToken cancellationToken)
    {
        using var cliente = OblaVoCameraRelayService.CriarClienteAmarrado(ipLocal);
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limite.CancelAfter(TimeSpan.FromSeconds(2));
        try { await cliente.ConnectAsync(ip, porta, limite.Token).ConfigureAwait(false); return cliente.Connected; }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or IOException) { return false; }
    }

    /// <summary>
    /// Sends one DESCRIBE with CSeq 1 asking for SDP and returns the text of a single read of up to
    /// 8192 bytes. It returns null on a timeout, a socket error or a connection closed with nothing
    /// read. The 3-second limit covers the connect, the write and the read together.
    /// </summary>
    private static async Task<string?> DescreverRtspAsync(string ip, int porta, string caminho, string? ipLocal, CancellationToken cancellationToken)
    {
        using var cliente = OblaVoCameraRelayService.CriarClienteAmarrado(ipLocal);
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limite.CancelAfter(TimeSpan.FromSeconds(3));
        try
        {
            await cliente.ConnectAsync(ip, porta, limite.Token).ConfigureAwait(false);
            using var fluxo = cliente.GetStream();
            var pedido = "DESCRIBE rtsp://" + ip + ":" + porta.ToString() + caminho + " RTSP/1.0\r\nCSeq: 1\r\nAccept: application/sdp\r\nUser-Agent: OblaVo\r\n\r\n";
            var bytes = Encoding.ASCII.GetBytes(pedido);
            await fluxo.WriteAsync(bytes, limite.Token).ConfigureAwait(false);
            await fluxo.FlushAsync(limite.Token).ConfigureAwait(false);
            var buffer = new byte[8192];
            // Only one read is made, so ValidarAsync sees just the bytes in this first chunk when
            // it looks for the status line and rtpmap.
            var lidos = await fluxo.ReadAsync(buffer, limite.Token).ConfigureAwait(false);
            return lidos <= 0 ? null : Encoding.ASCII.GetString(buffer, 0, lidos);
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or IOException) { return null; }
    }

    /// <summary>
    /// Builds a text report: the raw output of five commands, then each model's candidates and a
    /// full ValidarAsync run. Any exception from a command, cancellation included, is written into
    /// the report; the model tests are not wrapped.
    /// </summary>
    public async Task<string> GerarDiagnosticoAsync(string? adaptador, CancellationToken cancellationToken = default)
    {
        var texto = new StringBuilder();
        texto.AppendLine("=== Diagnóstico da câmera OblaVo - " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " ===");
        texto.AppendLine("adaptador escolhido: " + (string.IsNullOrWhiteSpace(adaptador) ? "(padrão do Windows)" : adaptador));
        foreach (var (titulo, arquivo, args) in new[]
        {
            ("adaptadores Wi-Fi", "netsh", "wlan show interfaces" + FiltroAdaptador(adaptador)),
            ("redes vistas", "netsh", "wlan show networks mode=bssid" + FiltroAdaptador(adaptador)),
            ("perfis salvos", "netsh", "wlan show profiles" + FiltroAdaptador(adaptador)),
            ("vizinhos (ARP)", "arp", "-a"),
            ("rede do computador", "ipconfig", "/all")
        })
        {
            texto.AppendLine();
            texto.AppendLine("--- " + titulo + " (" + arquivo + " " + args + ") ---");
            try { var saida = await ExecutarAsync(arquivo, args, cancellationToken).ConfigureAwait(false); texto.AppendLine(string.IsNullOrWhiteSpace(saida) ? "(sem saída)" : saida.Trim()); }
            catch (Exception ex) { texto.AppendLine("(falhou: " + ex.Message + ")"); }
        }

        texto.AppendLine();
        texto.AppendLine("--- teste das portas/RTSP nos endereços conhecidos ---");
        // Candidates are listed here for display and computed again inside ValidarAsync, so netsh
        // and arp run twice per model.
        foreach (var modelo in Modelos)
        {
            var candidatos = await ListarCandidatosAsync(modelo, null, adaptador, cancellationToken).ConfigureAwait(false);
            texto.AppendLine(modelo.Nome + ": " + string.Join(", ", candidatos));
            var resultado = await ValidarAsync(modelo, null, adaptador, cancellationToken).ConfigureAwait(false);
            texto.AppendLine("  -> " + (resultado.Encontrada ? "ENCONTROU em " + resultado.Ip + " caminho " + resultado.CaminhoRtsp + " (" + resultado.Codec + ")" : "não respondeu: " + resultado.Mensagem));
        }

        return texto.ToString();
    }

    /// <summary>
    /// Runs the tool without a window and returns standard output decoded as UTF-8. The exit code
    /// is not checked, so text the tool prints on failure comes back like any other output. A tool
    /// that cannot start throws from Start, such as a Win32Exception.
    /// </summary>
    private static async Task<string> ExecutarAsync(string arquivo, string argumentos, CancellationToken cancellationToken)
    {
        using var processo = new Process { StartInfo = new ProcessStartInfo(arquivo, argumentos) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true, StandardOutputEncoding = Encoding.UTF8 } };
        processo.Start();
        var saida = await processo.StandardOutput.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        await processo.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        return saida;
    }

    /// <summary>
    /// Splitting on both CR and LF with empty entries removed turns CRLF endings into single breaks
    /// with no blank lines. Lines holding only spaces still come through.
    /// </summary>
    private static IEnumerable<string> QuebrarLinhas(string texto) => texto.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
}
