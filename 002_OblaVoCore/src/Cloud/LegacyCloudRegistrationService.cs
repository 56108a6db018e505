/*
 * Works out where a procedure's media upload goes. It registers the procedure with a cloud
 * endpoint and builds a file name from the procedure id, idempotency key, registration code,
 * capture time and an extension. Every instance shares a repository, the endpoint, an account
 * provider, a journal directory and one HTTP client. Static helpers provide account hashes, an
 * exclusive file lock that waits and retries, text writes that replace a file in one step, and a
 * retry delay based on how old a file is.
 */
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using OblaVo.Core.Models;
using OblaVo.Core.Storage;
using OblaVo.Core.Uploads;

namespace OblaVo.Core.Cloud;

public sealed partial class LegacyCloudRegistrationService : IDisposable
{
    private const string EndpointAdminLegado = "https://registro.example/Admin/cloud.ashx";
    /// <summary>
    /// Two-minute window, measured from a file's last write time in GetRemainingIntentRetryDelay.
    /// </summary>
    private static readonly TimeSpan RegistrationUncertaintyRetryDelay = TimeSpan.FromMinutes(2);

    private readonly OblaVoRepository _repository;
    private readonly Uri _endpoint;
    private readonly Func<CancellationToken, Task<string?>> _getAccount;
    private readonly string _journalDirectory;
    private readonly HttpClient _http;

    public LegacyCloudRegistrationService(
        OblaVoRepository repository,
        Uri endpoint,
        Func<CancellationToken, Task<string?>> getAccount,
        string journalDirectory,
        HttpMessageHandler? handler = null)
    {
        // Only http and https pass this check. A file: URI, for example, throws here before any
        // field is assigned.
        if (endpoint.Scheme != Uri.UriSchemeHttp && endpoint.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("Protocolo de cadastro inválido.", nameof(endpoint));

        _repository = repository;
        _endpoint = endpoint;
        _getAccount = getAccount;
        // The path is resolved once against the current directory, so a later change of working
        // directory does not move the journal. The directory is created if it is absent.
        _journalDirectory = Path.GetFullPath(journalDirectory);
        Directory.CreateDirectory(_journalDirectory);
        // Redirects are turned off only on the default handler; a supplied handler is used as
        // given. A response body larger than 4096 bytes makes the buffered read fail instead of
        // growing.
        _http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(40),
            MaxResponseContentBufferSize = 4096
        };
    }

