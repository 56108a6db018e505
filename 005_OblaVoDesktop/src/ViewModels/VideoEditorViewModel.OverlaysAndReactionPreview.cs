/*
 * Lets the editor place items on timeline tracks and move, resize, rotate and scale overlays in
 * the preview, sizes and positions the floating live reaction camera preview, adds media through
 * file pickers, and loads reaction capture sources and image enhancement preferences. Overlay
 * edits are gated by per-track locks and, for most paths, by IsExporting; a drag is expected to
 * start with BeginOverlayEdit, which takes the undo snapshot, followed by MoveOverlay or
 * ResizeOverlay calls, which take none. Preview geometry reads PreviewFrameWidth and
 * PreviewFrameHeight and uses 960 by 540 until the frame has been measured.
 */
using System.Text.Json;
using System.IO;
using CommunityToolkit.Mvvm.Input;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;
using Microsoft.Data.Sqlite;
using OpenCvSharp;
using OblaVo.Capture.Contracts;

namespace OblaVo.Desktop.ViewModels;

public sealed partial class VideoEditorViewModel : PageViewModel
{
    /// <summary>
    /// Hit-tests a Y position against the tracks of one kind, with inclusive top and bottom edges,
    /// and returns 0 when Y is not finite or lies outside every such track; a matching track's
    /// index is raised to at least 1. On a shared edge, the first matching track in TimelineTracks
    /// order wins.
    /// </summary>
    private int ResolveTrackIndexUnderPointer(VideoEditorTimelineTrackKind kind, double timelineY)
    {
        if (!double.IsFinite(timelineY))
        {
            return 0;
        }

        var track = TimelineTracks.FirstOrDefault(item => item.Kind == kind
            && timelineY >= item.Top
            && timelineY <= item.Top + item.Height);

        return track is null ? 0 : Math.Max(1, track.Index);
    }

    /// <summary>
    /// Picks the target track while an item is dragged vertically; the result is always at least 1.
    /// It works on the tracks of the requested kind, sorted top to bottom.
    /// </summary>
    private int ResolveTrackIndexFromTimelineY(VideoEditorTimelineTrackKind kind, double timelineY, int fallbackTrackIndex)
    {
        if (!double.IsFinite(timelineY))
        {
            return Math.Max(1, fallbackTrackIndex);
        }

        var tracks = TimelineTracks
            .Where(track => track.Kind == kind)
            .OrderBy(track => track.Top)
            .ToList();
        if (tracks.Count == 0)
        {
            return Math.Max(1, fallbackTrackIndex);
        }

        // Only these six kinds can gain a new track by dragging past their group; any other kind
        // snaps to its first or last track.
        var multiTrack = kind is VideoEditorTimelineTrackKind.Video
            or VideoEditorTimelineTrackKind.Reaction
            or VideoEditorTimelineTrackKind.Audio
            or VideoEditorTimelineTrackKind.Text
            or VideoEditorTimelineTrackKind.Watermark
            or VideoEditorTimelineTrackKind.Element;
        var first = tracks[0];
        var last = tracks[^1];
        // True when Y is above the top track or below the bottom edge of the lowest track of this
        // kind.
        var outsideGroup = timelineY < first.Top || timelineY > last.Top + last.Height;
        if (outsideGroup)
        {
            if (!multiTrack)
            {
                return Math.Max(1, timelineY < first.Top ? first.Index : last.Index);
            }

            // A new track index recorded earlier in _dragCreatedTrackIndex is reused while a track
            // with that index exists. Otherwise the next index after the highest is recorded and
            // proposed, so tracks 1, 2 and 3 yield 4.
            if (_dragCreatedTrackIndex > 0 && tracks.Any(track => track.Index == _dragCreatedTrackIndex))
            {
                return _dragCreatedTrackIndex;
            }

            _dragCreatedTrackIndex = Math.Max(1, tracks.Max(track => track.Index) + 1);
            return _dragCreatedTrackIndex;
        }

        // The track the item is currently on is tried first, so small movements keep it where it
        // is.
        var fallback = tracks.FirstOrDefault(track => track.Index == Math.Max(1, fallbackTrackIndex));
        if (fallback is not null)
        {
            // The current track's band grows above and below by its own height times
            // ResistenciaTrocaDeTrilha. The pointer must leave this wider band before a
            // neighbouring track can be chosen, which stops flicker at shared edges.
            var hysteresis = fallback.Height * ResistenciaTrocaDeTrilha;
            if (timelineY >= fallback.Top - hysteresis && timelineY <= fallback.Top + fallback.Height + hysteresis)
            {
                return Math.Max(1, fallback.Index);
            }
        }

        // Plain containment test against the unwidened bands, from top to bottom.
        foreach (var track in tracks)
        {
            if (timelineY >= track.Top && timelineY <= track.Top + track.Height)
            {
                return Math.Max(1, track.Index);
            }
        }

        // Y falls in a gap between tracks inside the group, so the item stays on its current
        // track.
        return Math.Max(1, fallbackTrackIndex);
    }

