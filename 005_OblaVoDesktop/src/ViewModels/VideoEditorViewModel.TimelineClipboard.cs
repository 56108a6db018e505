/*
 * Handles splitting, removing, copying and pasting the editor's timeline items: video, audio and
 * reaction clips, plus text, watermark and annotation layers, with pen strokes supported only for
 * removal. The Can* predicates gate the commands: none of them allow anything during export, and
 * most also require the item to still be in its collection, its track to be unlocked and, for
 * splits, the playhead to sit more than 0.1 s inside the item. Copying stores a kind-tagged
 * snapshot of the selected item in _clipboardItem. Pasting saves an undo snapshot, rebuilds a new
 * model from that snapshot at the playhead on a writable track, then refreshes the layout, the
 * layer count, the project state and the commands.
 */
using System.Windows;
using System.Windows.Controls;
using OblaVo.Desktop.Infrastructure;
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.ViewModels;

public sealed partial class VideoEditorViewModel : PageViewModel
{
    /// <summary>
    /// Lazily yields split candidates in priority order: the current selections in a fixed order
    /// first, then every item of each collection. Each collection is ordered by track index
    /// descending, then by start time ascending. A consumer that stops at the first match will
    /// therefore prefer selected items, then higher tracks, then earlier items on the same track.
    /// </summary>
    private IEnumerable<object> EnumerateTimelineItemsForSplit()
    {
        // Records what has already been yielded, so an item that is both selected and in its
        // collection comes out only once.
        var emitted = new HashSet<object>();
        foreach (object item in new object[]
        {
            SelectedClip,
            SelectedAudioClip,
            SelectedReactionClip,
            SelectedLayer,
            SelectedWatermark,
            SelectedAnnotation
        })
        {
            // Empty selection slots are skipped, and an object present in two slots is yielded
            // only the first time.
            if (item is not null && emitted.Add(item))
                yield return item;
        }

        // Example: with clips on track 2 at 8 s and on track 1 at 3 s and 1 s, the order is track
        // 2 at 8 s, then track 1 at 1 s, then track 1 at 3 s.
        foreach (VideoEditorClipUiModel clip in VideoClips.OrderByDescending(clip => clip.VideoTrackIndex).ThenBy(clip => clip.TimelineStartSeconds))
        {
            if (emitted.Add(clip))
                yield return clip;
        }

        foreach (VideoEditorReactionClipUiModel reaction in ReactionClips.OrderByDescending(reaction => reaction.TrackIndex).ThenBy(reaction => reaction.TimelineStartSeconds))
        {
            if (emitted.Add(reaction))
                yield return reaction;
        }

        foreach (VideoEditorAudioClipUiModel audio in AudioClips.OrderByDescending(audio => audio.AudioTrackIndex).ThenBy(audio => audio.TimelineStartSeconds))
        {
            if (emitted.Add(audio))
                yield return audio;
        }

        // Text, watermark and annotation layers sort on StartSeconds, because those models have no
        // TimelineStartSeconds.
        foreach (VideoEditorLayerUiModel text in TextLayers.OrderByDescending(text => text.TrackIndex).ThenBy(text => text.StartSeconds))
        {
            if (emitted.Add(text))
                yield return text;
        }

        foreach (VideoEditorWatermarkUiModel watermark in WatermarkLayers.OrderByDescending(watermark => watermark.TrackIndex).ThenBy(watermark => watermark.StartSeconds))
        {
            if (emitted.Add(watermark))
                yield return watermark;
        }

        foreach (VideoEditorAnnotationUiModel annotation in AnnotationLayers.OrderByDescending(annotation => annotation.TrackIndex).ThenBy(annotation => annotation.StartSeconds))
        {
            if (emitted.Add(annotation))
                yield return annotation;
        }
    }

