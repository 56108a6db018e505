/*
 * Handles the editor's pen annotations, assistant-created text layers and drag moves of timeline
 * items. A pen stroke drawn on the preview is stored in coordinates normalized to the frame. When
 * the stroke follows motion and a source clip exists, it is then tracked in the background through
 * FFmpeg. The resulting samples drive the live preview offsets, and at export they drive per-axis
 * offset expressions on a full-frame PNG overlay. Drag handling takes a snapshot once per gesture
 * and converts the pointer's x position into seconds. Video clips snap to neighbours on the target
 * track and the hovered track; locked tracks reject the move.
 */
using System.IO;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;

namespace OblaVo.Desktop.ViewModels;

public sealed partial class VideoEditorViewModel : PageViewModel
{
    /// <summary>
    /// Adds a text layer whose look is copied from a text style matched by id, ignoring case. An
    /// unknown id falls back to the first style option, so TextStyleOptions must not be empty.
    /// </summary>
    private void AddAssistantTextLayer(string name, string text, string styleId, double startSeconds, double durationSeconds)
    {
        VideoEditorTextStyleOption style = TextStyleOptions.FirstOrDefault(item => string.Equals(item.Id, styleId, StringComparison.OrdinalIgnoreCase)) ?? TextStyleOptions[0];
        // The layer is placed 60 px from the left and 150 px above the preview bottom, but never
        // higher than 40. For example, a 720 px frame gives Y = 570, and a 100 px frame gives Y =
        // 40. The checked cast throws on an out-of-range height instead of wrapping.
        var layer = new VideoEditorLayerUiModel(TextLayers.Count + 1)
        {
            Name = name,
            Text = text,
            StartSeconds = Math.Max(0, startSeconds),
            DurationSeconds = Math.Max(1, durationSeconds),
            TrackIndex = Math.Max(1, NextFreeOverlayTrackIndex(VideoEditorTimelineTrackKind.Text)),
            X = 60,
            Y = checked((int)Math.Round(Math.Max(40, PreviewFrameHeight - 150d))),
            FontSize = style.FontSize,
            FontColor = style.FontColor,
            BoxEnabled = style.BoxEnabled,
            BoxColor = style.BoxColor,
            BoxPadding = style.BoxPadding,
            Scale = style.Scale,
            TimelinePixelsPerSecond = TimelinePixelsPerSecond
        };
        // Subscribe before adding so overlay edits made right after insertion are already
        // observed.
        layer.PropertyChanged += OnOverlayPropertyChanged;
        TextLayers.Add(layer);
    }

    /// <summary>
    /// Flips pen mode and reports the default mark duration, formatted with one optional decimal in
    /// the current culture.
    /// </summary>
    public void TogglePenMode()
    {
        IsPenMode = !IsPenMode;
        StatusMessage = IsPenMode
            ? "Caneta ativa. Desenhe na prévia; a marcação entra na linha do tempo com " + PenDurationSeconds.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + "s."
            : "Caneta desativada.";
    }

