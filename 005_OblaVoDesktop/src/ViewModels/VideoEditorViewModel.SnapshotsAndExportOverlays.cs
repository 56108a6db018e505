/*
 * Restores the video editor's whole timeline from a snapshot, keeps overlay and transition
 * previews in step with the playhead, and converts on-screen overlay geometry into pixel values
 * for export. RestoreSnapshot runs with _restoringSnapshot set, detaches change handlers from the
 * old item models, rebuilds every collection with fresh handlers, and raises the derived
 * notifications once the flag is cleared. The property-change handlers send timing edits to
 * RefreshTimelineLayout and RefreshOverlayPreviewVisibility, and send visual edits to
 * OnProjectChanged. Every export converter goes through GetExportFrameDimensions, which derives
 * the target frame from the selected aspect and export resolution. Preview coordinates are then
 * scaled by the ratio of that frame to PreviewFrameWidth and PreviewFrameHeight.
 */
namespace OblaVo.Desktop.ViewModels;

using OblaVo.Core.Models;
using OblaVo.Desktop.Infrastructure;
using OblaVo.Desktop.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Bitmap = System.Drawing.Bitmap;
using Color = System.Windows.Media.Color;
using DrawingPoint = System.Drawing.Point;
using DrawingSize = System.Drawing.Size;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;

