/*
 * Holds the editing actions of the video editor view model: text style presets and how they are
 * applied to and read back from the selected text layer, adding and removing overlay items,
 * selecting timeline items into their panels, and snapshot-based undo and redo. Each add, remove
 * and style change here first calls SaveUndoSnapshot, then changes the collections or layer, then
 * refreshes layout, raises OnProjectChanged and calls RefreshCommands. Undo and Redo swap
 * whole-project snapshots between two lists. SaveUndoSnapshot does nothing while
 * _restoringSnapshot is set, and RefreshSelectedTextStyleFromLayer sets _syncingSelectedTextStyle
 * only while it assigns SelectedTextStyle.
 */
using System.Windows;
using System.Windows.Media;
using OblaVo.Desktop.Infrastructure;
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.ViewModels;

public sealed partial class VideoEditorViewModel
{
    /// <summary>
    /// Builds the fixed preset list in display order. The "custom" entry has AppliesStyle false and
    /// is first because RefreshSelectedTextStyleFromLayer falls back to index 0 when no preset
    /// matches. Entries that omit arguments take the record's defaults. Only the last six optional
    /// arguments vary between presets beyond font, color, box and scale, and placement is given
    /// only for the two entries with PlacementX and PlacementY.
    /// </summary>
    private static IReadOnlyList<VideoEditorTextStyleOption> CreateTextStyleOptions()
    {
        // Order also decides matching: MatchesTextStyle ignores placement, and the first matching
        // entry wins. For example, "institution" has the same font, color, box, padding and scale
        // as "surgeon-credit", so a layer styled as "institution" is shown in the picker as
        // "surgeon-credit".
        return
        [
            new VideoEditorTextStyleOption("custom", "Personalizado", "Ajustes feitos manualmente pelo médico.", AppliesStyle: false),
            new VideoEditorTextStyleOption("default", "Texto padrão", "Texto branco com fundo discreto para leitura rápida."),
            new VideoEditorTextStyleOption("title", "Título limpo", "Título maior, sem fundo, para abertura ou resumo.", FontSize: 48, FontColor: "Branco", BoxEnabled: false, Scale: 1.05),
            new VideoEditorTextStyleOption("caption", "Legenda discreta", "Legenda menor com fundo para não atrapalhar a imagem.", FontSize: 28, FontColor: "Branco", BoxEnabled: true),
            new VideoEditorTextStyleOption("highlight", "Destaque amarelo", "Chama atenção para um ponto importante do vídeo.", FontSize: 42, FontColor: "Amarelo", BoxEnabled: true),
            new VideoEditorTextStyleOption("alert", "Alerta vermelho", "Indica cuidado, aviso ou achado relevante.", FontSize: 40, FontColor: "Vermelho", BoxEnabled: true),
            new VideoEditorTextStyleOption("tag", "Etiqueta azul", "Boa para identificar estruturas ou etapas do procedimento.", FontSize: 32, FontColor: "Ciano", BoxEnabled: true),
            new VideoEditorTextStyleOption("signature", "Assinatura", "Texto pequeno e limpo para médico, clínica ou observação final.", FontSize: 24, FontColor: "Branco", BoxEnabled: false, Scale: 0.9),

            new VideoEditorTextStyleOption("clinical-header", "Cabeçalho clínico",
                "Faixa superior com o título do procedimento; boa para abrir o vídeo.",
                FontSize: 34, FontColor: "Branco", BoxEnabled: true, Scale: 1.0,
                BoxColor: "#CC0B3C5D", BoxPadding: 14, PlacementX: 80, PlacementY: 46),
            new VideoEditorTextStyleOption("patient-footer", "Rodapé do paciente",
                "Rodapé com paciente e procedimento, sem cobrir a área cirúrgica.",
                FontSize: 28, FontColor: "Branco", BoxEnabled: true, Scale: 1.0,
                BoxColor: "#CC0F1A22", BoxPadding: 12),
            new VideoEditorTextStyleOption("procedure-name", "Nome do procedimento",
                "Nome do procedimento em destaque no alto, sem fundo.",
                FontSize: 40, FontColor: "Branco", BoxEnabled: false, Scale: 1.05,
                PlacementX: 80, PlacementY: 46),
            new VideoEditorTextStyleOption("surgeon-credit", "Cirurgião responsável",
                "Nome e CRM do cirurgião, discreto, para crédito ou assinatura.",
                FontSize: 26, FontColor: "Branco", BoxEnabled: true, Scale: 1.0,
                BoxColor: "#B3101A24", BoxPadding: 10),
            new VideoEditorTextStyleOption("step-badge", "Etapa do procedimento",
                "Etiqueta azul forte para numerar etapas (1, 2, 3...).",
                FontSize: 32, FontColor: "Branco", BoxEnabled: true, Scale: 1.0,
                BoxColor: "#E6104E8B", BoxPadding: 12),
            new VideoEditorTextStyleOption("anatomy-focus", "Foco anatômico",
                "Texto curto e destacado para apontar uma estrutura na imagem.",
                FontSize: 30, FontColor: "Amarelo", BoxEnabled: true, Scale: 1.0,
                BoxColor: "#B3000000", BoxPadding: 8),
            new VideoEditorTextStyleOption("finding", "Achado importante",
                "Faixa âmbar com texto escuro para achados do exame.",
                FontSize: 34, FontColor: "Preto", BoxEnabled: true, Scale: 1.0,
                BoxColor: "#F2D08A2A", BoxPadding: 12),
            new VideoEditorTextStyleOption("risk-area", "Área de risco",
                "Aviso vermelho para região crítica que exige atenção.",
                FontSize: 34, FontColor: "Branco", BoxEnabled: true, Scale: 1.0,
                BoxColor: "#F2B32020", BoxPadding: 12),
            new VideoEditorTextStyleOption("measurement", "Medida / calibração",
                "Anotação técnica de medida, calibração ou referência cirúrgica.",
                FontSize: 26, FontColor: "Branco", BoxEnabled: true, Scale: 1.0,
                BoxColor: "#D9001F3A", BoxPadding: 10),
            new VideoEditorTextStyleOption("clinical-note", "Observação clínica",
                "Observação em faixa azul-escura, boa para comentário técnico.",
                FontSize: 30, FontColor: "Branco", BoxEnabled: true, Scale: 1.0,
                BoxColor: "#D9062846", BoxPadding: 12),
            new VideoEditorTextStyleOption("datetime", "Data e hora",
                "Data e hora da gravação, discretas, para documentar o procedimento.",
                FontSize: 24, FontColor: "Branco", BoxEnabled: true, Scale: 1.0,
                BoxColor: "#A6000000", BoxPadding: 10),
            new VideoEditorTextStyleOption("confidential", "Uso educacional",
                "Aviso curto de uso do material para ensino ou discussão de caso.",
                FontSize: 22, FontColor: "Branco", BoxEnabled: true, Scale: 1.0,
                BoxColor: "#B33F3F3F", BoxPadding: 10),
            new VideoEditorTextStyleOption("institution", "Crédito institucional",
                "Hospital, clínica ou serviço responsável pelo procedimento.",
                FontSize: 26, FontColor: "Branco", BoxEnabled: true, Scale: 1.0,
                BoxColor: "#B3101A24", BoxPadding: 10),
            new VideoEditorTextStyleOption("presentation-title", "Título de apresentação",
                "Título grande e limpo para aula, congresso ou discussão de caso.",
                FontSize: 56, FontColor: "Branco", BoxEnabled: false, Scale: 1.15)
        ];
    }