    /// <summary>
    /// Takes one undo snapshot at the start of an interactive edit, and only when the overlay is an
    /// undoable type whose track is unlocked and no export is running. The live reaction preview is
    /// never recorded here. Moves and resizes that follow rely on this snapshot, because they take
    /// none themselves.
    /// </summary>
    public void BeginOverlayEdit(object overlay)
    {
        if (overlay is VideoEditorLiveReactionPreviewUiModel)
        {
            return;
        }

        if (overlay is not (VideoEditorLayerUiModel
            or VideoEditorAnnotationUiModel
            or VideoEditorReactionClipUiModel
            or VideoEditorWatermarkUiModel))
        {
            return;
        }

        if (overlay is VideoEditorLayerUiModel && TextTrackLocked)
        {
            return;
        }

        if (overlay is VideoEditorAnnotationUiModel && AnnotationTrackLocked)
        {
            return;
        }

        if (overlay is VideoEditorReactionClipUiModel reaction && IsReactionTrackLocked(reaction.TrackIndex))
        {
            return;
        }

        if (overlay is VideoEditorWatermarkUiModel watermark && IsWatermarkTrackLocked(watermark.TrackIndex))
        {
            return;
        }

        if (IsExporting)
        {
            return;
        }

        SaveUndoSnapshot();
    }

    /// <summary>
    /// Rounds the position to whole pixels and clamps it to 0..7680 by 0..4320 before any type
    /// check, so every branch receives the same in-range values. Each editable overlay also becomes
    /// the matching Selected* item, and a locked track leaves the overlay untouched.
    /// </summary>
    public void MoveOverlay(object overlay, double x, double y)
    {
        var safeX = checked((int)Math.Clamp(Math.Round(x), 0d, 7680d));
        var safeY = checked((int)Math.Clamp(Math.Round(y), 0d, 4320d));
        // The live preview is not on the timeline, so it is selected through its own flag and is
        // gated by CanEditLiveReactionPreview instead of a track lock.
        if (overlay is VideoEditorLiveReactionPreviewUiModel livePreview)
        {
            if (!CanEditLiveReactionPreview())
            {
                return;
            }

            livePreview.X = safeX;
            livePreview.Y = safeY;
            livePreview.IsSelected = true;
            return;
        }

        switch (overlay)
        {
            case VideoEditorLayerUiModel layer:
                if (TextTrackLocked)
                {
                    return;
                }

                layer.X = safeX;
                layer.Y = safeY;
                SelectedLayer = layer;
                break;
            case VideoEditorAnnotationUiModel annotation:
                if (AnnotationTrackLocked)
                {
                    return;
                }

                annotation.X = safeX;
                annotation.Y = safeY;
                SelectedAnnotation = annotation;
                break;
            case VideoEditorReactionClipUiModel reaction:
                if (IsReactionTrackLocked(reaction.TrackIndex))
                {
                    return;
                }

                reaction.X = safeX;
                reaction.Y = safeY;
                SelectedReactionClip = reaction;
                break;
            case VideoEditorWatermarkUiModel watermark:
                if (IsWatermarkTrackLocked(watermark.TrackIndex))
                {
                    return;
                }

                watermark.X = safeX;
                watermark.Y = safeY;
                SelectedWatermark = watermark;
                break;
        }
    }

