/*
 * Holds the editor's playback position, the timeline and preview geometry, procedure loading and
 * the demo example project. LoadProcedure clears the project, records the procedure details, turns
 * each resolved video into a timeline clip and sets the output path. The view reports playback and
 * seeks through UpdatePlaybackFromView, SeekSelectedClipFromView and SeekTimeline*. These set the
 * clip-local PlaybackPositionSeconds, whose setter moves the project-time playhead through
 * SetTimelinePlayheadSeconds. SetPreviewGeometry stores the viewport and video sizes, and
 * RefreshPreviewFrameGeometry fits the chosen aspect into them, rescaling overlays when the frame
 * size changes. ApplyDemoExampleProject adds cuts, text, logo, music and annotations to a loaded
 * demo procedure.
 */
using System.ComponentModel;
using System.IO;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;

namespace OblaVo.Desktop.ViewModels;

public sealed partial class VideoEditorViewModel
{
    /// <summary>
    /// A camera that is not ready takes priority: the resize flag only chooses between the two
    /// hints once cameraReady is true.
    /// </summary>
    public void ShowCameraAdjustmentHint(bool resize, bool cameraReady)
    {
        StatusMessage = !cameraReady
            ? "Clique em Preparar câmera para posicionar sua imagem no vídeo."
            : resize
                ? "Arraste a alça no canto da câmera ou use as setas para ajustar o tamanho."
                : "Arraste a câmera no vídeo ou use as setas para ajustar a posição.";
    }