    /// <summary>
    /// Turns a freehand path drawn on the preview into a timeline pen mark. The mark starts at the
    /// playhead on pen track 1.
    /// </summary>
    public void AddPenStrokeFromPreview(IReadOnlyList<Point> previewPoints)
    {
        if (previewPoints is null || previewPoints.Count < 2)
        {
            StatusMessage = "Desenhe um traço um pouco maior com a caneta.";
            return;
        }

        // A zero frame size would divide by zero when the points are normalized below. Drawing is
        // also refused during export.
        if (PreviewFrameWidth <= 0 || PreviewFrameHeight <= 0 || IsExporting)
        {
            StatusMessage = "A prévia ainda não está pronta para desenhar.";
            return;
        }

        // The snapshot is taken before any change so Undo restores the state without this stroke.
        SaveUndoSnapshot();

        var stroke = new VideoEditorPenStrokeUiModel(PenStrokes.Count + 1)
        {
            Name = "Caneta " + (PenStrokes.Count + 1).ToString(System.Globalization.CultureInfo.CurrentCulture),
            Color = SelectedPenColor,
            Thickness = PenThickness,
            StartSeconds = TimelinePositionSeconds,
            DurationSeconds = PenDurationSeconds,
            TrackIndex = 1,
            TimelinePixelsPerSecond = TimelinePixelsPerSecond
        };
        stroke.SetPreviewFrameSize(PreviewFrameWidth, PreviewFrameHeight);
        // Points are stored as fractions of the preview frame so they survive resizing and can be
        // scaled to export size. For example, (480, 270) on a 960x540 preview becomes (0.5, 0.5),
        // and points dragged outside the frame are clamped to the edge.
        stroke.SetNormalizedPoints(previewPoints.Select(point => new Point(
            Math.Clamp(point.X / PreviewFrameWidth, 0, 1),
            Math.Clamp(point.Y / PreviewFrameHeight, 0, 1))));
        PenStrokes.Add(stroke);
        SelectedPenStroke = stroke;
        stroke.PropertyChanged += OnPenStrokePropertyChanged;
        RefreshTimelineLayout();
        // Tracking only starts if the new stroke already has FollowMotion set. Otherwise it waits
        // for the property handler below.
        StartPenStrokeTracking(stroke);
        StatusMessage = "Marcação criada com " + stroke.DurationSeconds.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + "s. Arraste a barra na linha do tempo para ajustar o tempo e a duração.";
        OnProjectChanged();
        RefreshCommands();
    }

