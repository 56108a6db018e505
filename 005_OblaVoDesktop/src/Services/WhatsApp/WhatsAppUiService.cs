using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using OblaVo.Core.Storage;
using QRCoder;

namespace OblaVo.Desktop.Services.WhatsApp;

/// <summary>
/// Runs the local WhatsApp engine (oblavo-whatsapp-engine) and talks to it with one JSON request
/// per line on its stdin and one JSON answer per line on its stdout. The engine's session lives in
/// dados\whatsapp\runtime only while the engine runs and is sealed in dados\whatsapp\sessao-protegida
/// when it stops. Access follows the cloud plan: nothing starts while the licence refuses it.
/// </summary>
public sealed class WhatsAppUiService : IWhatsAppUiService
{
    private const string EngineName = "oblavo-whatsapp-engine";

    private readonly ICloudLicenseUiService _cloudLicense;
    private readonly ISettingsUiService _settings;
    private readonly WhatsAppRecipientStore _recipients;
    private readonly WhatsAppMediaPreparer _preparer;
    private readonly WhatsAppSessionVault _vault;
    private readonly string _logPath;
    private readonly string? _enginePath;
    /// <summary>
    /// The gate serialises all engine use: one request and its answer at a time on the pipes.
    /// Starting or stopping never overlaps a call.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Process? _engine;
    /// <summary>
    /// Each request carries the next id, and CallAsync rejects an answer whose id differs.
    /// </summary>
    private long _nextId;
    private string _engineVersion = string.Empty;
    private string? _lastError;
    private bool _disposed;

    public WhatsAppUiService(OblaVoPaths paths, ICloudLicenseUiService cloudLicense, ISettingsUiService settings, string? enginePath = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _cloudLicense = cloudLicense ?? throw new ArgumentNullException(nameof(cloudLicense));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        // This folder holds the recipients, the temp files for compression, the live runtime
        // session and its sealed copy.
        EngineDiagnosticsFolder = Path.Combine(paths.RootDirectory, "whatsapp");
        _recipients = new WhatsAppRecipientStore(EngineDiagnosticsFolder);
        _recipients.Load();
        _preparer = new WhatsAppMediaPreparer(Path.Combine(EngineDiagnosticsFolder, "temp"));
        _vault = new WhatsAppSessionVault(Path.Combine(EngineDiagnosticsFolder, "runtime"), Path.Combine(EngineDiagnosticsFolder, "sessao-protegida"));
        _logPath = Path.Combine(paths.LogDirectory, "whatsapp-engine.log");
        // A null path is not an error here. StartEngine reports motor_ausente on the first call.
        _enginePath = enginePath ?? ResolveEngine();
    }

    public string EngineDiagnosticsFolder { get; }

    public ObservableCollection<WhatsAppRecipientUiModel> Recipients => _recipients.Recipients;

    public long VideoLimitBytes { get; set; } = WhatsAppMediaPolicy.VideoLimitBytes;

    public async Task<WhatsAppServiceAccessUiModel> GetAccessAsync(CancellationToken cancellationToken)
    {
        var settings = await _settings.LoadAsync(cancellationToken).ConfigureAwait(false);
        var license = await _cloudLicense.GetCachedAsync(settings, cancellationToken).ConfigureAwait(false);
        // The plan's own WhatsApp flag wins; without it, the service rule of the plan decides.
        var active = license.WhatsAppAllowed ?? await _cloudLicense.IsServiceActiveAsync(settings, cancellationToken).ConfigureAwait(false);
        return active
            ? WhatsAppServiceAccessUiModel.Active("WhatsApp liberado pelo plano ativo.")
            : WhatsAppServiceAccessUiModel.Blocked(string.IsNullOrWhiteSpace(license.Message)
                ? "O envio pelo WhatsApp faz parte do plano ativo da nuvem OblaVo."
                : license.Message);
    }

    public async Task<WhatsAppStatusUiModel> GetStatusAsync(CancellationToken cancellationToken)
        => _engine is null ? StoppedStatus() : MapStatus(await CallAsync(new JsonObject { ["command"] = "status" }, cancellationToken).ConfigureAwait(false));

    public async Task<WhatsAppStatusUiModel> ConnectAsync(CancellationToken cancellationToken)
    {
        var access = await GetAccessAsync(cancellationToken).ConfigureAwait(false);
        if (!access.IsActive) throw new WhatsAppEngineException("plano_inativo", access.Message);
        // If no engine is running, CallAsync starts one, restoring the sealed session first.
        return MapStatus(await CallAsync(new JsonObject { ["command"] = "connect" }, cancellationToken).ConfigureAwait(false));
    }