    /// <summary>
    /// Sizes are rounded and clamped to at least 48 and at most 7680 by 4320. Only the live
    /// preview, reaction clips and watermarks have a size here; text layers and annotations fall
    /// through the switch and are left unchanged.
    /// </summary>
    public void ResizeOverlay(object overlay, double width, double height)
    {
        var safeWidth = checked((int)Math.Clamp(Math.Round(width), 48d, 7680d));
        var safeHeight = checked((int)Math.Clamp(Math.Round(height), 48d, 4320d));
        if (overlay is VideoEditorLiveReactionPreviewUiModel livePreview)
        {
            if (!CanEditLiveReactionPreview())
            {
                return;
            }

            livePreview.Width = safeWidth;
            livePreview.Height = safeHeight;
            livePreview.IsSelected = true;
            return;
        }

        switch (overlay)
        {
            case VideoEditorReactionClipUiModel reaction:
                if (IsReactionTrackLocked(reaction.TrackIndex))
                {
                    return;
                }

                reaction.Width = safeWidth;
                reaction.Height = safeHeight;
                SelectedReactionClip = reaction;
                break;
            case VideoEditorWatermarkUiModel watermark:
                if (IsWatermarkTrackLocked(watermark.TrackIndex))
                {
                    return;
                }

                watermark.Width = safeWidth;
                watermark.Height = safeHeight;
                SelectedWatermark = watermark;
                break;
        }
    }

    /// <summary>
    /// Non-finite angles are ignored. The value is stored as given, without wrapping into a 0..360
    /// range, and locked tracks or an active export leave the overlay untouched.
    /// </summary>
    public void RotateOverlay(object overlay, double degrees)
    {
        if (!double.IsFinite(degrees))
        {
            return;
        }

        switch (overlay)
        {
            case VideoEditorLayerUiModel layer:
                if (TextTrackLocked || IsExporting)
                {
                    return;
                }

                layer.RotationDegrees = degrees;
                SelectedLayer = layer;
                break;
            case VideoEditorAnnotationUiModel annotation:
                if (AnnotationTrackLocked || IsExporting)
                {
                    return;
                }

                annotation.RotationDegrees = degrees;
                SelectedAnnotation = annotation;
                break;
            case VideoEditorReactionClipUiModel reaction:
                if (IsReactionTrackLocked(reaction.TrackIndex) || IsExporting)
                {
                    return;
                }

                reaction.RotationDegrees = degrees;
                SelectedReactionClip = reaction;
                break;
            case VideoEditorWatermarkUiModel watermark:
                if (IsWatermarkTrackLocked(watermark.TrackIndex) || IsExporting)
                {
                    return;
                }

                watermark.RotationDegrees = degrees;
                SelectedWatermark = watermark;
                break;
        }
    }

    /// <summary>
    /// Only text layers and annotations carry a scale factor; other overlay types are ignored. The
    /// finite value is stored without a range limit.
    /// </summary>
    public void ScaleOverlay(object overlay, double scale)
    {
        if (!double.IsFinite(scale))
        {
            return;
        }

        switch (overlay)
        {
            case VideoEditorLayerUiModel layer:
                if (TextTrackLocked || IsExporting)
                {
                    return;
                }

                layer.Scale = scale;
                SelectedLayer = layer;
                break;
            case VideoEditorAnnotationUiModel annotation:
                if (AnnotationTrackLocked || IsExporting)
                {
                    return;
                }

                annotation.Scale = scale;
                SelectedAnnotation = annotation;
                break;
        }
    }

