/*
 * Holds the video editor view model's injected services, the UI thread's dispatcher, fixed
 * timeline and editing constants, and the mutable state shared by the rest of the partial class.
 * That state covers the loaded procedure and source video, current selections, reaction capture
 * and preview, export progress, track locks, preview geometry and autosave. The members defined
 * here are an audio selection flag that also refreshes the editor panel title, a hook that takes
 * an undo snapshot before a volume edit, and the timeline's pixels-per-second scale derived from
 * the zoom percent.
 */
using System;

namespace OblaVo.Desktop.ViewModels;

public sealed partial class VideoEditorViewModel : PageViewModel
{
    /// <summary>
    /// Readonly service references, assigned once per instance and shared by every part of this
    /// partial class.
    /// </summary>
    private readonly OblaVo.Desktop.Services.IFilePickerService _filePickerService;
    private readonly OblaVo.Desktop.Services.IVideoEditorExportService _exportService;
    private readonly OblaVo.Desktop.Services.IUserDialogService _dialogService;
    private readonly OblaVo.Desktop.Services.IVideoEditorCatalogService _catalogService;
    private readonly OblaVo.Desktop.Services.IMediaPresentationService _mediaPresentationService;
    private readonly OblaVo.Desktop.Services.IVideoFrameStripService _frameStripService;
    private readonly OblaVo.Desktop.Services.IVideoEditorLiveReactionService _liveReactionService;
    private readonly OblaVo.Desktop.Services.ISettingsUiService _settingsService;
    /// <summary>
    /// WPF dispatcher kept so work started off the UI thread can be handed back to the thread that
    /// owns the bound properties.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _dispatcher;

    /// <summary>
    /// Pixels drawn per second of media at 100% zoom. TimelinePixelsPerSecond multiplies this by
    /// the zoom percent divided by 100, so 100% gives 18 px per second.
    /// </summary>
    private const double TimelineBasePixelsPerSecond = 18d;
    /// <summary>
    /// Zoom bounds in percent. At these bounds the scale runs from 18 × 1 / 100 = 0.18 px per
    /// second up to 18 × 400 / 100 = 72 px per second.
    /// </summary>
    private const double TimelineMinimumZoomPercent = 1d;
    private const double TimelineMaximumZoomPercent = 400d;
    private const double TimelineMinimumWidth = 980d;
    private const double TimelineLabelWidth = 150d;
    private const int MinimumVideoTrackCount = 1;
    private const double TimelineRulerHeight = 30d;
    private const double TimelineVideoTrackHeight = 34d;
    private const double TimelineAudioTrackHeight = 34d;
    private const double TimelineOverlayTrackHeight = 34d;
    private const double TimelineTransitionTrackHeight = 34d;
    private const double TimelineClipTopMargin = 3d;
    private const double TransitionPreviewSeconds = 1d;
    private const int UndoCapacity = 80;
    private const double ResistenciaTrocaDeTrilha = 0.50;
    private const double TimelineSnapPixels = 11d;
    private const double SelectedClipEndToleranceSeconds = 0.05d;
    private const double TimelineFrameCellWidth = 96d;
    private const int MaximumTimelineFramesPerClip = 8;
    private const int TimelineFramesDebounceMilliseconds = 250;
    /// <summary>
    /// Taken as a compile-time constant from the FFmpeg export service's ProgressPrefix, so this
    /// class and the export service use the same text and cannot drift apart.
    /// </summary>
    internal const string ExportProgressPrefix = Services.FfmpegVideoEditorExportService.ProgressPrefix;

    private VideoEditorClipboardItem? _clipboardItem;
    private Uri? _sourceVideoUri;
    private OblaVo.Desktop.Models.VideoEditorClipUiModel? _selectedClip;
    private OblaVo.Desktop.Models.VideoEditorLayerUiModel? _selectedLayer;
    private OblaVo.Desktop.Models.VideoEditorAnnotationUiModel? _selectedAnnotation;
    private OblaVo.Desktop.Models.VideoEditorAudioClipUiModel? _selectedAudioClip;
    private OblaVo.Desktop.Models.VideoEditorReactionClipUiModel? _selectedReactionClip;
    private OblaVo.Desktop.Models.VideoEditorWatermarkUiModel? _selectedWatermark;
    private OblaVo.Desktop.Services.VideoEditorLiveSourceOption? _selectedReactionVideoSource;
    private OblaVo.Desktop.Services.VideoEditorLiveSourceOption? _selectedReactionAudioSource;
    private OblaVo.Desktop.Services.VideoEditorLiveReactionPreviewSession? _activeReactionPreviewSession;
    private OblaVo.Desktop.Services.VideoEditorLiveReactionSession? _activeReactionRecordingSession;
    private PendingReactionPreviewFrame? _latestReactionPreviewFrame;
    /// <summary>
    /// Cancellation source for the export in progress; null when no export has been started.
    /// </summary>
    private System.Threading.CancellationTokenSource? _exportCancellation;
    private object? _selectedTimelineItem;
    private OblaVo.Desktop.Models.VideoEditorEncoderOption? _selectedEncoder;
    private OblaVo.Desktop.Models.VideoEditorFrameAspectOption? _selectedFrameAspect;
    private OblaVo.Desktop.Models.VideoEditorFrameAspectOption? _selectedReactionFrameAspect;
    private OblaVo.Desktop.Models.VideoEditorTextStyleOption? _selectedTextStyle;
    private bool _isExporting;
    private bool _restoringSnapshot;
    private bool _syncingSelectedTextStyle;
    private double _exportProgressPercent;
    private bool _hasExportProgress;
    private bool _isLoadingReactionSources;
    private bool _isPreparingReactionPreview;
    private bool _isRecordingReaction;
    private int _reactionPreviewDispatchPending;
    private System.Windows.Media.ImageSource? _liveReactionPreviewFrame;
    private bool _reactionCameraAutoEnhancementEnabled;
    private bool _reactionCameraEnhancementPreferenceDecided;
    private bool _reactionEnhancementPreferencesLoaded;
    private OblaVo.Desktop.Models.VideoEditorCameraEnhancementSettings? _activeReactionEnhancement;