    /// <summary>
    /// Copies a preset's font, box and scale values onto SelectedLayer. It moves the layer only
    /// when the preset defines a placement.
    /// </summary>
    private void ApplyTextStyle(VideoEditorTextStyleOption style)
    {
        if (SelectedLayer is null)
        {
            StatusMessage = "Adicione ou selecione um texto antes de escolher o estilo.";
            return;
        }

        // On a locked track nothing changes, but the picker is re-synced so it shows the layer's
        // real style again instead of the preset just chosen.
        if (IsTextTrackLocked(SelectedLayer.TrackIndex))
        {
            StatusMessage = "A trilha de texto está bloqueada. Libere a trilha antes de alterar o estilo.";
            RefreshSelectedTextStyleFromLayer();
            return;
        }

        // The snapshot is taken before any property is written, so one Undo restores every value
        // the preset overwrote.
        SaveUndoSnapshot();
        SelectedLayer.FontSize = style.FontSize;
        SelectedLayer.FontColor = style.FontColor;
        SelectedLayer.BoxEnabled = style.BoxEnabled;
        SelectedLayer.BoxColor = style.BoxColor;
        SelectedLayer.BoxPadding = style.BoxPadding;
        SelectedLayer.Scale = style.Scale;
        // Placement is clamped to 0..7680 by 0..4320 and then rounded to int. A PlacementX of 80
        // gives X = 80, while 9000 would give 7680.
        if (style.PlacementX is { } styledX)
        {
            SelectedLayer.X = (int)Math.Round(Math.Clamp(styledX, 0, 7680));
        }

        if (style.PlacementY is { } styledY)
        {
            SelectedLayer.Y = (int)Math.Round(Math.Clamp(styledY, 0, 4320));
        }
        // Re-reads the style from the layer, so the picker shows the first preset whose values now
        // match, usually the one just applied.
        RefreshSelectedTextStyleFromLayer();
        StatusMessage = $"Estilo \"{style.Name}\" aplicado ao texto selecionado.";
        OnProjectChanged();
        RefreshCommands();
    }

