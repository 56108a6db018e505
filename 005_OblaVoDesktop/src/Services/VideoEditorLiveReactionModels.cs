/*
 * Immutable records for a live reaction session and its final result.
 */
namespace OblaVo.Desktop.Services;

/// <summary>
/// Only AudioSourceName is nullable; the video source name is required.
/// </summary>
public sealed record VideoEditorLiveReactionSession(
    Guid Id,
    string OutputPath,
    string VideoSourceName,
    string? AudioSourceName,
    DateTimeOffset StartedAt);

public sealed record VideoEditorLiveReactionResult(
    bool Success,
    string OutputPath,
    TimeSpan Duration,
    string Message);