    private System.Threading.CancellationTokenSource? _reactionImagePreviewRefreshDebounce;
    private bool _isSyncingReactionImageAdjustments;
    private bool _isComparingReactionImageWithoutFilters;
    private double _reactionImageBrightness;
    private double _reactionImageSharpness;
    private double _activeReactionRecordingStartSeconds;

    private bool _videoTrackLocked;
    private bool _audioTrackLocked;
    private bool _textTrackLocked;
    private bool _annotationTrackLocked;
    private int _dragCreatedTrackIndex;
    private double _timelinePlayheadSeconds;
    private double? _tempoDeVao;
    private double _playbackPositionSeconds;
    private double _durationSeconds;
    private long? _procedureId;
    private bool _isDemoProcedure;
    private OblaVo.Capture.Contracts.CaptureMediaMetadata? _procedureMetadata;
    private double _previewViewportWidth;
    private double _previewViewportHeight;
    private double _previewVideoWidth;
    private double _previewVideoHeight;
    private double _previewContentLeft;
    private double _previewContentTop;
    private double _previewScreenScale;
    private bool _isTransitionPreviewVisible;
    private double _transitionPreviewOpacity;
    private double _timelineViewportContentWidth;
    private OblaVo.Desktop.Models.VideoEditorMusicTrack? _selectedMusicTrack;
    private bool _isOriginalAudioSelected;

    /// <summary>
    /// The setter is private, so only this class can change the flag.
    /// </summary>
    public bool IsOriginalAudioSelected
    {
        get => _isOriginalAudioSelected;
        private set
        {
            // SetProperty returns true only when the stored value actually changes. In that case
            // the panel title is also announced, because ActiveEditorPanelTitle depends on this
            // flag. Assigning the same value raises neither notification.
            if (SetProperty(ref _isOriginalAudioSelected, value))
            {
                OnPropertyChanged(nameof(ActiveEditorPanelTitle));
            }
        }
    }

    /// <summary>
    /// Records the editor state before an audio volume change so the change can be undone. It does
    /// nothing while an export runs or when no video is loaded, so no snapshot is taken in those
    /// cases.
    /// </summary>
    public void BeginAudioVolumeEdit()
    {
        if (IsExporting is false && HasVideo)
        {
            SaveUndoSnapshot();
        }
    }

    private bool _isPenMode;
    private OblaVo.Desktop.Models.VideoEditorPenStrokeUiModel? _selectedPenStroke;
    private bool _isGeneratingSubtitles;
    private OblaVo.Desktop.Models.VideoEditorExportResolutionOption? _selectedExportResolution;
    private bool _isFindingDeadTime;
    private bool _isDeadTimeReviewActive;
    private bool _isPreparingReady;
    private const double MinimoDeTrecho = 0.20d;
    private bool _nomeDoProfissionalCarregado;
    private bool _isDictating;
    private System.Threading.CancellationTokenSource? _dictationCancellation;
    private DateTimeOffset? _procedureDate;
    private string? _savedEditPath;
    private bool _hasRestoredSavedEdit;
    private bool _demoProjectAppliedToCurrentProcedure;
    private OblaVo.Desktop.Models.ProcedureDetailsUiModel? _lastLoadedDetails;
    private System.Collections.Generic.IReadOnlyList<OblaVo.Desktop.Models.MediaAssetUiModel>? _lastLoadedVideos;
    private string? _lastLoadedProcedureFolder;
    private System.Windows.Threading.DispatcherTimer? _projectAutosaveTimer;

    /// <summary>
    /// Derived scale used to map timeline seconds to pixels: base 18 × TimelineZoomPercent / 100.
    /// For example, 50% zoom gives 9 px per second, and 200% gives 36. Math.Max keeps the result at
    /// 0.01 or above, so a zero or negative zoom cannot produce a zero or negative scale.
    /// </summary>
    private double TimelinePixelsPerSecond =>
        Math.Max(0.01d, TimelineBasePixelsPerSecond * TimelineZoomPercent / 100d);
}
