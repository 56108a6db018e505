namespace OblaVo.Core.Models;

/// <summary>
/// One file in the upload queue (a row of "UploadQueueItem"); times are UTC.
/// </summary>
public sealed record UploadQueueItem
{
    public long Id { get; init; }

    public long JobId { get; init; }

    public long? ProcedureId { get; init; }

    public UploadMediaKind MediaKind { get; init; }

    public long? MediaRecordId { get; init; }

    public string LocalPath { get; init; } = string.Empty;

    public string CanonicalPathKey { get; init; } = string.Empty;

    public long? FileSizeBytes { get; init; }

    public string? ContentSha256 { get; init; }

    public UploadQueueState State { get; init; }

    public bool DeleteAfterConfirmation { get; init; }

    public int AttemptCount { get; init; }

    public DateTimeOffset CreatedUtc { get; init; }

    public DateTimeOffset UpdatedUtc { get; init; }

    public DateTimeOffset? NextAttemptUtc { get; init; }

    public string? LastError { get; init; }

    public string? LeaseToken { get; init; }

    public string? LeaseOwner { get; init; }

    public DateTimeOffset? LeaseExpiresUtc { get; init; }

    public DateTimeOffset? ConfirmedUtc { get; init; }

    public string? RemoteObjectId { get; init; }

    public long? RemoteSizeBytes { get; init; }

    public string? RemoteSha256 { get; init; }

    public UploadDeletionState DeletionState { get; init; }

    public DateTimeOffset? DeletedUtc { get; init; }

    public string? DeletionError { get; init; }
}

/// <summary>
/// Asks for one file to be queued under an idempotent job key; hash and size may come later.
/// </summary>
public sealed record UploadQueueEnqueueRequest
{
    public required string JobIdempotencyKey { get; init; }

    public long? ProcedureId { get; init; }

    public UploadMediaKind MediaKind { get; init; }

    public long? MediaRecordId { get; init; }

    public required string LocalPath { get; init; }

    public string? ContentSha256 { get; init; }

    public long? FileSizeBytes { get; init; }

    public bool DeleteAfterConfirmation { get; init; }
}

/// <summary>
/// A suggestion waiting to be sent (a row of "SugestaoPendente").
/// </summary>
public sealed class SugestaoPendente
{
    public long Id { get; set; }

    public string Tela { get; set; } = string.Empty;

    public string Tipo { get; set; } = string.Empty;

    public string Texto { get; set; } = string.Empty;

    public string Origem { get; set; } = string.Empty;

    public DateTimeOffset CriadoUtc { get; set; }

    public int Tentativas { get; set; }

    public string? UltimoErro { get; set; }
}
