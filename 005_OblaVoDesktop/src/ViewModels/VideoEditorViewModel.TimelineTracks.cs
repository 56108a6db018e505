/*
 * Builds the editor timeline's row list from the current clips and layers, stacking rows top to
 * bottom by adding each row's height to a running offset, and keeps each row's lock state across
 * rebuilds through the shared _timelineTrackLocks map. The lock helpers combine the global
 * per-kind lock flags with those per-row locks. Project duration, derived from the latest end time
 * across all content with a 30-second floor, sizes the tick ruler and sets its spacing. The rest
 * handles clip neighbours on a track, transition overlap, building video assets from files,
 * display-name cleanup, selection fallbacks and choosing which item a split applies to.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;

namespace OblaVo.Desktop.ViewModels;

public sealed partial class VideoEditorViewModel : PageViewModel
{
    /// <summary>
    /// Rebuilds TimelineTracks from scratch and sets TimelineTracksHeight to the summed row
    /// heights. Row order is video, reaction, original audio, audio, text, logo, markings, pen,
    /// then transition.
    /// </summary>
    private void RefreshTimelineTracks()
    {
        // Before the list is cleared, each current row's lock is recorded under its (kind, index)
        // key so the rebuilt rows can restore it.
        foreach (var existingTrack in TimelineTracks)
        {
            _timelineTrackLocks[(existingTrack.Kind, existingTrack.Index)] = existingTrack.IsLocked;
        }

        // Passed to AddTimelineTrack as a read-only lookup; lock changes made later by the row
        // handlers go into _timelineTrackLocks.
        var previousLocks = _timelineTrackLocks;

        // The highest index in use sets the row count, so gaps still produce empty rows. For
        // example, clips on tracks 1 and 3 give three video rows, assuming MinimumVideoTrackCount
        // is at most 3. There are never fewer rows than MinimumVideoTrackCount.
        var videoTrackCount = Math.Max(MinimumVideoTrackCount, VideoClips.Count == 0 ? MinimumVideoTrackCount : VideoClips.Max(clip => clip.VideoTrackIndex));
        // Every other kind yields zero rows when its collection is empty.
        var reactionTrackCount = ReactionClips.Count == 0 ? 0 : ReactionClips.Max(clip => clip.TrackIndex);
        // Hidden audio clips neither create rows nor influence row labels.
        var audioClipsForTimeline = AudioClips.Where(clip => clip.IsTimelineVisible).ToList();
        var audioTrackCount = audioClipsForTimeline.Count == 0 ? 0 : audioClipsForTimeline.Max(clip => clip.AudioTrackIndex);
        var textTrackCount = TextLayers.Count == 0 ? 0 : TextLayers.Max(layer => layer.TrackIndex);
        var watermarkTrackCount = WatermarkLayers.Count == 0 ? 0 : WatermarkLayers.Max(layer => layer.TrackIndex);
        var annotationTrackCount = AnnotationLayers.Count == 0 ? 0 : AnnotationLayers.Max(layer => layer.TrackIndex);

        TimelineTracks.Clear();
        var top = 0.0;

        // Indexes run downward so the highest-numbered track sits on top. With two video tracks,
        // "Vídeo 2" gets top 0 and "Vídeo 1" gets top TimelineVideoTrackHeight.
        for (var index = videoTrackCount; index >= 1; index--)
        {
            AddTimelineTrack(VideoEditorTimelineTrackKind.Video, index, $"Vídeo {index.ToString(CultureInfo.InvariantCulture)}", top, TimelineVideoTrackHeight, previousLocks);
            top += TimelineVideoTrackHeight;
        }

        for (var index = reactionTrackCount; index >= 1; index--)
        {
            AddTimelineTrack(VideoEditorTimelineTrackKind.Reaction, index, FormatTrackName("Câmera do médico", index), top, TimelineOverlayTrackHeight, previousLocks);
            top += TimelineOverlayTrackHeight;
        }

        // A single fixed row at index 1, shown only while the original-audio flag is set.
        if (IsOriginalAudioTrackVisible)
        {
            AddTimelineTrack(VideoEditorTimelineTrackKind.OriginalAudio, 1, "Som do vídeo", top, TimelineAudioTrackHeight, previousLocks);
            top += TimelineAudioTrackHeight;
        }

        for (var index = audioTrackCount; index >= 1; index--)
        {
            AddTimelineTrack(VideoEditorTimelineTrackKind.Audio, index, FormatTrackName(GetAudioTrackName(index), index), top, TimelineAudioTrackHeight, previousLocks);
            top += TimelineAudioTrackHeight;
        }

        for (var index = textTrackCount; index >= 1; index--)
        {
            AddTimelineTrack(VideoEditorTimelineTrackKind.Text, index, FormatTrackName("Texto", index), top, TimelineOverlayTrackHeight, previousLocks);
            top += TimelineOverlayTrackHeight;
        }

        for (var index = watermarkTrackCount; index >= 1; index--)
        {
            AddTimelineTrack(VideoEditorTimelineTrackKind.Watermark, index, FormatTrackName("Logo", index), top, TimelineOverlayTrackHeight, previousLocks);
            top += TimelineOverlayTrackHeight;
        }

        for (var index = annotationTrackCount; index >= 1; index--)
        {
            AddTimelineTrack(VideoEditorTimelineTrackKind.Element, index, FormatTrackName("Marcações", index), top, TimelineOverlayTrackHeight, previousLocks);
            top += TimelineOverlayTrackHeight;
        }

        // Pen and transition rows are single rows at index 1, added only when strokes or at least
        // one clip transition exist.
        if (PenStrokes.Count > 0)
        {
            AddTimelineTrack(VideoEditorTimelineTrackKind.Pen, 1, "Caneta", top, TimelineOverlayTrackHeight, previousLocks);
            top += TimelineOverlayTrackHeight;
        }

        if (VideoClips.Any(clip => clip.HasTransition))
        {
            AddTimelineTrack(VideoEditorTimelineTrackKind.Transition, 1, "Transição", top, TimelineTransitionTrackHeight, previousLocks);
            top += TimelineTransitionTrackHeight;
        }

        TimelineTracksHeight = top;
        // Raises a change notification for IsOriginalAudioTrackVisible after the rebuild so
        // bindings that depend on it read it again.
        OnPropertyChanged(nameof(IsOriginalAudioTrackVisible));
    }

    /// <summary>
    /// Labels an audio row from the kinds of visible clips on it. Narration only gives "Voz", music
    /// only gives "Música", and both, neither, or an empty row give "Voz/Música".
    /// </summary>
    private string GetAudioTrackName(int trackIndex)
    {
        var tracks = AudioClips
            .Where(clip => clip.AudioTrackIndex == trackIndex && clip.IsTimelineVisible)
            .ToList();

        if (tracks.Count == 0)
        {
            return "Voz/Música";
        }

        var hasNarration = tracks.Any(clip => clip.Kind == VideoEditorAudioKind.Narration);
        var hasMusic = tracks.Any(clip => clip.Kind == VideoEditorAudioKind.Music);

        return hasNarration switch
        {
            true when hasMusic => "Voz/Música",
            true => "Voz",
            _ => hasMusic ? "Música" : "Voz/Música"
        };
    }

    /// <summary>
    /// Index 1 keeps the bare name, while index 2 gives "Texto 2". Invariant culture keeps the
    /// digits plain.
    /// </summary>
    private static string FormatTrackName(string baseName, int index)
    {
        return index <= 1
            ? baseName
            : $"{baseName} {index.ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Creates one row and decides its initial lock. A remembered lock for the same (kind, index)
    /// wins. Otherwise the global flag for the kind applies: reaction follows VideoTrackLocked,
    /// logo and markings both follow AnnotationTrackLocked, and pen and transition rows start
    /// unlocked.
    /// </summary>
    private void AddTimelineTrack(VideoEditorTimelineTrackKind kind, int index, string name, double top, double height, IReadOnlyDictionary<(VideoEditorTimelineTrackKind Kind, int Index), bool> previousLocks)
    {
        var track = new VideoEditorTimelineTrackUiModel(kind, index, name, top, height);
        if (previousLocks.TryGetValue((kind, index), out var wasLocked))
        {
            track.IsLocked = wasLocked;
        }
        else if (kind == VideoEditorTimelineTrackKind.Video && VideoTrackLocked
            || kind == VideoEditorTimelineTrackKind.Reaction && VideoTrackLocked
            || kind is VideoEditorTimelineTrackKind.Audio or VideoEditorTimelineTrackKind.OriginalAudio && AudioTrackLocked
            || kind == VideoEditorTimelineTrackKind.Text && TextTrackLocked
            || kind == VideoEditorTimelineTrackKind.Watermark && AnnotationTrackLocked
            || kind == VideoEditorTimelineTrackKind.Element && AnnotationTrackLocked)
        {
            track.IsLocked = true;
        }

        // When the user toggles a row's lock, the map is updated so the next rebuild keeps the
        // choice, and commands are refreshed because their CanExecute depends on locks.
        track.PropertyChanged += (_, eventArgs) =>
        {
            if (eventArgs.PropertyName == nameof(VideoEditorTimelineTrackUiModel.IsLocked))
            {
                _timelineTrackLocks[(track.Kind, track.Index)] = track.IsLocked;
                RefreshCommands();
            }
        };
        TimelineTracks.Add(track);
    }

    /// <summary>
    /// Falls back to the first row of the kind when the exact index has no row, and to 0 when the
    /// kind has no rows at all.
    /// </summary>
    private double GetTrackTop(VideoEditorTimelineTrackKind kind, int index)
    {
        var track = TimelineTracks.FirstOrDefault(item => item.Kind == kind && item.Index == index)
                    ?? TimelineTracks.FirstOrDefault(item => item.Kind == kind);
        return track?.Top ?? 0;
    }

    /// <summary>
    /// A row that does not exist counts as unlocked.
    /// </summary>
    private bool IsTrackLocked(VideoEditorTimelineTrackKind kind, int index)
    {
        return TimelineTracks
            .FirstOrDefault(track => track.Kind == kind && track.Index == index)
            ?.IsLocked == true;
    }

    /// <summary>
    /// The global flag overrides every per-row lock. The helpers below follow the same pairing that
    /// AddTimelineTrack uses.
    /// </summary>
    private bool IsVideoTrackLocked(int index)
    {
        return VideoTrackLocked || IsTrackLocked(VideoEditorTimelineTrackKind.Video, index);
    }

    private bool IsReactionTrackLocked(int index)
    {
        return VideoTrackLocked || IsTrackLocked(VideoEditorTimelineTrackKind.Reaction, index);
    }

    private bool IsAudioTrackLocked(int index)
    {
        return AudioTrackLocked || IsTrackLocked(VideoEditorTimelineTrackKind.Audio, index);
    }

    private bool IsTextTrackLocked(int index)
    {
        return TextTrackLocked || IsTrackLocked(VideoEditorTimelineTrackKind.Text, index);
    }

    private bool IsWatermarkTrackLocked(int index)
    {
        return AnnotationTrackLocked || IsTrackLocked(VideoEditorTimelineTrackKind.Watermark, index);
    }

    private bool IsAnnotationTrackLocked(int index)
    {
        return AnnotationTrackLocked || IsTrackLocked(VideoEditorTimelineTrackKind.Element, index);
    }

    /// <summary>
    /// Negative starts are treated as 0.
    /// </summary>
    private double GetClipTimelineStartSeconds(VideoEditorClipUiModel clip)
    {
        return Math.Max(0, clip.TimelineStartSeconds);
    }

    /// <summary>
    /// Returns false without seeking when there are no video clips. Otherwise seconds are converted
    /// to pixels, with negatives clamped to 0.
    /// </summary>
    private bool SeekProjectTime(double projectSeconds)
    {
        if (VideoClips.Count == 0)
        {
            return false;
        }

        return SeekTimelineFromView(Math.Max(0, projectSeconds) * TimelinePixelsPerSecond);
    }

    /// <summary>
    /// Tick spacing widens with duration. For 300 s, minor ticks fall every 5 s and labelled major
    /// ticks every 30 s, at 0, 30, …, 300. Each major step is a multiple of its minor step, so
    /// major ticks land on the minor grid.
    /// </summary>
    private void RefreshTimelineTicks()
    {
        TimelineTicks.Clear();

        var duration = GetProjectDurationSeconds();
        var minorStep = duration > 1800 ? 30 : duration > 600 ? 10 : duration > 180 ? 5 : 1;
        var majorStep = duration > 600 ? 60 : duration > 180 ? 30 : 5;

        // The 0.1 margin keeps a final tick on the end second when the duration is a whole number.
        for (var second = 0; second <= duration + 0.1; second += minorStep)
        {
            var major = second % majorStep == 0;
            TimelineTicks.Add(new VideoEditorTimelineTick(second * TimelinePixelsPerSecond, major ? FormatSeconds(second) : string.Empty, major));
        }
    }

    /// <summary>
    /// Returns the latest visual end across all video tracks, ignoring transition length, so
    /// appended clips follow the last one.
    /// </summary>
    private double GetNextAppendTimelineStartSeconds()
    {
        return VideoClips.Count == 0
            ? 0
            : VideoClips.Max(clip => clip.TimelineStartSeconds + clip.VisualDurationSeconds);
    }

    /// <summary>
    /// Finds the nearest clip on the same track starting at or after this one. The 1 ms tolerance
    /// lets a clip with the same start count as a neighbour in both directions.
    /// </summary>
    private VideoEditorClipUiModel? ProximoClipeNaTrilha(VideoEditorClipUiModel clip)
    {
        return VideoClips
            .Where(item => item != clip && item.VideoTrackIndex == clip.VideoTrackIndex && item.TimelineStartSeconds >= clip.TimelineStartSeconds - 0.001)
            .OrderBy(item => item.TimelineStartSeconds)
            .FirstOrDefault();
    }

    private VideoEditorClipUiModel? ClipeAnteriorNaTrilha(VideoEditorClipUiModel clip)
    {
        return VideoClips
            .Where(item => item != clip && item.VideoTrackIndex == clip.VideoTrackIndex && item.TimelineStartSeconds <= clip.TimelineStartSeconds + 0.001)
            .OrderByDescending(item => item.TimelineStartSeconds)
            .FirstOrDefault();
    }

    /// <summary>
    /// Returns how many seconds of the previous clip's transition run into this clip. For example,
    /// if the previous clip starts at 0 and lasts 10 s, this clip starts at 9 s, and the transition
    /// is 1.5 s (within the clamp range), the gap is 1 and the result is min(1, 1.5) = 1. Unknown
    /// clips return 0.
    /// </summary>
    public double SobreposicaoDeEntrada(VideoEditorClipUiModel? clip)
    {
        if (clip == null || !VideoClips.Contains(clip))
        {
            return 0;
        }

        var previous = ClipeAnteriorNaTrilha(clip);
        // Only a preceding clip that has a transition produces overlap.
        if (previous?.HasTransition != true)
        {
            return 0;
        }

        // The previous duration is floored at 0.1 s, and gaps at or below
        // SelectedClipEndToleranceSeconds count as no overlap.
        var gap = previous.TimelineStartSeconds + Math.Max(previous.VisualDurationSeconds, 0.1) - clip.TimelineStartSeconds;
        return gap > SelectedClipEndToleranceSeconds
            ? Math.Min(gap, Math.Clamp(previous.TransitionDurationSeconds, MinimoDeTrecho, 2))
            : 0;
    }

    /// <summary>
    /// Returns the latest end across every kind of content, never less than 30 s. Video ends
    /// include transition length.
    /// </summary>
    private double GetProjectDurationSeconds()
    {
        var videoDuration = VideoClips.Count == 0 ? 0 : VideoClips.Max(clip => clip.TimelineStartSeconds + clip.VisualDurationSeconds + (clip.HasTransition ? clip.TransitionDurationSeconds : 0));
        var reactionDuration = ReactionClips.Count == 0 ? 0 : ReactionClips.Max(clip => clip.EndSeconds);
        // DefaultIfEmpty supplies one null item when no audio is visible, which the selector turns
        // into 0 so Max does not throw.
        var audioDuration = AudioClips
            .Where(audio => audio.IsTimelineVisible)
            .DefaultIfEmpty()
            .Max(audio => audio?.EndSeconds ?? 0);
        var textDuration = TextLayers.Count == 0 ? 0 : TextLayers.Max(layer => layer.EndSeconds);
        var watermarkDuration = WatermarkLayers.Count == 0 ? 0 : WatermarkLayers.Max(watermark => watermark.EndSeconds);
        var annotationDuration = AnnotationLayers.Count == 0 ? 0 : AnnotationLayers.Max(annotation => annotation.EndSeconds);

        return Math.Max(30d, Math.Max(Math.Max(videoDuration, reactionDuration), Math.Max(audioDuration, Math.Max(textDuration, Math.Max(watermarkDuration, annotationDuration)))));
    }

    /// <summary>
    /// Builds a video asset from the absolute path. Existence is recorded, size is null when the
    /// file is missing, and width and height come from MediaResolutionReader.
    /// </summary>
    private static MediaAssetUiModel CreateVideoAsset(long id, string path, DateTimeOffset? createdAt, string? name)
    {
        var fullPath = Path.GetFullPath(path);
        var file = new FileInfo(fullPath);
        var resolution = MediaResolutionReader.TryRead(fullPath, "Vídeo");
        return new MediaAssetUiModel(
            id,
            NormalizeClipDisplayName(name, fullPath, 1),
            "Vídeo",
            createdAt,
            fullPath,
            file.Exists,
            false,
            null,
            string.Empty,
            file.Exists ? file.Length : null,
            resolution.Item1,
            resolution.Item2,
            null);
    }

    /// <summary>
    /// Prefers the creation time unless it lies within two days of DateTime.MinValue, in which case
    /// the last write time is used. Missing files and the listed file or path errors return null.
    /// </summary>
    private static DateTimeOffset? ResolveFileTimestamp(string path)
    {
        try
        {
            var file = new FileInfo(path);
            return file.Exists
                ? new DateTimeOffset(file.CreationTime > DateTime.MinValue.AddDays(2)
                    ? file.CreationTime
                    : file.LastWriteTime)
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts only .mp4 names that contain no ".partial" anywhere, case-insensitive, so
    /// "aula.partial.mp4" is rejected.
    /// </summary>
    private static bool IsSupportedTimelineVideo(string path)
    {
        return Path.GetExtension(path).Equals(".mp4", StringComparison.OrdinalIgnoreCase)
            && Path.GetFileName(path).IndexOf(".partial", StringComparison.OrdinalIgnoreCase) < 0;
    }

    /// <summary>
    /// Trims the given name, or falls back to the file name, and strips directory parts from
    /// anything that looks like a path. For example, "pasta/aula.mp4" becomes "aula.mp4".
    /// </summary>
    private static string NormalizeClipDisplayName(string? displayName, string sourcePath, int number)
    {
        var fileName = Path.GetFileName(sourcePath);
        var value = string.IsNullOrWhiteSpace(displayName) ? fileName : displayName.Trim();

        if (Path.IsPathFullyQualified(value)
            || value.Contains('\\', StringComparison.Ordinal)
            || value.Contains('/', StringComparison.Ordinal))
        {
            value = Path.GetFileName(value);
        }

        // An empty result, such as a path ending in a separator, becomes "Vídeo" followed by the
        // given number.
        return string.IsNullOrWhiteSpace(value)
            ? $"Vídeo {number.ToString(CultureInfo.InvariantCulture)}"
            : value;
    }

    /// <summary>
    /// Picks the first clip when nothing is selected, then reports whether the tool can be used.
    /// </summary>
    private void ActivateTimelineSelection()
    {
        if (SelectedClip == null && VideoClips.Count > 0)
        {
            SelectedClip = VideoClips[0];
        }

        StatusMessage = SelectedClip == null
            ? "Adicione um vídeo para usar a ferramenta de seleção."
            : "Ferramenta seleção ativa. Clique em um clipe ou arraste a linha vermelha para escolher o segundo exato.";
    }

    /// <summary>
    /// Advances the selected clip, or the first clip, to the next transition option, wrapping from
    /// last to first. An unmatched current kind counts as index 0, so the option at index 1 is
    /// chosen next.
    /// </summary>
    private void CycleSelectedClipTransition()
    {
        if (SelectedClip == null)
        {
            if (VideoClips.Count == 0)
            {
                StatusMessage = "Adicione um vídeo antes de aplicar transição.";
                return;
            }

            SelectedClip = VideoClips[0];
        }

        var currentIndex = 0;
        for (var index = 0; index < TransitionOptions.Count; index++)
        {
            if (TransitionOptions[index].Kind == SelectedClip.TransitionAfter.Kind)
            {
                currentIndex = index;
                break;
            }
        }

        var nextIndex = (currentIndex + 1) % TransitionOptions.Count;
        // The snapshot is taken before the transition is changed so that undo restores the
        // previous one. Overlap, preview and layout are then recomputed from the new transition.
        SaveUndoSnapshot();
        SelectedClip.TransitionAfter = TransitionOptions[nextIndex];
        AjustarSobreposicaoDaTransicao(SelectedClip);
        RefreshTransitionPreview();
        RefreshTimelineLayout();
        StatusMessage = $"Transição do clipe alterada para {SelectedClip.TransitionAfter.Name}.";
        OnProjectChanged();
        RefreshCommands();
    }

    /// <summary>
    /// Returns the explicitly chosen item only while it is still in its collection. Otherwise it
    /// falls back to the first non-null per-kind selection, in the order clip, audio, reaction,
    /// text, logo, marking.
    /// </summary>
    private object? SelectedTimelineItem => _selectedTimelineItem switch
    {
        VideoEditorClipUiModel clip when VideoClips.Contains(clip) => clip,
        VideoEditorAudioClipUiModel audio when AudioClips.Contains(audio) => audio,
        VideoEditorReactionClipUiModel reaction when ReactionClips.Contains(reaction) => reaction,
        VideoEditorLayerUiModel layer when TextLayers.Contains(layer) => layer,
        VideoEditorWatermarkUiModel watermark when WatermarkLayers.Contains(watermark) => watermark,
        VideoEditorAnnotationUiModel annotation when AnnotationLayers.Contains(annotation) => annotation,
        _ => (object?)SelectedClip ?? SelectedAudioClip ?? (object?)SelectedReactionClip ?? SelectedLayer ?? (object?)SelectedWatermark ?? SelectedAnnotation
    };

    private bool CanSplitSelectedTimelineItem()
    {
        return !IsExporting && ResolveSplittableTimelineItemAtPlayhead() != null;
    }

    /// <summary>
    /// Tries the current selection first, then the first other item in
    /// EnumerateTimelineItemsForSplit order that can be split at the playhead. The selection is
    /// skipped there because it was already tested. Returns null when nothing qualifies, which
    /// disables splitting.
    /// </summary>
    private object? ResolveSplittableTimelineItemAtPlayhead()
    {
        var selected = SelectedTimelineItem;
        if (selected != null && CanSplitTimelineItem(selected))
        {
            return selected;
        }

        foreach (var item in EnumerateTimelineItemsForSplit())
        {
            if (!ReferenceEquals(item, selected) && CanSplitTimelineItem(item))
            {
                return item;
            }
        }

        return null;
    }
}
