using OblaVo.Core.Models;

namespace OblaVo.Core.Uploads;

/// <summary>What a transport needs to know about the file it sends.</summary>
public sealed record UploadTransportRequest
{
    public long? ProcedureId { get; init; }

    public UploadMediaKind MediaKind { get; init; }

    /// <summary>Asks the destination to register the procedure again before sending.</summary>
    public bool RefreshRegistration { get; init; }

    public DateTimeOffset? CreatedUtc { get; init; }

    public string IdempotencyKey { get; init; } = string.Empty;
}

/// <summary>Where the file goes on the remote side.</summary>
public sealed record UploadDestination
{
    public required string RelativePath { get; init; }
}

public sealed record UploadTransportHealth(bool Available, string? Message = null);

/// <summary>The remote side's proof that it holds the file.</summary>
public sealed record UploadRemoteConfirmation(
    string RemoteObjectId,
    long RemoteSizeBytes,
    string RemoteSha256,
    DateTimeOffset ConfirmedUtc);

/// <summary>
/// A transport failure with a stable lower-case code (the queue matches it in LastError) and
/// whether a later attempt can succeed.
/// </summary>
public sealed class UploadTransportException : Exception
{
    public UploadTransportException(string code, bool retryable, TimeSpan? retryAfter = null)
        : base(code)
    {
        Code = code;
        Retryable = retryable;
        RetryAfter = retryAfter;
    }

    public string Code { get; }

    public bool Retryable { get; }

    public TimeSpan? RetryAfter { get; }
}

/// <summary>
/// A confirmed upload's local copy may be removed automatically only after 24 full hours.
/// </summary>
public static class AutomaticLocalRetentionPolicy
{
    public static readonly TimeSpan MinimumRetention = TimeSpan.FromHours(24);

    public static DateTimeOffset? GetEligibleUtc(DateTimeOffset? confirmedUtc) =>
        confirmedUtc is { } confirmed ? confirmed.ToUniversalTime() + MinimumRetention : null;

    public static bool IsEligible(DateTimeOffset? confirmedUtc, DateTimeOffset now) =>
        GetEligibleUtc(confirmedUtc) is { } eligible && eligible <= now.ToUniversalTime();
}
