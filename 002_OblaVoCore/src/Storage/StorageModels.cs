using OblaVo.Core.Models;

namespace OblaVo.Core.Storage;

/// <summary>Filter for the procedure list; deleted procedures are never listed.</summary>
public sealed record ProcedureQuery
{
    /// <summary>Matched (LIKE, case-insensitive for ASCII) against patient, procedure and codes.</summary>
    public string? SearchText { get; init; }

    public int Limit { get; init; } = 250;

    /// <summary>Hides procedures that had media and now have none visible.</summary>
    public bool HideProceduresWithOnlyRemovedMedia { get; init; }
}

/// <summary>One image or video of a procedure whose local copy the operator wants removed.</summary>
public sealed record ManualMediaRemovalRequest(
    long ProcedureId,
    UploadMediaKind Kind,
    long MediaRecordId,
    string FilePath);

public sealed record ManualMediaRemovalPreview(bool Allowed, string Reason, bool FileExists);

public sealed record LocalMediaDeletionResult(bool AlreadyAbsent);

/// <summary>
/// The approved plan for removing a procedure from this computer: the files (all inside the
/// app's media folder) and the counts shown to the operator.
/// </summary>
public sealed record LocalProcedureDeletionPreview
{
    public long ProcedureId { get; init; }

    public bool Allowed { get; init; }

    public string Reason { get; init; } = string.Empty;

    /// <summary>The cloud is not configured, so the procedure's pending queue is discarded.</summary>
    public bool AllowUnconfiguredCloudQueue { get; init; }

    public int LocalFiles { get; init; }

    public int MissingFiles { get; init; }

    public int UnconfirmedFiles { get; init; }

    public IReadOnlyList<string> Files { get; init; } = [];
}

public sealed record LocalProcedureDeletionResult(int FilesDeleted, int AlreadyAbsent);