    /// <summary>
    /// Each wheel event counts as one step, whatever its size. Rotation moves 5 degrees, text
    /// layers and annotations add or subtract 0.1 from Scale, and sized overlays multiply their
    /// size by 1.08 or 0.92.
    /// </summary>
    public void AdjustOverlayWithMouseWheel(object overlay, double wheelDelta, bool rotate)
    {
        // Unknown overlay types and deltas smaller than 1 in magnitude, such as jitter from
        // precision touchpads, do nothing.
        if (overlay is not VideoEditorLiveReactionPreviewUiModel
            and not VideoEditorLayerUiModel
            and not VideoEditorAnnotationUiModel
            and not VideoEditorReactionClipUiModel
            and not VideoEditorWatermarkUiModel
            || Math.Abs(wheelDelta) < 1d)
        {
            return;
        }

        // Each accepted wheel step is its own undo entry. The live preview is excluded because it
        // is not part of the undoable project.
        if (overlay is not VideoEditorLiveReactionPreviewUiModel)
        {
            SaveUndoSnapshot();
        }

        var direction = wheelDelta > 0d ? 1 : -1;
        if (overlay is VideoEditorLiveReactionPreviewUiModel livePreview)
        {
            if (!CanEditLiveReactionPreview())
            {
                return;
            }

            if (rotate)
            {
                livePreview.RotationDegrees += direction * 5;
            }
            else
            {
                // The grow and shrink factors are not inverses: 1.08 × 0.92 = 0.9936, so one step
                // up and one step down leaves the preview about 0.6% smaller.
                livePreview.ResizeBy(direction > 0 ? 1.08 : 0.92);
            }

            livePreview.IsSelected = true;
            return;
        }

        switch (overlay)
        {
            case VideoEditorLayerUiModel layer:
                if (TextTrackLocked)
                {
                    return;
                }

                if (rotate)
                {
                    layer.RotationDegrees += direction * 5;
                }
                else
                {
                    layer.Scale += direction * 0.1;
                }

                SelectedLayer = layer;
                break;
            case VideoEditorAnnotationUiModel annotation:
                if (AnnotationTrackLocked)
                {
                    return;
                }

                if (rotate)
                {
                    annotation.RotationDegrees += direction * 5;
                }
                else
                {
                    annotation.Scale += direction * 0.1;
                }

                SelectedAnnotation = annotation;
                break;
            case VideoEditorReactionClipUiModel reaction:
                if (IsReactionTrackLocked(reaction.TrackIndex))
                {
                    return;
                }

                if (rotate)
                {
                    reaction.RotationDegrees += direction * 5;
                }
                else
                {
                    reaction.ResizeBy(direction > 0 ? 1.08 : 0.92);
                }

                SelectedReactionClip = reaction;
                break;
            case VideoEditorWatermarkUiModel watermark:
                if (IsWatermarkTrackLocked(watermark.TrackIndex))
                {
                    return;
                }

                if (rotate)
                {
                    watermark.RotationDegrees += direction * 5;
                }
                else
                {
                    watermark.ResizeBy(direction > 0 ? 1.08 : 0.92);
                }

                SelectedWatermark = watermark;
                break;
        }
    }

    /// <summary>
    /// The live preview can be edited only while a recording, a preview setup or a camera preview
    /// is active, and never during export. It is tied to reaction track 1, so locking that track
    /// also locks the preview.
    /// </summary>
    private bool CanEditLiveReactionPreview()
    {
        return (IsRecordingReaction || IsPreparingReactionPreview || IsReactionCameraPreviewActive)
            && !IsReactionTrackLocked(1)
            && !IsExporting;
    }