    /// <summary>
    /// Selects the first preset with AppliesStyle whose values equal the selected layer's values.
    /// With no layer or no match, it selects TextStyleOptions[0].
    /// </summary>
    private void RefreshSelectedTextStyleFromLayer()
    {
        var layer = SelectedLayer;
        var match = layer is not null
            ? TextStyleOptions.FirstOrDefault(style => style.AppliesStyle && MatchesTextStyle(style, layer))
            : null;

        // The flag is raised only for the duration of this assignment, and try/finally clears it
        // even if the SelectedTextStyle setter throws.
        _syncingSelectedTextStyle = true;
        try
        {
            SelectedTextStyle = match ?? TextStyleOptions[0];
        }
        finally
        {
            _syncingSelectedTextStyle = false;
        }
    }

    /// <summary>
    /// Compares six properties: FontSize exactly, both colour strings without regard to case, and
    /// BoxPadding and Scale within 0.001 so that rounding in doubles does not break a match.
    /// Position and rotation are not compared, so a moved or rotated layer still matches its
    /// preset.
    /// </summary>
    private static bool MatchesTextStyle(VideoEditorTextStyleOption style, VideoEditorLayerUiModel layer) =>
        style.FontSize == layer.FontSize &&
        string.Equals(style.FontColor, layer.FontColor, StringComparison.OrdinalIgnoreCase) &&
        style.BoxEnabled == layer.BoxEnabled &&
        string.Equals(style.BoxColor, layer.BoxColor, StringComparison.OrdinalIgnoreCase) &&
        Math.Abs(style.BoxPadding - layer.BoxPadding) < 0.001 &&
        Math.Abs(style.Scale - layer.Scale) < 0.001;