    /// <summary>
    /// Dispatches on the runtime type to the per-kind split check; null, pen strokes and any other
    /// type give false.
    /// </summary>
    private bool CanSplitTimelineItem(object? item) => item switch
    {
        VideoEditorClipUiModel clip => CanSplitClip(clip),
        VideoEditorAudioClipUiModel audio => CanSplitAudio(audio),
        VideoEditorReactionClipUiModel reaction => CanSplitReaction(reaction),
        VideoEditorLayerUiModel text => CanSplitTextLayer(text),
        VideoEditorWatermarkUiModel watermark => CanSplitWatermark(watermark),
        VideoEditorAnnotationUiModel annotation => CanSplitAnnotation(annotation),
        _ => false
    };
    /// <summary>
    /// Removal needs no export in progress, a selected item that is still in its own collection,
    /// and an unlocked track for that item's kind. Pen strokes are checked only for membership,
    /// with no track lock test.
    /// </summary>
    private bool CanRemoveSelectedTimelineItem() => !IsExporting && SelectedTimelineItem is not null && SelectedTimelineItem switch
    {
        VideoEditorClipUiModel clip => VideoClips.Contains(clip) && !IsVideoTrackLocked(clip.VideoTrackIndex),
        VideoEditorAudioClipUiModel audio => AudioClips.Contains(audio) && !IsAudioTrackLocked(audio.AudioTrackIndex),
        VideoEditorReactionClipUiModel reaction => ReactionClips.Contains(reaction) && !IsReactionTrackLocked(reaction.TrackIndex),
        VideoEditorLayerUiModel text => TextLayers.Contains(text) && !IsTextTrackLocked(text.TrackIndex),
        VideoEditorWatermarkUiModel watermark => WatermarkLayers.Contains(watermark) && !IsWatermarkTrackLocked(watermark.TrackIndex),
        VideoEditorAnnotationUiModel annotation => AnnotationLayers.Contains(annotation) && !IsAnnotationTrackLocked(annotation.TrackIndex),
        VideoEditorPenStrokeUiModel stroke => PenStrokes.Contains(stroke),
        _ => false
    };
    /// <summary>
    /// Copy only requires a selection; an unsupported item type simply leaves the clipboard null
    /// when CopySelectedTimelineItem runs.
    /// </summary>
    private bool CanCopySelectedTimelineItem() => !IsExporting && SelectedTimelineItem is not null;
    /// <summary>
    /// Paste is refused while the clipboard is empty or no video is loaded, even if the clipboard
    /// holds a non-video item.
    /// </summary>
    private bool CanPasteTimelineItem() => !IsExporting && HasVideo && _clipboardItem is not null;
    private bool CanSetSelectedTimelineItemStart() => !IsExporting && HasVideo;
    /// <summary>
    /// With nothing selected, setting an end is allowed whenever the project has a positive length.
    /// With a selection, the removal checks must pass and the playhead must be more than 0.1 s past
    /// the item's start. Example: an item starting at 5.0 is refused at 5.05 and accepted at 5.2.
    /// </summary>
    private bool CanSetSelectedTimelineItemEnd()
    {
        if (IsExporting || !HasVideo)
            return false;

        if (SelectedTimelineItem is null)
            return ProjectEndSeconds > 0;

        return CanRemoveSelectedTimelineItem() && SelectedTimelineItem switch
        {
            VideoEditorClipUiModel clip => TimelinePositionSeconds > clip.TimelineStartSeconds + 0.1,
            VideoEditorAudioClipUiModel audio => TimelinePositionSeconds > audio.TimelineStartSeconds + 0.1,
            VideoEditorReactionClipUiModel reaction => TimelinePositionSeconds > reaction.TimelineStartSeconds + 0.1,
            VideoEditorLayerUiModel text => TimelinePositionSeconds > text.StartSeconds + 0.1,
            VideoEditorWatermarkUiModel watermark => TimelinePositionSeconds > watermark.StartSeconds + 0.1,
            VideoEditorAnnotationUiModel annotation => TimelinePositionSeconds > annotation.StartSeconds + 0.1,
            _ => false
        };
    }
    /// <summary>
    /// splitAt is the playhead's offset into the clip, and both resulting parts must be longer than
    /// 0.1 s. Example: a clip starting at 10 s with a visual duration of 4 s gives 0.05 at 10.05
    /// (refused), 2 at 12 (accepted) and 3.95 at 13.95 (refused, since 3.95 is not below 3.9).
    /// </summary>
    private bool CanSplitClip(VideoEditorClipUiModel clip)
    {
        double splitAt = TimelinePositionSeconds - clip.TimelineStartSeconds;
        return VideoClips.Contains(clip)
            && !IsVideoTrackLocked(clip.VideoTrackIndex)
            && splitAt > 0.1
            && splitAt < clip.VisualDurationSeconds - 0.1;
    }