    /// <summary>
    /// Starts tracking the first time FollowMotion is switched on for a stroke that has no samples
    /// yet. Turning it off and on again after a successful track does not re-measure.
    /// </summary>
    private void OnPenStrokePropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        // Ligar o acompanhamento mede o movimento (rastreamento no FFmpeg) uma única vez.
        if (eventArgs.PropertyName == nameof(VideoEditorPenStrokeUiModel.FollowMotion) &&
            sender is VideoEditorPenStrokeUiModel stroke &&
            stroke.FollowMotion &&
            !stroke.HasTrack)
        {
            StartPenStrokeTracking(stroke);
        }
    }

    /// <summary>
    /// Starts a fire-and-forget tracking run. Its cancellation source is kept in
    /// _penStrokeTrackingSources so CancelPenStrokeTracking can stop it. The run itself removes and
    /// disposes the source when it finishes.
    /// </summary>
    private void StartPenStrokeTracking(VideoEditorPenStrokeUiModel stroke)
    {
        if (!stroke.FollowMotion || !HasVideo || stroke.NormalizedPoints.Count < 2)
        {
            return;
        }

        var cancellation = new CancellationTokenSource();
        _penStrokeTrackingSources.Add(cancellation);
        _ = TrackPenStrokeAsync(stroke, cancellation);
    }

    /// <summary>
    /// Cancels every pending tracking run and releases the sources. After the list is cleared, each
    /// run's finally block finds nothing to remove and does not dispose the source again.
    /// </summary>
    private void CancelPenStrokeTracking()
    {
        foreach (CancellationTokenSource source in _penStrokeTrackingSources)
        {
            // A source that is already disposed must not stop the loop, so its exception is
            // swallowed and the remaining sources are still cancelled.
            try
            {
                source.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }

            source.Dispose();
        }

        _penStrokeTrackingSources.Clear();
    }

    /// <summary>
    /// Measures how the drawn region moves in the source video over the stroke's duration. It
    /// stores the samples on the stroke, or leaves the stroke static if measurement fails.
    /// </summary>
    private async Task TrackPenStrokeAsync(VideoEditorPenStrokeUiModel stroke, CancellationTokenSource cancellation)
    {
        try
        {
            // A marcação acompanha o enquadramento do clipe onde ela começa.
            VideoEditorClipUiModel? clip = VideoClips.FirstOrDefault(item =>
                stroke.StartSeconds >= item.TimelineStartSeconds - 0.001 &&
                stroke.StartSeconds < item.TimelineStartSeconds + Math.Max(0.1, item.VisualDurationSeconds));
            if (clip is null || string.IsNullOrWhiteSpace(clip.SourcePath) || !File.Exists(clip.SourcePath))
            {
                return;
            }

            (int productWidth, int productHeight) = GetExportFrameDimensions();
            // Maps timeline time to source time. With trim start 3 s, clip start 10 s and stroke
            // start 12 s, tracking begins at 5 s into the file.
            double sourceTime = clip.TrimStartSeconds + Math.Max(0, stroke.StartSeconds - clip.TimelineStartSeconds);

            // ConfigureAwait(true) resumes on the captured context, so the stroke and status
            // updates below run where the UI-bound properties live.
            IReadOnlyList<VideoEditorPenTrackSample> samples = await VideoEditorPenStrokeTracker.TrackAsync(
                FfmpegVideoEditorExportService.ResolveFfmpegPath(),
                clip.SourcePath,
                sourceTime,
                clip.FrameScale,
                productWidth,
                productHeight,
                0,
                stroke.DurationSeconds,
                stroke.NormalizedPoints,
                cancellation.Token).ConfigureAwait(true);

            // The stroke may have been deleted, or the run cancelled, while FFmpeg worked; late
            // results are then dropped.
            if (cancellation.IsCancellationRequested || !PenStrokes.Contains(stroke))
            {
                return;
            }

            // A null result is stored as an empty list so HasTrack and the offset code never see
            // null.
            stroke.TrackSamples = samples ?? Array.Empty<VideoEditorPenTrackSample>();
            UpdatePenStrokePreviewOffsets();
            if (stroke.HasTrack)
            {
                StatusMessage = "Marcação vai acompanhar o movimento da imagem (tracking medido).";
            }
        }
        catch (OperationCanceledException)
        {
            // Cancelado: não mexe na marcação.
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            // Only the listed failure types are handled here; any other exception still propagates
            // out of the unobserved task.
            if (PenStrokes.Contains(stroke))
            {
                stroke.TrackSamples = Array.Empty<VideoEditorPenTrackSample>();
                StatusMessage = "Não foi possível medir o movimento: a marcação fica parada no quadro.";
            }
        }
        finally
        {
            // Remove returns false when CancelPenStrokeTracking already cleared and disposed this
            // source, which avoids a second dispose.
            if (_penStrokeTrackingSources.Remove(cancellation))
            {
                cancellation.Dispose();
            }
        }
    }

    /// <summary>
    /// Moves every stroke's preview drawing to where the tracked content is at the playhead.
    /// Tracked offsets are fractions of the frame, so an offset of 0.1 on a 960 px preview shifts
    /// the stroke 96 px. Strokes without a track are reset to zero.
    /// </summary>
    private void UpdatePenStrokePreviewOffsets()
    {
        if (PenStrokes.Count == 0)
        {
            return;
        }

        double time = TimelinePositionSeconds;
        foreach (VideoEditorPenStrokeUiModel stroke in PenStrokes)
        {
            (double x, double y) = stroke.HasTrack ? stroke.OffsetAt(time) : (0, 0);
            stroke.PreviewOffsetX = x * PreviewFrameWidth;
            stroke.PreviewOffsetY = y * PreviewFrameHeight;
        }
    }

    /// <summary>
    /// Deletes all strokes after user confirmation. Tracking is cancelled before the list is
    /// cleared so no run writes to removed strokes, and handlers are detached so removed strokes no
    /// longer trigger tracking.
    /// </summary>
    public void ClearPenStrokes()
    {
        if (PenStrokes.Count == 0)
        {
            StatusMessage = "Não há nenhum traço de caneta para apagar.";
            return;
        }

        if (!_dialogService.Confirm("Apagar TODOS os traços da caneta deste vídeo? Você pode voltar com o Desfazer (Ctrl+Z).", "Caneta"))
        {
            return;
        }

        SaveUndoSnapshot();
        CancelPenStrokeTracking();
        foreach (VideoEditorPenStrokeUiModel stroke in PenStrokes)
        {
            stroke.PropertyChanged -= OnPenStrokePropertyChanged;
        }

        PenStrokes.Clear();
        SelectedPenStroke = null;
        RefreshTimelineLayout();
        StatusMessage = "Traços da caneta apagados. Use o Desfazer (Ctrl+Z) para voltar.";
        OnProjectChanged();
        RefreshCommands();
    }

    /// <summary>
    /// Removes only the selected stroke. A tracking run still pending for it ends harmlessly,
    /// because TrackPenStrokeAsync checks that the stroke is still listed.
    /// </summary>
    public void RemoveSelectedPenStroke()
    {
        VideoEditorPenStrokeUiModel? stroke = SelectedPenStroke;
        if (stroke is null)
        {
            StatusMessage = "Clique no traço da caneta na linha do tempo para escolher qual apagar.";
            return;
        }

        SaveUndoSnapshot();
        stroke.PropertyChanged -= OnPenStrokePropertyChanged;
        PenStrokes.Remove(stroke);
        SelectedPenStroke = null;
        RefreshTimelineLayout();
        StatusMessage = "Traço da caneta apagado. Use o Desfazer (Ctrl+Z) para voltar.";
        OnProjectChanged();
        RefreshCommands();
    }

    /// <summary>
    /// Sets the duration exactly as the view supplies it; any limit on the value is left to the
    /// stroke model.
    /// </summary>
    public void SetPenStrokeDurationFromView(object stroke, double durationSeconds)
    {
        if (stroke is not VideoEditorPenStrokeUiModel model || IsExporting)
        {
            return;
        }

        model.DurationSeconds = durationSeconds;
        SelectedPenStroke = model;
        OnProjectChanged();
    }

    /// <summary>
    /// Converts a horizontal resize drag into seconds. At 100 px per second, a 50 px drag adds 0.5
    /// s and a -50 px drag removes 0.5 s. Zero zoom or a non-finite delta is ignored to avoid
    /// dividing by zero or storing NaN.
    /// </summary>
    public void AdjustPenStrokeDurationFromView(object stroke, double horizontalPixels)
    {
        if (stroke is not VideoEditorPenStrokeUiModel model || IsExporting)
        {
            return;
        }

        double pixelsPerSecond = TimelinePixelsPerSecond;
        if (pixelsPerSecond <= 0 || !double.IsFinite(horizontalPixels))
        {
            return;
        }

        SetPenStrokeDurationFromView(model, model.DurationSeconds + (horizontalPixels / pixelsPerSecond));
    }

    /// <summary>
    /// Re-applies the current zoom, the pen track's vertical position and the preview size to every
    /// stroke after a layout change.
    /// </summary>
    private void SyncPenTimelineGeometry()
    {
        foreach (VideoEditorPenStrokeUiModel stroke in PenStrokes)
        {
            stroke.TimelinePixelsPerSecond = TimelinePixelsPerSecond;
            stroke.TimelineTrackTop = GetTrackTop(VideoEditorTimelineTrackKind.Pen, 1) + TimelineClipTopMargin;
            stroke.SetPreviewFrameSize(PreviewFrameWidth, PreviewFrameHeight);
        }
    }

    /// <summary>
    /// Renders each stroke as a transparent PNG the size of the export frame, placed at the origin.
    /// Strokes whose image fails are skipped rather than failing the export. Motion offsets are
    /// attached only when the stroke both follows motion and has samples.
    /// </summary>
    private IReadOnlyList<VideoEditorWatermarkOverlay> CreatePenStrokeOverlaysForExport()
    {
        if (PenStrokes.Count == 0)
        {
            return Array.Empty<VideoEditorWatermarkOverlay>();
        }

        (int width, int height) = GetExportFrameDimensions();
        // Images go into a per-app temp subfolder with unique names, so repeated exports never
        // overwrite each other.
        string directory = Path.Combine(Path.GetTempPath(), "OblaVo", "caneta");
        var result = new List<VideoEditorWatermarkOverlay>(PenStrokes.Count);
        foreach (VideoEditorPenStrokeUiModel stroke in PenStrokes)
        {
            string? imagePath = RenderPenStrokePng(stroke, width, height, directory);
            if (imagePath is null)
            {
                continue;
            }

            result.Add(new VideoEditorWatermarkOverlay(
                imagePath,
                stroke.Name,
                stroke.StartSeconds,
                stroke.DurationSeconds,
                stroke.TrackIndex,
                0,
                0,
                width,
                height,
                1,
                0,
                false)
            {
                OffsetExpressionX = stroke.FollowMotion && stroke.HasTrack
                    ? VideoEditorPenStrokeTracker.BuildOffsetExpression(stroke.TrackSamples, stroke.StartSeconds, width, false)
                    : null,
                OffsetExpressionY = stroke.FollowMotion && stroke.HasTrack
                    ? VideoEditorPenStrokeTracker.BuildOffsetExpression(stroke.TrackSamples, stroke.StartSeconds, height, true)
                    : null
            });
        }

        return result;
    }

    /// <summary>
    /// Draws the normalized points as one open polyline scaled to the export frame and saves it as
    /// a PNG. It returns the file path, or null if there is nothing to draw or writing fails.
    /// </summary>
    private static string? RenderPenStrokePng(VideoEditorPenStrokeUiModel stroke, int frameWidth, int frameHeight, string directory)
    {
        IReadOnlyList<Point> points = stroke.NormalizedPoints;
        if (points.Count < 2 || frameWidth <= 0 || frameHeight <= 0)
        {
            return null;
        }

        try
        {
            Directory.CreateDirectory(directory);
            // Thickness is scaled relative to a 960 px wide frame with a floor of 1.5 px.
            // Thickness 4 becomes 8 at 1920 px wide, while 4 at 240 px would be 1 and is raised to
            // 1.5.
            double thickness = Math.Max(1.5, stroke.Thickness * (frameWidth / 960.0));
            var visual = new DrawingVisual();
            using (DrawingContext context = visual.RenderOpen())
            {
                var pen = new Pen(stroke.PreviewStrokeBrush, thickness)
                {
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round,
                    LineJoin = PenLineJoin.Round
                };
                var geometry = new StreamGeometry();
                using (StreamGeometryContext geometryContext = geometry.Open())
                {
                    geometryContext.BeginFigure(new Point(points[0].X * frameWidth, points[0].Y * frameHeight), isFilled: false, isClosed: false);
                    for (int index = 1; index < points.Count; index++)
                    {
                        geometryContext.LineTo(new Point(points[index].X * frameWidth, points[index].Y * frameHeight), isStroked: true, isSmoothJoin: false);
                    }
                }

                // Freezing makes the geometry read-only before drawing.
                geometry.Freeze();
                context.DrawGeometry(null, pen, geometry);
            }

            // At 96 DPI, device-independent units equal pixels, so the drawing fills exactly
            // frameWidth by frameHeight pixels.
            var renderTarget = new RenderTargetBitmap(frameWidth, frameHeight, 96, 96, PixelFormats.Pbgra32);
            renderTarget.Render(visual);
            string path = Path.Combine(directory, "caneta-" + Guid.NewGuid().ToString("N") + ".png");
            using FileStream output = File.Create(path);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(renderTarget));
            encoder.Save(output);
            return path;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Selects the item that is about to be dragged if it belongs to its matching collection;
    /// unknown or removed items change nothing but the command refresh. Selecting a video clip also
    /// clears the audio selection.
    /// </summary>
    public void SelectTimelineClipForDrag(object clip)
    {
        switch (clip)
        {
            case VideoEditorClipUiModel video when VideoClips.Contains(video):
                SelectedClip = video;
                SelectedAudioClip = null;
                _selectedTimelineItem = video;
                break;
            case VideoEditorAudioClipUiModel audio when AudioClips.Contains(audio):
                SelectedAudioClip = audio;
                _selectedTimelineItem = audio;
                break;
            case VideoEditorLayerUiModel text when TextLayers.Contains(text):
                SelectedLayer = text;
                _selectedTimelineItem = text;
                break;
            case VideoEditorAnnotationUiModel element when AnnotationLayers.Contains(element):
                SelectedAnnotation = element;
                _selectedTimelineItem = element;
                break;
            case VideoEditorReactionClipUiModel reaction when ReactionClips.Contains(reaction):
                SelectedReactionClip = reaction;
                _selectedTimelineItem = reaction;
                break;
            case VideoEditorWatermarkUiModel watermark when WatermarkLayers.Contains(watermark):
                SelectedWatermark = watermark;
                _selectedTimelineItem = watermark;
                break;
            case VideoEditorPenStrokeUiModel stroke when PenStrokes.Contains(stroke):
                SelectedPenStroke = stroke;
                _selectedTimelineItem = stroke;
                break;
        }

        RefreshSelectionCommands();
    }

    /// <summary>
    /// Handles a click on a video clip's original-audio lane. It selects the clip alone, opens the
    /// music or narration panel depending on which is active, and marks the original audio as
    /// selected.
    /// </summary>
    private void SelectOriginalAudioClipFromTimeline(object? parameter)
    {
        if (parameter is not VideoEditorClipUiModel clip || !VideoClips.Contains(clip))
        {
            return;
        }

        string panelName = IsMusicPanelActive ? "Música" : "Narração";
        SelectedClip = clip;
        SelectedAudioClip = null;
        SelectedLayer = null;
        SelectedAnnotation = null;
        SelectedReactionClip = null;
        SelectedWatermark = null;
        _selectedTimelineItem = clip;
        ActiveEditorPanel = panelName;
        IsOriginalAudioSelected = true;
        RefreshSelectionCommands();
    }

    /// <summary>
    /// Called once when a drag starts. It resets _dragCreatedTrackIndex and, for a movable item,
    /// records a single undo step for the whole gesture before selecting the item.
    /// </summary>
    public void BeginTimelineClipDrag(object clip)
    {
        _dragCreatedTrackIndex = 0;
        if (CanMoveTimelineItem(clip))
        {
            // Uma gravação por gesto de arrastar (não por pixel movido).
            SaveUndoSnapshot();
            SelectTimelineClipForDrag(clip);
        }
    }

    /// <summary>
    /// Applies one drag step. The pointer x gives the new start time, and for every kind except pen
    /// strokes the pointer y gives the track. Moving onto a locked track, or a video move that
    /// changes nothing, returns early without refreshing the layout.
    /// </summary>
    public void MoveTimelineClipFromView(object clip, double timelineX, double timelineY)
    {
        if (!CanMoveTimelineItem(clip))
        {
            return;
        }

        // Positions are capped at 24 hours of timeline, so 100 px per second allows at most
        // 8,640,000 px. With zero zoom, the start falls back to 0.
        double maxTimelineX = TimelinePixelsPerSecond * 60 * 60 * 24;
        double clampedTimelineX = Math.Clamp(timelineX, 0, maxTimelineX);
        double startSeconds = TimelinePixelsPerSecond <= 0 ? 0 : Math.Max(0, clampedTimelineX / TimelinePixelsPerSecond);

        switch (clip)
        {
            // Pen strokes stay on their single track; only their start time follows the pointer.
            case VideoEditorPenStrokeUiModel stroke:
                stroke.StartSeconds = startSeconds;
                SelectedPenStroke = stroke;
                break;

            case VideoEditorClipUiModel video:
                int targetTrackIndex = ResolveTrackIndexFromTimelineY(VideoEditorTimelineTrackKind.Video, timelineY, video.VideoTrackIndex);
                if (IsVideoTrackLocked(targetTrackIndex))
                {
                    return;
                }

                // Se o ponteiro estiver sobre outra trilha de vídeo existente, ela também
                // serve de referência para encostar o clipe.
                var referenceTrackIndexes = new List<int> { targetTrackIndex };
                // The track under the pointer is added as a snap reference when it is a real track
                // (index above 0) and differs from the target.
                int hoveredTrack = ResolveTrackIndexUnderPointer(VideoEditorTimelineTrackKind.Video, timelineY);
                if (hoveredTrack > 0 && !referenceTrackIndexes.Contains(hoveredTrack))
                {
                    referenceTrackIndexes.Add(hoveredTrack);
                }

                bool snapped = TentarEncostarNoVizinho(video, startSeconds, referenceTrackIndexes, out double pinnedStartSeconds);
                if (snapped)
                {
                    startSeconds = pinnedStartSeconds;
                }

                // Differences under 1 ms on the same track count as no move, which avoids a layout
                // refresh and change notice on every tiny pointer event.
                bool nothingChanged = Math.Abs(video.TimelineStartSeconds - startSeconds) < 0.001
                    && video.VideoTrackIndex == targetTrackIndex;
                if (nothingChanged)
                {
                    return;
                }

                video.TimelineStartSeconds = startSeconds;
                video.VideoTrackIndex = targetTrackIndex;
                // Marks the position as user-set so it is not recomputed automatically.
                video.IsTimelinePositionPinned = true;

                // The clip now before this one on its track may need its transition overlap
                // recomputed against the new neighbour.
                VideoEditorClipUiModel? previousOnTrack = ClipeAnteriorNaTrilha(video);
                if (previousOnTrack is not null)
                {
                    AjustarSobreposicaoDaTransicao(previousOnTrack);
                }

                SelectedClip = video;
                // Keeps the playhead at the same offset inside the moved clip. For example, a
                // playback position of 2 s on a clip moved to 30 s puts the playhead at 32 s; the
                // offset is clamped to the clip's length.
                SetTimelinePlayheadSeconds(video.TimelineStartSeconds + Math.Clamp(PlaybackPositionSeconds, 0, Math.Max(video.VisualDurationSeconds, 0.1)));
                StatusMessage = $"Clipe reposicionado em {FormatSeconds(startSeconds)} na trilha Vídeo {targetTrackIndex}" + (snapped ? " · encostado no clipe vizinho." : ".");
                break;

            case VideoEditorAudioClipUiModel aud:
                int audioTrackIndex = ResolveTrackIndexFromTimelineY(VideoEditorTimelineTrackKind.Audio, timelineY, aud.AudioTrackIndex);
                if (IsAudioTrackLocked(audioTrackIndex))
                {
                    return;
                }

                aud.TimelineStartSeconds = startSeconds;
                aud.AudioTrackIndex = audioTrackIndex;
                SelectedAudioClip = aud;
                StatusMessage = $"Áudio reposicionado em {FormatSeconds(startSeconds)} na trilha Áudio {audioTrackIndex}.";
                break;

            case VideoEditorReactionClipUiModel reaction:
                int reactionTrackIndex = ResolveTrackIndexFromTimelineY(VideoEditorTimelineTrackKind.Reaction, timelineY, reaction.TrackIndex);
                if (IsReactionTrackLocked(reactionTrackIndex))
                {
                    return;
                }

                reaction.TimelineStartSeconds = startSeconds;
                reaction.TrackIndex = reactionTrackIndex;
                SelectedReactionClip = reaction;
                SetTimelinePlayheadSeconds(reaction.TimelineStartSeconds);
                StatusMessage = "Comentário com vídeo reposicionado em " + FormatSeconds(startSeconds) + ".";
                break;

            case VideoEditorLayerUiModel layer:
                int textTrackIndex = ResolveTrackIndexFromTimelineY(VideoEditorTimelineTrackKind.Text, timelineY, layer.TrackIndex);
                if (IsTextTrackLocked(textTrackIndex))
                {
                    return;
                }

                layer.StartSeconds = startSeconds;
                layer.TrackIndex = textTrackIndex;
                SelectedLayer = layer;
                StatusMessage = $"Texto reposicionado em {FormatSeconds(startSeconds)} na trilha Texto {textTrackIndex}.";
                break;

            case VideoEditorAnnotationUiModel annotation:
                int elementTrackIndex = ResolveTrackIndexFromTimelineY(VideoEditorTimelineTrackKind.Element, timelineY, annotation.TrackIndex);
                if (IsAnnotationTrackLocked(elementTrackIndex))
                {
                    return;
                }

                annotation.StartSeconds = startSeconds;
                annotation.TrackIndex = elementTrackIndex;
                SelectedAnnotation = annotation;
                StatusMessage = $"Sinalização reposicionada em {FormatSeconds(startSeconds)} na trilha Elementos {elementTrackIndex}.";
                break;

            case VideoEditorWatermarkUiModel watermark:
                int brandTrackIndex = ResolveTrackIndexFromTimelineY(VideoEditorTimelineTrackKind.Watermark, timelineY, watermark.TrackIndex);
                if (IsWatermarkTrackLocked(brandTrackIndex))
                {
                    return;
                }

                watermark.StartSeconds = startSeconds;
                watermark.TrackIndex = brandTrackIndex;
                SelectedWatermark = watermark;
                StatusMessage = $"Marca d'água reposicionada em {FormatSeconds(startSeconds)} na trilha Marca {brandTrackIndex}.";
                break;
        }

        RefreshTimelineLayout();
        OnProjectChanged();
    }

    /// <summary>
    /// Looks for a start time within the snap distance. Candidates are the timeline origin, the end
    /// of each other clip on the given tracks, and the start that would butt this clip's end
    /// against another's start. The closest candidate wins; for example, if TimelineSnapPixels were
    /// 10 at 50 px per second, the reach would be 0.2 s.
    /// </summary>
    private bool TentarEncostarNoVizinho(VideoEditorClipUiModel clip, double startSeconds, IReadOnlyCollection<int> trackIndexes, out double pinnedStartSeconds)
    {
        if (TimelinePixelsPerSecond <= 0 || trackIndexes.Count == 0)
        {
            pinnedStartSeconds = startSeconds;
            return false;
        }

        double thresholdSeconds = TimelineSnapPixels / TimelinePixelsPerSecond;
        double clipDuration = Math.Max(0, clip.VisualDurationSeconds);
        // Starting bestDistance at the threshold means only candidates strictly closer than the
        // snap distance count. On a tie, the first one considered is kept.
        double bestDistance = thresholdSeconds;
        double best = startSeconds;
        bool found = false;

        void Consider(double candidate)
        {
            // Candidates before time zero are skipped. This happens, for example, when another
            // clip starts before this clip's duration has elapsed.
            if (!double.IsFinite(candidate) || candidate < 0)
            {
                return;
            }

            double distance = Math.Abs(startSeconds - candidate);
            if (distance >= bestDistance)
            {
                return;
            }

            bestDistance = distance;
            best = candidate;
            found = true;
        }

        Consider(0);
        foreach (VideoEditorClipUiModel other in VideoClips)
        {
            if (ReferenceEquals(other, clip) || !trackIndexes.Contains(other.VideoTrackIndex))
            {
                continue;
            }

            Consider(other.TimelineStartSeconds + Math.Max(0, other.VisualDurationSeconds));
            Consider(other.TimelineStartSeconds - clipDuration);
        }

        pinnedStartSeconds = best;
        return found;
    }

    /// <summary>
    /// An item can move only while it is still in its collection, no export is running and its
    /// track is unlocked. Pen strokes have no lock check.
    /// </summary>
    private bool CanMoveTimelineItem(object item)
    {
        return item switch
        {
            VideoEditorClipUiModel clip => VideoClips.Contains(clip) && !IsExporting && !IsVideoTrackLocked(clip.VideoTrackIndex),
            VideoEditorAudioClipUiModel clip => AudioClips.Contains(clip) && !IsExporting && !IsAudioTrackLocked(clip.AudioTrackIndex),
            VideoEditorReactionClipUiModel clip => ReactionClips.Contains(clip) && !IsExporting && !IsReactionTrackLocked(clip.TrackIndex),
            VideoEditorLayerUiModel clip => TextLayers.Contains(clip) && !IsExporting && !IsTextTrackLocked(clip.TrackIndex),
            VideoEditorWatermarkUiModel clip => WatermarkLayers.Contains(clip) && !IsExporting && !IsWatermarkTrackLocked(clip.TrackIndex),
            VideoEditorAnnotationUiModel clip => AnnotationLayers.Contains(clip) && !IsExporting && !IsAnnotationTrackLocked(clip.TrackIndex),
            VideoEditorPenStrokeUiModel clip => PenStrokes.Contains(clip) && !IsExporting,
            _ => false
        };
    }
}