    /// <summary>
    /// Raises change notifications for the properties and commands that depend on the reaction
    /// recording or preview state, so the view re-reads them. Call it after any change to that
    /// state.
    /// </summary>
    private void NotifyReactionRecordingStateChanged()
    {
        OnPropertyChanged(nameof(ReactionAudioSelectionEnabled));
        OnPropertyChanged(nameof(CanChangeReactionSource));
        OnPropertyChanged(nameof(CanChangeReactionFrameAspect));
        OnPropertyChanged(nameof(CanImproveReactionImage));
        OnPropertyChanged(nameof(CanCompareReactionImageWithoutFilters));
        OnPropertyChanged(nameof(IsReactionCameraPreviewActive));
        OnPropertyChanged(nameof(ShowStopReactionButton));
        OnPropertyChanged(nameof(ReactionRecordingButtonText));
        OnPropertyChanged(nameof(StopReactionRecordingButtonText));
        OnPropertyChanged(nameof(IsLiveReactionPreviewVisible));
        OnPropertyChanged(nameof(ReactionImageEnhancementButtonText));
        ImproveReactionImageCommand.NotifyCanExecuteChanged();
        ResetReactionImageCommand.NotifyCanExecuteChanged();
        SaveReactionImagePresetCommand.NotifyCanExecuteChanged();
        RefreshCommands();
    }

    /// <summary>
    /// The session is stored before the notifications go out, so any handler that reads state back
    /// sees the new session.
    /// </summary>
    private void SetReactionPreviewSession(VideoEditorLiveReactionPreviewSession session)
    {
        _activeReactionPreviewSession = session;
        NotifyReactionRecordingStateChanged();
    }

    /// <summary>
    /// Places the live preview in the bottom-right corner with a 24-pixel margin and resets its
    /// opacity and rotation. In a 960 by 540 frame, the wide base is 26% of 960, about 250, inside
    /// the 170..290 range, giving a requested size of 250 by 141. The default aspect branch keeps
    /// 250 by 141, so X = 960 - 250 - 24 = 686 and Y = 540 - 141 - 24 = 375.
    /// </summary>
    private void PositionLiveReactionPreviewForSetup()
    {
        var frameWidth = PreviewFrameWidth > 1 ? PreviewFrameWidth : 960d;
        var frameHeight = PreviewFrameHeight > 1 ? PreviewFrameHeight : 540d;
        var maxPreviewWidth = Math.Clamp(frameWidth * 0.26, 170d, 290d);
        var (previewWidth, previewHeight) = ResolveReactionPreviewAspectSize(
            checked((int)Math.Round(maxPreviewWidth)),
            checked((int)Math.Round(maxPreviewWidth * 9d / 16d)),
            SelectedReactionFrameAspect.Aspect);
        LiveReactionPreview.Width = previewWidth;
        LiveReactionPreview.Height = previewHeight;
        // Max(24, ...) keeps the preview at least 24 from the left and top edges when the frame is
        // too small to fit the preview plus margins.
        LiveReactionPreview.X = checked((int)Math.Round(Math.Max(24d, frameWidth - previewWidth - 24d)));
        LiveReactionPreview.Y = checked((int)Math.Round(Math.Max(24d, frameHeight - previewHeight - 24d)));
        LiveReactionPreview.Opacity = 1d;
        LiveReactionPreview.RotationDegrees = 0d;
        LiveReactionPreview.IsVisible = true;
        LiveReactionPreview.IsSelected = true;
        OnPropertyChanged(nameof(IsLiveReactionPreviewVisible));
    }

    /// <summary>
    /// Re-shapes the live preview when it is active or visible, and the selected reaction clip when
    /// one exists. The project is marked changed only when at least one of them was updated.
    /// </summary>
    private void ApplySelectedReactionFrameAspect()
    {
        var changed = false;
        if (IsRecordingReaction || IsPreparingReactionPreview || IsReactionCameraPreviewActive || LiveReactionPreview.IsVisible)
        {
            ApplyFrameAspectToLiveReactionPreview();
            changed = true;
        }

        if (SelectedReactionClip is not null)
        {
            ApplyFrameAspectToReactionClip(SelectedReactionClip);
            changed = true;
        }

        if (changed)
        {
            OnProjectChanged();
            RefreshCommands();
        }
    }

    /// <summary>
    /// An aspect with no matching option leaves the current selection unchanged.
    /// </summary>
    private void SelectReactionFrameAspect(VideoEditorFrameAspect aspect)
    {
        var option = ReactionFrameAspectOptions.FirstOrDefault(item => item.Aspect == aspect);
        if (option is not null)
        {
            SelectedReactionFrameAspect = option;
        }
    }

