/*
 * Maps timeline time to video clips for the preview player, tracks which timeline item is
 * selected, and holds the export and frame-aspect settings. Clip lookups all use CobreInstante,
 * which gives each clip a half-open time window. Playback moves to a clip through
 * StartPlaybackAtClip, which sets SelectedClip, then the clip-local position and duration, then
 * raises PlayRequested. Gaps with no clip store the playhead in _tempoDeVao instead. Choosing a
 * text layer, annotation, audio clip, comment or mark clears the other non-video selections but
 * leaves SelectedClip unchanged. Choosing a video clip clears all of them.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.Input;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;

namespace OblaVo.Desktop.ViewModels;

public sealed partial class VideoEditorViewModel : PageViewModel
{

    public string ReactionRecordingStatus
    {
        get => _reactionRecordingStatus;
        // Null or whitespace is replaced by the default instruction text, so the status never
        // reaches the view empty.
        private set => SetProperty(ref _reactionRecordingStatus, string.IsNullOrWhiteSpace(value)
            ? "Escolha a câmera ou entrada de vídeo, confira a imagem e grave o comentário."
            : value);
    }

    public bool HasReactionVideoSources => ReactionVideoSources.Count > 0;
    public bool HasReactionAudioSources => ReactionAudioSources.Count > 0;
    public ImageSource? LiveReactionPreviewFrame
    {
        get => _liveReactionPreviewFrame;
        private set
        {
            // The two derived visibility flags are raised again only when the frame reference
            // actually changes.
            if (SetProperty(ref _liveReactionPreviewFrame, value))
            {
                OnPropertyChanged(nameof(HasLiveReactionPreviewFrame));
                OnPropertyChanged(nameof(IsLiveReactionPreviewVisible));
            }
        }
    }

    public bool HasLiveReactionPreviewFrame => LiveReactionPreviewFrame is not null;
    /// <summary>
    /// The preview shows only while a recording, preparation or camera preview is active and
    /// LiveReactionPreview itself reports visible.
    /// </summary>
    public bool IsLiveReactionPreviewVisible => (IsRecordingReaction || IsPreparingReactionPreview || IsReactionCameraPreviewActive)
        && LiveReactionPreview.IsVisible;
    /// <summary>
    /// Each lock setter re-evaluates command availability only when the value changes. Setting the
    /// same value does not run RefreshCommands.
    /// </summary>
    public bool VideoTrackLocked { get => _videoTrackLocked; set { if (SetProperty(ref _videoTrackLocked, value)) RefreshCommands(); } }
    public bool AudioTrackLocked { get => _audioTrackLocked; set { if (SetProperty(ref _audioTrackLocked, value)) RefreshCommands(); } }
    public bool TextTrackLocked { get => _textTrackLocked; set { if (SetProperty(ref _textTrackLocked, value)) RefreshCommands(); } }
    public bool AnnotationTrackLocked { get => _annotationTrackLocked; set { if (SetProperty(ref _annotationTrackLocked, value)) RefreshCommands(); } }

    /// <summary>Timeline total em segundos — maior fim entre clipes, comentários, áudios, textos, marcas e elementos.</summary>
    public double ProjectEndSeconds
    {
        get
        {
            // With no video clips the total is 0, even if text, audio or comment items exist.
            // Otherwise it is the largest end across all item kinds. Example: clips ending at 10
            // and 13 plus a text layer ending at 15 give 15.
            if (VideoClips.Count == 0) return 0;
            // A negative visual duration is clamped to 0, so such a clip contributes only its
            // start time.
            double max = VideoClips.Max(clip => clip.TimelineStartSeconds + Math.Max(clip.VisualDurationSeconds, 0d));

            if (ReactionClips.Count > 0)
                max = Math.Max(max, ReactionClips.Max(clip => clip.EndSeconds));

            // Audio clips with IsTimelineVisible false are left out of the total.
            var audioVisiveis = AudioClips.Where(clip => clip.IsTimelineVisible).ToList();
            if (audioVisiveis.Count > 0)
                max = Math.Max(max, audioVisiveis.Max(clip => clip.EndSeconds));

            if (TextLayers.Count > 0) max = Math.Max(max, TextLayers.Max(layer => layer.EndSeconds));
            if (WatermarkLayers.Count > 0) max = Math.Max(max, WatermarkLayers.Max(layer => layer.EndSeconds));
            if (AnnotationLayers.Count > 0)
                max = Math.Max(max, AnnotationLayers.Max(layer => layer.EndSeconds));

            return max;
        }
    }

    /// <summary>Resolve o clipe visual (trilha maior tem prioridade no preview).</summary>
    public VideoEditorClipUiModel? ResolveVisibleClipAtTimeline(double timelineSeconds)
    {
        // NaN or infinite times return null rather than matching a clip.
        if (VideoClips.Count == 0 || !double.IsFinite(timelineSeconds)) return null;

        // The highest track wins, then the latest start on that track. Example: a track 1 clip
        // covering 5–10 and a track 0 clip covering 0–20 give the track 1 clip at t=7.
        return VideoClips
            .OrderByDescending(clip => clip.VideoTrackIndex)
            .ThenByDescending(clip => clip.TimelineStartSeconds)
            .FirstOrDefault(clip => CobreInstante(clip, timelineSeconds));
    }

    public VideoEditorClipUiModel? ResolveNextClipAfterTimeline(double timelineSeconds)
    {
        if (VideoClips.Count == 0 || !double.IsFinite(timelineSeconds)) return null;

        // Only clips starting more than 0.01 s after the given time count. The earliest start
        // wins, and on a tie the higher track wins.
        return VideoClips
            .Where(clip => clip.TimelineStartSeconds > timelineSeconds + 0.01d)
            .OrderBy(clip => clip.TimelineStartSeconds)
            .ThenByDescending(clip => clip.VideoTrackIndex)
            .FirstOrDefault();
    }

    public IReadOnlyList<VideoEditorClipUiModel> ResolveActiveVideoLayers(double timelineSeconds)
    {
        if (VideoClips.Count == 0 || !double.IsFinite(timelineSeconds)) return [];

        // Sorted from the lowest track upward, so index 0 is the lowest-track clip covering the
        // instant. ResolveVisibleClipAtTimeline prefers the highest track instead.
        return VideoClips
            .Where(clip => CobreInstante(clip, timelineSeconds))
            .OrderBy(clip => clip.VideoTrackIndex)
            .ThenBy(clip => clip.TimelineStartSeconds)
            .ToList();
    }

    public (int Width, int Height) ExportFrameDimensions => GetExportFrameDimensions();

    /// <summary>
    /// Seleciona o clipe de vídeo que cobre o tempo da linha do tempo no preview.
    /// </summary>
    public bool TrySwitchPreviewForTimeline(double timelineSeconds)
    {
        var current = SelectedClip;
        // Returns false when nothing is selected, or when the selected clip still covers the time,
        // so no switch is needed.
        if (current is null || CobreInstante(current, timelineSeconds))
            return false;

        var activeLayers = ResolveActiveVideoLayers(timelineSeconds);
        // Takes the lowest-track active clip. With no active clip, or when that clip is the
        // current one, nothing changes.
        var target = activeLayers.Count > 0 ? activeLayers[0] : null;
        if (target is null || ReferenceEquals(target, current))
            return false;

        // Converts timeline time to clip-local time. Example: a target starting at 12 with t=15
        // starts playback 3 s into the clip.
        StartPlaybackAtClip(target, Math.Max(0, timelineSeconds - target.TimelineStartSeconds));
        return true;
    }

    public IReadOnlyList<VideoEditorClipUiModel> ResolveUpcomingVideoClips(double timelineSeconds, double horizonSeconds)
    {
        // An empty list comes back for no clips, a non-finite time, or a horizon of zero or less.
        if (VideoClips.Count == 0 || !double.IsFinite(timelineSeconds) || horizonSeconds <= 0d)
            return [];

        double limite = timelineSeconds + horizonSeconds;
        // Keeps clips starting inside the window (t + SelectedClipEndToleranceSeconds, t +
        // horizon], earliest first, then by lower track.
        return VideoClips
            .Where(clip => clip.TimelineStartSeconds > timelineSeconds + SelectedClipEndToleranceSeconds
                && clip.TimelineStartSeconds <= limite)
            .OrderBy(clip => clip.TimelineStartSeconds)
            .ThenBy(clip => clip.VideoTrackIndex)
            .ToList();
    }

    private static bool CobreInstante(VideoEditorClipUiModel clip, double timelineSeconds)
    {
        double start = clip.TimelineStartSeconds;
        // The window length is at least SelectedClipEndToleranceSeconds, so clips of zero or tiny
        // duration still cover an instant.
        double end = start + Math.Max(clip.VisualDurationSeconds, SelectedClipEndToleranceSeconds);
        // The half-open window is shifted 0.02 s earlier. Example: start 10 and duration 5 cover
        // [9.98, 14.98), so a clip no longer covers its own exact end.
        return timelineSeconds >= start - 0.02d && timelineSeconds < end - 0.02d;
    }

    /// <summary>Avança o player para o clipe ativo logo após o fim do clipe atual.</summary>
    public bool TryAdvanceToNextClipForPlayback()
    {
        var current = SelectedClip;
        if (current is null) return false;

        // The clip's timeline end, with a negative duration clamped to 0. Because of the shifted
        // window, this point normally falls on the following clip and not on the current one.
        double globalEnd = current.TimelineStartSeconds + Math.Max(current.VisualDurationSeconds, 0d);
        var next = ResolveActiveVideoLayers(globalEnd).FirstOrDefault();
        // Returns false in a gap, or when the only clip covering that point is still the current
        // one, for example when its duration is below the tolerance.
        if (next is null || ReferenceEquals(next, current)) return false;

        // Starts the next clip at the offset of the old end inside it. That offset is 0 when the
        // next clip begins exactly there.
        StartPlaybackAtClip(next, Math.Max(0, globalEnd - next.TimelineStartSeconds));
        return true;
    }

    public void StartPlaybackAtTimeline(VideoEditorClipUiModel clip, double timelineSeconds)
    {
        // A null clip throws ArgumentNullException. A timeline time before the clip start is
        // clamped to local time 0.
        ArgumentNullException.ThrowIfNull(clip);
        StartPlaybackAtClip(clip, Math.Max(0, timelineSeconds - clip.TimelineStartSeconds));
    }

    /// <summary>No intervalo sem imagem, posiciona o playhead no tempo informado da linha do tempo.</summary>
    public void SetTimelinePositionDuringGap(double timelineSeconds)
    {
        // NaN or infinite input becomes 0, and a negative time is clamped to 0.
        double safe = double.IsFinite(timelineSeconds) ? Math.Max(0, timelineSeconds) : 0;
        // Stores the gap time and re-raises the playhead properties so bindings read them again.
        // Overlay, transition preview and command states are refreshed to match.
        _tempoDeVao = safe;
        OnPropertyChanged(nameof(TimelinePositionSeconds));
        OnPropertyChanged(nameof(TimelinePlayheadLeft));
        OnPropertyChanged(nameof(TimelinePlayheadHandleLeft));
        RefreshOverlayPreviewVisibility();
        RefreshTransitionPreview();
        RefreshSelectionCommands();
    }

    private void StartPlaybackAtClip(VideoEditorClipUiModel clip, double localSeconds)
    {
        // SelectedClip must be set first: its setter resets PlaybackPositionSeconds to 0 and sets
        // DurationSeconds. The next two lines overwrite those values.
        SelectedClip = clip;
        // Local time is clamped to [0, max(visual duration, tolerance)], so a zero-length clip
        // still accepts a small position.
        PlaybackPositionSeconds = Math.Clamp(localSeconds, 0, Math.Max(clip.VisualDurationSeconds, SelectedClipEndToleranceSeconds));
        DurationSeconds = clip.VisualDurationSeconds;
        // Raised last so listeners see the new clip and position. Nothing happens if no handler is
        // subscribed.
        PlayRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Indica se a posição da fonte chegou ao fim do trecho do clipe selecionado.</summary>
    public bool HasReachedSelectedClipEnd(double sourcePositionSeconds)
    {
        var clip = SelectedClip;
        if (clip is null || !double.IsFinite(sourcePositionSeconds)) return false;

        // The trim duration is used when positive, otherwise the source duration. It serves only
        // as a guard: when neither is positive, the end is never reported as reached.
        var duration = clip.TrimDurationSeconds is > 0 ? clip.TrimDurationSeconds : clip.SourceDurationSeconds;
        if (duration is null or <= 0) return false;

        // The end is measured in source time. Example: trim start 4 and visual duration 6 give 10,
        // and the result turns true once the position is within the tolerance of 10.
        double trimmedEnd = clip.TrimStartSeconds + clip.VisualDurationSeconds;
        return sourcePositionSeconds >= trimmedEnd - SelectedClipEndToleranceSeconds;
    }

    public void MarkSelectedClipPlaybackEnded()
    {
        var clip = SelectedClip;
        if (clip is null) return;

        // Reports the trimmed end in source time as the current position. A null duration is
        // passed so only the position is updated.
        UpdatePlaybackFromView(
            TimeSpan.FromSeconds(clip.TrimStartSeconds + clip.VisualDurationSeconds),
            duration: null);
    }

    public Uri? SourceVideoUri
    {
        get => _sourceVideoUri;
        private set => SetProperty(ref _sourceVideoUri, value);
    }

    public string SourceVideoFileName => SelectedClip?.FileName ?? "Nenhum clipe selecionado";

    /// <summary>
    /// The procedure id is formatted with the invariant culture. A missing patient name falls back
    /// to the placeholder text.
    /// </summary>
    public string ProjectTitle => _procedureId.HasValue
        ? $"Procedimento {_procedureId.Value.ToString(CultureInfo.InvariantCulture)} · {TextOrDefault(_patientName, "Paciente não informado")}"
        : "Editor avulso";

    public string ProjectSubtitle => _procedureId.HasValue
        ? $"{VideoClips.Count} vídeo(s) do procedimento em ordem de gravação · destino: pasta original do procedimento."
        : "Adicione vídeos locais, textos e sinalizações. A exportação cria um novo MP4.";

    public string OutputPath
    {
        get => _outputPath;
        private set
        {
            // A new path also updates the displayed file name and re-queries whether the
            // open-folder command can run.
            if (SetProperty(ref _outputPath, value))
            {
                OnPropertyChanged(nameof(OutputFileName));
                OpenOutputFolderCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string OutputFileName => !string.IsNullOrWhiteSpace(OutputPath)
        ? Path.GetFileName(OutputPath)
        : "Destino ainda não escolhido";

    public VideoEditorClipUiModel? SelectedClip
    {
        get => _selectedClip;
        set
        {
            // The body runs only when the reference changes, so reselecting the same clip keeps
            // the current playback position.
            if (SetProperty(ref _selectedClip, value))
            {
                // Other selections are cleared only for a non-null clip. Setting null leaves them
                // and only resets the source, duration and position.
                if (value is not null)
                {
                    _selectedTimelineItem = value;
                    ActiveEditorPanel = "Clipe";
                    SelectedLayer = null;
                    SelectedAnnotation = null;
                    SelectedReactionClip = null;
                    SelectedWatermark = null;

                    // Limpa seleção de áudio quando um clipe de vídeo é selecionado.
                    if (_selectedAudioClip is not null)
                    {
                        // The audio selection is cleared through its backing field, so the
                        // notifications its setter would raise are sent here by hand.
                        _selectedAudioClip = null;
                        OnPropertyChanged(nameof(SelectedAudioClip));
                        OnPropertyChanged(nameof(HasSelectedAudioClip));
                        SplitAudioCommand.NotifyCanExecuteChanged();
                        RemoveAudioCommand.NotifyCanExecuteChanged();
                    }
                }

                var nextUri = value is null ? null : new Uri(value.SourcePath);
                // When the new clip uses the same file URI, SetProperty would stay silent. The
                // property is raised explicitly so the player is told about the new selection
                // anyway.
                if (Equals(_sourceVideoUri, nextUri))
                    OnPropertyChanged(nameof(SourceVideoUri));
                else
                    SourceVideoUri = nextUri;
                // A null selection leaves duration 0. The position reset to 0 here is overwritten
                // by StartPlaybackAtClip when playback drives the change.
                DurationSeconds = value?.VisualDurationSeconds ?? 0;
                PlaybackPositionSeconds = 0;
                OnPropertyChanged(nameof(SourceVideoFileName));
                OnPropertyChanged(nameof(TimelinePlayheadLeft));
                OnPropertyChanged(nameof(TimelinePlayheadHandleLeft));
                OnPropertyChanged(nameof(PreviewSourcePositionSeconds));
                OnPropertyChanged(nameof(TimelinePositionSeconds));
                RefreshOverlayPreviewVisibility();
                RefreshTransitionPreview();
                SplitClipCommand.NotifyCanExecuteChanged();
                RemoveClipCommand.NotifyCanExecuteChanged();
                CycleTransitionCommand.NotifyCanExecuteChanged();
                RefreshSelectionCommands();
            }
        }
    }

    public VideoEditorLayerUiModel? SelectedLayer
    {
        get => _selectedLayer;
        set
        {
            // This early return must come before the old layer is unmarked. Otherwise reassigning
            // the same layer would set IsSelected false, SetProperty would report no change, and
            // the flag would never be set back to true.
            if (ReferenceEquals(_selectedLayer, value)) return;
            if (_selectedLayer is not null)
                _selectedLayer.IsSelected = false;

            // Ownership of the IsSelected flag passes to the new layer only after the old one has
            // been cleared.
            if (SetProperty(ref _selectedLayer, value))
            {
                if (value is not null)
                {
                    _selectedTimelineItem = value;
                    ActiveEditorPanel = "Texto";
                    value.IsSelected = true;
                    SelectedReactionClip = null;
                    SelectedWatermark = null;
                    if (_selectedAudioClip is not null)
                    {
                        _selectedAudioClip = null;
                        OnPropertyChanged(nameof(SelectedAudioClip));
                        OnPropertyChanged(nameof(HasSelectedAudioClip));
                        SplitAudioCommand.NotifyCanExecuteChanged();
                        RemoveAudioCommand.NotifyCanExecuteChanged();
                    }

                    // The annotation is cleared through its field and flag, not through its
                    // setter, and its dependent notifications are raised here.
                    if (_selectedAnnotation is not null)
                    {
                        _selectedAnnotation.IsSelected = false;
                        _selectedAnnotation = null;
                        OnPropertyChanged(nameof(SelectedAnnotation));
                        OnPropertyChanged(nameof(HasSelectedAnnotation));
                        RemoveAnnotationCommand.NotifyCanExecuteChanged();
                    }
                }

                // These refresh steps run for null as well, so the text style controls also update
                // when the layer is deselected.
                OnPropertyChanged(nameof(HasSelectedLayer));
                RefreshSelectedTextStyleFromLayer();
                RemoveLayerCommand.NotifyCanExecuteChanged();
                RefreshSelectionCommands();
            }
        }
    }

    public VideoEditorAnnotationUiModel? SelectedAnnotation
    {
        get => _selectedAnnotation;
        set
        {
            // Same guard as for layers, so reassigning the current annotation keeps its IsSelected
            // flag.
            if (ReferenceEquals(_selectedAnnotation, value))
                return;

            if (_selectedAnnotation is not null)
                _selectedAnnotation.IsSelected = false;

            if (SetProperty(ref _selectedAnnotation, value))
            {
                if (value is not null)
                {
                    _selectedTimelineItem = value;
                    ActiveEditorPanel = "Elementos";
                    value.IsSelected = true;
                    SelectedReactionClip = null;
                    SelectedWatermark = null;
                    if (_selectedAudioClip is not null)
                    {
                        _selectedAudioClip = null;
                        OnPropertyChanged(nameof(SelectedAudioClip));
                        OnPropertyChanged(nameof(HasSelectedAudioClip));
                        SplitAudioCommand.NotifyCanExecuteChanged();
                        RemoveAudioCommand.NotifyCanExecuteChanged();
                    }

                    // The text layer is cleared directly, mirroring how the layer setter clears
                    // the annotation.
                    if (_selectedLayer is not null)
                    {
                        _selectedLayer.IsSelected = false;
                        _selectedLayer = null;
                        OnPropertyChanged(nameof(SelectedLayer));
                        OnPropertyChanged(nameof(HasSelectedLayer));
                        RemoveLayerCommand.NotifyCanExecuteChanged();
                    }
                }

                OnPropertyChanged(nameof(HasSelectedAnnotation));
                RemoveAnnotationCommand.NotifyCanExecuteChanged();
                RefreshSelectionCommands();
            }
        }
    }

    public VideoEditorAudioClipUiModel? SelectedAudioClip
    {
        get => _selectedAudioClip;
        set
        {
            // Unlike the other item kinds, there is no reference guard and no IsSelected flag on
            // the audio clip. SetProperty alone decides whether anything runs.
            if (SetProperty(ref _selectedAudioClip, value))
            {
                if (value is not null)
                {
                    // Choosing a clip drops the original-audio selection. The panel depends on
                    // Kind: Music opens the music panel, and any other kind opens narration.
                    IsOriginalAudioSelected = false;
                    _selectedTimelineItem = value;
                    ActiveEditorPanel = value.Kind == VideoEditorAudioKind.Music ? "Música" : "Narração";
                    // These go through the other setters. With null values, those setters only
                    // unmark and notify, so they do not clear this audio clip again.
                    SelectedLayer = null;
                    SelectedAnnotation = null;
                    SelectedReactionClip = null;
                    SelectedWatermark = null;
                }
                OnPropertyChanged(nameof(HasSelectedAudioClip));
                SplitAudioCommand.NotifyCanExecuteChanged();
                RemoveAudioCommand.NotifyCanExecuteChanged();
                RefreshSelectionCommands();
            }
        }
    }

    public VideoEditorReactionClipUiModel? SelectedReactionClip
    {
        get => _selectedReactionClip;
        set
        {
            // Same guard as for layers, so reassigning the current comment clip keeps its
            // IsSelected flag.
            if (ReferenceEquals(_selectedReactionClip, value))
                return;

            if (_selectedReactionClip is not null)
                _selectedReactionClip.IsSelected = false;

            if (SetProperty(ref _selectedReactionClip, value))
            {
                if (value is not null)
                {
                    _selectedTimelineItem = value;
                    ActiveEditorPanel = "Comentário";
                    value.IsSelected = true;
                    SelectedLayer = null;
                    SelectedAnnotation = null;
                    SelectedWatermark = null;
                    if (_selectedAudioClip is not null)
                    {
                        _selectedAudioClip = null;
                        OnPropertyChanged(nameof(SelectedAudioClip));
                        OnPropertyChanged(nameof(HasSelectedAudioClip));
                        SplitAudioCommand.NotifyCanExecuteChanged();
                        RemoveAudioCommand.NotifyCanExecuteChanged();
                    }
                }

                OnPropertyChanged(nameof(HasSelectedReactionClip));
                RemoveReactionCommand.NotifyCanExecuteChanged();
                RefreshSelectionCommands();
            }
        }
    }

    public VideoEditorWatermarkUiModel? SelectedWatermark
    {
        get => _selectedWatermark;
        set
        {
            // Same guard as for layers, so reassigning the current mark keeps its IsSelected flag.
            if (ReferenceEquals(_selectedWatermark, value))
                return;

            if (_selectedWatermark is not null)
                _selectedWatermark.IsSelected = false;

            if (SetProperty(ref _selectedWatermark, value))
            {
                if (value is not null)
                {
                    _selectedTimelineItem = value;
                    ActiveEditorPanel = "Marca";
                    value.IsSelected = true;
                    SelectedLayer = null;
                    SelectedAnnotation = null;
                    SelectedReactionClip = null;
                    if (_selectedAudioClip is not null)
                    {
                        _selectedAudioClip = null;
                        OnPropertyChanged(nameof(SelectedAudioClip));
                        OnPropertyChanged(nameof(HasSelectedAudioClip));
                        SplitAudioCommand.NotifyCanExecuteChanged();
                        RemoveAudioCommand.NotifyCanExecuteChanged();
                    }
                }

                OnPropertyChanged(nameof(HasSelectedWatermark));
                RemoveWatermarkCommand.NotifyCanExecuteChanged();
                RefreshSelectionCommands();
            }
        }
    }

    public VideoEditorEncoderOption SelectedEncoder
    {
        get => _selectedEncoder;
        // A null value falls back to the first encoder option, so EncoderOptions must not be
        // empty.
        set => SetProperty(ref _selectedEncoder, value ?? EncoderOptions[0]);
    }

    public VideoEditorFrameAspectOption SelectedFrameAspect
    {
        get => _selectedFrameAspect;
        set
        {
            // A null value falls back to the first aspect option. A real change updates the
            // preview geometry and marks the project as changed.
            if (SetProperty(ref _selectedFrameAspect, value ?? FrameAspectOptions[0]))
            {
                NotificarFormatoSelecionado();
                RefreshPreviewFrameGeometry();
                OnProjectChanged();
            }
        }
    }

    public VideoEditorFrameAspectOption SelectedReactionFrameAspect
    {
        get => _selectedReactionFrameAspect;
        set
        {
            // The three radio flags are raised before the aspect is applied, so the view and
            // ApplySelectedReactionFrameAspect see a consistent state.
            if (SetProperty(ref _selectedReactionFrameAspect, value ?? ReactionFrameAspectOptions[0]))
            {
                OnPropertyChanged(nameof(IsReactionFrameHorizontal));
                OnPropertyChanged(nameof(IsReactionFrameVertical));
                OnPropertyChanged(nameof(IsReactionFrameSquare));
                ApplySelectedReactionFrameAspect();
            }
        }
    }

    public bool IsReactionFrameHorizontal
    {
        get => SelectedReactionFrameAspect.Aspect == VideoEditorFrameAspect.Wide16By9;
        set
        {
            // Setting false is ignored. The selection changes only when a sibling flag is set
            // true, which works as a radio group.
            if (value)
                SelectReactionFrameAspect(VideoEditorFrameAspect.Wide16By9);
        }
    }

    public bool IsReactionFrameVertical
    {
        get => SelectedReactionFrameAspect.Aspect == VideoEditorFrameAspect.Vertical9By16;
        set
        {
            if (value)
                SelectReactionFrameAspect(VideoEditorFrameAspect.Vertical9By16);
        }
    }

    public bool IsReactionFrameSquare
    {
        get => SelectedReactionFrameAspect.Aspect == VideoEditorFrameAspect.Square1By1;
        set
        {
            if (value)
                SelectReactionFrameAspect(VideoEditorFrameAspect.Square1By1);
        }
    }

    /// <summary>
    /// Checks the disk on every read and is true as soon as any clip's source file exists.
    /// </summary>
    public bool HasVideo => VideoClips.Any(item => File.Exists(item.SourcePath));
    public bool HasSelectedLayer => SelectedLayer is not null;
    public bool HasSelectedAnnotation => SelectedAnnotation is not null;
    public bool HasSelectedAudioClip => SelectedAudioClip is not null;
    public bool HasSelectedReactionClip => SelectedReactionClip is not null;
    public bool HasSelectedWatermark => SelectedWatermark is not null;

    public bool IsExporting
    {
        get => _isExporting;
        private set
        {
            // Export state also gates whether the comment frame aspect can change, and it
            // re-evaluates every command, including cancel.
            if (SetProperty(ref _isExporting, value))
            {
                OnPropertyChanged(nameof(CanChangeReactionFrameAspect));
                RefreshCommands();
                CancelExportCommand.NotifyCanExecuteChanged();
            }
        }
    }
}