    /// <summary>
    /// Adds an annotation at the playhead on a free element track and selects it.
    /// </summary>
    private void AddAnnotation(string prefix, string text)
    {
        SaveUndoSnapshot();
        var start = TimelinePositionSeconds;
        // The number passed is Count + 1 rather than a running counter. With annotations 1, 2 and
        // 3, removing one and adding another creates a second number 3. Math.Max keeps TrackIndex
        // at 1 or more whatever NextFreeOverlayTrackIndex returns.
        var annotation = new VideoEditorAnnotationUiModel(AnnotationLayers.Count + 1, prefix, text)
        {
            StartSeconds = start,
            TrackIndex = Math.Max(1, NextFreeOverlayTrackIndex(VideoEditorTimelineTrackKind.Element)),
            TimelinePixelsPerSecond = TimelinePixelsPerSecond
        };
        // Subscribing lets edits to the annotation reach OnOverlayPropertyChanged.
        // RemoveSelectedAnnotation unsubscribes the same handler.
        annotation.PropertyChanged += OnOverlayPropertyChanged;
        AnnotationLayers.Add(annotation);
        SelectedAnnotation = annotation;
        RefreshOverlayPreviewVisibility();
        RefreshTimelineLayout();
        OnPropertyChanged(nameof(LayerCountText));
        StatusMessage = "Sinalização adicionada em uma linha própria da linha do tempo. Arraste na prévia para posicionar ou para outra trilha.";
        OnProjectChanged();
        RefreshCommands();
    }

    /// <summary>
    /// Returns silently when there is no selection or the text track is locked, without a status
    /// message or an undo snapshot.
    /// </summary>
    private void RemoveSelectedTextLayer()
    {
        if (SelectedLayer is null || IsTextTrackLocked(SelectedLayer.TrackIndex))
        {
            return;
        }

        SaveUndoSnapshot();
        var removed = SelectedLayer;
        removed.PropertyChanged -= OnOverlayPropertyChanged;
        TextLayers.Remove(removed);
        // After removal, the last remaining text layer becomes selected, or null when the list is
        // empty. The timeline selection field is set to match.
        SelectedLayer = TextLayers.LastOrDefault();
        _selectedTimelineItem = SelectedLayer;
        RefreshTimelineLayout();
        OnPropertyChanged(nameof(LayerCountText));
        StatusMessage = "Texto removido.";
        OnProjectChanged();
        RefreshCommands();
    }

    /// <summary>
    /// Removes the selected watermark and selects its neighbour. Watermarks use
    /// OnVisualOverlayPropertyChanged, so that handler is the one detached.
    /// </summary>
    private void RemoveSelectedWatermark()
    {
        if (SelectedWatermark is null || IsWatermarkTrackLocked(SelectedWatermark.TrackIndex))
        {
            return;
        }

        SaveUndoSnapshot();
        // The index is read before removal so the item that moves into that slot can be selected.
        var index = WatermarkLayers.IndexOf(SelectedWatermark);
        SelectedWatermark.PropertyChanged -= OnVisualOverlayPropertyChanged;
        WatermarkLayers.Remove(SelectedWatermark);
        // Clamping keeps the old position in range. Removing index 0 of 3 selects the former
        // second item, now at index 0. Removing index 2 of 3 clamps to 1, the new last item.
        SelectedWatermark = WatermarkLayers.Count == 0
            ? null
            : WatermarkLayers[Math.Clamp(index, 0, WatermarkLayers.Count - 1)];
        _selectedTimelineItem = SelectedWatermark;
        RefreshTimelineLayout();
        OnPropertyChanged(nameof(LayerCountText));
        StatusMessage = "Marca d'água removida.";
        OnProjectChanged();
        RefreshCommands();
    }

    /// <summary>
    /// Works like RemoveSelectedTextLayer: on an unlocked track it unsubscribes the handler,
    /// removes the annotation and selects the last remaining one, or null.
    /// </summary>
    private void RemoveSelectedAnnotation()
    {
        if (SelectedAnnotation is null || IsAnnotationTrackLocked(SelectedAnnotation.TrackIndex))
        {
            return;
        }

        SaveUndoSnapshot();
        var removed = SelectedAnnotation;
        removed.PropertyChanged -= OnOverlayPropertyChanged;
        AnnotationLayers.Remove(removed);
        SelectedAnnotation = AnnotationLayers.LastOrDefault();
        _selectedTimelineItem = SelectedAnnotation;
        RefreshTimelineLayout();
        OnPropertyChanged(nameof(LayerCountText));
        StatusMessage = "Sinalização removida.";
        OnProjectChanged();
        RefreshCommands();
    }