public sealed partial class VideoEditorViewModel : PageViewModel
{
    /// <summary>
    /// Replaces all clips, layers and pen strokes with those stored in the snapshot. The
    /// _restoringSnapshot flag stays set for the whole rebuild and is cleared in finally, so an
    /// exception part way through still leaves the editor out of restore mode.
    /// </summary>
    private void RestoreSnapshot(VideoEditorSnapshot snapshot)
    {
        _restoringSnapshot = true;
        try
        {
            // Handlers are detached before Clear so the discarded models no longer call back into
            // this view model if they are changed later.
            foreach (var clip in VideoClips) { clip.PropertyChanged -= OnClipPropertyChanged; }
            foreach (var clip in ReactionClips) { clip.PropertyChanged -= OnVisualOverlayPropertyChanged; }
            foreach (var clip in AudioClips) { clip.PropertyChanged -= OnAudioPropertyChanged; }
            foreach (var layer in TextLayers) { layer.PropertyChanged -= OnOverlayPropertyChanged; }
            foreach (var layer in WatermarkLayers) { layer.PropertyChanged -= OnVisualOverlayPropertyChanged; }
            foreach (var annotation in AnnotationLayers) { annotation.PropertyChanged -= OnOverlayPropertyChanged; }
            PenStrokes.Clear(); VideoClips.Clear(); ReactionClips.Clear(); AudioClips.Clear();
            TextLayers.Clear(); WatermarkLayers.Clear(); AnnotationLayers.Clear();

            // Each rebuilt item gets a 1-based number from its position in the snapshot list, so
            // numbering restarts at 1 in every collection. Each item is subscribed just before it
            // is added.
            for (var i = 0; i < snapshot.Clips.Count; i++)
            {
                var item = snapshot.Clips[i];
                // An unknown transition kind falls back to the first TransitionOptions entry
                // through FindTransition. TimelinePixelsPerSecond comes from the view model's
                // current value, not from the snapshot.
                var clip = new VideoEditorClipUiModel(i + 1, item.SourcePath, item.CreatedAt,
                    FindTransition(item.TransitionAfter))
                {
                    Name = item.Name, TrimStartSeconds = item.TrimStartSeconds,
                    TrimDurationSeconds = item.TrimDurationSeconds, SourceDurationSeconds = item.SourceDurationSeconds,
                    TimelineStartSeconds = item.TimelineStartSeconds, VideoTrackIndex = item.VideoTrackIndex,
                    TransitionDurationSeconds = item.TransitionDurationSeconds, FrameScale = item.FrameScale,
                    FrameX = item.FrameX, FrameY = item.FrameY, IncludeOriginalAudio = item.IncludeOriginalAudio,
                    OriginalAudioVolume = item.OriginalAudioVolume, IsTimelinePositionPinned = item.IsTimelinePositionPinned,
                    TimelinePixelsPerSecond = TimelinePixelsPerSecond
                };
                clip.PropertyChanged += OnClipPropertyChanged;
                VideoClips.Add(clip);
            }

            // Reaction clips and watermarks share OnVisualOverlayPropertyChanged, while text
            // layers and annotations share OnOverlayPropertyChanged.
            for (var i = 0; i < snapshot.Reactions.Count; i++)
            {
                var item = snapshot.Reactions[i];
                var clip = new VideoEditorReactionClipUiModel(i + 1, item.SourcePath, item.CreatedAt)
                {
                    Name = item.Name, TrimStartSeconds = item.TrimStartSeconds, TrimDurationSeconds = item.TrimDurationSeconds,
                    SourceDurationSeconds = item.SourceDurationSeconds, TimelineStartSeconds = item.TimelineStartSeconds,
                    TrackIndex = item.TrackIndex, X = item.X, Y = item.Y, Width = item.Width, Height = item.Height,
                    Opacity = item.Opacity, RotationDegrees = item.RotationDegrees, IncludeAudio = item.IncludeAudio,
                    Volume = item.Volume, TimelinePixelsPerSecond = TimelinePixelsPerSecond
                };
                clip.PropertyChanged += OnVisualOverlayPropertyChanged;
                ReactionClips.Add(clip);
            }

            for (var i = 0; i < snapshot.AudioClips.Count; i++)
            {
                var item = snapshot.AudioClips[i];
                var clip = new VideoEditorAudioClipUiModel(i + 1, item.SourcePath, item.Kind, item.CreatedAt)
                {
                    Name = item.Name, TrimStartSeconds = item.TrimStartSeconds, TrimDurationSeconds = item.TrimDurationSeconds,
                    SourceDurationSeconds = item.SourceDurationSeconds, TimelineStartSeconds = item.TimelineStartSeconds,
                    AudioTrackIndex = item.AudioTrackIndex, Volume = item.Volume, TimelinePixelsPerSecond = TimelinePixelsPerSecond
                };
                clip.PropertyChanged += OnAudioPropertyChanged;
                AudioClips.Add(clip);
            }

            // Text layers restore BoxColor and BoxPadding, which the annotation models built below
            // do not carry.
            for (var i = 0; i < snapshot.Texts.Count; i++)
            {
                var item = snapshot.Texts[i];
                var layer = new VideoEditorLayerUiModel(i + 1)
                {
                    Name = item.Name, Text = item.Text, StartSeconds = item.StartSeconds, DurationSeconds = item.DurationSeconds,
                    TrackIndex = item.TrackIndex, X = item.X, Y = item.Y, FontSize = item.FontSize, FontColor = item.FontColor,
                    BoxEnabled = item.BoxEnabled, Scale = item.Scale, RotationDegrees = item.RotationDegrees, BoxColor = item.BoxColor,
                    BoxPadding = item.BoxPadding,
                    TimelinePixelsPerSecond = TimelinePixelsPerSecond
                };
                layer.PropertyChanged += OnOverlayPropertyChanged;
                TextLayers.Add(layer);
            }

            for (var i = 0; i < snapshot.Watermarks.Count; i++)
            {
                var item = snapshot.Watermarks[i];
                var watermark = new VideoEditorWatermarkUiModel(i + 1, item.SourcePath)
                {
                    Name = item.Name, StartSeconds = item.StartSeconds, DurationSeconds = item.DurationSeconds,
                    TrackIndex = item.TrackIndex, X = item.X, Y = item.Y, Width = item.Width, Height = item.Height,
                    Opacity = item.Opacity, RotationDegrees = item.RotationDegrees, MultiplyBlend = item.MultiplyBlend,
                    TimelinePixelsPerSecond = TimelinePixelsPerSecond
                };
                watermark.PropertyChanged += OnVisualOverlayPropertyChanged;
                WatermarkLayers.Add(watermark);
            }

            for (var i = 0; i < snapshot.Annotations.Count; i++)
            {
                var item = snapshot.Annotations[i];
                var annotation = new VideoEditorAnnotationUiModel(i + 1, item.Prefix, item.Text)
                {
                    Name = item.Name, StartSeconds = item.StartSeconds, DurationSeconds = item.DurationSeconds,
                    TrackIndex = item.TrackIndex, X = item.X, Y = item.Y, FontSize = item.FontSize, FontColor = item.FontColor,
                    BoxEnabled = item.BoxEnabled, Scale = item.Scale, RotationDegrees = item.RotationDegrees,
                    TimelinePixelsPerSecond = TimelinePixelsPerSecond
                };
                annotation.PropertyChanged += OnOverlayPropertyChanged;
                AnnotationLayers.Add(annotation);
            }

            for (var i = 0; i < snapshot.PenStrokes.Count; i++)
            {
                var item = snapshot.PenStrokes[i];
                var stroke = new VideoEditorPenStrokeUiModel(i + 1)
                {
                    Name = item.Name,
                    Color = item.Color,
                    Thickness = item.Thickness,
                    StartSeconds = item.StartSeconds,
                    DurationSeconds = item.DurationSeconds,
                    TrackIndex = item.TrackIndex,
                    FollowMotion = item.FollowMotion,
                    TimelinePixelsPerSecond = TimelinePixelsPerSecond
                };
                // The stroke is given the current preview frame size before its normalized points
                // are loaded. It is subscribed to OnPenStrokePropertyChanged rather than to a
                // handler it shares with other overlays.
                stroke.SetPreviewFrameSize(PreviewFrameWidth, PreviewFrameHeight);
                stroke.SetNormalizedPoints(item.Points.Select(point => new Point(point.X, point.Y)));
                stroke.PropertyChanged += OnPenStrokePropertyChanged;
                PenStrokes.Add(stroke);
            }

            // This writes the backing field, not the property, so no change notification fires
            // here. TimelineZoomPercent is raised by hand after the flag is cleared. The value is
            // kept between TimelineMinimumZoomPercent and TimelineMaximumZoomPercent.
            _timelineZoomPercent = Math.Clamp(snapshot.TimelineZoomPercent, TimelineMinimumZoomPercent, TimelineMaximumZoomPercent);
            OutputPath = snapshot.OutputPath;
            // A frame aspect not found among FrameAspectOptions falls back to the first option,
            // and that choice in turn sets the export frame used by ResolveExportFrameDimensions.
            SelectedFrameAspect = FrameAspectOptions.FirstOrDefault(option => option.Aspect == snapshot.FrameAspect)
                                   ?? FrameAspectOptions[0];
            // Selections are restored by index. A null or out-of-range index leaves that selection
            // empty.
            SelectedClip = ResolveSnapshotSelection(VideoClips, snapshot.SelectedClipIndex);
            SelectedReactionClip = ResolveSnapshotSelection(ReactionClips, snapshot.SelectedReactionIndex);
            SelectedAudioClip = ResolveSnapshotSelection(AudioClips, snapshot.SelectedAudioIndex);
            SelectedLayer = ResolveSnapshotSelection(TextLayers, snapshot.SelectedTextIndex);
            SelectedWatermark = ResolveSnapshotSelection(WatermarkLayers, snapshot.SelectedWatermarkIndex);
            SelectedAnnotation = ResolveSnapshotSelection(AnnotationLayers, snapshot.SelectedAnnotationIndex);
            ActiveEditorPanel = snapshot.ActiveEditorPanel;
            PlaybackPositionSeconds = snapshot.PlaybackPositionSeconds;
            SetTimelinePlayheadSeconds(snapshot.TimelinePlayheadSeconds);
            // With no selected clip, the duration becomes 0.
            DurationSeconds = SelectedClip?.VisualDurationSeconds ?? 0;
            // Any pen-stroke tracking already running is cancelled first. Tracking is then started
            // again only for strokes that follow motion but have no track yet, looping over a
            // fixed copy of those strokes.
            CancelPenStrokeTracking();
            foreach (var stroke in PenStrokes.Where(item => item.FollowMotion && !item.HasTrack).ToArray())
            {
                StartPenStrokeTracking(stroke);
            }
            // Layout and preview visibility are recomputed once, after all collections are filled,
            // instead of once per added item.
            RefreshTimelineLayout();
            RefreshOverlayPreviewVisibility();
        }
        finally
        {
            _restoringSnapshot = false;
        }

        // These notifications are raised after the flag is cleared and cover values changed during
        // the restore, including the zoom that was written straight to its backing field.
        OnPropertyChanged(nameof(TimelineZoomPercent));
        OnPropertyChanged(nameof(TimelineZoomText));
        OnPropertyChanged(nameof(HasVideo));
        OnPropertyChanged(nameof(IsFloatingToolPanelVisible));
        OnPropertyChanged(nameof(LayerCountText));
        RefreshUndoRedoState();
        RefreshCommands();
        OnProjectChanged();
    }

