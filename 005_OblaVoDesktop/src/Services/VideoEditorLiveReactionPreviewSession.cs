/*
 * Record identifying a preview session by id, video source and start time.
 */
namespace OblaVo.Desktop.Services;

public sealed record VideoEditorLiveReactionPreviewSession(
    Guid Id,
    string VideoSourceName,
    DateTimeOffset StartedAt);
