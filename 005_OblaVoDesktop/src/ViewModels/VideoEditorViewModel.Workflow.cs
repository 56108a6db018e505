/*
 * Keeps the editor's user-facing state and command surface: the built-in music library filter and
 * selection, the text style picker, the active tool panel, the draggable floating tool panel,
 * timeline zoom, export progress, and webcam commentary capture with its image adjustments. Most
 * setters first normalize their input by clamping, falling back to a default or rejecting unknown
 * values, and then raise change notifications for the computed properties and commands that depend
 * on them. Many read-only flags are derived from the ActiveEditorPanel string key or from the
 * reaction recording flags, so any new dependent must also be notified from those setters. Some
 * setters start async work without awaiting it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Threading;
using OblaVo.Desktop.Infrastructure;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;

namespace OblaVo.Desktop.ViewModels;

public sealed partial class VideoEditorViewModel
{
    public event EventHandler? PlayRequested;
    public event EventHandler? PauseRequested;
    public event EventHandler? StopRequested;
    public event EventHandler? BackToHistoryRequested;

    // ==========================================================
    // BIBLIOTECA MUSICAL EMBUTIDA NO SOFTWARE
    // ==========================================================

    public IReadOnlyList<VideoEditorMusicTrack> MusicLibraryTracks { get; }

    public string MusicLibraryCredits { get; }

    public IReadOnlyList<string> MusicLibraryCategories =>
        new[] { "Todos os estilos" }
            .Concat(MusicLibraryTracks.Select(track => track.Category).Distinct())
            .ToArray();

    /// <summary>
    /// A new array on every read. The sentinel category keeps every track; any other category keeps
    /// only exact matches.
    /// </summary>
    public IReadOnlyList<VideoEditorMusicTrack> FilteredMusicLibraryTracks =>
        MusicLibraryTracks
            .Where(track => SelectedMusicCategory == "Todos os estilos" ||
                            track.Category == SelectedMusicCategory)
            .ToArray();

    /// <summary>
    /// Only values in MusicLibraryCategories are accepted, so null or unknown names are ignored
    /// silently.
    /// </summary>
    public string SelectedMusicCategory
    {
        get => _selectedMusicCategory;
        set
        {
            // The Contains check runs first, so a rejected value neither changes the field nor
            // raises any notification.
            if (!MusicLibraryCategories.Contains(value) ||
                !SetProperty(ref _selectedMusicCategory, value, nameof(SelectedMusicCategory)))
                return;

            // FilteredMusicLibraryTracks is computed, so the view only re-reads it when this
            // notification is raised.
            OnPropertyChanged(nameof(FilteredMusicLibraryTracks));

            // Evita ficar com uma trilha de outro estilo selecionada e pronta para adicionar.
            SelectedMusicTrack = FilteredMusicLibraryTracks.FirstOrDefault();
        }
    }

    /// <summary>
    /// The selection is restricted to tracks in MusicLibraryTracks. Any other value, including
    /// null, is stored as null.
    /// </summary>
    public VideoEditorMusicTrack? SelectedMusicTrack
    {
        get => _selectedMusicTrack;
        set
        {
            // Contains uses the track's own equality, so a track object built outside the library
            // is kept only if it compares equal to a library entry.
            VideoEditorMusicTrack? normalized = value is not null &&
                                                MusicLibraryTracks.Contains(value)
                ? value
                : null;
            // When the normalized value does not change, the status message and the command are
            // not touched.
            if (!SetProperty(ref _selectedMusicTrack, normalized, nameof(SelectedMusicTrack))) return;
            // Three outcomes: no track gives a prompt to choose one, an available track gives an
            // empty status, and a track the catalog reports as unavailable gives a reinstall hint.
            MusicLibraryStatus = normalized is null
                ? "Escolha uma trilha para ouvir ou adicionar ao vídeo."
                : VideoEditorMusicCatalog.IsTrackAvailable(normalized)
                    ? string.Empty
                    : "Esta trilha não está disponível nesta instalação. Reinstale ou atualize o OblaVo para recuperá-la.";
            // Re-queries whether the add command can run now that the selection has changed.
            AddLibraryMusicCommand.NotifyCanExecuteChanged();
        }
    }

    public string MusicLibraryStatus
    {
        get => _musicLibraryStatus;
        private set => SetProperty(ref _musicLibraryStatus, value, nameof(MusicLibraryStatus));
    }

    public IReadOnlyList<VideoEditorEncoderOption> EncoderOptions { get; }

    public IReadOnlyList<VideoEditorTransitionOption> TransitionOptions { get; }

    public IReadOnlyList<VideoEditorFrameAspectOption> FrameAspectOptions { get; }

    public IReadOnlyList<VideoEditorFrameAspectOption> ReactionFrameAspectOptions { get; }

    public IReadOnlyList<VideoEditorTextStyleOption> TextStyleOptions { get; }

    /// <summary>
    /// Null or unknown options fall back to TextStyleOptions[0], so that list must not be empty.
    /// </summary>
    public VideoEditorTextStyleOption SelectedTextStyle
    {
        get => _selectedTextStyle;
        set
        {
            VideoEditorTextStyleOption normalized = value is not null && TextStyleOptions.Contains(value)
                ? value
                : TextStyleOptions[0];

            if (!SetProperty(ref _selectedTextStyle, normalized, nameof(SelectedTextStyle)))
                return;

            // ApplyTextStyle runs only for options whose AppliesStyle is true, and only while
            // _syncingSelectedTextStyle is false. With the flag set, the picker can be updated to
            // match existing content without writing the style back.
            if (!_syncingSelectedTextStyle && normalized.AppliesStyle)
            {
                ApplyTextStyle(normalized);
            }
        }
    }

    public RelayCommand OpenVideoCommand { get; }

    public RelayCommand ChooseOutputCommand { get; }

    public RelayCommand PlayCommand { get; }

    public RelayCommand PauseCommand { get; }

    public RelayCommand StopCommand { get; }

    public RelayCommand UndoCommand { get; }

    public RelayCommand RedoCommand { get; }

    public RelayCommand OpenClipPanelCommand { get; }

    public RelayCommand OpenTextPanelCommand { get; }

    public RelayCommand OpenDadosPanelCommand { get; }

    public RelayCommand InserirDadosPacienteCommand { get; }

    public RelayCommand InserirDadosProfissionalCommand { get; }

    public RelayCommand InserirDadosDataCommand { get; }

    public RelayCommand InserirDadosProcedimentoCommand { get; }

    public RelayCommand InserirDadosCompletosCommand { get; }

    public RelayCommand InserirCabecalhoDadosCommand { get; }

    public RelayCommand AplicarPosicaoDadosCommand { get; }

    public AsyncRelayCommand DitarNoTextoCommand { get; }

    public RelayCommand CancelarDitadoCommand { get; }

    public RelayCommand SelectPenStrokeCommand { get; }

    public RelayCommand OpenFormatPanelCommand { get; }

    public RelayCommand UsarFormatoWideCommand { get; }

    public RelayCommand UsarFormatoVerticalCommand { get; }

    public RelayCommand UsarFormatoQuadradoCommand { get; }

    public RelayCommand UsarFormatoOriginalCommand { get; }

    public RelayCommand PreencherQuadroCommand { get; }

    public RelayCommand VerVideoInteiroNoQuadroCommand { get; }

    public RelayCommand OpenNarrationPanelCommand { get; }

    public RelayCommand OpenMusicPanelCommand { get; }

    public RelayCommand OpenElementsPanelCommand { get; }

    public RelayCommand OpenWebcamPanelCommand { get; }

    public RelayCommand OpenWatermarkPanelCommand { get; }

    public RelayCommand OpenExportPanelCommand { get; }

    public RelayCommand TimelineSelectToolCommand { get; }

    public RelayCommand BackToHistoryCommand { get; }

    public RelayCommand SelectClipCommand { get; }

    public RelayCommand SelectOriginalAudioClipCommand { get; }

    public RelayCommand SelectAudioClipCommand { get; }

    public RelayCommand SelectTextLayerCommand { get; }

    public RelayCommand SelectAnnotationCommand { get; }

    public RelayCommand SelectReactionClipCommand { get; }

    public RelayCommand SelectWatermarkCommand { get; }

    public RelayCommand SplitClipCommand { get; }

    public RelayCommand RemoveClipCommand { get; }

    public RelayCommand SplitAudioCommand { get; }

    public RelayCommand RemoveAudioCommand { get; }

    public RelayCommand CopySelectionCommand { get; }

    public RelayCommand PasteCommand { get; }

    public RelayCommand SetSelectionStartCommand { get; }

    public RelayCommand SetSelectionEndCommand { get; }

    public RelayCommand GoToTimelineStartCommand { get; }

    public RelayCommand GoToTimelineEndCommand { get; }

    public RelayCommand AddNarrationCommand { get; }

    public RelayCommand AddMusicCommand { get; }

    public RelayCommand AddLibraryMusicCommand { get; }

    public AsyncRelayCommand RefreshReactionSourcesCommand { get; }

    public AsyncRelayCommand StartReactionRecordingCommand { get; }

    public AsyncRelayCommand StopReactionRecordingCommand { get; }

    public AsyncRelayCommand ImproveReactionImageCommand { get; }

    public AsyncRelayCommand ResetReactionImageCommand { get; }

    public AsyncRelayCommand SaveReactionImagePresetCommand { get; }

    public RelayCommand AddWatermarkCommand { get; }

    public RelayCommand AddTextLayerCommand { get; }

    public RelayCommand DiscardSavedEditCommand { get; }

    public RelayCommand AddArrowCommand { get; }

    public RelayCommand AddInfoCommand { get; }

    public RelayCommand AddBoxCommand { get; }

    public RelayCommand AddCircleCommand { get; }

    public RelayCommand AddMarkerCommand { get; }

    public RelayCommand AddLineCommand { get; }

    public RelayCommand AddPointCommand { get; }

    public RelayCommand AddAngleCommand { get; }

    public RelayCommand AddLabelCommand { get; }

    public RelayCommand CycleTransitionCommand { get; }

    public RelayCommand RemoveLayerCommand { get; }

    public RelayCommand RemoveAnnotationCommand { get; }

    public RelayCommand RemoveReactionCommand { get; }

    public RelayCommand RemoveWatermarkCommand { get; }

    public AsyncRelayCommand ExportCommand { get; }

    public RelayCommand CancelExportCommand { get; }

    public RelayCommand OpenOutputFolderCommand { get; }

    // Comandos que encaixam o painel flutuante da ferramenta da webcam à esquerda, no topo ou à direita.
    public RelayCommand DockFocusedToolLeftCommand { get; }

    public RelayCommand DockFocusedToolTopCommand { get; }

    public RelayCommand DockFocusedToolRightCommand { get; }

    /// <summary>
    /// Fixed width that MoveFloatingToolPanel subtracts when it computes the rightmost position
    /// allowed.
    /// </summary>
    public double FloatingToolPanelWidth => 380;

    public double FloatingToolPanelLeft
    {
        get => _floatingToolPanelLeft;
        // Negative positions are stored as 0, so the panel's top-left corner never leaves the
        // container.
        private set => SetProperty(ref _floatingToolPanelLeft, Math.Max(0, value), nameof(FloatingToolPanelLeft));
    }

    public double FloatingToolPanelTop
    {
        get => _floatingToolPanelTop;
        private set => SetProperty(ref _floatingToolPanelTop, Math.Max(0, value), nameof(FloatingToolPanelTop));
    }

    /// <summary>
    /// The floating panel is shown exactly when a video is loaded.
    /// </summary>
    public bool IsFloatingToolPanelVisible => HasVideo;

    /// <summary>
    /// Both flags are read directly from the snapshot stacks, so they are accurate only when read
    /// again after a push or pop.
    /// </summary>
    public bool CanUndo => _undoSnapshots.Count > 0;

    public bool CanRedo => _redoSnapshots.Count > 0;

    public double TimelineZoomPercent
    {
        get => _timelineZoomPercent;
        set
        {
            // NaN and infinities reset the zoom to 100; finite values are rounded to whole
            // percents and kept between TimelineMinimumZoomPercent and TimelineMaximumZoomPercent,
            // e.g. 250.6 becomes 251 if the maximum allows it.
            double normalizedValue = double.IsFinite(value)
                ? Math.Clamp(Math.Round(value), TimelineMinimumZoomPercent, TimelineMaximumZoomPercent)
                : 100;

            if (!SetProperty(ref _timelineZoomPercent, normalizedValue, nameof(TimelineZoomPercent)))
                return;

            // The timeline is re-laid out before the zoom label is notified, and only when the
            // rounded and clamped value actually changed.
            RefreshTimelineLayout();
            OnPropertyChanged(nameof(TimelineZoomText));
        }
    }

    /// <summary>
    /// Whole-number percent with invariant culture. For example, 150 displays as "150%".
    /// </summary>
    public string TimelineZoomText => TimelineZoomPercent.ToString("0", CultureInfo.InvariantCulture) + "%";

    public double ExportProgressPercent
    {
        get => _exportProgressPercent;
        // Out-of-range progress is pinned, so 120 is stored as 100 and -5 as 0.
        private set => SetProperty(ref _exportProgressPercent, Math.Clamp(value, 0, 100), nameof(ExportProgressPercent));
    }

    public string ExportProgressText
    {
        get => _exportProgressText;
        // Blank or null text is replaced by the empty-queue message, so the label is never empty.
        private set => SetProperty(
            ref _exportProgressText,
            string.IsNullOrWhiteSpace(value) ? "Fila de exportação vazia." : value,
            nameof(ExportProgressText));
    }

    public bool HasExportProgress
    {
        get => _hasExportProgress;
        private set => SetProperty(ref _hasExportProgress, value, nameof(HasExportProgress));
    }

    /// <summary>
    /// String key that picks the visible tool panel. Every Is…PanelActive flag and the panel title
    /// compare against these exact keys.
    /// </summary>
    public string ActiveEditorPanel
    {
        get => _activeEditorPanel;
        private set
        {
            // A blank key falls back to "Clipe". Dependent flags are notified only when the stored
            // key actually changes.
            if (SetProperty(ref _activeEditorPanel, string.IsNullOrWhiteSpace(value) ? "Clipe" : value, nameof(ActiveEditorPanel)))
            {
                OnPropertyChanged(nameof(ActiveEditorPanelTitle));
                OnPropertyChanged(nameof(IsClipPanelActive));
                OnPropertyChanged(nameof(IsTextPanelActive));
                OnPropertyChanged(nameof(IsDadosPanelActive));
                OnPropertyChanged(nameof(IsNarrationPanelActive));
                OnPropertyChanged(nameof(IsMusicPanelActive));
                OnPropertyChanged(nameof(IsElementsPanelActive));
                OnPropertyChanged(nameof(IsWebcamPanelActive));
                OnPropertyChanged(nameof(IsWatermarkPanelActive));
                OnPropertyChanged(nameof(IsExportPanelActive));
                OnPropertyChanged(nameof(IsFormatPanelActive));
                // The webcam dock flags depend on the active panel, so they are refreshed together
                // with the panel flags.
                NotifyFocusedToolDockChanged();

                // O desenho livre só fica ativo no painel de elementos;
                // ao mudar para outra ferramenta, ele é desligado.
                if (IsPenMode && !IsElementsPanelActive)
                {
                    IsPenMode = false;
                }

                // The timeline is re-laid out last, after pen mode has been settled. This step
                // runs only on a real change of panel.
                RefreshTimelineLayout();
            }
        }
    }

    /// <summary>
    /// The first arm takes priority: with original audio selected, the music and narration panels
    /// both show the original-sound title. "Fonte" and "Comentário" share a title, and any unlisted
    /// key is shown as-is.
    /// </summary>
    public string ActiveEditorPanelTitle => ActiveEditorPanel switch
    {
        _ when IsOriginalAudioSelected && (IsMusicPanelActive || IsNarrationPanelActive) => "Som original do vídeo",
        "Clipe" => "Vídeo selecionado",
        "Texto" => "Texto no vídeo",
        "Dados" => "Dados do procedimento",
        "Elementos" => "Setas e marcações",
        "Narração" => "Voz gravada",
        "Música" => "Trilha sonora",
        "Fonte" or "Comentário" => "Comentário do médico com câmera",
        "Marca" => "Logo / marca d'água",
        "Formato" => "Formato do vídeo",
        "Exportação" => "Exportar vídeo",
        _ => ActiveEditorPanel
    };

    public bool IsClipPanelActive => ActiveEditorPanel == "Clipe";

    public bool IsTextPanelActive => ActiveEditorPanel == "Texto";

    public bool IsDadosPanelActive => ActiveEditorPanel == "Dados";

    public bool IsFormatPanelActive => ActiveEditorPanel == "Formato";

    public bool IsFormatoOriginal => SelectedFrameAspect.Aspect == VideoEditorFrameAspect.Original;

    public bool IsFormatoHorizontal => SelectedFrameAspect.Aspect == VideoEditorFrameAspect.Wide16By9;

    public bool IsFormatoVertical => SelectedFrameAspect.Aspect == VideoEditorFrameAspect.Vertical9By16;

    public bool IsFormatoQuadrado => SelectedFrameAspect.Aspect == VideoEditorFrameAspect.Square1By1;

    public string FormatoResumoText => $"Formato escolhido: {SelectedFrameAspect.Name} — {SelectedFrameAspect.Description}";

    public bool IsNarrationPanelActive => ActiveEditorPanel == "Narração";

    public bool IsMusicPanelActive => ActiveEditorPanel == "Música";

    public bool IsElementsPanelActive => ActiveEditorPanel == "Elementos";

    /// <summary>
    /// Two keys open the same webcam panel, so both count as active.
    /// </summary>
    public bool IsWebcamPanelActive => ActiveEditorPanel is "Comentário" or "Fonte";

    public bool IsWatermarkPanelActive => ActiveEditorPanel == "Marca";

    public bool IsExportPanelActive => ActiveEditorPanel == "Exportação";

    /// <summary>
    /// Requires at least one clip that shows original audio on the timeline, and is true only in
    /// the narration or music panel.
    /// </summary>
    public bool IsOriginalAudioTrackVisible =>
        VideoClips.Any(clip => clip.IsOriginalAudioTimelineVisible)
        && (IsNarrationPanelActive || IsMusicPanelActive);

    /// <summary>
    /// The three dock flags are all false outside the webcam panel, whatever _focusedToolDock
    /// holds, so at most one of them is true at a time.
    /// </summary>
    public bool IsCameraToolPanelDockedLeft =>
        IsWebcamPanelActive && _focusedToolDock == VideoEditorFocusedToolDock.Left;

    public bool IsCameraToolPanelDockedTop =>
        IsWebcamPanelActive && _focusedToolDock == VideoEditorFocusedToolDock.Top;

    public bool IsCameraToolPanelDockedRight =>
        IsWebcamPanelActive && _focusedToolDock == VideoEditorFocusedToolDock.Right;

    /// <summary>
    /// Applies a drag delta and keeps the panel inside the available area. With an area of 1000 by
    /// 600, left is limited to 1000 - 380 - 8 = 612 and top to 600 - 96 = 504.
    /// </summary>
    public void MoveFloatingToolPanel(
        double horizontalChange,
        double verticalChange,
        double availableWidth,
        double availableHeight)
    {
        // A non-positive size means the area is unknown, so fixed limits of 1800 and 1200 are
        // used. Math.Max keeps each maximum at 0 or above, which Math.Clamp needs to avoid
        // throwing.
        double maximumLeft = availableWidth > 0
            ? Math.Max(0, availableWidth - FloatingToolPanelWidth - 8)
            : 1800;
        double maximumTop = availableHeight > 0
            ? Math.Max(0, availableHeight - 96)
            : 1200;

        // Each new position is the current position plus the delta, clamped between 0 and the
        // maximum. A large drag therefore stops at the edge instead of overshooting.
        FloatingToolPanelLeft = Math.Clamp(
            FloatingToolPanelLeft + horizontalChange,
            0,
            maximumLeft);
        FloatingToolPanelTop = Math.Clamp(
            FloatingToolPanelTop + verticalChange,
            0,
            maximumTop);
    }

    /// <summary>
    /// A change of camera source re-evaluates the four camera commands and then loads any saved
    /// enhancement for the new source.
    /// </summary>
    public VideoEditorLiveSourceOption? SelectedReactionVideoSource
    {
        get => _selectedReactionVideoSource;
        set
        {
            if (SetProperty(ref _selectedReactionVideoSource, value, nameof(SelectedReactionVideoSource)))
            {
                StartReactionRecordingCommand.NotifyCanExecuteChanged();
                ImproveReactionImageCommand.NotifyCanExecuteChanged();
                ResetReactionImageCommand.NotifyCanExecuteChanged();
                SaveReactionImagePresetCommand.NotifyCanExecuteChanged();
                // The task is discarded, so the setter returns before the saved enhancement is
                // applied.
                _ = ApplySavedReactionEnhancementForSelectedSourceAsync();
            }
        }
    }

    public VideoEditorLiveSourceOption? SelectedReactionAudioSource
    {
        get => _selectedReactionAudioSource;
        set => SetProperty(ref _selectedReactionAudioSource, value, nameof(SelectedReactionAudioSource));
    }

    public bool RecordReactionAudio
    {
        get => _recordReactionAudio;
        set
        {
            // ReactionAudioSelectionEnabled is computed from this flag, so it is notified
            // alongside it.
            if (SetProperty(ref _recordReactionAudio, value, nameof(RecordReactionAudio)))
            {
                OnPropertyChanged(nameof(ReactionAudioSelectionEnabled));
            }
        }
    }

    /// <summary>
    /// The audio input can be chosen only when audio capture is on and no preview is being
    /// prepared, running or recording.
    /// </summary>
    public bool ReactionAudioSelectionEnabled => RecordReactionAudio && !IsRecordingReaction && !IsPreparingReactionPreview && !IsReactionCameraPreviewActive;

    /// <summary>
    /// The source stays locked while anything is being recorded, prepared or previewed, or while
    /// the source list is being loaded.
    /// </summary>
    public bool CanChangeReactionSource => !IsRecordingReaction
        && !IsPreparingReactionPreview
        && !IsReactionCameraPreviewActive
        && !IsLoadingReactionSources;

    public bool CanChangeReactionFrameAspect => !IsRecordingReaction && !IsExporting;

    public bool CanImproveReactionImage => HasVideo
        && !IsExporting
        && !IsRecordingReaction
        && !IsPreparingReactionPreview
        && SelectedReactionVideoSource is not null;

    public bool CanCompareReactionImageWithoutFilters => IsReactionCameraPreviewActive
        && !IsRecordingReaction
        && !IsPreparingReactionPreview
        && SelectedReactionVideoSource is not null;

    /// <summary>
    /// Any real change records that the user has decided on auto-enhancement and refreshes both
    /// dependent texts.
    /// </summary>
    public bool ReactionCameraAutoEnhancementEnabled
    {
        get => _reactionCameraAutoEnhancementEnabled;
        set
        {
            if (SetProperty(ref _reactionCameraAutoEnhancementEnabled, value, nameof(ReactionCameraAutoEnhancementEnabled)))
            {
                _reactionCameraEnhancementPreferenceDecided = true;
                OnPropertyChanged(nameof(ReactionCameraAutoEnhancementText));
                OnPropertyChanged(nameof(ReactionImageEnhancementButtonText));

                // Before preferences have loaded, the toggle is only stored. After loading, the
                // change is also applied to the camera.
                if (_reactionEnhancementPreferencesLoaded)
                {
                    ApplyReactionCameraEnhancementToggleAsync(value);
                }
            }
        }
    }

    public string ReactionCameraAutoEnhancementText => ReactionCameraAutoEnhancementEnabled
        ? "Usar ajuste salvo automaticamente"
        : "Não usar ajuste salvo automaticamente";

    public string ReactionImageEnhancementButtonText => ReactionCameraAutoEnhancementEnabled
        ? "Recalibrar imagem"
        : "Melhorar imagem";

    /// <summary>
    /// Brightness is an offset clamped to -0.2..0.2. Contrast, saturation and gamma below are
    /// ratios around 1, and sharpness is kept within 0..0.6. For example, setting contrast to 2.0
    /// stores 1.6.
    /// </summary>
    public double ReactionImageBrightness
    {
        get => _reactionImageBrightness;
        set => SetReactionImageAdjustment(
            ref _reactionImageBrightness,
            Math.Clamp(value, -0.2, 0.2),
            nameof(ReactionImageBrightness),
            nameof(ReactionImageBrightnessText));
    }

    /// <summary>
    /// Brightness and sharpness are shown as signed offsets. The ratio values use
    /// FormatRatioPercent instead.
    /// </summary>
    public string ReactionImageBrightnessText => FormatSignedPercent(ReactionImageBrightness);

    public double ReactionImageContrast
    {
        get => _reactionImageContrast;
        set => SetReactionImageAdjustment(
            ref _reactionImageContrast,
            Math.Clamp(value, 0.7, 1.6),
            nameof(ReactionImageContrast),
            nameof(ReactionImageContrastText));
    }

    public string ReactionImageContrastText => FormatRatioPercent(ReactionImageContrast);

    public double ReactionImageSaturation
    {
        get => _reactionImageSaturation;
        set => SetReactionImageAdjustment(
            ref _reactionImageSaturation,
            Math.Clamp(value, 0.5, 1.7),
            nameof(ReactionImageSaturation),
            nameof(ReactionImageSaturationText));
    }

    public string ReactionImageSaturationText => FormatRatioPercent(ReactionImageSaturation);

    public double ReactionImageGamma
    {
        get => _reactionImageGamma;
        set => SetReactionImageAdjustment(
            ref _reactionImageGamma,
            Math.Clamp(value, 0.7, 1.4),
            nameof(ReactionImageGamma),
            nameof(ReactionImageGammaText));
    }

    public string ReactionImageGammaText => FormatRatioPercent(ReactionImageGamma);

    public double ReactionImageSharpness
    {
        get => _reactionImageSharpness;
        set => SetReactionImageAdjustment(
            ref _reactionImageSharpness,
            Math.Clamp(value, 0, 0.6),
            nameof(ReactionImageSharpness),
            nameof(ReactionImageSharpnessText));
    }

    public string ReactionImageSharpnessText => FormatSignedPercent(ReactionImageSharpness);

    public bool IsComparingReactionImageWithoutFilters
    {
        get => _isComparingReactionImageWithoutFilters;
        set
        {
            // A request to compare is turned into false whenever comparison is not currently
            // possible, so the flag cannot stay on without an active preview.
            bool normalizedValue = value && CanCompareReactionImageWithoutFilters;
            if (SetProperty(
                    ref _isComparingReactionImageWithoutFilters,
                    normalizedValue,
                    nameof(IsComparingReactionImageWithoutFilters)))
            {
                OnPropertyChanged(nameof(ReactionImageCompareText));

                // While adjustments are being synced, only the flag and text are updated and
                // nothing is sent to the preview.
                if (!_isSyncingReactionImageAdjustments)
                {
                    ApplyReactionImageCompareModeAsync(normalizedValue);
                }
            }
        }
    }

    public string ReactionImageCompareText => IsComparingReactionImageWithoutFilters
        ? "Mostrando sem ajuste"
        : "Comparar sem ajuste";

    public string ReactionImageEnhancementStatus
    {
        get => _reactionImageEnhancementStatus;
        // Blank status falls back to the instructions for calibrating with the improve button.
        private set => SetProperty(
            ref _reactionImageEnhancementStatus,
            string.IsNullOrWhiteSpace(value) ? "Prepare a câmera ou entrada e clique em Melhorar imagem para calibrar automaticamente." : value,
            nameof(ReactionImageEnhancementStatus));
    }

    public bool IsLoadingReactionSources
    {
        get => _isLoadingReactionSources;
        private set
        {
            // Source loading blocks source changes and the refresh command, so both are
            // re-evaluated when it toggles.
            if (SetProperty(ref _isLoadingReactionSources, value, nameof(IsLoadingReactionSources)))
            {
                OnPropertyChanged(nameof(CanChangeReactionSource));
                RefreshReactionSourcesCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool IsPreparingReactionPreview
    {
        get => _isPreparingReactionPreview;
        private set
        {
            if (SetProperty(ref _isPreparingReactionPreview, value, nameof(IsPreparingReactionPreview)))
            {
                // Preparing and recording share one notification helper, since the button texts
                // and availability flags depend on both.
                NotifyReactionRecordingStateChanged();
            }
        }
    }

    public bool IsRecordingReaction
    {
        get => _isRecordingReaction;
        private set
        {
            if (SetProperty(ref _isRecordingReaction, value, nameof(IsRecordingReaction)))
            {
                NotifyReactionRecordingStateChanged();
            }
        }
    }

    /// <summary>
    /// The preview counts as active exactly while a preview session object is held.
    /// </summary>
    public bool IsReactionCameraPreviewActive => _activeReactionPreviewSession is not null;

    public bool ShowStopReactionButton => IsRecordingReaction || IsPreparingReactionPreview || IsReactionCameraPreviewActive;

    /// <summary>
    /// Precedence is recording, then preparing, then an open preview, then idle. A recording that
    /// also has a preview open still shows the recording text.
    /// </summary>
    public string ReactionRecordingButtonText => IsRecordingReaction
        ? "Gravando comentário..."
        : IsPreparingReactionPreview
            ? "Abrindo câmera..."
            : IsReactionCameraPreviewActive
                ? "Iniciar gravação"
                : "Preparar câmera";

    /// <summary>
    /// Any state other than recording, meaning preparing or previewing, offers to cancel.
    /// </summary>
    public string StopReactionRecordingButtonText => IsRecordingReaction
        ? "Concluir comentário"
        : "Cancelar preparo";
}