    /// <summary>
    /// Same margin rule as video clips, measured against the audio clip's visual duration and its
    /// audio track lock.
    /// </summary>
    private bool CanSplitAudio(VideoEditorAudioClipUiModel audio)
    {
        double splitAt = TimelinePositionSeconds - audio.TimelineStartSeconds;
        return AudioClips.Contains(audio)
            && !IsAudioTrackLocked(audio.AudioTrackIndex)
            && splitAt > 0.1
            && splitAt < audio.VisualDurationSeconds - 0.1;
    }

    /// <summary>
    /// Same margin rule, using the reaction track lock and the reaction's visual duration.
    /// </summary>
    private bool CanSplitReaction(VideoEditorReactionClipUiModel reaction)
    {
        double splitAt = TimelinePositionSeconds - reaction.TimelineStartSeconds;
        return ReactionClips.Contains(reaction)
            && !IsReactionTrackLocked(reaction.TrackIndex)
            && splitAt > 0.1
            && splitAt < reaction.VisualDurationSeconds - 0.1;
    }

    /// <summary>
    /// Layers use StartSeconds and DurationSeconds in place of timeline start and visual duration;
    /// the 0.1 s margin on both sides is unchanged. The watermark and annotation checks below
    /// follow the same pattern.
    /// </summary>
    private bool CanSplitTextLayer(VideoEditorLayerUiModel layer)
    {
        double splitAt = TimelinePositionSeconds - layer.StartSeconds;
        return TextLayers.Contains(layer)
            && !IsTextTrackLocked(layer.TrackIndex)
            && splitAt > 0.1
            && splitAt < layer.DurationSeconds - 0.1;
    }

    private bool CanSplitWatermark(VideoEditorWatermarkUiModel watermark)
    {
        double splitAt = TimelinePositionSeconds - watermark.StartSeconds;
        return WatermarkLayers.Contains(watermark)
            && !IsWatermarkTrackLocked(watermark.TrackIndex)
            && splitAt > 0.1
            && splitAt < watermark.DurationSeconds - 0.1;
    }

    private bool CanSplitAnnotation(VideoEditorAnnotationUiModel annotation)
    {
        double splitAt = TimelinePositionSeconds - annotation.StartSeconds;
        return AnnotationLayers.Contains(annotation)
            && !IsAnnotationTrackLocked(annotation.TrackIndex)
            && splitAt > 0.1
            && splitAt < annotation.DurationSeconds - 0.1;
    }
    /// <summary>
    /// Splits whatever item is resolved at the playhead, which need not be the selected item. When
    /// nothing qualifies, a status message asks the user to place the red line inside the segment
    /// to split.
    /// </summary>
    private void SplitSelectedTimelineItem()
    {
        object? item = ResolveSplittableTimelineItemAtPlayhead();
        if (item is null)
        {
            StatusMessage = "Posicione a linha vermelha dentro do trecho que deseja dividir.";
            return;
        }

        // Types without a case here, such as pen strokes, fall through and nothing is split.
        switch (item)
        {
            case VideoEditorClipUiModel clip:
                SplitClip(clip);
                break;
            case VideoEditorAudioClipUiModel audio:
                SplitAudioClip(audio);
                break;
            case VideoEditorReactionClipUiModel reaction:
                SplitReactionClip(reaction);
                break;
            case VideoEditorLayerUiModel text:
                SplitTextLayer(text);
                break;
            case VideoEditorWatermarkUiModel watermark:
                SplitWatermark(watermark);
                break;
            case VideoEditorAnnotationUiModel annotation:
                SplitAnnotation(annotation);
                break;
        }
    }
    /// <summary>
    /// Forwards to the per-kind remove method for the selected item's type; a null or unrecognised
    /// selection does nothing.
    /// </summary>
    private void RemoveSelectedTimelineItem()
    {
        switch (SelectedTimelineItem)
        {
            case VideoEditorClipUiModel:
                RemoveSelectedClip(true);
                break;
            case VideoEditorAudioClipUiModel:
                RemoveSelectedAudioClip();
                break;
            case VideoEditorReactionClipUiModel:
                RemoveSelectedReactionClip();
                break;
            case VideoEditorLayerUiModel:
                RemoveSelectedTextLayer();
                break;
            case VideoEditorWatermarkUiModel:
                RemoveSelectedWatermark();
                break;
            case VideoEditorAnnotationUiModel:
                RemoveSelectedAnnotation();
                break;
            case VideoEditorPenStrokeUiModel:
                RemoveSelectedPenStroke();
                break;
        }
    }