    /// <summary>
    /// The centre is computed from the old size before the new size is assigned. The preview
    /// therefore changes shape around its own centre, and is then pushed back inside the frame.
    /// </summary>
    private void ApplyFrameAspectToLiveReactionPreview()
    {
        var (width, height) = ResolveReactionPreviewAspectSize(LiveReactionPreview.Width, LiveReactionPreview.Height, SelectedReactionFrameAspect.Aspect);
        var centerX = LiveReactionPreview.X + LiveReactionPreview.Width / 2d;
        var centerY = LiveReactionPreview.Y + LiveReactionPreview.Height / 2d;
        LiveReactionPreview.Width = width;
        LiveReactionPreview.Height = height;
        KeepLiveReactionPreviewInsideFrame(centerX, centerY);
    }

    /// <summary>
    /// Keeps the clip's centre while changing its shape, then clamps its top-left so the clip stays
    /// inside the frame. A clip larger than the frame is pinned at 0 because the upper bound is
    /// Max(0, ...).
    /// </summary>
    private void ApplyFrameAspectToReactionClip(VideoEditorReactionClipUiModel reaction)
    {
        var (width, height) = ResolveReactionPreviewAspectSize(reaction.Width, reaction.Height, SelectedReactionFrameAspect.Aspect);
        var centerX = reaction.X + reaction.Width / 2d;
        var centerY = reaction.Y + reaction.Height / 2d;
        reaction.Width = width;
        reaction.Height = height;

        var frameWidth = PreviewFrameWidth > 1 ? PreviewFrameWidth : 960d;
        var frameHeight = PreviewFrameHeight > 1 ? PreviewFrameHeight : 540d;
        reaction.X = checked((int)Math.Round(Math.Clamp(centerX - width / 2d, 0d, Math.Max(0d, frameWidth - width))));
        reaction.Y = checked((int)Math.Round(Math.Clamp(centerY - height / 2d, 0d, Math.Max(0d, frameHeight - height))));
    }

    /// <summary>
    /// Converts a desired centre into a top-left position clamped so the preview stays inside the
    /// frame, or sits at 0 when it is larger than the frame.
    /// </summary>
    private void KeepLiveReactionPreviewInsideFrame(double centerX, double centerY)
    {
        var frameWidth = PreviewFrameWidth > 1 ? PreviewFrameWidth : 960d;
        var frameHeight = PreviewFrameHeight > 1 ? PreviewFrameHeight : 540d;
        LiveReactionPreview.X = checked((int)Math.Round(Math.Clamp(centerX - LiveReactionPreview.Width / 2d, 0d, Math.Max(0d, frameWidth - LiveReactionPreview.Width))));
        LiveReactionPreview.Y = checked((int)Math.Round(Math.Clamp(centerY - LiveReactionPreview.Height / 2d, 0d, Math.Max(0d, frameHeight - LiveReactionPreview.Height))));
    }

