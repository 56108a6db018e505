/*
 * Immutable record describing one source clip on the editor timeline, with its trim, transition,
 * track, framing and audio settings.
 */
namespace OblaVo.Desktop.Models;

/// <summary>
/// Trim duration is nullable. The defaults place the clip at time 0 on track 1, unscaled, with its
/// original audio at full volume.
/// </summary>
public sealed record VideoEditorMediaClip(
    string SourcePath,
    string Name,
    double TrimStartSeconds,
    double? TrimDurationSeconds,
    VideoEditorTransitionKind TransitionAfter,
    double TimelineStartSeconds = 0d,
    int VideoTrackIndex = 1,
    double TransitionDurationSeconds = 1d,
    double FrameScale = 1d,
    int FrameX = 0,
    int FrameY = 0,
    bool IncludeOriginalAudio = true,
    double OriginalAudioVolume = 1d);