    /// <summary>
    /// A new message is also written to OblaVoLog under the editor tag, but only when SetProperty
    /// reports a change, so repeating the same text is logged once.
    /// </summary>
    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (SetProperty(ref _statusMessage, value))
            {
                OblaVoLog.Info("Editor de vídeo", value);
            }
        }
    }

    /// <summary>
    /// Seconds relative to the selected clip's visible part, not project time; negative values are
    /// stored as 0.
    /// </summary>
    public double PlaybackPositionSeconds
    {
        get => _playbackPositionSeconds;
        set
        {
            if (SetProperty(ref _playbackPositionSeconds, Math.Max(0, value)))
            {
                OnPropertyChanged(nameof(PlaybackText));
                // Converts clip-local time to project time for the playhead. Example: a clip
                // starting at 12 s with 5 s visible and a position of 7 gives 12 + min(7, 5) = 17.
                // With no clip selected, the position is used as project time directly. The 0.1
                // floor keeps the clamp range valid for zero-length clips.
                SetTimelinePlayheadSeconds(SelectedClip == null
                    ? _playbackPositionSeconds
                    : SelectedClip.TimelineStartSeconds + Math.Clamp(_playbackPositionSeconds, 0, Math.Max(SelectedClip.VisualDurationSeconds, 0.1)));
                OnPropertyChanged(nameof(TimelinePlayheadLeft));
                OnPropertyChanged(nameof(TimelinePlayheadHandleLeft));
                OnPropertyChanged(nameof(PreviewSourcePositionSeconds));
                OnPropertyChanged(nameof(TimelinePositionSeconds));
            }
        }
    }

    /// <summary>
    /// Negative durations are stored as 0, and 0 makes DurationText show the placeholder text
    /// instead of a time.
    /// </summary>
    public double DurationSeconds
    {
        get => _durationSeconds;
        private set
        {
            if (SetProperty(ref _durationSeconds, Math.Max(0, value)))
            {
                OnPropertyChanged(nameof(DurationText));
                OnPropertyChanged(nameof(PlaybackText));
                OnPropertyChanged(nameof(PreviewSourcePositionSeconds));
            }
        }
    }

    public string DurationText => DurationSeconds <= 0
        ? "Duração carregada ao abrir o clipe"
        : FormatSeconds(DurationSeconds);

    /// <summary>
    /// Shows project time, not clip time, and shows "--:--" for the end until ProjectEndSeconds is
    /// positive.
    /// </summary>
    public string PlaybackText => $"{FormatSeconds(TimelinePositionSeconds)} / {(ProjectEndSeconds > 0 ? FormatSeconds(ProjectEndSeconds) : "--:--")}";

    /// <summary>
    /// _tempoDeVao overrides the stored playhead when set; SetTimelinePlayheadSeconds clears it on
    /// every call.
    /// </summary>
    public double TimelinePositionSeconds => _tempoDeVao ?? _timelinePlayheadSeconds;

    public string LayerCountText => $"{VideoClips.Count} vídeo(s) · {ReactionClips.Count} comentário(s) · {AudioClips.Count} áudio(s) · {TextLayers.Count} texto(s) · {WatermarkLayers.Count} logo(s) · {AnnotationLayers.Count} sinalização(ões)";

    public double TimelineGridWidth => TimelineContentWidth + TimelineLabelWidth;

    /// <summary>
    /// Never shorter than 68 px; a change also moves the total and playhead heights that depend on
    /// it.
    /// </summary>
    public double TimelineTracksHeight
    {
        get => _timelineTracksHeight;
        private set
        {
            if (SetProperty(ref _timelineTracksHeight, Math.Max(68, value)))
            {
                OnPropertyChanged(nameof(TimelineTotalHeight));
                OnPropertyChanged(nameof(TimelinePlayheadHeight));
            }
        }
    }

    public double TimelineTotalHeight => TimelineRulerHeight + TimelineTracksHeight;

    public double TimelinePlayheadHeight => TimelineTracksHeight + 4;

    /// <summary>
    /// Ignores non-finite or non-positive widths. Content width is the viewport minus the label
    /// column and a fixed 13 px. Example: 900 px with a 120 px label column gives 767. Changes
    /// under half a pixel are dropped to avoid relayout on every resize event.
    /// </summary>
    public void SetTimelineViewportWidth(double viewportWidth)
    {
        if (!double.IsFinite(viewportWidth) || viewportWidth <= 0)
        {
            return;
        }

        var contentWidth = Math.Max(0, viewportWidth - TimelineLabelWidth - 13);
        if (Math.Abs(_timelineViewportContentWidth - contentWidth) < 0.5)
        {
            return;
        }

        _timelineViewportContentWidth = contentWidth;
        RefreshTimelineLayout();
    }

    /// <summary>
    /// Incremented only when RefreshPreviewFrameGeometry sees the frame change by more than 0.5 px,
    /// so bindings can react to a real frame resize.
    /// </summary>
    public int PreviewFrameRevision { get; private set; }

    /// <summary>
    /// Safe area is 92% of the frame on each axis, never below 8 px.
    /// </summary>
    public double PreviewSafeWidth => Math.Max(8, PreviewFrameWidth * 0.92);

    public double PreviewSafeHeight => Math.Max(8, PreviewFrameHeight * 0.92);

    public double PreviewFrameWidth
    {
        get => _previewFrameWidth;
        // Kept at least 1, so code below treats a value of exactly 1 as not yet measured.
        private set => SetProperty(ref _previewFrameWidth, Math.Max(1, value));
    }

    public double PreviewFrameHeight
    {
        get => _previewFrameHeight;
        private set => SetProperty(ref _previewFrameHeight, Math.Max(1, value));
    }

    /// <summary>
    /// 92% of the frame width but never under 120 px, so overlays stay usable in a tiny preview.
    /// </summary>
    public double PreviewOverlayMaxWidth => Math.Max(120, PreviewFrameWidth * 0.92);

    public bool IsTransitionPreviewVisible
    {
        get => _isTransitionPreviewVisible;
        private set => SetProperty(ref _isTransitionPreviewVisible, value);
    }

    public double TransitionPreviewOpacity
    {
        get => _transitionPreviewOpacity;
        // Capped at 0.85, so the transition overlay never fully hides the video underneath.
        private set => SetProperty(ref _transitionPreviewOpacity, Math.Clamp(value, 0, 0.85));
    }

    public string TransitionPreviewText
    {
        get => _transitionPreviewText;
        private set => SetProperty(ref _transitionPreviewText, value ?? string.Empty);
    }

    /// <summary>
    /// Pixel x of the playhead, clamped into the content area; the handle sits 9 px to its left but
    /// not past 0.
    /// </summary>
    public double TimelinePlayheadLeft => Math.Clamp(TimelinePositionSeconds * TimelinePixelsPerSecond, 0, TimelineContentWidth);

    public double TimelinePlayheadHandleLeft => Math.Max(0, TimelinePlayheadLeft - 9);

    /// <summary>
    /// Time inside the source file: trim start plus the clip-local position clamped to the visible
    /// duration. Example: trim start 3 s and position 2 s gives 5 s into the file.
    /// </summary>
    public double PreviewSourcePositionSeconds => SelectedClip != null
        ? SelectedClip.TrimStartSeconds + Math.Clamp(PlaybackPositionSeconds, 0, SelectedClip.VisualDurationSeconds)
        : Math.Max(0, PlaybackPositionSeconds);

    /// <summary>
    /// ClearProject runs first so the previous procedure's clips and layers are gone before the new
    /// fields are set. Details, video list and the raw folder are kept in the _lastLoaded* fields,
    /// and both demo flags are reset.
    /// </summary>
    public void LoadProcedure(
        ProcedureDetailsUiModel details,
        string procedureFolder,
        IReadOnlyList<MediaAssetUiModel>? videos = null)
    {
        ArgumentNullException.ThrowIfNull(details);

        ClearProject();
        _procedureId = details.Id;
        _patientName = details.PatientName;
        _procedureName = details.ProcedureName;
        _procedureMetadata = ProcedureMediaMetadataFactory.FromDetails(details, "Vídeo editado");
        _patientAge = details.Age ?? string.Empty;
        _patientSex = details.Sex ?? string.Empty;
        _procedureDate = details.ProcedureDate;
        // A blank folder is stored as empty; any other value is made absolute.
        _procedureFolder = string.IsNullOrWhiteSpace(procedureFolder)
            ? string.Empty
            : Path.GetFullPath(procedureFolder);
        _isDemoProcedure = DemoEditorProject.IsDemoProcedure(details);
        _lastLoadedDetails = details;
        _lastLoadedVideos = videos;
        _lastLoadedProcedureFolder = procedureFolder;
        _demoProjectAppliedToCurrentProcedure = false;
        _hasRestoredSavedEdit = false;

        // With no explicit list, videos come from the procedure details; otherwise only the given
        // assets are used.
        var procedureVideos = videos is null
            ? ResolveProcedureVideos(details)
            : ResolveProvidedVideos(videos);
        // A saved-edit path is resolved only for an existing folder and depends on the set of
        // video file paths, so a different selection can resolve to a different saved edit.
        _savedEditPath = string.IsNullOrWhiteSpace(_procedureFolder) || !Directory.Exists(_procedureFolder)
            ? null
            : _projectStore.ResolvePath(_procedureFolder, procedureVideos.Select(asset => asset.FilePath).ToArray());

        // Clips are added in the order the assets were resolved, and each queues its own thumbnail
        // load.
        foreach (var asset in procedureVideos)
        {
            var clip = AddVideoClip(asset.FilePath, asset.CreatedAt, asset.Name);
            QueueThumbnailLoad(clip, asset);
        }

        OutputPath = CreateProcedureOutputPath();
        // Three cases: no usable video, all procedure videos, or a caller-chosen subset.
        StatusMessage = VideoClips.Count == 0
            ? "Procedimento aberto no editor, mas nenhum vídeo local está disponível."
            : videos is null
                ? $"{VideoClips.Count} vídeo(s) carregado(s) na timeline, do mais novo para o mais antigo."
                : $"{VideoClips.Count} vídeo(s) selecionado(s) carregado(s) no editor.";
        OnProjectChanged();
        RefreshCommands();
    }

    /// <summary>
    /// Returns false and only attempts to restore a saved edit when the procedure is not a demo, an
    /// export is running, or there are no clips.
    /// </summary>
    public bool ApplyDemoExampleProject()
    {
        if (!_isDemoProcedure || IsExporting || VideoClips.Count == 0)
        {
            TryRestoreSavedEdit();
            return false;
        }

        // Each split point cuts the first clip still longer than that point plus 1 s. The loop
        // stops at the first point with no such clip, so later points are skipped too.
        foreach (var splitAt in DemoEditorProject.VideoSplitSeconds)
        {
            var clipParaCortar = VideoClips.FirstOrDefault(clip => clip.VisualDurationSeconds > splitAt + 1);
            if (clipParaCortar is null)
            {
                break;
            }

            SplitClipAt(clipParaCortar, splitAt);
        }

        foreach (var definicao in DemoEditorProject.TextLayers)
        {
            AddDemoTextLayer(definicao);
        }

        AddDemoClinicLogo();
        AddDemoMusic();

        foreach (var definicao in DemoEditorProject.Annotations)
        {
            AddDemoAnnotation(definicao);
        }

        // Selection is reset to the first clip and every overlay selection is cleared before the
        // layout and commands refresh.
        SelectedClip = VideoClips.FirstOrDefault();
        SelectedLayer = null;
        SelectedWatermark = null;
        SelectedAnnotation = null;
        SelectedAudioClip = null;
        RefreshOverlayPreviewVisibility();
        RefreshTimelineLayout();
        OnPropertyChanged(nameof(LayerCountText));
        StatusMessage = $"Projeto de exemplo já montado: {VideoClips.Count} clipes, áudio original, {AudioClips.Count} trilha(s) de áudio extra, {TextLayers.Count} textos, {WatermarkLayers.Count} logo e {AnnotationLayers.Count} sinalizações. Tudo é fictício, sem paciente real: ouça a música, mude os textos, arraste o que quiser e exporte para ver o resultado.";
        OnProjectChanged();
        RefreshCommands();
        // The flag is set before TryRestoreSavedEdit runs, so that call sees the demo as already
        // applied.
        _demoProjectAppliedToCurrentProcedure = true;
        TryRestoreSavedEdit();
        return true;
    }

    private void AddDemoTextLayer(DemoTextLayerDefinition definicao)
    {
        // Layers marked UntilEnd run from their start to the project end, at least 3 s. Example:
        // with a 40 s project, a start of 35 gives 5 s, and a start of 39 gives 3 s.
        var duracao = definicao.UntilEnd
            ? Math.Max(3, GetProjectDurationSeconds() - definicao.StartSeconds)
            : definicao.DurationSeconds;
        // The layer number is the current count plus one; the layer is subscribed to
        // OnOverlayPropertyChanged before it is added.
        var layer = new VideoEditorLayerUiModel(TextLayers.Count + 1)
        {
            Name = definicao.Name,
            Text = definicao.Text,
            TrackIndex = definicao.TrackIndex,
            StartSeconds = definicao.StartSeconds,
            DurationSeconds = duracao,
            FontSize = definicao.FontSize,
            FontColor = definicao.FontColor,
            BoxEnabled = definicao.BoxEnabled,
            BoxColor = definicao.BoxColor,
            BoxPadding = definicao.BoxPadding,
            X = definicao.X,
            Y = definicao.Y,
            Scale = definicao.Scale,
            TimelinePixelsPerSecond = TimelinePixelsPerSecond,
        };

        layer.PropertyChanged += OnOverlayPropertyChanged;
        TextLayers.Add(layer);
    }

    /// <summary>
    /// No logo file means no watermark layer is added.
    /// </summary>
    private void AddDemoClinicLogo()
    {
        var logoPath = DemoEditorProject.ResolveClinicLogoPath();
        if (logoPath is null)
        {
            return;
        }

        // An unmeasured preview falls back to 640x360. The logo width is 20% of the frame, its
        // height a third of that (at least 12), with a margin of 2% (at least 8), placed
        // bottom-right. Example at 640x360: margin 13, size 128x42, X 499, Y 305.
        var frameWidth = PreviewFrameWidth > 1 ? PreviewFrameWidth : 640d;
        var frameHeight = PreviewFrameHeight > 1 ? PreviewFrameHeight : 360d;
        var margem = (int)Math.Max(8, Math.Round(frameWidth * 0.02));
        var largura = (int)Math.Round(frameWidth * 0.2);
        var altura = Math.Max(12, largura / 3);

        var logo = new VideoEditorWatermarkUiModel(WatermarkLayers.Count + 1, logoPath)
        {
            Name = "Logo da clínica (exemplo)",
            StartSeconds = 0,
            DurationSeconds = Math.Max(5, GetProjectDurationSeconds()),
            TrackIndex = 1,
            X = Math.Max(0, (int)Math.Round(frameWidth) - largura - margem),
            Y = Math.Max(0, (int)Math.Round(frameHeight) - altura - margem),
            Width = largura,
            Height = altura,
            Opacity = 0.9,
            MultiplyBlend = false,
            TimelinePixelsPerSecond = TimelinePixelsPerSecond,
        };

        // Watermarks use OnVisualOverlayPropertyChanged, unlike the text and annotation layers.
        logo.PropertyChanged += OnVisualOverlayPropertyChanged;
        WatermarkLayers.Add(logo);
    }

    /// <summary>
    /// Raises change notifications for the four format flags and the summary text together, so the
    /// format choice is reflected after the frame geometry changes.
    /// </summary>
    private void NotificarFormatoSelecionado()
    {
        OnPropertyChanged(nameof(IsFormatoOriginal));
        OnPropertyChanged(nameof(IsFormatoHorizontal));
        OnPropertyChanged(nameof(IsFormatoVertical));
        OnPropertyChanged(nameof(IsFormatoQuadrado));
        OnPropertyChanged(nameof(FormatoResumoText));
    }

    /// <summary>
    /// Does nothing without a selected clip. Otherwise it applies the fill factor and re-centers
    /// the clip by zeroing its offsets.
    /// </summary>
    private void PreencherQuadroComOVideo()
    {
        var clip = SelectedClip;
        if (clip is null)
        {
            return;
        }

        clip.FrameScale = ResolverFatorParaPreencherOQuadro();
        clip.FrameX = 0;
        clip.FrameY = 0;
        ActiveEditorPanel = "Formato";
        StatusMessage = "O vídeo preenche o quadro do formato escolhido: as sobras foram cortadas e não ficam tarjas.";
    }

    /// <summary>
    /// A scale of 1 with zero offsets shows the whole clip inside the frame.
    /// </summary>
    private void VerVideoInteiroNoQuadro()
    {
        var clip = SelectedClip;
        if (clip is null)
        {
            return;
        }

        clip.FrameScale = 1d;
        clip.FrameX = 0;
        clip.FrameY = 0;
        ActiveEditorPanel = "Formato";
        StatusMessage = "O vídeo aparece inteiro dentro do formato escolhido, sem cortar nada.";
    }

    // Fator suficiente para o vídeo cobrir o quadro inteiro: o lado que sobraria vira uma folga já cortada.
    private double ResolverFatorParaPreencherOQuadro()
    {
        // The factor is the larger aspect ratio divided by the smaller. Example: a 1920x1080 video
        // in a 1080x1920 frame gives (16/9)/(9/16) ≈ 3.160. Without a measured video size it falls
        // back to the output size, which yields 1. The result is rounded to 3 decimals and kept
        // within 1 to 8.
        var (outputWidth, outputHeight) = GetExportFrameDimensions();
        var videoWidth = _previewVideoWidth > 0 ? _previewVideoWidth : outputWidth;
        var videoHeight = _previewVideoHeight > 0 ? _previewVideoHeight : outputHeight;
        var quadroAspecto = outputHeight > 0 ? (double)outputWidth / outputHeight : 16d / 9d;
        var videoAspecto = videoHeight > 0 ? videoWidth / videoHeight : quadroAspecto;
        if (quadroAspecto <= 0 || videoAspecto <= 0)
        {
            return 1d;
        }

        var fator = videoAspecto > quadroAspecto ? videoAspecto / quadroAspecto : quadroAspecto / videoAspecto;
        return Math.Clamp(Math.Round(fator, 3), 1d, 8d);
    }

    /// <summary>
    /// An aspect that is not among FrameAspectOptions leaves the format, panel and status
    /// unchanged.
    /// </summary>
    private void DefinirFormato(VideoEditorFrameAspect aspecto)
    {
        var opcao = FrameAspectOptions.FirstOrDefault(item => item.Aspect == aspecto);
        if (opcao is null)
        {
            return;
        }

        SelectedFrameAspect = opcao;
        ActiveEditorPanel = "Formato";
        StatusMessage = $"Formato {opcao.Name} aplicado ao vídeo. A margem tracejada na prévia mostra até onde os elementos podem ir.";
    }

    /// <summary>
    /// Uses the "Luz serena" track only if the catalog reports it available. Its length is the
    /// shorter of the track and the project, at least 5 s. Example: a 120 s track in a 40 s project
    /// gives 40 s; in a 3 s project it gives 5 s. It goes on audio track 2 at volume 0.35.
    /// </summary>
    private void AddDemoMusic()
    {
        var musica = MusicLibraryTracks.FirstOrDefault(track =>
            string.Equals(track.Title, "Luz serena", StringComparison.OrdinalIgnoreCase)
            && VideoEditorMusicCatalog.IsTrackAvailable(track));
        if (musica is null)
        {
            return;
        }

        var duracao = Math.Max(5, Math.Min(musica.DurationSeconds, GetProjectDurationSeconds()));
        var clip = AddAudioClip(
            musica.FilePath,
            VideoEditorAudioKind.Music,
            DateTimeOffset.Now,
            trackIndex: 2);
        clip.Name = musica.Title;
        clip.SourceDurationSeconds = musica.DurationSeconds;
        clip.TrimDurationSeconds = duracao;
        clip.TimelineStartSeconds = 0;
        clip.Volume = 0.35;
    }

    /// <summary>
    /// Annotations always go on track 1 and are numbered by the current count plus one.
    /// </summary>
    private void AddDemoAnnotation(DemoAnnotationDefinition definicao)
    {
        var annotation = new VideoEditorAnnotationUiModel(
            AnnotationLayers.Count + 1, definicao.Prefix, definicao.Text)
        {
            Name = definicao.Name,
            StartSeconds = definicao.StartSeconds,
            DurationSeconds = definicao.DurationSeconds,
            TrackIndex = 1,
            X = definicao.X,
            Y = definicao.Y,
            FontSize = definicao.FontSize,
            Scale = definicao.Scale,
            TimelinePixelsPerSecond = TimelinePixelsPerSecond,
        };

        annotation.PropertyChanged += OnOverlayPropertyChanged;
        AnnotationLayers.Add(annotation);
    }

    /// <summary>
    /// position is time in the source file. With no clip selected, the position and duration are
    /// taken as they are.
    /// </summary>
    public void UpdatePlaybackFromView(TimeSpan position, TimeSpan? duration)
    {
        // Preview usa o arquivo fonte inteiro; o momento do clip é recortado conforme as propriedades.
        if (SelectedClip is null)
        {
            DurationSeconds = duration?.TotalSeconds ?? 0;
            PlaybackPositionSeconds = position.TotalSeconds;
            return;
        }

        // Learning the real source length may change the clip's width, so the timeline is relaid
        // only when the width actually moved.
        if (duration is { TotalSeconds: > 0 })
        {
            var larguraAnterior = SelectedClip.TimelineWidth;
            SelectedClip.SourceDurationSeconds = duration.Value.TotalSeconds;
            if (Math.Abs(larguraAnterior - SelectedClip.TimelineWidth) > 0.001)
            {
                RefreshTimelineLayout();
            }
        }

        DurationSeconds = SelectedClip.VisualDurationSeconds;
        // Converts file time to clip-local time. Example: trim start 4 s and file position 9.5 s
        // gives 5.5 s, clamped to the visible length.
        PlaybackPositionSeconds = Math.Clamp(position.TotalSeconds - SelectedClip.TrimStartSeconds, 0, Math.Max(SelectedClip.VisualDurationSeconds, 0.1));
    }

    /// <summary>
    /// Takes seconds already relative to the clip; returns false when no clip is selected.
    /// </summary>
    public bool SeekSelectedClipFromView(double localSeconds)
    {
        if (SelectedClip is null)
        {
            return false;
        }

        DurationSeconds = SelectedClip.VisualDurationSeconds;
        PlaybackPositionSeconds = Math.Clamp(localSeconds, 0, Math.Max(SelectedClip.VisualDurationSeconds, 0.1));
        return true;
    }

    /// <summary>
    /// An invalid viewport resets every preview geometry field to 0 and returns without refreshing
    /// the frame. An unknown video size defaults to 1920x1080.
    /// </summary>
    public void SetPreviewGeometry(double viewportWidth, double viewportHeight, double videoWidth, double videoHeight)
    {
        if (!double.IsFinite(viewportWidth)
            || !double.IsFinite(viewportHeight)
            || viewportWidth <= 0
            || viewportHeight <= 0)
        {
            _previewViewportWidth = 0;
            _previewViewportHeight = 0;
            _previewVideoWidth = 0;
            _previewVideoHeight = 0;
            _previewContentLeft = 0;
            _previewContentTop = 0;
            _previewScreenScale = 0;
            return;
        }

        _previewViewportWidth = viewportWidth;
        _previewViewportHeight = viewportHeight;
        _previewVideoWidth = double.IsFinite(videoWidth) && videoWidth > 0 ? videoWidth : 1920d;
        _previewVideoHeight = double.IsFinite(videoHeight) && videoHeight > 0 ? videoHeight : 1080d;
        RefreshPreviewFrameGeometry();
    }

    /// <summary>
    /// Does nothing until a viewport has been measured.
    /// </summary>
    private void RefreshPreviewFrameGeometry()
    {
        if (_previewViewportWidth <= 0 || _previewViewportHeight <= 0)
        {
            return;
        }

        // A prévia mostra o enquadramento efetivo do editor: original, 16:9, vertical ou quadrado.
        var frameAspectRatio = ResolvePreviewAspectRatio();
        // Fits the frame to the full width first, then to the height if it would be too tall.
        // Example: an 800x600 viewport at 16:9 gives 800x450; at 9:16 the height would be 1422, so
        // the frame becomes 337.5x600.
        var frameWidth = _previewViewportWidth;
        var frameHeight = frameWidth / frameAspectRatio;
        if (frameHeight > _previewViewportHeight)
        {
            frameHeight = _previewViewportHeight;
            frameWidth = frameHeight * frameAspectRatio;
        }

        // The previous size falls back to 640x360 while unmeasured, matching the defaults used
        // when demo overlays are placed.
        var larguraAnterior = PreviewFrameWidth > 1 ? PreviewFrameWidth : 640d;
        var alturaAnterior = PreviewFrameHeight > 1 ? PreviewFrameHeight : 360d;

        PreviewFrameWidth = frameWidth;
        PreviewFrameHeight = frameHeight;
        OnPropertyChanged(nameof(PreviewSafeWidth));
        OnPropertyChanged(nameof(PreviewSafeHeight));
        // Overlays are rescaled, and the revision is bumped, only for changes over half a pixel.
        if (Math.Abs(larguraAnterior - frameWidth) > 0.5 || Math.Abs(alturaAnterior - frameHeight) > 0.5)
        {
            ScaleOverlaysToNewFrame(larguraAnterior, alturaAnterior);
            OnPropertyChanged(nameof(PreviewOverlayMaxWidth));
            PreviewFrameRevision++;
            OnPropertyChanged(nameof(PreviewFrameRevision));
            NotificarFormatoSelecionado();
        }

        // A geometria da área detalhada usa o quadro já aplicado. Assim o vídeo preenche o mesmo espaço visível da prévia.
        var sourceWidth = _previewVideoWidth > 0 ? _previewVideoWidth : frameWidth;
        var sourceHeight = _previewVideoHeight > 0 ? _previewVideoHeight : frameHeight;
        // The source is fitted uniformly inside the frame and centered. Example: a 1920x1080
        // source in a 337.5x600 frame gives a scale of about 0.1758, a content height of about
        // 189.8 and a top offset of about 205.1.
        var uniformScale = Math.Min(PreviewFrameWidth / sourceWidth, PreviewFrameHeight / sourceHeight);
        if (!double.IsFinite(uniformScale) || uniformScale <= 0)
        {
            _previewContentLeft = 0;
            _previewContentTop = 0;
            _previewScreenScale = 0;
            return;
        }

        _previewScreenScale = uniformScale;
        _previewContentLeft = Math.Max(0, (PreviewFrameWidth - sourceWidth * uniformScale) / 2);
        _previewContentTop = Math.Max(0, (PreviewFrameHeight - sourceHeight * uniformScale) / 2);
    }

    /// <summary>
    /// The original aspect uses the video's own ratio, clamped to 0.1 to 10, and falls back to 16:9
    /// when the size is unknown.
    /// </summary>
    private double ResolvePreviewAspectRatio()
    {
        return SelectedFrameAspect.Aspect switch
        {
            VideoEditorFrameAspect.Wide16By9 => 16d / 9d,
            VideoEditorFrameAspect.Vertical9By16 => 9d / 16d,
            VideoEditorFrameAspect.Square1By1 => 1d,
            _ => _previewVideoWidth > 0 && _previewVideoHeight > 0
                ? Math.Clamp(_previewVideoWidth / _previewVideoHeight, 0.1d, 10d)
                : 16d / 9d,
        };
    }

    /// <summary>
    /// Nothing is rescaled if either size is unmeasured (1 or less) or both factors are within
    /// 0.001 of 1.
    /// </summary>
    private void ScaleOverlaysToNewFrame(double larguraAnterior, double alturaAnterior)
    {
        var larguraNova = PreviewFrameWidth;
        var alturaNova = PreviewFrameHeight;
        if (larguraAnterior <= 1 || alturaAnterior <= 1 || larguraNova <= 1 || alturaNova <= 1)
        {
            return;
        }

        var fatorX = larguraNova / larguraAnterior;
        var fatorY = alturaNova / alturaAnterior;
        if (Math.Abs(fatorX - 1d) < 0.001d && Math.Abs(fatorY - 1d) < 0.001d)
        {
            return;
        }

        // Font size and box padding follow the horizontal factor only. Example: a frame going from
        // 640 to 800 wide gives a factor of 1.25, so x 100 becomes 125 and font 24 becomes 30.
        // Positions are bounded to 7680x4320, fonts to 8 to 300, and sizes are at least 2.
        var fatorFonte = Math.Clamp(fatorX, 0.05d, 20d);
        foreach (var layer in TextLayers)
        {
            layer.X = (int)Math.Round(Math.Clamp(layer.X * fatorX, 0, 7680d));
            layer.Y = (int)Math.Round(Math.Clamp(layer.Y * fatorY, 0, 4320d));
            layer.FontSize = (int)Math.Round(Math.Clamp(layer.FontSize * fatorFonte, 8, 300));
            layer.BoxPadding = Math.Clamp(layer.BoxPadding * fatorFonte, 0, 240);
        }

        foreach (var annotation in AnnotationLayers)
        {
            annotation.X = (int)Math.Round(Math.Clamp(annotation.X * fatorX, 0, 7680d));
            annotation.Y = (int)Math.Round(Math.Clamp(annotation.Y * fatorY, 0, 4320d));
            annotation.FontSize = (int)Math.Round(Math.Clamp(annotation.FontSize * fatorFonte, 8, 300));
        }

        foreach (var watermark in WatermarkLayers)
        {
            watermark.X = (int)Math.Round(Math.Clamp(watermark.X * fatorX, 0, 7680d));
            watermark.Y = (int)Math.Round(Math.Clamp(watermark.Y * fatorY, 0, 4320d));
            watermark.Width = (int)Math.Round(Math.Clamp(watermark.Width * fatorX, 2, 7680d));
            watermark.Height = (int)Math.Round(Math.Clamp(watermark.Height * fatorY, 2, 4320d));
        }

        foreach (var reaction in ReactionClips)
        {
            reaction.X = (int)Math.Round(Math.Clamp(reaction.X * fatorX, 0, 7680d));
            reaction.Y = (int)Math.Round(Math.Clamp(reaction.Y * fatorY, 0, 4320d));
            reaction.Width = (int)Math.Round(Math.Clamp(reaction.Width * fatorX, 2, 7680d));
            reaction.Height = (int)Math.Round(Math.Clamp(reaction.Height * fatorY, 2, 4320d));
        }

        RefreshTimelineLayout();
    }

    private void SetTimelinePlayheadSeconds(double seconds)
    {
        // A non-finite value becomes 0. Changes under 0.0001 s only clear the override and raise
        // no notifications.
        var normalized = double.IsFinite(seconds) ? Math.Max(0, seconds) : 0;
        if (Math.Abs(_timelinePlayheadSeconds - normalized) < 0.0001)
        {
            _tempoDeVao = null;
            return;
        }

        _tempoDeVao = null;
        _timelinePlayheadSeconds = normalized;
        OnPropertyChanged(nameof(TimelinePositionSeconds));
        OnPropertyChanged(nameof(TimelinePlayheadLeft));
        OnPropertyChanged(nameof(TimelinePlayheadHandleLeft));
        // A real move refreshes which overlays are visible, the transition preview and the
        // selection commands.
        RefreshOverlayPreviewVisibility();
        RefreshTransitionPreview();
        // O botão de dividir também depende da posição da linha do tempo, não apenas do clip/trecho selecionado.
        RefreshSelectionCommands();
    }

    /// <summary>
    /// Converts pixels to project seconds. Example: x 300 at 50 px per second gives 6 s. A
    /// non-positive scale maps every x to 0.
    /// </summary>
    public bool SeekTimelineFromView(double timelineX)
    {
        if (VideoClips.Count == 0)
        {
            return false;
        }

        var position = Math.Max(0, timelineX);
        var projectSeconds = TimelinePixelsPerSecond <= 0
            ? 0
            : position / TimelinePixelsPerSecond;

        return SeekTimelineFromSeconds(projectSeconds);
    }

    public bool SeekTimelineFromSeconds(double projectSeconds)
    {
        if (VideoClips.Count == 0)
        {
            return false;
        }

        // The playhead moves before any clip is looked for, so a seek into a gap still moves it
        // and returns false.
        projectSeconds = double.IsFinite(projectSeconds) ? Math.Max(0, projectSeconds) : 0;
        SetTimelinePlayheadSeconds(projectSeconds);
        // Picks the clip on the highest video track, and the earliest among ties, whose span
        // contains the time. Both ends are inclusive, so a time on a boundary can match either
        // neighbour.
        var clip = VideoClips
            .OrderByDescending(item => item.VideoTrackIndex)
            .ThenBy(item => item.TimelineStartSeconds)
            .FirstOrDefault(item =>
                projectSeconds >= item.TimelineStartSeconds
                && projectSeconds <= item.TimelineStartSeconds + item.VisualDurationSeconds);

        if (clip is null)
        {
            StatusMessage = $"Linha do tempo posicionada em {FormatSeconds(TimelinePositionSeconds)}.";
            return false;
        }

        // SelectedClip is only assigned when the clip is different.
        if (!ReferenceEquals(SelectedClip, clip))
        {
            SelectedClip = clip;
        }

        // Example: a clip starting at 10 s with 8 s visible, sought at 13 s, plays from 3 s; the
        // position setter then maps it back to the same 13 s playhead.
        var localSeconds = projectSeconds - clip.TimelineStartSeconds;
        DurationSeconds = clip.VisualDurationSeconds;
        PlaybackPositionSeconds = Math.Clamp(localSeconds, 0, Math.Max(clip.VisualDurationSeconds, 0.1));
        StatusMessage = $"Linha do tempo posicionada em {FormatSeconds(TimelinePositionSeconds)}.";
        return true;
    }
}