    public async Task<WhatsAppStatusUiModel> DisconnectAsync(CancellationToken cancellationToken)
    {
        await StopEngineAsync(logout: false, cancellationToken).ConfigureAwait(false);
        return StoppedStatus();
    }

    public async Task<WhatsAppStatusUiModel> LogoutAsync(CancellationToken cancellationToken)
    {
        await StopEngineAsync(logout: true, cancellationToken).ConfigureAwait(false);
        // This runs even when the engine did not confirm the logout, which StopEngineAsync only
        // logs.
        _vault.Destroy();
        return StoppedStatus() with { State = WhatsAppConnectionState.LoggedOut, Detail = "O aparelho foi desvinculado e a sessão apagada." };
    }

    public WhatsAppRecipientUiModel SaveRecipient(string name, string phone, string notes) => _recipients.Save(name, phone, notes);

    public void RemoveRecipient(WhatsAppRecipientUiModel recipient) => _recipients.Remove(recipient);

    public WhatsAppFilePlanUiModel PlanFile(string filePath) => _preparer.Plan(filePath, VideoLimitBytes);

    public async Task<WhatsAppSendResult> SendAsync(WhatsAppSendRequest request, IProgress<WhatsAppSendProgress> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // These checks throw instead of returning a result, and nothing has been sent when they
        // fail.
        if (!WhatsAppMediaPolicy.IsValidPhone(request.Recipient.Phone))
            throw new WhatsAppEngineException("destinatario_invalido", "Informe o número com DDI e DDD, por exemplo +55 11 91234-5678.");
        if (request.FilePaths.Count == 0)
            throw new WhatsAppEngineException("arquivo_obrigatorio", "Selecione o arquivo que será enviado.");
        // Every file is checked before anything is sent, so a bad file stops the whole send.
        var plans = request.FilePaths.Select(path => _preparer.Plan(path, request.VideoLimitBytes)).ToList();
        if (!(await GetStatusAsync(cancellationToken).ConfigureAwait(false)).IsConnected)
            throw new WhatsAppEngineException("nao_conectado", "O WhatsApp não está conectado. Leia o QR code na aba WhatsApp.");

        var phone = WhatsAppMediaPolicy.NormalizePhone(request.Recipient.Phone);
        var results = new List<WhatsAppSendFileResult>();
        var captionSent = false;
        for (var index = 0; index < plans.Count; index++)
        {
            var plan = plans[index];
            // This is a copy for the progress callback, because Progress<T> may run it later,
            // after the loop variable has moved on.
            var position = index;
            // Each file owns 1/count of the bar, and compression fills the first 80% of that
            // share. Example: file 2 of 2, half compressed, shows 100×(1+0.4)/2 = 70%.
            progress?.Report(new WhatsAppSendProgress("Preparando", 100.0 * index / plans.Count, plan.FileName, index + 1, plans.Count, !plan.NeedsCompression));
            WhatsAppPreparedFile? prepared = null;
            try
            {
                prepared = await _preparer.PrepareAsync(plan, new Progress<double>(fraction =>
                    progress?.Report(new WhatsAppSendProgress("Comprimindo", 100.0 * (position + fraction * 0.8) / plans.Count, plan.FileName, position + 1, plans.Count))), cancellationToken).ConfigureAwait(false);
                progress?.Report(new WhatsAppSendProgress("Enviando", 100.0 * (index + 0.8) / plans.Count, plan.FileName, index + 1, plans.Count, true));
                // The message goes as the caption of the first file delivered.
                var answer = await CallAsync(new JsonObject
                {
                    ["command"] = "send",
                    ["phone"] = phone,
                    ["file"] = prepared.FilePath,
                    ["fileName"] = prepared.FileName,
                    ["kind"] = WhatsAppMediaPolicy.EngineKind(prepared.Kind),
                    ["caption"] = captionSent ? null : request.Caption,
                }, cancellationToken).ConfigureAwait(false);
                // This is set only after the engine accepts the file, so a failed file does not
                // use up the caption.
                captionSent = true;
                results.Add(new WhatsAppSendFileResult(plan.FilePath, prepared.FileName, true,
                    prepared.Compressed ? $"Enviado (comprimido para {WhatsAppMediaPolicy.FormatBytes(prepared.SizeBytes)})." : "Enviado.",
                    (string?)answer["messageId"]));
            }
            catch (WhatsAppEngineException exception)
            {
                results.Add(new WhatsAppSendFileResult(plan.FilePath, plan.FileName, false, exception.Message, null));
            }
            finally
            {
                if (prepared?.CleanupPath is { } cleanup) WhatsAppMediaPreparer.TryDelete(cleanup);
            }
        }

        // The recipient is marked as used even when every file failed.
        _recipients.MarkUsed(request.Recipient);
        progress?.Report(new WhatsAppSendProgress("Concluído", 100, string.Empty, plans.Count, plans.Count));
        var sent = results.Count(result => result.Success);
        return new WhatsAppSendResult(sent == results.Count,
            sent == results.Count ? $"{sent} arquivo(s) enviado(s) para {request.Recipient.DisplayName}." : $"{sent} de {results.Count} arquivo(s) enviado(s); veja os que falharam.",
            results);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try
        {
            // Dispose blocks on the asynchronous stop. The listed failures are logged, not thrown.
            StopEngineAsync(logout: false, CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or WhatsAppEngineException or System.Security.Cryptography.CryptographicException)
        {
            OblaVoLog.Warn("WhatsApp", "Falha ao encerrar o motor do WhatsApp: " + exception.Message);
        }
    }

    private WhatsAppStatusUiModel StoppedStatus()
    {
        // A session counts as saved if it is sealed, or if files remain in the runtime folder, as
        // they do off Windows where sealing is skipped.
        var sessionSaved = _vault.HasProtectedSession
            || (Directory.Exists(_vault.RuntimeDirectory) && Directory.EnumerateFiles(_vault.RuntimeDirectory).Any());
        return new WhatsAppStatusUiModel(WhatsAppConnectionState.Stopped, "O motor do WhatsApp está parado.", null, null, _lastError, sessionSaved, null, _engineVersion);
    }

    private WhatsAppStatusUiModel MapStatus(JsonNode answer)
    {
        // The version is kept from the last answer that carried one.
        _engineVersion = (string?)answer["version"] ?? _engineVersion;
        var (state, detail) = (string?)answer["state"] switch
        {
            "connected" => (WhatsAppConnectionState.Connected, "Pronto para enviar."),
            "qr" => (WhatsAppConnectionState.Pairing, "No celular: WhatsApp › Aparelhos conectados › Conectar um aparelho."),
            "qr_expired" => (WhatsAppConnectionState.PairingExpired, "O QR code expirou; um novo será gerado."),
            "starting" => (WhatsAppConnectionState.Starting, "Iniciando a sessão..."),
            "reconnecting" => (WhatsAppConnectionState.Reconnecting, "Reconectando..."),
            "disconnected" => (WhatsAppConnectionState.Disconnected, "Sessão salva; conecte para usar."),
            "not_paired" => (WhatsAppConnectionState.NotPaired, "Nenhum aparelho pareado."),
            "logged_out" => (WhatsAppConnectionState.LoggedOut, "O aparelho foi desvinculado."),
            _ => (WhatsAppConnectionState.Error, "O motor informou um estado desconhecido."),
        };
        var code = (string?)answer["qr"];
        return new WhatsAppStatusUiModel(state, detail, (string?)answer["phone"], (string?)answer["name"], _lastError,
            state is WhatsAppConnectionState.Connected or WhatsAppConnectionState.Disconnected || _vault.HasProtectedSession,
            string.IsNullOrEmpty(code) ? null : CreateQr(code, (int?)answer["qrExpiresIn"] ?? 0),
            _engineVersion);
    }

    /// <summary>Turns the engine's QR payload into the '0'/'1' module rows the QR view draws.</summary>
    private static WhatsAppQrCodeUiModel CreateQr(string code, int expiresInSeconds)
    {
        // Level L error correction gives the fewest modules for a given payload.
        using var data = new QRCodeGenerator().CreateQrCode(code, QRCodeGenerator.ECCLevel.L);
        // The module matrix carries a 4-module quiet zone on each side; the view draws its own.
        const int quiet = 4;
        // Example: a 21-module code arrives as a 29-wide matrix, so size is 21 and the string
        // holds 441 row-major characters.
        var size = data.ModuleMatrix.Count - (2 * quiet);
        var modules = new StringBuilder(size * size);
        for (var row = 0; row < size; row++)
            for (var column = 0; column < size; column++)
                modules.Append(data.ModuleMatrix[row + quiet][column + quiet] ? '1' : '0');
        // The UTC creation time lets the view count down expiresInSeconds.
        return new WhatsAppQrCodeUiModel(code, size, modules.ToString(), expiresInSeconds, DateTimeOffset.UtcNow);
    }

    private async Task<JsonNode> CallAsync(JsonObject request, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The engine is started inside the gate, so two concurrent calls cannot launch two
            // engines.
            var engine = StartEngine();
            var id = ++_nextId;
            request["id"] = id;
            try
            {
                await engine.StandardInput.WriteLineAsync(request.ToJsonString()).ConfigureAwait(false);
                await engine.StandardInput.FlushAsync(cancellationToken).ConfigureAwait(false);
                // The answer is read without the token: a read left half-done would shift every
                // later answer by one.
                if (await engine.StandardOutput.ReadLineAsync().ConfigureAwait(false) is { } line)
                {
                    var answer = JsonNode.Parse(line)!;
                    // An answer for another id, or without ok = true, is raised as the engine's
                    // error code and message, with fixed fallbacks.
                    if ((long?)answer["id"] != id || (bool?)answer["ok"] != true)
                        throw new WhatsAppEngineException((string?)answer["error"] ?? "falha_do_motor", (string?)answer["message"] ?? "O motor do WhatsApp recusou o pedido.");
                    _lastError = null;
                    return answer;
                }
            }
            catch (IOException)
            {
                // A closed pipe means the engine has gone, as does the end of its output.
            }

            // This is reached at the end of output or on a broken pipe. The process is released so
            // the next call starts a fresh engine.
            _lastError = "O motor do WhatsApp parou. Veja o log em " + _logPath + ".";
            ReleaseEngine();
            throw new WhatsAppEngineException("motor_encerrado", _lastError);
        }
        catch (JsonException exception)
        {
            // A malformed line leaves the engine running, and the gate is still released below.
            throw new WhatsAppEngineException("falha_do_motor", "Resposta inválida do motor do WhatsApp: " + exception.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    private Process StartEngine()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_engine is not null) return _engine;
        if (_enginePath is null || !File.Exists(_enginePath))
            throw new WhatsAppEngineException("motor_ausente", "O motor do WhatsApp (" + EngineName + ") não foi encontrado nesta instalação.");

        // The sealed session is unpacked into the runtime folder before the engine opens it.
        _vault.Restore();
        Directory.CreateDirectory(Path.GetDirectoryName(_logPath)!);
        var startInfo = new ProcessStartInfo(_enginePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = new UTF8Encoding(false),
        };
        foreach (var argument in new[] { "--data", _vault.RuntimeDirectory, "--log", _logPath })
            startInfo.ArgumentList.Add(argument);
        try
        {
            _engine = Process.Start(startInfo) ?? throw new InvalidOperationException("o processo não iniciou");
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            throw new WhatsAppEngineException("motor_ausente", "Não foi possível iniciar o motor do WhatsApp: " + exception.Message);
        }

        OblaVoLog.Info("WhatsApp", "Motor do WhatsApp iniciado (pid " + _engine.Id + ").");
        return _engine;
    }

    private async Task StopEngineAsync(bool logout, CancellationToken cancellationToken)
    {
        // With no engine running, nothing is sealed either.
        if (_engine is null) return;
        // The logout request is sent before taking the gate, because CallAsync takes the gate
        // itself and SemaphoreSlim is not reentrant.
        if (logout)
        {
            try
            {
                await CallAsync(new JsonObject { ["command"] = "logout" }, cancellationToken).ConfigureAwait(false);
            }
            catch (WhatsAppEngineException exception)
            {
                OblaVoLog.Warn("WhatsApp", "O motor não confirmou a saída da sessão: " + exception.Message);
            }
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_engine is { } engine)
            {
                // Closing stdin asks the engine to end; it is killed if it does not within 5 s.
                engine.StandardInput.Close();
                // Either the 5 s limit or the caller's token ends the wait, and in both cases the
                // process is killed.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(TimeSpan.FromSeconds(5));
                try
                {
                    await engine.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // This also ends any child processes the engine started.
                    engine.Kill(entireProcessTree: true);
                }

                ReleaseEngine();
            }

            // DPAPI, which keeps the session key, exists only on Windows; elsewhere the session
            // stays in the engine's folder.
            if (OperatingSystem.IsWindows()) _vault.Seal();
        }
        finally
        {
            _gate.Release();
        }
    }

    private void ReleaseEngine()
    {
        _engine?.Dispose();
        _engine = null;
    }

    private static string? ResolveEngine()
    {
        var fileName = OperatingSystem.IsWindows() ? EngineName + ".exe" : EngineName;
        // The file beside the executable wins over the whatsapp-engine subfolder; the result is
        // null when neither exists.
        return new[]
            {
                Path.Combine(AppContext.BaseDirectory, fileName),
                Path.Combine(AppContext.BaseDirectory, "whatsapp-engine", fileName),
            }
            .FirstOrDefault(File.Exists);
    }
}