    /// <summary>
    /// Resolve o cadastro do procedimento e o destino do envio.
    /// </summary>
    public async Task<UploadDestination> ResolveDestinationAsync(
        UploadTransportRequest request,
        CancellationToken cancellationToken)
    {
        // The pattern rejects null, zero and negative ids.
        if (request.ProcedureId is not > 0)
            throw new UploadTransportException("cloud_procedure_missing", false);

        // Only Image, which Photo aliases, and Video get an extension. Document and Other throw.
        var extension = request.MediaKind switch
        {
            UploadMediaKind.Image => ".jpg",
            UploadMediaKind.Video => ".mp4",
            _ => throw new UploadTransportException("cloud_media_type_unsupported", false)
        };
        // RefreshRegistration is passed through, and the returned code becomes the last part of
        // the file name.
        var code = await EnsureRegisteredAsync(request.ProcedureId.Value, request.RefreshRegistration, cancellationToken)
            .ConfigureAwait(false);
        // The capture time is converted to UTC before formatting. With no capture time, a fixed
        // stamp is used.
        var stamp = request.CreatedUtc?.ToUniversalTime().ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture)
            ?? "20000101-0000";
        return new UploadDestination
        {
            RelativePath = string.Format(
                CultureInfo.InvariantCulture,
                "{4}_OblaVo_{0}_{1}_0_{2}{3}",
                request.ProcedureId.Value,
                request.IdempotencyKey,
                code,
                extension,
                stamp)
        };
    }

    /// <summary>
    /// Overload that never asks for the registration to be refreshed.
    /// </summary>
    public Task<long> EnsureRegisteredAsync(long procedureId, CancellationToken cancellationToken) =>
        EnsureRegisteredAsync(procedureId, false, cancellationToken);

    /// <summary>
    /// Lowercases the account and puts a fixed prefix and a newline before it, so an address in any
    /// letter case gives the same value. The result is 64 uppercase hex characters.
    /// </summary>
    private static string ComputeAccountBinding(string account)
    {
        using var sha256 = SHA256.Create();
        var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes("oblavo-account\n" + account.ToLowerInvariant()));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Uses the endpoint string as the prefix, so the same account gives different values for
    /// different endpoints. The endpoint's letter case is kept.
    /// </summary>
    private static string ComputeLegacyEndpointBinding(string endpoint, string account)
    {
        using var sha256 = SHA256.Create();
        var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(endpoint + "\n" + account.ToLowerInvariant()));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Returns false when there is no configuration or its EmailCloud is blank. The stored address
    /// is trimmed and compared without regard to case, but the account argument is not trimmed.
    /// </summary>
    private async Task<bool> IsOriginalAccountAsync(string account, CancellationToken cancellationToken)
    {
        var local = await _repository.GetConfigurationAsync(cancellationToken).ConfigureAwait(false);
        return !string.IsNullOrWhiteSpace(local?.EmailCloud) &&
               string.Equals(local!.EmailCloud.Trim(), account, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Campos do formulário de cadastro do procedimento.</summary>
    public static IReadOnlyDictionary<string, string> BuildFields(Procedimento procedure, string account) =>
        new Dictionary<string, string>
        {
            ["codigo"] = account,
            ["id"] = procedure.IdProcedimento.ToString(CultureInfo.InvariantCulture),
            ["nome"] = procedure.Nome ?? "",
            ["data"] = procedure.Data ?? "",
            ["nasc"] = procedure.DataNascimento ?? "",
            ["sexo"] = procedure.Sexo ?? "",
            ["altura"] = procedure.Altura ?? "",
            ["peso"] = procedure.Peso ?? "",
            ["pressao"] = procedure.Pressao ?? "",
            ["tipo"] = procedure.Tipo ?? "",
            ["crm"] = procedure.CRM ?? "",
            ["local"] = procedure.Local ?? "",
            ["obs"] = procedure.Obs ?? "",
            ["convenio"] = procedure.Convenio ?? "",
            ["tipoStream"] = procedure.TipoStream.GetValueOrDefault().ToString(CultureInfo.InvariantCulture),
            ["cPaciente"] = procedure.CPaciente ?? "",
            ["cAtendimento"] = procedure.CAtendimento ?? "",
            ["RecCode"] = procedure.RecCode ?? "",
            ["versao"] = "Exe",
            ["Email"] = procedure.Email ?? "",
            ["Idade"] = procedure.Idade ?? "",
            ["telefone"] = procedure.Telefone ?? ""
        };

    /// <summary>
    /// Opening with FileShare.None works as a lock between processes. The caller owns the returned
    /// stream and releases the lock by disposing it.
    /// </summary>
    private static async Task<FileStream> AcquireLockAsync(string path, CancellationToken cancellationToken)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException ex) when ((ex.HResult & 0xFFFF) is 32 or 33)
            {
                // Only sharing violations (32) and lock violations (33) are retried, every 100 ms.
                // Other IOExceptions propagate. After more than 5 s of waiting, it throws the busy
                // error with a 5 s delay.
                if (sw.Elapsed > TimeSpan.FromSeconds(5))
                    throw new UploadTransportException("cloud_registration_busy", true, TimeSpan.FromSeconds(5));
                await Task.Delay(100, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Writes to a uniquely named temp file beside the target. Write-through and Flush(true) push
    /// the bytes to disk before the move, so the target only ever shows complete text.
    /// </summary>
    private static void WriteDurable(string path, string text, bool overwrite = false)
    {
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                4096, FileOptions.WriteThrough))
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            // With overwrite false, an existing target makes Move throw, and the finally block
            // removes the temp file.
            File.Move(tmp, path, overwrite);
        }
        finally
        {
            if (File.Exists(tmp))
                File.Delete(tmp);
        }
    }

    /// <summary>
    /// Returns what is left of the two-minute window since the file was last written. Written 30 s
    /// ago gives 90 s; written 3 minutes ago gives zero.
    /// </summary>
    private static TimeSpan GetRemainingIntentRetryDelay(string path)
    {
        try
        {
            var modified = File.GetLastWriteTimeUtc(path);
            // An unknown timestamp counts as a fresh write and returns the full delay. Any of the
            // caught errors does the same.
            if (modified == DateTime.MinValue)
                return RegistrationUncertaintyRetryDelay;

            var elapsed = DateTimeOffset.UtcNow - new DateTimeOffset(DateTime.SpecifyKind(modified, DateTimeKind.Utc));
            return elapsed >= RegistrationUncertaintyRetryDelay
                ? TimeSpan.Zero
                : RegistrationUncertaintyRetryDelay - elapsed;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException or NotSupportedException)
        {
            return RegistrationUncertaintyRetryDelay;
        }
    }

    /// <summary>
    /// HttpClient disposes its handler by default, including one that was supplied.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
