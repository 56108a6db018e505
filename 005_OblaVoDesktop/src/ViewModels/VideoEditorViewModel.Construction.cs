/*
 * Sets up the video editor page's view model. It declares the editing state fields and, in the
 * constructor, stores the injected services and fills the fixed option lists. It selects each
 * list's default entry and creates every command the view binds to. Three services are required
 * and throw when null. The live reaction and settings services fall back to built-in
 * implementations, and the remaining optional services are kept as null. Each default selection
 * reads an option list, so the lists must be built first. Most commands are gated by HasVideo,
 * IsExporting and per-track locks, and their predicates read those values each time they run.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Threading;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;
using OblaVo.Desktop.Infrastructure;

namespace OblaVo.Desktop.ViewModels;

public sealed partial class VideoEditorViewModel : PageViewModel
{
    /// <summary>
    /// Snapshot history of the editor state, kept in two lists that UndoCommand and RedoCommand act
    /// on through Undo and Redo. Being readonly, the list instances are fixed for the view model's
    /// lifetime and only their contents change.
    /// </summary>
    private readonly List<VideoEditorSnapshot> _undoSnapshots = [];
    private readonly List<VideoEditorSnapshot> _redoSnapshots = [];
    private string _outputPath = string.Empty;
    /// <summary>
    /// Status text shown before any video is loaded, pointing the user to open a local video or
    /// edit from a procedure.
    /// </summary>
    private string _statusMessage = "Abra um vídeo local ou use Editar vídeo dentro de um procedimento.";
    /// <summary>
    /// Timeline zoom as a percentage; 100 means the unzoomed scale.
    /// </summary>
    private double _timelineZoomPercent = 100;
    private string _exportProgressText = "Fila de exportação vazia.";
    private bool _recordReactionAudio = true;
    /// <summary>
    /// Panels are identified by plain strings. This starting value is the same literal that
    /// OpenClipPanelCommand assigns, so the editor opens on the same panel that command selects.
    /// </summary>
    private string _activeEditorPanel = "Clipe";
    /// <summary>
    /// The focused tool panel starts docked on the right. The Dock commands at the end of the
    /// constructor change it through SetFocusedToolDock.
    /// </summary>
    private VideoEditorFocusedToolDock _focusedToolDock = VideoEditorFocusedToolDock.Right;
    /// <summary>
    /// Starting position of the floating tool panel, 640 across and 10 down.
    /// </summary>
    private double _floatingToolPanelLeft = 640d;
    private double _floatingToolPanelTop = 10d;
    private string _reactionRecordingStatus = "Escolha a câmera ou entrada de vídeo, confira a imagem e grave o comentário.";
    private string _reactionImageEnhancementStatus = "Prepare a câmera ou entrada e clique em Melhorar imagem para calibrar automaticamente.";
    /// <summary>
    /// Contrast, saturation and gamma for the reaction camera image all start at 1.0, the identity
    /// value for each of these adjustments.
    /// </summary>
    private double _reactionImageContrast = 1.0d;
    private double _reactionImageSaturation = 1.0d;
    private double _reactionImageGamma = 1.0d;
    /// <summary>
    /// Lock flags are keyed by track kind and index together. A video track 1 and an audio track 1
    /// therefore get separate entries and never share a lock.
    /// </summary>
    private readonly Dictionary<(VideoEditorTimelineTrackKind Kind, int TrackIndex), bool> _timelineTrackLocks = [];
    /// <summary>
    /// Holds one TimelineFramesState per video clip model, so the frame thumbnails drawn on the
    /// timeline can be tracked per clip.
    /// </summary>
    private readonly Dictionary<VideoEditorClipUiModel, TimelineFramesState> _timelineFramesStates = [];
    private string _patientName = string.Empty;
    private string _procedureName = string.Empty;
    private string _procedureFolder = string.Empty;
    /// <summary>
    /// The preview frame starts at 640 by 360, which is a 16:9 ratio (640 / 360 ≈ 1.78).
    /// </summary>
    private double _previewFrameWidth = 640;
    private double _previewFrameHeight = 360;
    private string _transitionPreviewText = string.Empty;
    /// <summary>
    /// The combined track area starts at the height of a single video track.
    /// </summary>
    private double _timelineTracksHeight = TimelineVideoTrackHeight;
    private string _musicLibraryStatus = string.Empty;

    /// <summary>
    /// Three services are mandatory. The catalog, media presentation and frame strip services are
    /// stored as given, even when null. The live reaction and settings services get default
    /// instances when omitted, so those two fields are never null after construction.
    /// </summary>
    public VideoEditorViewModel(
        IFilePickerService filePickerService,
        IVideoEditorExportService exportService,
        IUserDialogService dialogService,
        IVideoEditorCatalogService? catalogService = null,
        IMediaPresentationService? mediaPresentationService = null,
        IVideoEditorLiveReactionService? liveReactionService = null,
        ISettingsUiService? settingsService = null,
        VideoEditorMusicCatalog? musicCatalog = null,
        IVideoFrameStripService? frameStripService = null)
        : base("Editor de vídeo", "Timeline com clipes, áudio, texto, sinalizações e exportação MP4.")
    {
        _filePickerService = filePickerService ?? throw new ArgumentNullException(nameof(filePickerService));
        _exportService = exportService ?? throw new ArgumentNullException(nameof(exportService));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        _catalogService = catalogService;
        _mediaPresentationService = mediaPresentationService;
        _frameStripService = frameStripService;
        // When no live reaction service is injected, an FFmpeg-based implementation is created
        // here.
        _liveReactionService = liveReactionService ?? new FfmpegVideoEditorLiveReactionService();
        _settingsService = settingsService ?? new MemorySettingsUiService();
        // ExportResolutions is set by an auto-property initializer, which runs before this
        // constructor body. Entry 0, the "original" option with width 0, is therefore already
        // available here.
        _selectedExportResolution = ExportResolutions[0];
        // The preview handler is attached once, here. The event's delegate keeps a reference from
        // the service back to this view model.
        _liveReactionService.PreviewFrameReceived += OnLiveReactionPreviewFrameReceived;
        // Captures the UI dispatcher that is active at construction time.
        _dispatcher = Infrastructure.UiDispatchers.CurrentActive();
        // Without an injected catalog, a catalog constructed with a null argument supplies the
        // track and credit lists.
        var musicLibrary = musicCatalog ?? new VideoEditorMusicCatalog(null);
        MusicLibraryTracks = musicLibrary.Tracks;
        MusicLibraryCredits = musicLibrary.Credits;
        // FirstOrDefault leaves the selected music track null when the library has no tracks.
        _selectedMusicTrack = MusicLibraryTracks.FirstOrDefault();
        TextStyleOptions = CreateTextStyleOptions();
        // Indexing entry 0 requires CreateTextStyleOptions to return at least one style.
        _selectedTextStyle = TextStyleOptions[0];
        // The first encoder option, automatic GPU with CPU fallback, becomes the default selection
        // further down.
        EncoderOptions =
        [
            new VideoEditorEncoderOption(VideoEditorEncoderMode.AutoGpuThenCpu, "Padrão (GPU automática, com CPU de reserva)", "Padrão do OblaVo: escolhe sozinho a melhor placa (NVIDIA, Intel ou AMD) e, se não houver, grava pela CPU. Não precisa mexer aqui."),
            new VideoEditorEncoderOption(VideoEditorEncoderMode.CpuH264, "CPU - H.264 x264", "Mais compatível. Usa processador e gera MP4 padrão."),
            new VideoEditorEncoderOption(VideoEditorEncoderMode.NvidiaNvenc, "GPU NVIDIA NVENC", "Usa placa NVIDIA compatível com NVENC."),
            new VideoEditorEncoderOption(VideoEditorEncoderMode.IntelQuickSync, "GPU Intel Quick Sync", "Usa encoder Intel QSV quando disponível."),
            new VideoEditorEncoderOption(VideoEditorEncoderMode.AmdAmf, "GPU AMD AMF", "Usa encoder AMD AMF quando disponível.")
        ];
        // Dissolve is listed first, matching its label as the default transition.
        TransitionOptions =
        [
            new VideoEditorTransitionOption(VideoEditorTransitionKind.Dissolve, "Dissolve (padrão)", "Padrão do OblaVo: um vídeo se mistura no outro. É o que entra sozinho quando você corta."),
            new VideoEditorTransitionOption(VideoEditorTransitionKind.None, "Corte seco", "Junta o próximo vídeo sem efeito."),
            new VideoEditorTransitionOption(VideoEditorTransitionKind.FadeToBlack, "Fade para preto", "Escurece até o preto e o próximo vídeo aparece do preto."),
            new VideoEditorTransitionOption(VideoEditorTransitionKind.FadeToWhite, "Flash branco", "Clareia até o branco e o próximo vídeo aparece do branco (bom para virada de assunto)."),
            new VideoEditorTransitionOption(VideoEditorTransitionKind.SlideLeft, "Desliza da esquerda", "O próximo vídeo entra deslizando da esquerda para o centro."),
            new VideoEditorTransitionOption(VideoEditorTransitionKind.SlideRight, "Desliza da direita", "O próximo vídeo entra deslizando da direita para o centro."),
            new VideoEditorTransitionOption(VideoEditorTransitionKind.SlideUp, "Desliza de cima", "O próximo vídeo entra deslizando de cima para o centro."),
            new VideoEditorTransitionOption(VideoEditorTransitionKind.SlideDown, "Desliza de baixo", "O próximo vídeo entra deslizando de baixo para o centro."),
            new VideoEditorTransitionOption(VideoEditorTransitionKind.ZoomIn, "Zoom de entrada", "O vídeo começa um pouco maior e acomoda no quadro (movimento suave)."),
            new VideoEditorTransitionOption(VideoEditorTransitionKind.ZoomOut, "Zoom de saída", "O vídeo começa um pouco menor e aproxima até o tamanho normal.")
        ];
        // Must run after EncoderOptions is assigned above, otherwise index 0 would read an unset
        // list.
        _selectedEncoder = EncoderOptions[0];
        FrameAspectOptions =
        [
            new VideoEditorFrameAspectOption(VideoEditorFrameAspect.Original, "Original", "Mantém o formato original do vídeo."),
            new VideoEditorFrameAspectOption(VideoEditorFrameAspect.Wide16By9, "16:9", "Formato horizontal padrão."),
            new VideoEditorFrameAspectOption(VideoEditorFrameAspect.Vertical9By16, "9:16 vertical", "Formato vertical para redes sociais."),
            new VideoEditorFrameAspectOption(VideoEditorFrameAspect.Square1By1, "1:1 quadrado", "Formato quadrado para redes sociais.")
        ];
        // The output frame aspect defaults to Original, the first entry.
        _selectedFrameAspect = FrameAspectOptions[0];
        // The reaction overlay offers no Original entry, so its default below is the horizontal
        // 16:9 window.
        ReactionFrameAspectOptions =
        [
            new VideoEditorFrameAspectOption(VideoEditorFrameAspect.Wide16By9, "Horizontal", "Janelinha larga, boa para webcam do notebook."),
            new VideoEditorFrameAspectOption(VideoEditorFrameAspect.Vertical9By16, "Vertical", "Janelinha em pé, boa para celular ou câmera vertical."),
            new VideoEditorFrameAspectOption(VideoEditorFrameAspect.Square1By1, "Quadrado", "Janelinha quadrada para rosto ou logo.")
        ];
        _selectedReactionFrameAspect = ReactionFrameAspectOptions[0];
        // Opening a video only requires that no export is running, so it works before any video is
        // loaded. Most other commands also require HasVideo.
        OpenVideoCommand = new RelayCommand(AddVideoFromPicker, () => !IsExporting);
        ChooseOutputCommand = new RelayCommand(ChooseOutput, () => HasVideo && !IsExporting);
        // Playback commands only raise events. With no subscriber, the null-conditional invoke
        // does nothing.
        PlayCommand = new RelayCommand(() => PlayRequested?.Invoke(this, EventArgs.Empty), () => HasVideo);
        PauseCommand = new RelayCommand(() => PauseRequested?.Invoke(this, EventArgs.Empty), () => HasVideo);
        StopCommand = new RelayCommand(() => StopRequested?.Invoke(this, EventArgs.Empty), () => HasVideo);
        // Undo and redo are blocked during an export, as well as when their history is empty.
        UndoCommand = new RelayCommand(Undo, () => CanUndo && !IsExporting);
        RedoCommand = new RelayCommand(Redo, () => CanRedo && !IsExporting);
        OpenClipPanelCommand = new RelayCommand(() => ActiveEditorPanel = "Clipe", () => HasVideo && !IsExporting);
        OpenTextPanelCommand = new RelayCommand(() => PrepareTextPanel(), () => HasVideo && !IsExporting);
        // Unlike most panel commands, the data panel opens during an export because only HasVideo
        // is checked.
        OpenDadosPanelCommand = new RelayCommand(AbrirPainelDados, () => HasVideo);
        InserirDadosPacienteCommand = new RelayCommand(InserirDadosPaciente, () => HasVideo && !IsExporting);
        InserirDadosProfissionalCommand = new RelayCommand(InserirDadosProfissional, () => HasVideo && !IsExporting);
        InserirDadosDataCommand = new RelayCommand(InserirDadosData, () => HasVideo && !IsExporting);
        InserirDadosProcedimentoCommand = new RelayCommand(InserirDadosProcedimento, () => HasVideo && !IsExporting);
        InserirDadosCompletosCommand = new RelayCommand(InserirDadosCompletos, () => HasVideo && !IsExporting);
        InserirCabecalhoDadosCommand = new RelayCommand(InserirCabecalhoDados, () => HasVideo && !IsExporting);
        // Dictation runs asynchronously and is enabled only while not already dictating. Failures
        // are logged under "EditorDictation" instead of going through ShowError like the other
        // async commands.
        DitarNoTextoCommand = new AsyncRelayCommand(DitarNoTextoAsync, () => !IsDictating, excecao => App.LogFailure("EditorDictation", excecao));
        // No CanExecute predicate is passed here, as with the timeline selection commands below.
        SelectPenStrokeCommand = new RelayCommand(SelectPenStrokeFromTimeline);
        // Mirrors the dictation command: it can only run while dictation is in progress.
        CancelarDitadoCommand = new RelayCommand(CancelarDitado, () => IsDictating);
        // Receives the target position as the command parameter and requires a selected text
        // layer.
        AplicarPosicaoDadosCommand = new RelayCommand(posicao => AplicarPosicaoDoDadoSelecionado(posicao), _ => SelectedLayer is not null && !IsExporting);
        OpenFormatPanelCommand = new RelayCommand(() => ActiveEditorPanel = "Formato", () => HasVideo);
        UsarFormatoWideCommand = new RelayCommand(() => DefinirFormato(VideoEditorFrameAspect.Wide16By9), () => HasVideo);
        UsarFormatoVerticalCommand = new RelayCommand(() => DefinirFormato(VideoEditorFrameAspect.Vertical9By16), () => HasVideo);
        UsarFormatoQuadradoCommand = new RelayCommand(() => DefinirFormato(VideoEditorFrameAspect.Square1By1), () => HasVideo);
        UsarFormatoOriginalCommand = new RelayCommand(() => DefinirFormato(VideoEditorFrameAspect.Original), () => HasVideo);
        // Fill and fit-whole operations need a selected clip as well as a loaded video.
        PreencherQuadroCommand = new RelayCommand(PreencherQuadroComOVideo, () => HasVideo && SelectedClip is not null);
        VerVideoInteiroNoQuadroCommand = new RelayCommand(VerVideoInteiroNoQuadro, () => HasVideo && SelectedClip is not null);
        // Clears the original-audio selection before switching to the narration panel. The music
        // panel command below does the same.
        OpenNarrationPanelCommand = new RelayCommand(() => { IsOriginalAudioSelected = false; ActiveEditorPanel = "Narração"; }, () => HasVideo && !IsExporting);
        OpenMusicPanelCommand = new RelayCommand(() => { IsOriginalAudioSelected = false; ActiveEditorPanel = "Música"; }, () => HasVideo && !IsExporting);
        OpenElementsPanelCommand = new RelayCommand(() => ActiveEditorPanel = "Elementos", () => HasVideo && !IsExporting);
        OpenWebcamPanelCommand = new RelayCommand(OpenWebcamPanel, () => HasVideo && !IsExporting);
        OpenWatermarkPanelCommand = new RelayCommand(() => ActiveEditorPanel = "Marca", () => HasVideo && !IsExporting);
        OpenExportPanelCommand = new RelayCommand(() => ActiveEditorPanel = "Exportação", () => HasVideo);
        TimelineSelectToolCommand = new RelayCommand(ActivateTimelineSelection, () => HasVideo && !IsExporting);
        BackToHistoryCommand = new RelayCommand(() => BackToHistoryRequested?.Invoke(this, EventArgs.Empty));
        SelectClipCommand = new RelayCommand(SelectTimelineClipForDrag);
        SelectOriginalAudioClipCommand = new RelayCommand(SelectOriginalAudioClipFromTimeline);
        SelectAudioClipCommand = new RelayCommand(SelectAudioClipFromTimeline);
        SelectTextLayerCommand = new RelayCommand(SelectTextLayerFromTimeline);
        SelectAnnotationCommand = new RelayCommand(SelectAnnotationFromTimeline);
        SelectReactionClipCommand = new RelayCommand(SelectReactionClipFromTimeline);
        SelectWatermarkCommand = new RelayCommand(SelectWatermarkFromTimeline);

        // Split, remove, copy, paste and set start/end delegate their enablement to dedicated
        // predicate methods, since the rule depends on which kind of timeline item is selected.
        SplitClipCommand = new RelayCommand(SplitSelectedTimelineItem, CanSplitSelectedTimelineItem);
        RemoveClipCommand = new RelayCommand(RemoveSelectedTimelineItem, CanRemoveSelectedTimelineItem);
        // Audio split and remove check the lock of the selected clip's own audio track index, not
        // a global audio lock.
        SplitAudioCommand = new RelayCommand(SplitSelectedAudioClip, () => SelectedAudioClip is not null && !IsExporting && !IsAudioTrackLocked(SelectedAudioClip.AudioTrackIndex));
        RemoveAudioCommand = new RelayCommand(RemoveSelectedAudioClip, () => SelectedAudioClip is not null && !IsExporting && !IsAudioTrackLocked(SelectedAudioClip.AudioTrackIndex));
        CopySelectionCommand = new RelayCommand(CopySelectedTimelineItem, CanCopySelectedTimelineItem);
        PasteCommand = new RelayCommand(PasteTimelineItem, CanPasteTimelineItem);
        SetSelectionStartCommand = new RelayCommand(SetSelectedTimelineItemStart, CanSetSelectedTimelineItemStart);
        SetSelectionEndCommand = new RelayCommand(SetSelectedTimelineItemEnd, CanSetSelectedTimelineItemEnd);
        GoToTimelineStartCommand = new RelayCommand(IrParaInicioDaLinha, () => HasVideo && !IsExporting);
        GoToTimelineEndCommand = new RelayCommand(IrParaFimDaLinha, () => HasVideo && !IsExporting);
        // Adding narration or music checks AudioTrackLocked rather than a per-index lock.
        AddNarrationCommand = new RelayCommand(AddNarrationFromPicker, () => HasVideo && !IsExporting && !AudioTrackLocked);
        AddMusicCommand = new RelayCommand(AddMusicFromPicker, () => HasVideo && !IsExporting && !AudioTrackLocked);
        AddLibraryMusicCommand = new RelayCommand(AddLibraryMusic, CanAddLibraryMusic);
        // Refreshing sources is disabled while recording, preparing a preview, showing the camera
        // preview, or already loading. This prevents a refresh from overlapping any capture
        // activity or another refresh.
        RefreshReactionSourcesCommand = new AsyncRelayCommand(RefreshReactionSourcesAsync, () => HasVideo && !IsExporting && !IsRecordingReaction && !IsPreparingReactionPreview && !IsReactionCameraPreviewActive && !IsLoadingReactionSources, ShowError);
        // Recording needs a selected video source and checks the lock of reaction track index 1
        // only.
        StartReactionRecordingCommand = new AsyncRelayCommand(StartReactionRecordingAsync, () => HasVideo && !IsExporting && !IsRecordingReaction && !IsPreparingReactionPreview && SelectedReactionVideoSource is not null && !IsReactionTrackLocked(1), ShowError);
        // Stop is enabled in any of the three capture states, so the same command ends a
        // recording, a preview being prepared, or an active preview.
        StopReactionRecordingCommand = new AsyncRelayCommand(StopReactionRecordingAsync, () => IsRecordingReaction || IsPreparingReactionPreview || IsReactionCameraPreviewActive, ShowError);
        ImproveReactionImageCommand = new AsyncRelayCommand(ImproveReactionImageAsync, () => CanImproveReactionImage, ShowError);
        ResetReactionImageCommand = new AsyncRelayCommand(ResetReactionImageAdjustmentsAsync, () => HasVideo && !IsExporting && !IsRecordingReaction && SelectedReactionVideoSource is not null, ShowError);
        SaveReactionImagePresetCommand = new AsyncRelayCommand(SaveCurrentReactionImagePresetAsync, () => HasVideo && !IsExporting && SelectedReactionVideoSource is not null, ShowError);
        AddWatermarkCommand = new RelayCommand(AddWatermarkFromPicker, () => HasVideo && !IsExporting && !AnnotationTrackLocked);
        AddTextLayerCommand = new RelayCommand(AddTextLayer, () => HasVideo && !IsExporting && !TextTrackLocked);
        DiscardSavedEditCommand = new RelayCommand(DiscardSavedEdit, () => HasVideo && !IsExporting && HasSavedEdit);
        // Each annotation command passes a glyph and a label. Info and Marker below share the "●"
        // glyph and differ only by label.
        AddArrowCommand = new RelayCommand(() => AddAnnotation("➜", "Apontamento"), () => HasVideo && !IsExporting && !AnnotationTrackLocked);
        AddInfoCommand = new RelayCommand(() => AddAnnotation("●", "Informação"), () => HasVideo && !IsExporting && !AnnotationTrackLocked);
        AddBoxCommand = new RelayCommand(() => AddAnnotation("▭", "Destaque"), () => HasVideo && !IsExporting && !AnnotationTrackLocked);
        AddCircleCommand = new RelayCommand(() => AddAnnotation("○", "Círculo"), () => HasVideo && !IsExporting && !AnnotationTrackLocked);
        AddMarkerCommand = new RelayCommand(() => AddAnnotation("●", "Marcador"), () => HasVideo && !IsExporting && !AnnotationTrackLocked);
        AddLineCommand = new RelayCommand(() => AddAnnotation("━", "Linha"), () => HasVideo && !IsExporting && !AnnotationTrackLocked);
        AddPointCommand = new RelayCommand(() => AddAnnotation("•", "Ponto"), () => HasVideo && !IsExporting && !AnnotationTrackLocked);
        AddAngleCommand = new RelayCommand(() => AddAnnotation("∠", "Ângulo"), () => HasVideo && !IsExporting && !AnnotationTrackLocked);
        AddLabelCommand = new RelayCommand(() => AddAnnotation("🏷", "Rótulo"), () => HasVideo && !IsExporting && !AnnotationTrackLocked);
        // Cycling a transition requires a selected clip whose video track is not locked.
        CycleTransitionCommand = new RelayCommand(CycleSelectedClipTransition, () => HasVideo && !IsExporting && SelectedClip is not null && !IsVideoTrackLocked(SelectedClip.VideoTrackIndex));
        RemoveLayerCommand = new RelayCommand(RemoveSelectedTextLayer, () => SelectedLayer is not null && !IsExporting && !IsTextTrackLocked(SelectedLayer.TrackIndex));
        RemoveAnnotationCommand = new RelayCommand(RemoveSelectedAnnotation, () => SelectedAnnotation is not null && !IsExporting && !IsAnnotationTrackLocked(SelectedAnnotation.TrackIndex));
        RemoveReactionCommand = new RelayCommand(RemoveSelectedReactionClip, () => SelectedReactionClip is not null && !IsExporting && !IsReactionTrackLocked(SelectedReactionClip.TrackIndex));
        RemoveWatermarkCommand = new RelayCommand(RemoveSelectedWatermark, () => SelectedWatermark is not null && !IsExporting && !IsWatermarkTrackLocked(SelectedWatermark.TrackIndex));
        // Export is blocked while any reaction capture or preview is active, as well as during
        // another export.
        ExportCommand = new AsyncRelayCommand(ExportAsync, () => HasVideo && !IsExporting && !IsRecordingReaction && !IsPreparingReactionPreview && !IsReactionCameraPreviewActive, ShowError);
        // Cancel needs an existing cancellation source that has not yet been cancelled, so a
        // second cancel press is disabled.
        CancelExportCommand = new RelayCommand(CancelExport, () => IsExporting && _exportCancellation is not null && !_exportCancellation.IsCancellationRequested);
        // File.Exists returns false for an empty or nonexistent path, so this stays disabled until
        // the output file is actually on disk.
        OpenOutputFolderCommand = new RelayCommand(OpenOutputFolder, () => File.Exists(OutputPath));
        // The three dock commands have no predicate.
        DockFocusedToolLeftCommand = new RelayCommand(() => SetFocusedToolDock(VideoEditorFocusedToolDock.Left));
        DockFocusedToolTopCommand = new RelayCommand(() => SetFocusedToolDock(VideoEditorFocusedToolDock.Top));
        DockFocusedToolRightCommand = new RelayCommand(() => SetFocusedToolDock(VideoEditorFocusedToolDock.Right));
    }

    /// <summary>
    /// Collections bound to the timeline and panels. They are get-only, so the view always observes
    /// the same instances, and ObservableCollection raises a change notification for each add or
    /// remove.
    /// </summary>
    public ObservableCollection<VideoEditorClipUiModel> VideoClips { get; } = [];
    public ObservableCollection<VideoEditorReactionClipUiModel> ReactionClips { get; } = [];
    public ObservableCollection<VideoEditorWatermarkUiModel> WatermarkLayers { get; } = [];
    public VideoEditorLiveReactionPreviewUiModel LiveReactionPreview { get; } = new();
    public ObservableCollection<VideoEditorLiveSourceOption> ReactionVideoSources { get; } = [];
    public ObservableCollection<VideoEditorLiveSourceOption> ReactionAudioSources { get; } = [];
    public ObservableCollection<VideoEditorAudioClipUiModel> AudioClips { get; } = [];
    public ObservableCollection<VideoEditorLayerUiModel> TextLayers { get; } = [];
    public ObservableCollection<VideoEditorAnnotationUiModel> AnnotationLayers { get; } = [];
    public ObservableCollection<VideoEditorPenStrokeUiModel> PenStrokes { get; } = [];
    public ObservableCollection<VideoEditorTimelineTick> TimelineTicks { get; } = [];
    public ObservableCollection<VideoEditorTimelineTrackUiModel> TimelineTracks { get; } = [];
    /// <summary>
    /// The music category filter starts on the all-styles entry.
    /// </summary>
    private string _selectedMusicCategory = "Todos os estilos";
    public IReadOnlyList<string> TextColorOptions { get; } = ["Branco", "Amarelo", "Vermelho", "Verde", "Azul", "Ciano", "Preto"];
    /// <summary>
    /// Starts at the minimum timeline width and can only be changed from inside the class.
    /// </summary>
    public double TimelineContentWidth { get; private set; } = TimelineMinimumWidth;
    /// <summary>
    /// The default pen color is the first entry in PenColorOptions, written as #AARRGGBB with full
    /// opacity.
    /// </summary>
    private string _selectedPenColor = "#FFFF3B30";
    /// <summary>
    /// Pen strokes default to a thickness of 5 and a duration of 4 seconds.
    /// </summary>
    private double _penThickness = 5d;
    private double _penDurationSeconds = 4d;
    /// <summary>
    /// Six ARGB colors, each fully opaque (alpha FF).
    /// </summary>
    public IReadOnlyList<string> PenColorOptions { get; } = ["#FFFF3B30", "#FFFFC107", "#FF34C759", "#FF0A84FF", "#FFFFFFFF", "#FF111111"];
    /// <summary>
    /// Speech transcription service used by the narration/subtitle features, with progress text
    /// held below.
    /// </summary>
    private readonly WhisperNarrationTranscriptionService _narrationTranscription = new();
    private string _subtitleProgressText = string.Empty;
    /// <summary>
    /// Each preset carries a key, a label, a description, a frame aspect and a hyphen-prefixed
    /// suffix. Only "social" uses the vertical 9:16 aspect; the other four keep the original.
    /// </summary>
    public IReadOnlyList<VideoEditorExportPreset> ExportPresets { get; } =
    [
        new VideoEditorExportPreset("prontuario", "Prontuário", "Vídeo completo, no formato original, para guardar no prontuário.", VideoEditorFrameAspect.Original, "-prontuario"),
        new VideoEditorExportPreset("aula", "Aula / congresso", "Formato original com boa qualidade para apresentar em tela grande.", VideoEditorFrameAspect.Original, "-aula"),
        new VideoEditorExportPreset("social", "Instagram / Shorts (9:16)", "Recorte vertical para redes sociais e celular.", VideoEditorFrameAspect.Vertical9By16, "-social"),
        new VideoEditorExportPreset("whatsapp", "WhatsApp", "Arquivo menor, ideal para enviar para colegas e pacientes.", VideoEditorFrameAspect.Original, "-whatsapp"),
        new VideoEditorExportPreset("arquivo", "Arquivo do serviço", "Mesmo formato da gravação, para arquivo permanente.", VideoEditorFrameAspect.Original, "-arquivo")
    ];
    /// <summary>
    /// Widths in pixels for each export size. The "original" entry uses 0 and is described as
    /// keeping the recorded size; it is the default chosen in the constructor.
    /// </summary>
    public IReadOnlyList<VideoEditorExportResolutionOption> ExportResolutions { get; } =
    [
        new VideoEditorExportResolutionOption("original", "Tamanho original do vídeo (melhor imagem)", "Mantém o tamanho original do vídeo gravado, sem reduzir nada.", 0),
        new VideoEditorExportResolutionOption("fullhd", "Full HD (1920)", "Imagem cheia para tela grande; reduz o arquivo quando a origem e maior.", 1920),
        new VideoEditorExportResolutionOption("hd", "HD (1280)", "Arquivo bem menor, bom para assistir no computador e compartilhar.", 1280),
        new VideoEditorExportResolutionOption("menor", "Menor (854) para WhatsApp", "O menor arquivo, ideal para enviar pelo WhatsApp.", 854)
    ];
    /// <summary>
    /// Dead-time suggestions start empty, with the index at -1, before the first element of the
    /// empty list.
    /// </summary>
    private IReadOnlyList<DeadTimeSuggestion> _deadTimeSuggestions = Array.Empty<DeadTimeSuggestion>();
    private int _deadTimeSuggestionIndex = -1;
    /// <summary>
    /// Cancellation sources for pen stroke tracking runs, one per run kept in this list.
    /// </summary>
    private readonly List<CancellationTokenSource> _penStrokeTrackingSources = [];
    /// <summary>
    /// Waveform state is stored separately for video clips and for audio clips, each keyed by its
    /// clip model.
    /// </summary>
    private readonly Dictionary<VideoEditorClipUiModel, WaveformState> _clipWaveformStates = [];
    private readonly Dictionary<VideoEditorAudioClipUiModel, WaveformState> _audioWaveformStates = [];
    private string _nomeDoProfissional = string.Empty;
    /// <summary>
    /// The professional registration type defaults to "CRM".
    /// </summary>
    private string _tipoDeRegistroProfissional = "CRM";
    private readonly MicrophoneDictationService _ditado = new();
    private string _dictationStatusText = "Dite o texto do vídeo: clique em Ditar e fale.";
    private string _dictationMicrophoneName = string.Empty;
    /// <summary>
    /// Default dictation length in seconds.
    /// </summary>
    private int _dictationSeconds = 8;
    private string _patientAge = string.Empty;
    private string _patientSex = string.Empty;
    /// <summary>
    /// Store for the editor's project data, created with the view model.
    /// </summary>
    private readonly VideoEditorProjectStore _projectStore = new();
}