    /// <summary>
    /// Clearing the annotation selection first leaves the new text layer from AddTextLayer as the
    /// only overlay selection.
    /// </summary>
    private void PrepareTextPanel()
    {
        SelectedAnnotation = null;
        ActiveEditorPanel = "Texto";
        AddTextLayer();
        // Set after AddTextLayer, so this is the message shown once the panel opens.
        StatusMessage = "Texto criado no vídeo. Escreva no campo abaixo e arraste na prévia.";
    }

    /// <summary>
    /// Opens the commentary panel and prepares camera and reaction sources.
    /// </summary>
    private void OpenWebcamPanel()
    {
        ActiveEditorPanel = "Comentário";
        // The panel is docked right only when no dock side is set yet, so an earlier left or top
        // choice is kept.
        if (_focusedToolDock == VideoEditorFocusedToolDock.None)
        {
            SetFocusedToolDock(VideoEditorFocusedToolDock.Right);
        }
        // Started without awaiting, so the panel opens while the camera preferences load.
        _ = LoadReactionCameraEnhancementPreferencesAsync();
        // Sources are refreshed only when the list is empty and the command currently allows it.
        if (ReactionVideoSources.Count == 0 && RefreshReactionSourcesCommand.CanExecute(null))
        {
            RefreshReactionSourcesCommand.Execute(null);
        }
    }

    /// <summary>
    /// Returning when the dock is unchanged avoids raising the three dock notifications again.
    /// </summary>
    private void SetFocusedToolDock(VideoEditorFocusedToolDock dock)
    {
        if (_focusedToolDock == dock)
        {
            return;
        }
        _focusedToolDock = dock;
        NotifyFocusedToolDockChanged();
    }

    /// <summary>
    /// Each of these bool properties depends on _focusedToolDock, so all three are raised together
    /// for any change of dock.
    /// </summary>
    private void NotifyFocusedToolDockChanged()
    {
        OnPropertyChanged(nameof(IsCameraToolPanelDockedLeft));
        OnPropertyChanged(nameof(IsCameraToolPanelDockedTop));
        OnPropertyChanged(nameof(IsCameraToolPanelDockedRight));
    }

    /// <summary>
    /// Used as a timeline command handler. A parameter of any other type is ignored. It selects the
    /// layer, seeks to its start and shows the text panel. The other Select…FromTimeline methods
    /// follow the same pattern for their own item types and panels.
    /// </summary>
    private void SelectTextLayerFromTimeline(object? parameter)
    {
        if (parameter is not VideoEditorLayerUiModel layer)
        {
            return;
        }

        SelectedLayer = layer;
        SeekProjectTime(layer.StartSeconds);
        ActiveEditorPanel = "Texto";
    }

    private void SelectAnnotationFromTimeline(object? parameter)
    {
        if (parameter is not VideoEditorAnnotationUiModel annotation)
        {
            return;
        }

        SelectedAnnotation = annotation;
        SeekProjectTime(annotation.StartSeconds);
        ActiveEditorPanel = "Elementos";
    }

    private void SelectReactionClipFromTimeline(object? parameter)
    {
        if (parameter is not VideoEditorReactionClipUiModel reaction)
        {
            return;
        }

        SelectedReactionClip = reaction;
        SeekProjectTime(reaction.TimelineStartSeconds);
        ActiveEditorPanel = "Comentário";
    }

    private void SelectWatermarkFromTimeline(object? parameter)
    {
        if (parameter is not VideoEditorWatermarkUiModel watermark)
        {
            return;
        }

        SelectedWatermark = watermark;
        SeekProjectTime(watermark.StartSeconds);
        ActiveEditorPanel = "Marca";
    }

