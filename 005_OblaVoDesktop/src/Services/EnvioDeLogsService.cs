/*
 * Sends a zipped diagnostic log package to a support endpoint and, if every attempt fails, records
 * it as pending so the next program start can retry. EnviarAsync builds the package from the log
 * service on a worker thread. EnviarPacoteAsync then walks the endpoint list in order, posting up
 * to twice per endpoint through PostarAsync, and accepts a reply only if it contains a protocol
 * code. On success the pending record is deleted; after the last failure GravarPendencia writes a
 * small JSON record and an InvalidOperationException carries the failure summary to the caller.
 * TentarEnviarPendentesAsync reads that record at startup, drops it when the file is gone or older
 * than seven days, and otherwise resends.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Envia o pacote de diagnóstico (logs) para o suporte da OblaVo,
/// a pedido do usuário. Se o envio falhar, o pacote fica marcado como
/// pendente e o programa tenta reenviar na próxima abertura.
/// </summary>
internal sealed class EnvioDeLogsService
{
    // Entrega primária no primeiro endereço; o segundo fica como reserva.
    private static readonly Uri[] Webhooks =
    {
        new("https://suporte.example/Admin/envio-logs.ashx"),
        new("https://suporte-reserva.example/Admin/envio-logs.ashx")
    };

    // Aceita uma nova tentativa num endereço que falhou na hora (rede de hospital rebootando, ex.).
    private const int TentativasPorEndereco = 2;

    // Tempo limite de cada envio.
    private static readonly TimeSpan TempoLimiteDeEnvio = TimeSpan.FromMinutes(4);

    // Quanto tempo um pacote pendente fica guardado para reenviar depois de uma falha.
    private const int DiasDePendencia = 7;

    /// <summary>
    /// Protocol code the server must return for a send to count: the fixed prefix, groups of 8 and
    /// 6 digits, then 6 uppercase hex characters, e.g. HP-LOG-12345678-123456-0A1B2C. Match
    /// searches, so the code may sit anywhere in the reply body.
    /// </summary>
    private static readonly Regex ProtocoloDoServidor = new(@"HP-LOG-[0-9]{8}-[0-9]{6}-[0-9A-F]{6}",
        RegexOptions.Compiled);

    /// <summary>
    /// Versão sem campos: lê e-mail e código direto das configurações
    /// do OblaVo.
    /// Se o arquivo não existir ou estiver incompleto, envia vazio.
    /// </summary>
    public Task<string> EnviarComIdentificacaoDoComputadorAsync(IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        // Empty strings come back when the settings can't be read, so the send still goes out with
        // blank e-mail and code fields.
        var (email, codigo) = LerIdentificacaoLocal();
        return EnviarAsync(email, codigo, progress, cancellationToken);
    }

    private static (string Email, string Codigo) LerIdentificacaoLocal()
    {
        try
        {
            var caminho = OblaVo.Core.Storage.OblaVoPaths.ResolveDefault().SettingsPath;
            // No settings file yet means no identification, and this case is not logged as a
            // failure.
            if (!File.Exists(caminho))
            {
                return (string.Empty, string.Empty);
            }

            using var doc = JsonDocument.Parse(File.ReadAllText(caminho));
            // Reads NetworkCameraAdapter from the same settings document and passes it to
            // InternetHttpRoute as part of loading identification; PostarAsync later builds its
            // handler through that same class.
            InternetHttpRoute.AnotarAdaptadorDaCamera(LerTexto(doc.RootElement, "NetworkCameraAdapter"));
            return (
                LerTexto(doc.RootElement, "CloudEmail"),
                LerTexto(doc.RootElement, "CloudActivationCode"));
        }
        catch (Exception ex)
        {
            // Any exception here, including malformed JSON, is logged and turned into empty
            // identification instead of stopping the send.
            OblaVoLog.Warn("EnvioDeLogs", "Não consegui ler e-mail/código das configurações: " + ex.Message);
            return (string.Empty, string.Empty);
        }
    }

    private static string LerTexto(JsonElement raiz, string propriedade)
    {
        // Only string values count; a missing property, JSON null, a number or an object yields an
        // empty string, and strings are trimmed.
        return raiz.TryGetProperty(propriedade, out var valor) && valor.ValueKind == JsonValueKind.String
            ? (valor.GetString() ?? string.Empty).Trim()
            : string.Empty;
    }

    public async Task<string> EnviarAsync(string email, string codigo, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        progress?.Report("Preparando o pacote com os últimos " + OblaVoLog.DiasMantidos + " dias de log...");

        // Package creation runs on the thread pool so the caller's thread stays free; the token
        // only prevents the work from starting if it is already canceled.
        var pacote = await Task.Run(() => OblaVoLog.CriarPacoteDeLogs(out _), cancellationToken).ConfigureAwait(false);

        // The returned path is what gets posted and, on failure, what is recorded as pending.
        return await EnviarPacoteAsync(pacote, email, codigo, progress, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Ao abrir o programa, tenta reenviar um pacote que ficou pendente
    /// da vez anterior (sem internet, servidor fora do ar, etc.).
    /// </summary>
    public static async Task TentarEnviarPendentesAsync(CancellationToken cancellationToken)
    {
        try
        {
            var pendencia = LerPendencia();
            if (pendencia is null)
            {
                return;
            }

            // A record pointing at a blank or missing path can never be sent, so it is removed
            // instead of being retried at every start.
            if (string.IsNullOrWhiteSpace(pendencia.Arquivo) || !File.Exists(pendencia.Arquivo))
            {
                ApagarPendencia();
                return;
            }

            // Age comes from the package file's last write time, not CriadoEm: a package written
            // more than 7 days ago loses its record, while the zip itself stays on disk.
            if (File.GetLastWriteTime(pendencia.Arquivo) < DateTime.Now.AddDays(-DiasDePendencia))
            {
                ApagarPendencia();
                return;
            }

            var (email, codigo) = LerIdentificacaoLocal();
            // If every endpoint fails again, EnviarPacoteAsync rewrites the record with the new
            // error and throws InvalidOperationException, which the filter below catches and logs.
            var protocolo = await EnviarPacoteAsync(pendencia.Arquivo, email, codigo, progress: null, cancellationToken).ConfigureAwait(false);
            OblaVoLog.Info("EnvioDeLogs", "O pacote de logs que estava pendente foi enviado. " + protocolo);
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // Segue pendente para a próxima abertura. Logar o motivo é suficiente.
            OblaVoLog.Warn("EnvioDeLogs", "O pacote de logs pendente ainda não foi enviado: " + ex.Message);
        }
    }

    private static async Task<string> EnviarPacoteAsync(string pacote, string email, string codigo, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        var info = new FileInfo(pacote);
        if (!info.Exists)
        {
            throw new InvalidOperationException("O pacote de logs não foi encontrado em " + pacote + ".");
        }

        // Size is shown in mebibytes with one decimal in the current culture, e.g. 5,347,737 bytes
        // gives 5.1 MB, or "5,1 MB" under a comma-decimal culture.
        var tamanho = (info.Length / 1024d / 1024d).ToString("0.0", CultureInfo.CurrentCulture) + " MB";
        // Collects one "host: reason" entry per failed attempt; they are later joined into the
        // summary that is logged, stored as UltimoErro and shown to the user.
        var falhas = new List<string>();

        // Endpoints are tried strictly in array order, TentativasPorEndereco times each, so at
        // most 4 posts happen before giving up.
        foreach (var webhook in Webhooks)
        {
            for (var tentativa = 1; tentativa <= TentativasPorEndereco; tentativa++)
            {
                // Checked before every attempt; the resulting OperationCanceledException is
                // outside the catch filter below, so cancellation ends the whole loop instead of
                // counting as a failed attempt.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    progress?.Report("Enviando o pacote de logs (" + tamanho + ") para a OblaVo" +
                        (tentativa > 1 ? " - tentativa " + tentativa.ToString(CultureInfo.InvariantCulture) : string.Empty) + "...");

                    var resposta = await PostarAsync(webhook, pacote, email, codigo, cancellationToken).ConfigureAwait(false);
                    var protocolo = ExtrairProtocolo(resposta);

                    // Resposta de sucesso sem protocolo conta como falha.
                    if (protocolo.Length == 0)
                    {
                        // The continue below skips the pause and goes straight to the next attempt
                        // or endpoint.
                        falhas.Add(webhook.Host + ": o servidor respondeu sem o protocolo do pacote (" + resposta + ")");
                        OblaVoLog.Warn("EnvioDeLogs", "Resposta sem protocolo de " + webhook.Host + ": " + resposta);
                        continue;
                    }

                    // A single record file exists, so success clears any pending record, including
                    // one left by an earlier package.
                    ApagarPendencia();
                    OblaVoLog.Info("EnvioDeLogs", "Pacote de logs enviado para a OblaVo (" + Path.GetFileName(pacote) + "). Protocolo: " + protocolo);
                    return "Logs enviados para a OblaVo. Protocolo: " + protocolo;
                }
                catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException or InvalidOperationException)
                {
                    // Timeouts, network errors and non-success statuses from PostarAsync are
                    // recorded here, and the loop moves on instead of rethrowing.
                    var mensagem = DescreverFalha(ex);
                    falhas.Add(webhook.Host + ": " + mensagem);
                    OblaVoLog.Warn("EnvioDeLogs", "Falha ao enviar o log para " + webhook.Host +
                        (tentativa > 1 ? " (tentativa " + tentativa.ToString(CultureInfo.InvariantCulture) + ")" : string.Empty) + ": " + mensagem);
                }

                // Sem espera depois da última tentativa de cada endereço.
                if (tentativa < TentativasPorEndereco)
                {
                    // With two attempts per endpoint, only the 2-second pause after attempt 1
                    // occurs; cancellation during the wait throws out of the loop.
                    await Task.Delay(TimeSpan.FromSeconds(tentativa == 1 ? 2 : 5), cancellationToken).ConfigureAwait(false);
                }
            }
        }

        var resumo = string.Join(" | ", falhas);
        // The record is written before throwing so the failure survives a program exit; a failure
        // to write it is only logged.
        GravarPendencia(pacote, resumo);
        OblaVoLog.Error("EnvioDeLogs", "Não foi possível enviar os logs: " + resumo, null);
        // The message lists every endpoint failure and points at the package folder;
        // TentarEnviarPendentesAsync's filter relies on this being InvalidOperationException.
        throw new InvalidOperationException(
            "Não consegui enviar os logs agora.\n" + resumo +
            "\n\nO pacote ficou guardado em " + (Path.GetDirectoryName(pacote) ?? string.Empty) +
            " e o OblaVo tenta enviar sozinho na próxima vez que o programa abrir. Se preferir, use o botão do lado para abrir a pasta e mandar o arquivo por WhatsApp ou e-mail ao suporte.");
    }

    private static async Task<string> PostarAsync(Uri webhook, string pacote, string email, string codigo, CancellationToken cancellationToken)
    {
        // A new client and handler are created per attempt, each bounded by the 4-minute limit;
        // when it expires HttpClient raises TaskCanceledException, which DescreverFalha words as a
        // timeout.
        using var http = new HttpClient(InternetHttpRoute.CriarManipulador(true)) { Timeout = TempoLimiteDeEnvio };
        using var conteudo = new MultipartFormDataContent();
        conteudo.Add(new StringContent((email ?? string.Empty).Trim()), "email");
        conteudo.Add(new StringContent((codigo ?? string.Empty).Trim()), "codigo");
        conteudo.Add(new StringContent(Environment.MachineName), "maquina");
        conteudo.Add(new StringContent(Environment.UserName), "usuario");
        conteudo.Add(new StringContent(ApplicationBuildInfo.Current.ProductVersion), "versao");

        // The zip is opened read-only with FileShare.Read and streamed into the request, so it is
        // not loaded whole into memory.
        using var origem = new FileStream(pacote, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var arquivo = new StreamContent(origem);
        arquivo.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        conteudo.Add(arquivo, "arquivo", Path.GetFileName(pacote));

        using var resposta = await http.PostAsync(webhook, conteudo, cancellationToken).ConfigureAwait(false);
        // The body is flattened and cut to 300 characters before ExtrairProtocolo sees it, so the
        // protocol must appear within that span of the tag-stripped text.
        var corpo = Resumir(await resposta.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false), 300);
        if (!resposta.IsSuccessStatusCode)
        {
            // A non-success status becomes InvalidOperationException with the code and body
            // excerpt, e.g. "HTTP 500 - Internal error", which the retry loop treats like a
            // network failure.
            throw new InvalidOperationException("HTTP " + ((int)resposta.StatusCode).ToString(CultureInfo.InvariantCulture) +
                (corpo.Length > 0 ? " - " + corpo : string.Empty));
        }

        return corpo;
    }

    private static string ExtrairProtocolo(string resposta)
    {
        var m = ProtocoloDoServidor.Match(resposta ?? string.Empty);
        return m.Success ? m.Value : string.Empty;
    }

    private static string DescreverFalha(Exception excecao)
    {
        // Cancellation types are matched first and always worded as a timeout of
        // TempoLimiteDeEnvio, which is 4 minutes.
        if (excecao is TaskCanceledException or OperationCanceledException)
        {
            return "o servidor não respondeu em " + ((int)TempoLimiteDeEnvio.TotalMinutes).ToString(CultureInfo.InvariantCulture) + " minutos (tempo esgotado)";
        }

        if (excecao is HttpRequestException rede)
        {
            return "falha de rede/HTTPS: " + Resumir(rede.Message, 160);
        }

        if (excecao is InvalidOperationException invalida)
        {
            return Resumir(invalida.Message, 200);
        }

        return Resumir(excecao.Message, 160);
    }

    private static string Resumir(string texto, int limite)
    {
        // Tags become spaces and whitespace runs collapse, e.g. "<p>Erro</p>\n  interno" becomes
        // "Erro interno"; a result longer than limite is cut to limite characters plus "...".
        var semTags = Regex.Replace(texto ?? string.Empty, "<[^>]*>", " ");
        semTags = Regex.Replace(semTags, @"\s+", " ").Trim();
        return semTags.Length > limite ? semTags[..limite] + "..." : semTags;
    }

    // --- Pendência: pacote que o envio automático deixou para mais tarde ---

    private sealed class PendenciaDeEnvio
    {
        /// <summary>
        /// Full path of the zip to resend.
        /// </summary>
        public string Arquivo { get; set; } = string.Empty;

        /// <summary>
        /// Kept for reference only; the age check uses the file's write time instead.
        /// </summary>
        public string CriadoEm { get; set; } = string.Empty;

        public string UltimoErro { get; set; } = string.Empty;
    }

    private static string PastaDePacotes()
    {
        // The record lives in the Enviados subfolder of the log folder.
        return Path.Combine(OblaVoLog.PastaDeLogs, "Enviados");
    }

    private static string CaminhoDaPendencia()
    {
        return Path.Combine(PastaDePacotes(), "pendente-de-envio.json");
    }

    private static void GravarPendencia(string pacote, string motivo)
    {
        try
        {
            Directory.CreateDirectory(PastaDePacotes());
            var pendencia = new PendenciaDeEnvio
            {
                Arquivo = pacote,
                CriadoEm = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture),
                UltimoErro = Resumir(motivo, 400)
            };
            // Overwrites any earlier record, so only the latest failed package is remembered; the
            // file is UTF-8 without a byte order mark.
            File.WriteAllText(CaminhoDaPendencia(), JsonSerializer.Serialize(pendencia), new UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            OblaVoLog.Warn("EnvioDeLogs", "Não consegui marcar o pacote para reenviar depois: " + ex.Message);
        }
    }

    private static PendenciaDeEnvio? LerPendencia()
    {
        try
        {
            var caminho = CaminhoDaPendencia();
            // A missing file yields null; unreadable or invalid JSON is also treated as no pending
            // package, and that file is left in place.
            return File.Exists(caminho) ? JsonSerializer.Deserialize<PendenciaDeEnvio>(File.ReadAllText(caminho)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    private static void ApagarPendencia()
    {
        try
        {
            var caminho = CaminhoDaPendencia();
            if (File.Exists(caminho))
            {
                // Delete failures are ignored; the record is then reconsidered at the next start.
                File.Delete(caminho);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
