using System.Globalization;
using System.Net.Http;
using OblaVo.Core.Uploads;

namespace OblaVo.Core.Cloud;

public sealed partial class LegacyCloudRegistrationService
{
    /// <summary>
    /// Registers the procedure with the cloud endpoint (form POST of <see cref="BuildFields"/>) and
    /// returns the numeric code it answers. A code already obtained for this endpoint and account is
    /// reused unless <paramref name="refresh"/>; a legacy cloud id on the procedure is reused only
    /// against the legacy endpoint and for the account the workstation was set up with. Before each
    /// POST an intent is written to the journal: when the answer is lost, the server may have
    /// registered anyway, so no new POST is made until the intent is two minutes old.
    /// </summary>
    public async Task<long> EnsureRegisteredAsync(long procedureId, bool refresh, CancellationToken cancellationToken)
    {
        var account = (await _getAccount(cancellationToken).ConfigureAwait(false))?.Trim();
        if (string.IsNullOrWhiteSpace(account))
            throw new UploadTransportException("cloud_upload_identity_missing", true);

        var procedure = await _repository.GetProcedureAsync(procedureId, includeDeleted: true, cancellationToken).ConfigureAwait(false)
            ?? throw new UploadTransportException("cloud_procedure_missing", false);

        var binding = ComputeLegacyEndpointBinding(_endpoint.AbsoluteUri, account);
        var prefix = Path.Combine(_journalDirectory, procedureId.ToString(CultureInfo.InvariantCulture));
        var resultPath = prefix + "." + binding[..16] + ".id";
        var intentPath = prefix + ".intent";

        await using var gate = await AcquireLockAsync(prefix + ".lock", cancellationToken).ConfigureAwait(false);
        if (!refresh)
        {
            if (File.Exists(resultPath) &&
                long.TryParse(await File.ReadAllTextAsync(resultPath, cancellationToken).ConfigureAwait(false), NumberStyles.None, CultureInfo.InvariantCulture, out var stored) &&
                stored > 0)
                return stored;

            if (procedure.IdProcedimentoCloud is > 0 &&
                string.Equals(_endpoint.AbsoluteUri, EndpointAdminLegado, StringComparison.OrdinalIgnoreCase) &&
                await IsOriginalAccountAsync(account, cancellationToken).ConfigureAwait(false))
                return procedure.IdProcedimentoCloud.Value;
        }

        var accountBinding = ComputeAccountBinding(account);
        if (File.Exists(intentPath) &&
            (await File.ReadAllTextAsync(intentPath, cancellationToken).ConfigureAwait(false)).StartsWith(accountBinding, StringComparison.Ordinal) &&
            GetRemainingIntentRetryDelay(intentPath) is { } wait && wait > TimeSpan.Zero)
            throw new UploadTransportException("cloud_registration_uncertain", true, wait);

        WriteDurable(intentPath, accountBinding + "\n" + DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture), overwrite: true);
        string body;
        try
        {
            using var content = new FormUrlEncodedContent(BuildFields(procedure, account));
            using var response = await _http.PostAsync(_endpoint, content, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // The server answered, so nothing was registered: the intent no longer blocks.
                File.Delete(intentPath);
                var status = (int)response.StatusCode;
                throw new UploadTransportException(
                    status >= 500 || status == 429 ? "transport_temporarily_unavailable" : "cloud_registration_rejected",
                    status >= 500 || status == 429);
            }

            body = (await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)).Trim();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            throw new UploadTransportException("cloud_registration_uncertain", true, RegistrationUncertaintyRetryDelay);
        }

        if (!long.TryParse(body, NumberStyles.None, CultureInfo.InvariantCulture, out var code) || code <= 0)
            throw new UploadTransportException("cloud_registration_uncertain", true, RegistrationUncertaintyRetryDelay);

        WriteDurable(resultPath, code.ToString(CultureInfo.InvariantCulture), overwrite: true);
        File.Delete(intentPath);
        procedure.IdProcedimentoCloud = code;
        await _repository.UpdateProcedureAsync(procedure, cancellationToken).ConfigureAwait(false);
        return code;
    }
}
