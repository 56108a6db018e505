/*
 * Contract for an upload transport: whether it is configured, a health check, and uploading a
 * request's content stream with a remote confirmation.
 */
using OblaVo.Core.Models;

namespace OblaVo.Core.Uploads;

public interface IUploadTransport
{
    bool IsConfigured { get; }

    ValueTask<UploadTransportHealth> CheckHealthAsync(CancellationToken cancellationToken = default);

    Task<UploadRemoteConfirmation> UploadAsync(
        UploadTransportRequest request,
        Stream content,
        CancellationToken cancellationToken = default);
}
