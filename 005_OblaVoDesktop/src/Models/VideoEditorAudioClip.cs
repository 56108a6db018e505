namespace OblaVo.Desktop.Models;

/// <summary>Audio clip placed on an audio track of the timeline; clips may overlap in time.</summary>
public sealed record VideoEditorAudioClip(
    string SourcePath,
    string Name,
    VideoEditorAudioKind Kind,
    double TrimStartSeconds,
    double? TrimDurationSeconds,
    double TimelineStartSeconds,
    int AudioTrackIndex,
    double Volume);