    /// <summary>
    /// Unlike the other timeline selectors, this one leaves ActiveEditorPanel unchanged.
    /// </summary>
    private void SelectAudioClipFromTimeline(object? parameter)
    {
        if (parameter is not VideoEditorAudioClipUiModel audio)
        {
            return;
        }

        SelectedAudioClip = audio;
        SeekProjectTime(audio.TimelineStartSeconds);
    }

    /// <summary>
    /// Clears every overlay and clip-level selection, including the live reaction preview, then
    /// switches to the text panel with a ready message.
    /// </summary>
    public void ClearOverlaySelectionForNewItem()
    {
        SelectedLayer = null;
        SelectedAnnotation = null;
        SelectedAudioClip = null;
        SelectedReactionClip = null;
        SelectedWatermark = null;
        LiveReactionPreview.IsSelected = false;
        ActiveEditorPanel = "Texto";
        StatusMessage = "Prévia pronta para adicionar um novo texto ou elemento.";
    }

    /// <summary>
    /// Same clearing as ClearOverlaySelectionForNewItem, but the active panel and status message
    /// stay as they are.
    /// </summary>
    public void ClearOverlaySelectionMantendoOPainel()
    {
        SelectedLayer = null;
        SelectedAnnotation = null;
        SelectedAudioClip = null;
        SelectedReactionClip = null;
        SelectedWatermark = null;
        LiveReactionPreview.IsSelected = false;
    }

    /// <summary>
    /// Pushes the current state before an edit. It is skipped during RestoreSnapshot, so restoring
    /// does not add entries of its own.
    /// </summary>
    private void SaveUndoSnapshot()
    {
        if (_restoringSnapshot)
        {
            return;
        }

        _undoSnapshots.Add(CaptureSnapshot());
        // When over UndoCapacity, the oldest snapshot at index 0 is dropped, so the list holds at
        // most UndoCapacity states.
        if (_undoSnapshots.Count > UndoCapacity)
        {
            _undoSnapshots.RemoveAt(0);
        }

        // A new edit starts a new branch of history, so states that could be redone are discarded.
        _redoSnapshots.Clear();
        RefreshUndoRedoState();
    }

    /// <summary>
    /// Restores the most recent undo state and keeps the current state for Redo. With undo [A, B]
    /// and current state C, after Undo the state is B, undo holds [A] and redo holds [C].
    /// </summary>
    private void Undo()
    {
        if (_undoSnapshots.Count == 0)
        {
            return;
        }

        // The current state is captured before restoring, because RestoreSnapshot replaces it.
        var current = CaptureSnapshot();
        var snapshot = _undoSnapshots[^1];
        _undoSnapshots.RemoveAt(_undoSnapshots.Count - 1);
        _redoSnapshots.Add(current);
        RestoreSnapshot(snapshot);
        StatusMessage = "Desfeito.";
    }

    /// <summary>
    /// Mirror of Undo: the most recent redo state is restored and the current state is pushed onto
    /// the undo list.
    /// </summary>
    private void Redo()
    {
        if (_redoSnapshots.Count == 0)
        {
            return;
        }

        var current = CaptureSnapshot();
        var snapshot = _redoSnapshots[^1];
        _redoSnapshots.RemoveAt(_redoSnapshots.Count - 1);
        // Added directly rather than through SaveUndoSnapshot so the remaining redo states are not
        // cleared. Each Redo follows an Undo that removed one entry, so the undo list stays within
        // UndoCapacity.
        _undoSnapshots.Add(current);
        RestoreSnapshot(snapshot);
        StatusMessage = "Refeito.";
    }