    /// <summary>
    /// Captures the selected item's current property values into a kind-tagged snapshot record. For
    /// video, only the transition's Kind is stored, and FindTransition resolves it again on paste.
    /// Any other selection, including a pen stroke, sets the clipboard to null and replaces what
    /// was there.
    /// </summary>
    private void CopySelectedTimelineItem()
    {
        _clipboardItem = SelectedTimelineItem switch
        {
            VideoEditorClipUiModel clip => new VideoEditorClipboardItem(
                TimelineClipboardKind.Video,
                new ClipSnapshot(
                    clip.SourcePath,
                    clip.CreatedAt,
                    clip.Name,
                    clip.TrimStartSeconds,
                    clip.TrimDurationSeconds,
                    clip.SourceDurationSeconds,
                    clip.TransitionAfter.Kind,
                    clip.TransitionDurationSeconds,
                    clip.TimelineStartSeconds,
                    clip.VideoTrackIndex,
                    clip.FrameScale,
                    clip.FrameX,
                    clip.FrameY,
                    clip.IncludeOriginalAudio,
                    true,
                    clip.OriginalAudioVolume)),
            VideoEditorAudioClipUiModel audio => new VideoEditorClipboardItem(
                TimelineClipboardKind.Audio,
                Audio: new AudioSnapshot(
                    audio.SourcePath,
                    audio.CreatedAt,
                    audio.Name,
                    audio.Kind,
                    audio.TrimStartSeconds,
                    audio.TrimDurationSeconds,
                    audio.SourceDurationSeconds,
                    audio.TimelineStartSeconds,
                    audio.AudioTrackIndex,
                    audio.Volume)),
            VideoEditorReactionClipUiModel reaction => new VideoEditorClipboardItem(
                TimelineClipboardKind.Reaction,
                Reaction: new ReactionSnapshot(
                    reaction.SourcePath,
                    reaction.CreatedAt,
                    reaction.Name,
                    reaction.TrimStartSeconds,
                    reaction.TrimDurationSeconds,
                    reaction.SourceDurationSeconds,
                    reaction.TimelineStartSeconds,
                    reaction.TrackIndex,
                    reaction.X,
                    reaction.Y,
                    reaction.Width,
                    reaction.Height,
                    reaction.Opacity,
                    reaction.RotationDegrees,
                    reaction.IncludeAudio,
                    reaction.Volume)),
            VideoEditorLayerUiModel text => new VideoEditorClipboardItem(
                TimelineClipboardKind.Text,
                Text: new TextSnapshot(
                    text.Name,
                    text.Text,
                    text.StartSeconds,
                    text.DurationSeconds,
                    text.TrackIndex,
                    text.X,
                    text.Y,
                    text.FontSize,
                    text.FontColor,
                    text.BoxEnabled,
                    text.Scale,
                    text.RotationDegrees,
                    text.BoxColor,
                    text.BoxPadding)),
            VideoEditorWatermarkUiModel watermark => new VideoEditorClipboardItem(
                TimelineClipboardKind.Watermark,
                Watermark: new WatermarkSnapshot(
                    watermark.SourcePath,
                    watermark.Name,
                    watermark.StartSeconds,
                    watermark.DurationSeconds,
                    watermark.TrackIndex,
                    watermark.X,
                    watermark.Y,
                    watermark.Width,
                    watermark.Height,
                    watermark.Opacity,
                    watermark.RotationDegrees,
                    watermark.MultiplyBlend)),
            VideoEditorAnnotationUiModel annotation => new VideoEditorClipboardItem(
                TimelineClipboardKind.Annotation,
                Annotation: new AnnotationSnapshot(
                    annotation.Name,
                    annotation.Text,
                    annotation.Prefix,
                    annotation.StartSeconds,
                    annotation.DurationSeconds,
                    annotation.TrackIndex,
                    annotation.X,
                    annotation.Y,
                    annotation.FontSize,
                    annotation.FontColor,
                    annotation.BoxEnabled,
                    annotation.Scale,
                    annotation.RotationDegrees)),
            _ => null
        };

        // Tells the user that a later paste will land at the red line rather than at the original
        // position.
        StatusMessage = _clipboardItem is null ? "Nenhum item selecionado para copiar." : "Item copiado. A colagem usará a posição da linha vermelha.";
        // CanPasteTimelineItem depends on _clipboardItem, so the paste command's enabled state
        // must be re-evaluated after every copy.
        PasteCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Does nothing when the clipboard is empty. Otherwise it saves an undo snapshot before
    /// dispatching, which happens even when the per-kind paste then returns early for lack of a
    /// writable track.
    /// </summary>
    private void PasteTimelineItem()
    {
        if (_clipboardItem is null)
            return;

        SaveUndoSnapshot();

        // A case runs only when the Kind tag matches and that kind's payload is present; a
        // mismatched or empty payload pastes nothing.
        switch (_clipboardItem.Kind)
        {
            case TimelineClipboardKind.Video when _clipboardItem.Clip is { } clip:
                PasteVideoClip(clip);
                break;
            case TimelineClipboardKind.Audio when _clipboardItem.Audio is { } audio:
                PasteAudioClip(audio);
                break;
            case TimelineClipboardKind.Reaction when _clipboardItem.Reaction is { } reaction:
                PasteReactionClip(reaction);
                break;
            case TimelineClipboardKind.Text when _clipboardItem.Text is { } text:
                PasteTextLayer(text);
                break;
            case TimelineClipboardKind.Watermark when _clipboardItem.Watermark is { } watermark:
                PasteWatermark(watermark);
                break;
            case TimelineClipboardKind.Annotation when _clipboardItem.Annotation is { } annotation:
                PasteAnnotation(annotation);
                break;
        }

        // These refreshes run after every paste attempt, so the layout, layer count and command
        // states reflect whatever the per-kind method did.
        RefreshTimelineLayout();
        OnPropertyChanged(nameof(LayerCountText));
        OnProjectChanged();
        RefreshCommands();
    }

    /// <summary>
    /// Asks for a writable video track, preferring the one the clip was copied from; a result of
    /// zero or less means none is available. The new clip is numbered Count + 1, named with a "
    /// cópia" suffix, placed at the playhead, pinned to that position, and given the current
    /// timeline zoom.
    /// </summary>
    private void PasteVideoClip(ClipSnapshot saved)
    {
        int track = ResolveWritableTrackIndex(VideoEditorTimelineTrackKind.Video, saved.VideoTrackIndex);
        if (track <= 0)
        {
            StatusMessage = "Nenhuma trilha de vídeo liberada para colar.";
            return;
        }

        var clip = new VideoEditorClipUiModel(VideoClips.Count + 1, saved.SourcePath, saved.CreatedAt, FindTransition(saved.TransitionAfter))
        {
            Name = saved.Name + " cópia",
            TrimStartSeconds = saved.TrimStartSeconds,
            TrimDurationSeconds = saved.TrimDurationSeconds,
            SourceDurationSeconds = saved.SourceDurationSeconds,
            TimelineStartSeconds = TimelinePositionSeconds,
            VideoTrackIndex = track,
            TransitionDurationSeconds = saved.TransitionDurationSeconds,
            FrameScale = saved.FrameScale,
            FrameX = saved.FrameX,
            FrameY = saved.FrameY,
            IncludeOriginalAudio = saved.IncludeOriginalAudio,
            OriginalAudioVolume = saved.OriginalAudioVolume,
            IsTimelinePositionPinned = true,
            TimelinePixelsPerSecond = TimelinePixelsPerSecond
        };
        // Subscribing before the clip is added lets later edits to the pasted clip reach the view
        // model the same way as for other clips.
        clip.PropertyChanged += OnClipPropertyChanged;
        VideoClips.Add(clip);
        // Selecting the new clip lets the selection-driven commands act on it straight away.
        SelectedClip = clip;
        // Queues a thumbnail for the pasted clip from an asset built from the snapshot's source
        // path, creation time and name, passing 0 as the first argument.
        QueueThumbnailLoad(clip, CreateVideoAsset(0, saved.SourcePath, saved.CreatedAt, saved.Name));
        StatusMessage = "Vídeo colado na posição da linha vermelha.";
    }

    /// <summary>
    /// Follows the same track resolution, numbering, naming and placement as video paste, but
    /// without pinning or a thumbnail load.
    /// </summary>
    private void PasteAudioClip(AudioSnapshot saved)
    {
        int track = ResolveWritableTrackIndex(VideoEditorTimelineTrackKind.Audio, saved.AudioTrackIndex);
        if (track <= 0)
        {
            StatusMessage = "Nenhuma trilha de áudio liberada para colar.";
            return;
        }

        var clip = new VideoEditorAudioClipUiModel(AudioClips.Count + 1, saved.SourcePath, saved.Kind, saved.CreatedAt)
        {
            Name = saved.Name + " cópia",
            TrimStartSeconds = saved.TrimStartSeconds,
            TrimDurationSeconds = saved.TrimDurationSeconds,
            SourceDurationSeconds = saved.SourceDurationSeconds,
            TimelineStartSeconds = TimelinePositionSeconds,
            AudioTrackIndex = track,
            Volume = saved.Volume,
            TimelinePixelsPerSecond = TimelinePixelsPerSecond
        };
        // Subscribes to OnAudioPropertyChanged so edits to the pasted audio clip are observed by
        // the view model.
        clip.PropertyChanged += OnAudioPropertyChanged;
        AudioClips.Add(clip);
        SelectedAudioClip = clip;
        StatusMessage = "Áudio colado na posição da linha vermelha.";
    }

    /// <summary>
    /// Same flow as audio paste for the reaction track. It restores the overlay's position, size,
    /// opacity, rotation and audio settings, and subscribes OnVisualOverlayPropertyChanged.
    /// </summary>
    private void PasteReactionClip(ReactionSnapshot saved)
    {
        int track = ResolveWritableTrackIndex(VideoEditorTimelineTrackKind.Reaction, saved.TrackIndex);
        if (track <= 0)
        {
            StatusMessage = "Nenhuma trilha de comentário liberada para colar.";
            return;
        }

        var clip = new VideoEditorReactionClipUiModel(ReactionClips.Count + 1, saved.SourcePath, saved.CreatedAt)
        {
            Name = saved.Name + " cópia",
            TrimStartSeconds = saved.TrimStartSeconds,
            TrimDurationSeconds = saved.TrimDurationSeconds,
            SourceDurationSeconds = saved.SourceDurationSeconds,
            TimelineStartSeconds = TimelinePositionSeconds,
            TrackIndex = track,
            X = saved.X,
            Y = saved.Y,
            Width = saved.Width,
            Height = saved.Height,
            Opacity = saved.Opacity,
            RotationDegrees = saved.RotationDegrees,
            IncludeAudio = saved.IncludeAudio,
            Volume = saved.Volume,
            TimelinePixelsPerSecond = TimelinePixelsPerSecond
        };
        clip.PropertyChanged += OnVisualOverlayPropertyChanged;
        ReactionClips.Add(clip);
        SelectedReactionClip = clip;
        StatusMessage = "Comentário com vídeo colado na posição da linha vermelha.";
    }
}