    /// <summary>
    /// Derives a size for the chosen aspect from the larger of the current width and height. That
    /// base is clamped between 96 and 65% of the frame's shorter side, scaled
    /// down to fit the frame less 24, then clamped to 48..7680 by 48..4320.
    /// </summary>
    private (int Width, int Height) ResolveReactionPreviewAspectSize(int currentWidth, int currentHeight, VideoEditorFrameAspect aspect)
    {
        var frameWidth = PreviewFrameWidth > 1 ? PreviewFrameWidth : 960d;
        var frameHeight = PreviewFrameHeight > 1 ? PreviewFrameHeight : 540d;
        var maxWidth = Math.Max(80d, frameWidth - 24d);
        var maxHeight = Math.Max(80d, frameHeight - 24d);
        // Square frames use a lower minimum for the upper size bound. That bound is the larger of
        // this minimum and 65% of the frame's shorter side, so small frames still allow a usable
        // preview.
        var minWidth = aspect == VideoEditorFrameAspect.Square1By1
            ? 150d
            : 170d;
        // In a 960 by 540 frame, the upper bound is Max(170, 540 × 0.65 = 351) = 351. A current
        // 250 by 141 size therefore gives a base of 250, and Vertical9By16 turns it into about 141
        // by 250.
        var widthBase = Math.Clamp(Math.Max(currentWidth, currentHeight), 96d, Math.Max(minWidth, Math.Min(frameWidth, frameHeight) * 0.65));
        double height;
        double width;
        switch (aspect)
        {
            case VideoEditorFrameAspect.Vertical9By16:
                height = widthBase;
                width = height * 9d / 16d;
                break;
            case VideoEditorFrameAspect.Square1By1:
                width = widthBase;
                height = widthBase;
                break;
            default:
                width = widthBase;
                height = width * 9d / 16d;
                break;
        }

        // The scale is capped at 1, so it only ever shrinks and keeps the ratio. In a 200 by 150
        // frame, a square base of 150 meets a height limit of 126, so 126 / 150 = 0.84 gives 126
        // by 126.
        var scale = Math.Min(1d, Math.Min(maxWidth / width, maxHeight / height));
        width *= scale;
        height *= scale;

        // The last clamp to 48 can change the ratio when the frame is very small.
        return checked((
            (int)Math.Round(Math.Clamp(width, 48d, 7680d)),
            (int)Math.Round(Math.Clamp(height, 48d, 4320d))));
    }

    private void AddVideoFromPicker()
    {
        // The picker opens in the procedure folder when one exists on disk. Otherwise it opens in
        // the folder of the selected clip, or in the picker's own default when no clip is
        // selected.
        var initialDirectory = HasProcedureContext && Directory.Exists(_procedureFolder)
            ? _procedureFolder
            : SelectedClip is null ? null : Path.GetDirectoryName(SelectedClip.SourcePath);
        var path = _filePickerService.SelectVideo("Selecione o vídeo para adicionar à timeline", initialDirectory);
        // A blank path means the picker was cancelled, and nothing changes.
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // Without a loaded video or procedure, the first video starts a fresh project instead of
        // adding an undo step to the old one.
        if (!HasVideo && !HasProcedureContext)
        {
            ClearProject();
        }
        else
        {
            SaveUndoSnapshot();
        }

        var added = AddVideoClip(path, DateTimeOffset.Now, null);
        QueueThumbnailLoad(added, CreateVideoAsset(0, path, DateTimeOffset.Now, Path.GetFileName(path)));
        // An output path that is already set is kept. Only an empty one is derived from the
        // procedure or from the chosen video's path.
        if (string.IsNullOrWhiteSpace(OutputPath))
        {
            OutputPath = HasProcedureContext ? CreateProcedureOutputPath() : CreateStandaloneOutputPath(path);
        }
        StatusMessage = "Vídeo adicionado à linha do tempo.";
        OnProjectChanged();
        RefreshCommands();
    }

    /// <summary>
    /// Thin wrappers that pass the audio kind and the picker title to AddAudioFromPicker.
    /// </summary>
    private void AddNarrationFromPicker()
    {
        AddAudioFromPicker(VideoEditorAudioKind.Narration, "Selecione o áudio de narração");
    }

    private void AddMusicFromPicker()
    {
        AddAudioFromPicker(VideoEditorAudioKind.Music, "Selecione a música para adicionar à timeline");
    }

