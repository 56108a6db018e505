/*
 * Eight upload queue display states, with LocalOnly as the zero default.
 */
namespace OblaVo.Desktop.Models;

public enum UploadQueueDisplayState
{
    LocalOnly,
    Preparing,
    WaitingForSecureServer,
    Uploading,
    Retrying,
    Confirmed,
    RemovedLocally,
    Attention
}