    /// <summary>
    /// Records the project as plain value records so that RestoreSnapshot can rebuild it later.
    /// </summary>
    private VideoEditorSnapshot CaptureSnapshot()
    {
        // Each collection is copied into arrays of value records, and pen points into new arrays,
        // so later edits to the live objects do not change the snapshot. Selections are kept as
        // list indices, null when nothing is selected, because restored objects are new instances.
        // The playhead, playback position, zoom, output path, active panel and frame aspect are
        // included, so Undo also restores these.
        return new VideoEditorSnapshot(
            VideoClips.Select(clip => new ClipSnapshot(
                    clip.SourcePath, clip.CreatedAt, clip.Name, clip.TrimStartSeconds, clip.TrimDurationSeconds,
                    clip.SourceDurationSeconds, clip.TransitionAfter.Kind, clip.TransitionDurationSeconds,
                    clip.TimelineStartSeconds, clip.VideoTrackIndex, clip.FrameScale, clip.FrameX, clip.FrameY,
                    clip.IncludeOriginalAudio, clip.IsTimelinePositionPinned, clip.OriginalAudioVolume))
                .ToArray(),
            ReactionClips.Select(reaction => new ReactionSnapshot(
                    reaction.SourcePath, reaction.CreatedAt, reaction.Name, reaction.TrimStartSeconds, reaction.TrimDurationSeconds,
                    reaction.SourceDurationSeconds, reaction.TimelineStartSeconds, reaction.TrackIndex, reaction.X,
                    reaction.Y, reaction.Width, reaction.Height, reaction.Opacity, reaction.RotationDegrees,
                    reaction.IncludeAudio, reaction.Volume))
                .ToArray(),
            AudioClips.Select(audio => new AudioSnapshot(
                    audio.SourcePath, audio.CreatedAt, audio.Name, audio.Kind, audio.TrimStartSeconds, audio.TrimDurationSeconds,
                    audio.SourceDurationSeconds, audio.TimelineStartSeconds, audio.AudioTrackIndex, audio.Volume))
                .ToArray(),
            TextLayers.Select(layer => new TextSnapshot(
                    layer.Name, layer.Text, layer.StartSeconds, layer.DurationSeconds, layer.TrackIndex, layer.X, layer.Y,
                    layer.FontSize, layer.FontColor, layer.BoxEnabled, layer.Scale, layer.RotationDegrees, layer.BoxColor,
                    layer.BoxPadding))
                .ToArray(),
            WatermarkLayers.Select(watermark => new WatermarkSnapshot(
                    watermark.SourcePath, watermark.Name, watermark.StartSeconds, watermark.DurationSeconds, watermark.TrackIndex,
                    watermark.X, watermark.Y, watermark.Width, watermark.Height, watermark.Opacity, watermark.RotationDegrees,
                    watermark.MultiplyBlend))
                .ToArray(),
            AnnotationLayers.Select(annotation => new AnnotationSnapshot(
                    annotation.Name, annotation.Text, annotation.Prefix, annotation.StartSeconds, annotation.DurationSeconds,
                    annotation.TrackIndex, annotation.X, annotation.Y, annotation.FontSize, annotation.FontColor,
                    annotation.BoxEnabled, annotation.Scale, annotation.RotationDegrees))
                .ToArray(),
            PenStrokes.Select(stroke => new PenStrokeSnapshot(
                    stroke.Name, stroke.Color, stroke.Thickness, stroke.StartSeconds, stroke.DurationSeconds,
                    stroke.TrackIndex, stroke.FollowMotion,
                    stroke.NormalizedPoints.Select(point => new PenPointSnapshot(point.X, point.Y)).ToArray()))
                .ToArray(),
            SelectedClip is null ? null : VideoClips.IndexOf(SelectedClip),
            SelectedReactionClip is null ? null : ReactionClips.IndexOf(SelectedReactionClip),
            SelectedAudioClip is null ? null : AudioClips.IndexOf(SelectedAudioClip),
            SelectedLayer is null ? null : TextLayers.IndexOf(SelectedLayer),
            SelectedWatermark is null ? null : WatermarkLayers.IndexOf(SelectedWatermark),
            SelectedAnnotation is null ? null : AnnotationLayers.IndexOf(SelectedAnnotation),
            TimelinePositionSeconds,
            PlaybackPositionSeconds,
            TimelineZoomPercent,
            OutputPath,
            ActiveEditorPanel,
            SelectedFrameAspect.Aspect);
    }
}