    /// <summary>
    /// Returns the option matching kind, or the first TransitionOptions entry when none matches.
    /// That fallback indexes entry 0, so it needs the list to be non-empty.
    /// </summary>
    private VideoEditorTransitionOption FindTransition(VideoEditorTransitionKind kind) =>
        TransitionOptions.FirstOrDefault(option => option.Kind == kind) ?? TransitionOptions[0];


    /// <summary>
    /// Returns the item at index, or null when index is null, negative, or not below items.Count.
    /// For example, with two items, index 1 gives the second item and index 2 gives null.
    /// </summary>
    private static T? ResolveSnapshotSelection<T>(IReadOnlyList<T> items, int? index)
        where T : class
        => index is >= 0 && index.Value < items.Count ? items[index.Value] : null;

    /// <summary>
    /// Raises CanUndo and CanRedo and asks both commands to re-query their enabled state, so
    /// controls bound to them update.
    /// </summary>
    private void RefreshUndoRedoState()
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Shared by text layers and annotations. Timing edits (start, duration, track) reposition the
    /// timeline and recompute which overlays show at the playhead, while content, style and
    /// position edits mark the project changed. Property names are compared as plain strings, so
    /// the first block fires for either model type.
    /// </summary>
    private void OnOverlayPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(VideoEditorLayerUiModel.StartSeconds)
            or nameof(VideoEditorLayerUiModel.DurationSeconds)
            or nameof(VideoEditorLayerUiModel.TrackIndex))
        {
            RefreshTimelineLayout();
            RefreshOverlayPreviewVisibility();
        }

        // Only text layers reach this block. The type test also gives the typed reference needed
        // for the SelectedLayer comparison below.
        if (sender is VideoEditorLayerUiModel layer
            && e.PropertyName is nameof(VideoEditorLayerUiModel.Text)
                or nameof(VideoEditorLayerUiModel.FontSize)
                or nameof(VideoEditorLayerUiModel.FontColor)
                or nameof(VideoEditorLayerUiModel.BoxEnabled)
                or nameof(VideoEditorLayerUiModel.Scale)
                or nameof(VideoEditorLayerUiModel.RotationDegrees)
                or nameof(VideoEditorLayerUiModel.X)
                or nameof(VideoEditorLayerUiModel.Y))
        {
            // Only style edits on the selected text layer trigger
            // RefreshSelectedTextStyleFromLayer. Text, rotation and position edits skip it but
            // still mark the project changed.
            if (ReferenceEquals(layer, SelectedLayer)
                && e.PropertyName is nameof(VideoEditorLayerUiModel.FontSize)
                    or nameof(VideoEditorLayerUiModel.FontColor)
                    or nameof(VideoEditorLayerUiModel.BoxEnabled)
                    or nameof(VideoEditorLayerUiModel.Scale))
            {
                RefreshSelectedTextStyleFromLayer();
            }

            OnProjectChanged();
        }

        // Annotations follow the same project-change rule as text layers, without the
        // selected-style refresh.
        if (sender is VideoEditorAnnotationUiModel
            && e.PropertyName is nameof(VideoEditorAnnotationUiModel.Text)
                or nameof(VideoEditorAnnotationUiModel.FontSize)
                or nameof(VideoEditorAnnotationUiModel.FontColor)
                or nameof(VideoEditorAnnotationUiModel.BoxEnabled)
                or nameof(VideoEditorAnnotationUiModel.Scale)
                or nameof(VideoEditorAnnotationUiModel.RotationDegrees)
                or nameof(VideoEditorAnnotationUiModel.X)
                or nameof(VideoEditorAnnotationUiModel.Y))
        {
            OnProjectChanged();
        }
    }

    /// <summary>
    /// Shared by reaction clips and watermarks. Because nameof yields only the member name, each
    /// check matches any sender that has a property of that name. A reaction's X or Y change, for
    /// instance, also reaches OnProjectChanged through the watermark names.
    /// </summary>
    private void OnVisualOverlayPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Any change that moves or resizes the item on the timeline, including a reaction's trim
        // or source-length change, triggers a layout and visibility refresh.
        if (e.PropertyName is nameof(VideoEditorReactionClipUiModel.TimelineStartSeconds)
            or nameof(VideoEditorReactionClipUiModel.TrimDurationSeconds)
            or nameof(VideoEditorReactionClipUiModel.TrimStartSeconds)
            or nameof(VideoEditorReactionClipUiModel.TrackIndex)
            or nameof(VideoEditorReactionClipUiModel.SourceDurationSeconds)
            or nameof(VideoEditorWatermarkUiModel.StartSeconds)
            or nameof(VideoEditorWatermarkUiModel.DurationSeconds))
        {
            RefreshTimelineLayout();
            RefreshOverlayPreviewVisibility();
        }

        // Size, appearance, audio and position edits mark the project changed without a layout
        // refresh.
        if (e.PropertyName is nameof(VideoEditorReactionClipUiModel.Width)
            or nameof(VideoEditorReactionClipUiModel.Height)
            or nameof(VideoEditorReactionClipUiModel.Volume)
            or nameof(VideoEditorReactionClipUiModel.Opacity)
            or nameof(VideoEditorReactionClipUiModel.RotationDegrees)
            or nameof(VideoEditorReactionClipUiModel.IncludeAudio)
            or nameof(VideoEditorWatermarkUiModel.MultiplyBlend)
            or nameof(VideoEditorWatermarkUiModel.X)
            or nameof(VideoEditorWatermarkUiModel.Y))
        {
            OnProjectChanged();
        }
    }

    /// <summary>
    /// Marks each overlay visible when the timeline position lies in its half-open span, from start
    /// up to but not including end. For example, a layer from 2 s to 5 s shows at 2.0 and 4.99 but
    /// hides at 5.0, so at that same moment a layer starting at 5 s is the only one shown.
    /// Pen-stroke offsets are updated after visibility is set.
    /// </summary>
    private void RefreshOverlayPreviewVisibility()
    {
        var playbackSeconds = TimelinePositionSeconds;

        foreach (var layer in TextLayers)
        {
            layer.IsPreviewVisible = playbackSeconds >= layer.StartSeconds && playbackSeconds < layer.EndSeconds;
        }

        foreach (var annotation in AnnotationLayers)
        {
            annotation.IsPreviewVisible = playbackSeconds >= annotation.StartSeconds && playbackSeconds < annotation.EndSeconds;
        }

        foreach (var reaction in ReactionClips)
        {
            reaction.IsPreviewVisible = playbackSeconds >= reaction.TimelineStartSeconds
                                         && playbackSeconds < reaction.EndSeconds;
        }

        foreach (var watermark in WatermarkLayers)
        {
            watermark.IsPreviewVisible = playbackSeconds >= watermark.StartSeconds && playbackSeconds < watermark.EndSeconds;
        }

        foreach (var stroke in PenStrokes)
        {
            stroke.IsPreviewVisible = playbackSeconds >= stroke.StartSeconds && playbackSeconds < stroke.EndSeconds;
        }

        UpdatePenStrokePreviewOffsets();
    }

    /// <summary>
    /// The transition shown is the one whose clip end is nearest the playhead, within
    /// TransitionPreviewSeconds on either side.
    /// </summary>
    private void RefreshTransitionPreview()
    {
        // With no clips, the preview is hidden and reset exactly as when no transition is near.
        if (VideoClips.Count == 0)
        {
            IsTransitionPreviewVisible = false;
            TransitionPreviewOpacity = 0;
            TransitionPreviewText = string.Empty;
            return;
        }

        var playbackSeconds = TimelinePositionSeconds;
        VideoEditorClipUiModel? matchedClip = null;
        var minimumDistance = double.MaxValue;

        foreach (var clip in VideoClips)
        {
            if (!clip.HasTransition)
            {
                continue;
            }

            // A transition sits at the end of its clip's visual span. Clips farther than
            // TransitionPreviewSeconds from the playhead are skipped, and a tie keeps the earlier
            // clip because the comparison with minimumDistance uses >=.
            var transitionCenterSeconds = clip.TimelineStartSeconds + clip.VisualDurationSeconds;
            var distance = Math.Abs(playbackSeconds - transitionCenterSeconds);
            if (distance > TransitionPreviewSeconds || distance >= minimumDistance)
            {
                continue;
            }

            matchedClip = clip;
            minimumDistance = distance;
        }

        if (matchedClip is null)
        {
            IsTransitionPreviewVisible = false;
            TransitionPreviewOpacity = 0;
            TransitionPreviewText = string.Empty;
            return;
        }

        // Strength falls linearly from 1 at the transition point to 0 at the edge of the window.
        // At half the window away, strength is 0.5, which gives an opacity of 0.375 for a fade to
        // black and 0.14 for any other kind.
        var normalizedStrength = 1 - Math.Clamp(minimumDistance / TransitionPreviewSeconds, 0, 1);
        TransitionPreviewText = matchedClip.TransitionAfter.Name;
        TransitionPreviewOpacity = matchedClip.TransitionAfter.Kind == VideoEditorTransitionKind.FadeToBlack
            ? 0.75 * normalizedStrength
            : 0.28 * normalizedStrength;
        IsTransitionPreviewVisible = true;
    }

    /// <summary>
    /// Each export list maps every UI model through its per-item converter and keeps collection
    /// order.
    /// </summary>
    private IReadOnlyList<VideoTextOverlay> CreateTextOverlaysForExport()
        => TextLayers.Select(CreateTextOverlayForExport).ToList();

    private IReadOnlyList<VideoAnnotationOverlay> CreateAnnotationOverlaysForExport()
        => AnnotationLayers.Select(CreateAnnotationOverlayForExport).ToList();

    private IReadOnlyList<VideoEditorReactionClip> CreateReactionClipsForExport()
        => ReactionClips.Select(CreateReactionClipForExport).ToList();

    private IReadOnlyList<VideoEditorWatermarkOverlay> CreateWatermarkOverlaysForExport()
        => WatermarkLayers.Select(CreateWatermarkOverlayForExport).ToList();

    /// <summary>
    /// Reactions and watermarks map a full rectangle, so their size is converted to export pixels
    /// along with their position.
    /// </summary>
    private VideoEditorReactionClip CreateReactionClipForExport(VideoEditorReactionClipUiModel reaction)
    {
        var (x, y, width, height) = MapPreviewRectToVideoPixels(reaction.X, reaction.Y, reaction.Width, reaction.Height);
        return reaction.ToClip(x, y, width, height);
    }

    private VideoEditorWatermarkOverlay CreateWatermarkOverlayForExport(VideoEditorWatermarkUiModel watermark)
    {
        var (x, y, width, height) = MapPreviewRectToVideoPixels(watermark.X, watermark.Y, watermark.Width, watermark.Height);
        return watermark.ToOverlay(x, y, width, height);
    }

    /// <summary>
    /// The exported text size is FontSize times Scale, mapped through the height ratio. Box padding
    /// is mapped the same way and then held to at most 240 pixels.
    /// </summary>
    private VideoTextOverlay CreateTextOverlayForExport(VideoEditorLayerUiModel layer)
    {
        var (x, y) = MapPreviewPointToVideoPixels(layer.X, layer.Y);

        return new VideoTextOverlay(
            layer.Text,
            layer.StartSeconds,
            layer.DurationSeconds,
            x,
            y,
            MapPreviewFontSizeToVideoPixels(layer.FontSize * layer.Scale),
            layer.FontColor,
            layer.BoxEnabled,
            layer.RotationDegrees,
            layer.BoxColor,
            (int)Math.Round(Math.Clamp((double)MapPreviewFontSizeToVideoPixels(layer.BoxPadding), 0, 240)));
    }

    private VideoAnnotationOverlay CreateAnnotationOverlayForExport(VideoEditorAnnotationUiModel annotation)
    {
        var (x, y) = MapPreviewPointToVideoPixels(annotation.X, annotation.Y);

        return new VideoAnnotationOverlay(
            annotation.Text,
            annotation.Prefix,
            annotation.StartSeconds,
            annotation.DurationSeconds,
            x,
            y,
            MapPreviewFontSizeToVideoPixels(annotation.FontSize * annotation.Scale),
            annotation.FontColor,
            annotation.BoxEnabled,
            annotation.RotationDegrees);
    }

    /// <summary>
    /// Scales a preview point by the export-to-preview ratio on each axis, then clamps it inside
    /// the frame, from 0 to width - 1 and from 0 to height - 1. For example, with a 960x540 preview
    /// and a 1920x1080 export, (480, 270) becomes (960, 540).
    /// </summary>
    private (int X, int Y) MapPreviewPointToVideoPixels(double previewX, double previewY)
    {
        var target = GetExportFrameDimensions();

        // With no known preview size, preview coordinates are treated as export pixels and are
        // only rounded and clamped.
        if (PreviewFrameWidth <= 0 || PreviewFrameHeight <= 0)
        {
            return ((int)Math.Clamp(Math.Round(previewX), 0, target.Width - 1), (int)Math.Clamp(Math.Round(previewY), 0, target.Height - 1));
        }

        var mappedX = previewX * target.Width / PreviewFrameWidth;
        var mappedY = previewY * target.Height / PreviewFrameHeight;

        return ((int)Math.Round(Math.Clamp(mappedX, 0, target.Width - 1)), (int)Math.Round(Math.Clamp(mappedY, 0, target.Height - 1)));
    }

    /// <summary>
    /// Uses the same scaling as MapPreviewPointToVideoPixels, and also maps width and height. Each
    /// is clamped from 2 up to the frame size and then made even, so a mapped width of 301 becomes
    /// 302.
    /// </summary>
    private (int X, int Y, int Width, int Height) MapPreviewRectToVideoPixels(
        double previewX,
        double previewY,
        double previewWidth,
        double previewHeight)
    {
        var target = GetExportFrameDimensions();

        if (PreviewFrameWidth <= 0 || PreviewFrameHeight <= 0)
        {
            return (
                (int)Math.Clamp(Math.Round(previewX), 0, target.Width - 1),
                (int)Math.Clamp(Math.Round(previewY), 0, target.Height - 1),
                MakeEven(Math.Clamp((int)Math.Round(previewWidth), 2, target.Width)),
                MakeEven(Math.Clamp((int)Math.Round(previewHeight), 2, target.Height)));
        }

        var mappedX = previewX * target.Width / PreviewFrameWidth;
        var mappedY = previewY * target.Height / PreviewFrameHeight;
        var mappedWidth = previewWidth * target.Width / PreviewFrameWidth;
        var mappedHeight = previewHeight * target.Height / PreviewFrameHeight;

        return (
            (int)Math.Round(Math.Clamp(mappedX, 0, target.Width - 1)),
            (int)Math.Round(Math.Clamp(mappedY, 0, target.Height - 1)),
            MakeEven((int)Math.Round(Math.Clamp(mappedWidth, 2, target.Width))),
            MakeEven((int)Math.Round(Math.Clamp(mappedHeight, 2, target.Height))));
    }

    /// <summary>
    /// Raises an odd value by one and lifts anything below 2 to 2, so 7 becomes 8 and 0 becomes 2.
    /// The double overload below instead rounds odd values down.
    /// </summary>
    private static int MakeEven(int value)
    {
        var output = Math.Max(2, value);
        return output % 2 == 0 ? output : output + 1;
    }

    /// <summary>
    /// Scales a preview font size by export height over preview height and clamps the result to
    /// 8..1200. With a 540-pixel preview and a 1080-pixel export, 24 becomes 48. With no preview
    /// height, the size passes through unscaled apart from the clamp.
    /// </summary>
    private int MapPreviewFontSizeToVideoPixels(double previewFontSize)
    {
        var target = GetExportFrameDimensions();
        var scale = PreviewFrameHeight > 0 ? target.Height / PreviewFrameHeight : 1;
        return (int)Math.Round(Math.Clamp(previewFontSize * scale, 8, 1200));
    }

    private (int Width, int Height) GetExportFrameDimensions()
    {
        return ResolveExportFrameDimensions(SelectedExportResolution);
    }

    /// <summary>
    /// Picks a fixed frame for the 16:9, 9:16 and 1:1 aspects and uses the source video size
    /// otherwise. If the frame's long edge exceeds the option's MaxLongEdge, the frame is shrunk
    /// with its proportions kept.
    /// </summary>
    private (int Width, int Height) ResolveExportFrameDimensions(VideoEditorExportResolutionOption? option)
    {
        (int Width, int Height) dimensions = SelectedFrameAspect.Aspect switch
        {
            VideoEditorFrameAspect.Wide16By9 => (1920, 1080),
            VideoEditorFrameAspect.Vertical9By16 => (1080, 1920),
            VideoEditorFrameAspect.Square1By1 => (1080, 1080),
            _ => ResolveOriginalFrameDimensions()
        };

        // A null option, or a MaxLongEdge of 0 or less, means no size limit.
        var maxLongEdge = option?.MaxLongEdge ?? 0;
        if (maxLongEdge <= 0)
        {
            return dimensions;
        }

        var currentLongEdge = Math.Max(dimensions.Width, dimensions.Height);
        if (currentLongEdge <= maxLongEdge)
        {
            return dimensions;
        }

        // For example, 1920x1080 with a limit of 1280 scales by 2/3 to 1280x720, and 1080x1920
        // becomes 720x1280.
        var scale = (double)maxLongEdge / currentLongEdge;
        return (
            MakeEven(dimensions.Width * scale),
            MakeEven(dimensions.Height * scale));
    }

    /// <summary>
    /// Rounds halves away from zero, then steps an odd result down, with 2 as the floor. So 607.5
    /// becomes 608 and 607.4 becomes 606.
    /// </summary>
    private static int MakeEven(double value)
    {
        var rounded = (int)Math.Round(value, MidpointRounding.AwayFromZero);
        if (rounded % 2 != 0)
        {
            rounded--;
        }

        return Math.Max(2, rounded);
    }

    /// <summary>
    /// Uses the preview video's size, falling back to 1920 for an unknown width or 1080 for an
    /// unknown height (0 or less). Width is then clamped to 320..7680 and height to 240..4320.
    /// </summary>
    private (int Width, int Height) ResolveOriginalFrameDimensions()
    {
        var width = _previewVideoWidth > 0 ? (int)Math.Round(_previewVideoWidth) : 1920;
        var height = _previewVideoHeight > 0 ? (int)Math.Round(_previewVideoHeight) : 1080;
        return (
            Math.Clamp(width, 320, 7680),
            Math.Clamp(height, 240, 4320));
    }
}