    /// <summary>
    /// Re-queries the video and audio capture inputs, refills the bound collections, and keeps the
    /// previous choices where they still exist. The loading flag is cleared and commands are
    /// refreshed in finally, even when a query throws; the exception still propagates to the
    /// caller.
    /// </summary>
    private async Task RefreshReactionSourcesAsync()
    {
        IsLoadingReactionSources = true;
        ReactionRecordingStatus = "Procurando câmeras, placas de captura, sinais externos e entradas de áudio disponíveis neste computador...";
        try
        {
            // The queries run one after the other. ConfigureAwait(true) resumes on the captured
            // context, so the collections are mutated on the thread the UI bound them on.
            var videoSources = await _liveReactionService.GetVideoSourcesAsync(CancellationToken.None).ConfigureAwait(true);
            var audioSources = await _liveReactionService.GetAudioSourcesAsync(CancellationToken.None).ConfigureAwait(true);

            ReactionVideoSources.Clear();
            foreach (var source in videoSources)
            {
                ReactionVideoSources.Add(source);
            }

            ReactionAudioSources.Clear();
            foreach (var source in audioSources)
            {
                ReactionAudioSources.Add(source);
            }

            // The previous selection is matched by Id, ignoring case. Without a match the first
            // source is chosen, and the selection becomes null when the list is empty.
            SelectedReactionVideoSource = ReactionVideoSources.FirstOrDefault(source => string.Equals(source.Id, SelectedReactionVideoSource?.Id, StringComparison.OrdinalIgnoreCase))
                ?? ReactionVideoSources.FirstOrDefault();
            SelectedReactionAudioSource = ReactionAudioSources.FirstOrDefault(source => string.Equals(source.Id, SelectedReactionAudioSource?.Id, StringComparison.OrdinalIgnoreCase))
                ?? ReactionAudioSources.FirstOrDefault();
            // Runs after the video selection is settled, because the saved enhancement is applied
            // for the selected source.
            await ApplySavedReactionEnhancementForSelectedSourceAsync().ConfigureAwait(true);
            OnPropertyChanged(nameof(HasReactionVideoSources));
            OnPropertyChanged(nameof(HasReactionAudioSources));
            // The status message shows whether video inputs were found, and whether recording
            // would proceed without audio.
            ReactionRecordingStatus = ReactionVideoSources.Count == 0
                ? "Nenhuma câmera ou entrada de vídeo foi encontrada. Conecte a webcam, placa de captura ou sinal externo e clique em Atualizar."
                : ReactionAudioSources.Count == 0
                    ? "Entrada de vídeo encontrada. Nenhum microfone foi encontrado; o comentário será gravado sem áudio se iniciar agora."
                    : "Escolha a câmera ou entrada de vídeo e o microfone. Ao iniciar, o vídeo original toca e o comentário é gravado em tempo real.";
        }
        finally
        {
            IsLoadingReactionSources = false;
            RefreshCommands();
        }
    }

    /// <summary>
    /// Loads the preferences at most once per view model. A failed load also sets the flag, so it
    /// is not retried on later calls.
    /// </summary>
    private async Task EnsureReactionEnhancementPreferencesLoadedAsync()
    {
        if (_reactionEnhancementPreferencesLoaded)
        {
            return;
        }

        await LoadReactionCameraEnhancementPreferencesAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Reads the auto-enhancement preference flags from the saved settings, notifies the bound
    /// properties, then applies the saved enhancement values. Any exception, including one from
    /// applying them, is caught here. The preferences are then marked as loaded and a status
    /// message is shown in place of an error.
    /// </summary>
    private async Task LoadReactionCameraEnhancementPreferencesAsync()
    {
        try
        {
            var settings = await _settingsService.LoadAsync(CancellationToken.None).ConfigureAwait(true);
            _reactionCameraAutoEnhancementEnabled = settings.ReactionCameraAutoEnhancementEnabled;
            _reactionCameraEnhancementPreferenceDecided = settings.ReactionCameraAutoEnhancementPreferenceDecided;
            _reactionEnhancementPreferencesLoaded = true;
            OnPropertyChanged(nameof(ReactionCameraAutoEnhancementEnabled));
            OnPropertyChanged(nameof(ReactionCameraAutoEnhancementText));
            OnPropertyChanged(nameof(ReactionImageEnhancementButtonText));
            ApplySavedReactionEnhancement(settings);
        }
        catch
        {
            _reactionEnhancementPreferencesLoaded = true;
            ReactionImageEnhancementStatus = "Não foi possível carregar a preferência de melhoria automática agora.";
        }
    }
}
