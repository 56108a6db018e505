/*
 * Splits timeline items at the playhead, removes audio and reaction clips, adds text layers, and
 * drives the "Dados" panel: it builds patient, professional, date and procedure summary strings,
 * dictates speech into the selected text layer, and inserts or moves those data as text layers on
 * the video. Most edits run in the same order: check the track lock, take an undo snapshot, change
 * the collection, attach or detach the item's PropertyChanged handler, select the result, refresh
 * the timeline layout, set a status message, then raise LayerCountText and OnProjectChanged. The
 * professional name, registry type and dictation settings are loaded from the settings service
 * once, when the Dados panel is first opened.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;
using OblaVo.Capture.Contracts;
using OblaVo.Desktop.Infrastructure;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;
using Microsoft.Win32;

namespace OblaVo.Desktop.ViewModels;

public sealed partial class VideoEditorViewModel : PageViewModel
{
    /// <summary>
    /// Cuts a reaction clip in two at TimelinePositionSeconds. The original becomes the first part
    /// by shortening its trim, and a new clip becomes the second part. A clip on a locked track, or
    /// one not in ReactionClips, is left unchanged with no message.
    /// </summary>
    private void SplitReactionClip(VideoEditorReactionClipUiModel reaction)
    {
        if (IsReactionTrackLocked(reaction.TrackIndex))
        {
            return;
        }

        var reactionIndex = ReactionClips.IndexOf(reaction);
        if (reactionIndex < 0)
        {
            return;
        }

        // firstDuration is how far the playhead sits inside the clip, and each side must keep more
        // than 0.1 s. Example: a clip starts at 10 with a visual duration of 6; a playhead at 12.5
        // gives 2.5 and is accepted, while a playhead at 10.05 gives 0.05 and is refused.
        var firstDuration = TimelinePositionSeconds - reaction.TimelineStartSeconds;
        if (firstDuration <= 0.1 || firstDuration >= reaction.VisualDurationSeconds - 0.1)
        {
            StatusMessage = "Posicione a linha vermelha dentro do comentário com vídeo antes de dividir.";
            return;
        }

        // The snapshot is taken before anything changes, so undo brings back the single uncut
        // clip.
        SaveUndoSnapshot();
        // originalTrimEnd is the source time where the clip stopped playing, or null when it had
        // no trim duration. In the null case the second part also stays open-ended. Example: trim
        // start 4 and duration 6 give an end of 10; a cut after 2.5 s starts the second part at
        // 6.5 with 3.5 s.
        var originalTrimEnd = reaction.TrimDurationSeconds is { } originalTrimDuration
            ? reaction.TrimStartSeconds + originalTrimDuration
            : (double?)null;
        var secondTrimStart = reaction.TrimStartSeconds + firstDuration;

        reaction.TrimDurationSeconds = firstDuration;
        // The 0.1 floor keeps the second part's trim duration positive even if the cut lands at
        // the trim end.
        double? secondTrimDuration = originalTrimEnd is { } end
            ? Math.Max(0.1, end - secondTrimStart)
            : null;

        // The new part copies every position, size, opacity, rotation and audio setting, so
        // playback looks the same across the cut. It takes the editor's current
        // TimelinePixelsPerSecond.
        var secondPart = new VideoEditorReactionClipUiModel(ReactionClips.Count + 1, reaction.SourcePath, reaction.CreatedAt)
        {
            Name = $"{reaction.Name} continuação",
            TrimStartSeconds = secondTrimStart,
            TrimDurationSeconds = secondTrimDuration,
            SourceDurationSeconds = reaction.SourceDurationSeconds,
            TimelineStartSeconds = reaction.TimelineStartSeconds + firstDuration,
            TrackIndex = reaction.TrackIndex,
            X = reaction.X,
            Y = reaction.Y,
            Width = reaction.Width,
            Height = reaction.Height,
            Opacity = reaction.Opacity,
            RotationDegrees = reaction.RotationDegrees,
            IncludeAudio = reaction.IncludeAudio,
            Volume = reaction.Volume,
            TimelinePixelsPerSecond = TimelinePixelsPerSecond
        };
        // This is the same handler that RemoveSelectedReactionClip later detaches, so the new part
        // is tracked like any other visual overlay.
        secondPart.PropertyChanged += OnVisualOverlayPropertyChanged;
        // Inserting it right after the original keeps the two halves next to each other in the
        // collection.
        ReactionClips.Insert(reactionIndex + 1, secondPart);
        SelectedReactionClip = secondPart;
        RefreshTimelineLayout();
        StatusMessage = "Comentário com vídeo dividido na linha do tempo.";
        OnPropertyChanged(nameof(LayerCountText));
        OnProjectChanged();
    }

    private void SplitSelectedTextLayer()
    {
        if (SelectedLayer is not null)
        {
            SplitTextLayer(SelectedLayer);
        }
    }

    /// <summary>
    /// Applies the same lock, membership and 0.1 s margin rules as the reaction split. A text layer
    /// has no trim, so the cut shortens DurationSeconds directly.
    /// </summary>
    private void SplitTextLayer(VideoEditorLayerUiModel layer)
    {
        if (IsTextTrackLocked(layer.TrackIndex))
        {
            return;
        }

        var layerIndex = TextLayers.IndexOf(layer);
        if (layerIndex < 0)
        {
            return;
        }

        var firstDuration = TimelinePositionSeconds - layer.StartSeconds;
        if (firstDuration <= 0.1 || firstDuration >= layer.DurationSeconds - 0.1)
        {
            StatusMessage = "Posicione a linha vermelha dentro do texto antes de dividir.";
            return;
        }

        SaveUndoSnapshot();

        // Example: a layer at 2 s lasting 5 s, with the playhead at 4, keeps 2 s. The new part
        // starts at 4 and lasts max(0.1, 5 − 2) = 3 s.
        var originalDuration = layer.DurationSeconds;
        layer.DurationSeconds = firstDuration;
        // Text, font, box and transform settings are all copied, so the second part renders like
        // the first.
        var secondPart = new VideoEditorLayerUiModel(TextLayers.Count + 1)
        {
            Name = $"{layer.Name} continuação",
            Text = layer.Text,
            StartSeconds = layer.StartSeconds + firstDuration,
            DurationSeconds = Math.Max(0.1, originalDuration - firstDuration),
            TrackIndex = layer.TrackIndex,
            X = layer.X,
            Y = layer.Y,
            FontSize = layer.FontSize,
            FontColor = layer.FontColor,
            BoxEnabled = layer.BoxEnabled,
            BoxColor = layer.BoxColor,
            BoxPadding = layer.BoxPadding,
            Scale = layer.Scale,
            RotationDegrees = layer.RotationDegrees,
            TimelinePixelsPerSecond = TimelinePixelsPerSecond
        };
        secondPart.PropertyChanged += OnOverlayPropertyChanged;
        TextLayers.Insert(layerIndex + 1, secondPart);
        SelectedLayer = secondPart;
        RefreshTimelineLayout();
        StatusMessage = "Texto dividido na linha do tempo.";
        OnPropertyChanged(nameof(LayerCountText));
        OnProjectChanged();
    }

    private void SplitSelectedWatermark()
    {
        if (SelectedWatermark is not null)
        {
            SplitWatermark(SelectedWatermark);
        }
    }

    /// <summary>
    /// Splits a watermark the same way a text layer is split. The new part keeps the same source
    /// image and blend setting.
    /// </summary>
    private void SplitWatermark(VideoEditorWatermarkUiModel watermark)
    {
        if (IsWatermarkTrackLocked(watermark.TrackIndex))
        {
            return;
        }

        var watermarkIndex = WatermarkLayers.IndexOf(watermark);
        if (watermarkIndex < 0)
        {
            return;
        }

        var firstDuration = TimelinePositionSeconds - watermark.StartSeconds;
        if (firstDuration <= 0.1 || firstDuration >= watermark.DurationSeconds - 0.1)
        {
            StatusMessage = "Posicione a linha vermelha dentro da marca d'água antes de dividir.";
            return;
        }

        SaveUndoSnapshot();
        // Example: a watermark lasting 8 s, cut 3 s in, leaves the original at 3 s and creates a
        // part lasting 5 s that starts 3 s later.
        var originalDuration = watermark.DurationSeconds;
        watermark.DurationSeconds = firstDuration;
        var secondPart = new VideoEditorWatermarkUiModel(WatermarkLayers.Count + 1, watermark.SourcePath)
        {
            Name = $"{watermark.Name} continuação",
            StartSeconds = watermark.StartSeconds + firstDuration,
            DurationSeconds = Math.Max(0.1, originalDuration - firstDuration),
            TrackIndex = watermark.TrackIndex,
            X = watermark.X,
            Y = watermark.Y,
            Width = watermark.Width,
            Height = watermark.Height,
            Opacity = watermark.Opacity,
            RotationDegrees = watermark.RotationDegrees,
            MultiplyBlend = watermark.MultiplyBlend,
            TimelinePixelsPerSecond = TimelinePixelsPerSecond
        };
        secondPart.PropertyChanged += OnVisualOverlayPropertyChanged;
        WatermarkLayers.Insert(watermarkIndex + 1, secondPart);
        SelectedWatermark = secondPart;
        RefreshTimelineLayout();
        StatusMessage = "Marca d'água dividida na linha do tempo.";
        OnPropertyChanged(nameof(LayerCountText));
        OnProjectChanged();
    }

    private void SplitSelectedAnnotation()
    {
        if (SelectedAnnotation is not null)
        {
            SplitAnnotation(SelectedAnnotation);
        }
    }

    /// <summary>
    /// Splits an annotation the same way a text layer is split. Prefix and Text go through the
    /// constructor, and the style fields are copied afterwards.
    /// </summary>
    private void SplitAnnotation(VideoEditorAnnotationUiModel annotation)
    {
        if (IsAnnotationTrackLocked(annotation.TrackIndex))
        {
            return;
        }

        var annotationIndex = AnnotationLayers.IndexOf(annotation);
        if (annotationIndex < 0)
        {
            return;
        }

        var firstDuration = TimelinePositionSeconds - annotation.StartSeconds;
        if (firstDuration <= 0.1 || firstDuration >= annotation.DurationSeconds - 0.1)
        {
            StatusMessage = "Posicione a linha vermelha dentro da sinalização antes de dividir.";
            return;
        }

        SaveUndoSnapshot();
        var originalDuration = annotation.DurationSeconds;
        annotation.DurationSeconds = firstDuration;
        var secondPart = new VideoEditorAnnotationUiModel(AnnotationLayers.Count + 1, annotation.Prefix, annotation.Text)
        {
            Name = $"{annotation.Name} continuação",
            StartSeconds = annotation.StartSeconds + firstDuration,
            DurationSeconds = Math.Max(0.1, originalDuration - firstDuration),
            TrackIndex = annotation.TrackIndex,
            X = annotation.X,
            Y = annotation.Y,
            FontSize = annotation.FontSize,
            FontColor = annotation.FontColor,
            BoxEnabled = annotation.BoxEnabled,
            Scale = annotation.Scale,
            RotationDegrees = annotation.RotationDegrees,
            TimelinePixelsPerSecond = TimelinePixelsPerSecond
        };
        secondPart.PropertyChanged += OnOverlayPropertyChanged;
        AnnotationLayers.Insert(annotationIndex + 1, secondPart);
        SelectedAnnotation = secondPart;
        RefreshTimelineLayout();
        StatusMessage = "Sinalização dividida na linha do tempo.";
        OnPropertyChanged(nameof(LayerCountText));
        OnProjectChanged();
    }

    /// <summary>
    /// Removes the selected audio clip from the timeline only; the status message says the file
    /// itself stays. Nothing happens when there is no selection or its audio track is locked.
    /// </summary>
    private void RemoveSelectedAudioClip()
    {
        if (SelectedAudioClip is null || IsAudioTrackLocked(SelectedAudioClip.AudioTrackIndex))
        {
            return;
        }

        SaveUndoSnapshot();
        // The index is read before removal so the next selection can take the same slot.
        var removedIndex = AudioClips.IndexOf(SelectedAudioClip);
        // The handler is detached before removal so the clip no longer reaches the view model once
        // it is gone.
        SelectedAudioClip.PropertyChanged -= OnAudioPropertyChanged;
        AudioClips.Remove(SelectedAudioClip);
        // The clip that moved into the freed slot is selected, or the new last clip if the removed
        // one was last. Example: removing index 2 of 3 leaves 2 clips, and Clamp(2, 0, 1) = 1
        // picks the new last one.
        SelectedAudioClip = AudioClips.Count == 0 ? null : AudioClips[Math.Clamp(removedIndex, 0, AudioClips.Count - 1)];
        // The backing field is set directly so the generic timeline selection matches the audio
        // selection.
        _selectedTimelineItem = SelectedAudioClip;
        RefreshTimelineLayout();
        StatusMessage = "Áudio removido da linha do tempo. O arquivo original não foi apagado.";
        OnPropertyChanged(nameof(LayerCountText));
        OnProjectChanged();
        // RefreshCommands runs because the remove and selection commands depend on whether a clip
        // is still selected.
        RefreshCommands();
    }

    /// <summary>
    /// Works like the audio removal, for the selected reaction clip and its visual-overlay handler.
    /// </summary>
    private void RemoveSelectedReactionClip()
    {
        if (SelectedReactionClip is null || IsReactionTrackLocked(SelectedReactionClip.TrackIndex))
        {
            return;
        }

        SaveUndoSnapshot();
        var removedIndex = ReactionClips.IndexOf(SelectedReactionClip);
        SelectedReactionClip.PropertyChanged -= OnVisualOverlayPropertyChanged;
        ReactionClips.Remove(SelectedReactionClip);
        // Uses the same clamped index as the audio removal, so the neighbour that took the removed
        // slot becomes selected.
        SelectedReactionClip = ReactionClips.Count == 0 ? null : ReactionClips[Math.Clamp(removedIndex, 0, ReactionClips.Count - 1)];
        _selectedTimelineItem = SelectedReactionClip;
        RefreshTimelineLayout();
        StatusMessage = "Comentário com vídeo removido da linha do tempo. O arquivo original não foi apagado.";
        OnPropertyChanged(nameof(LayerCountText));
        OnProjectChanged();
        RefreshCommands();
    }

    /// <summary>
    /// Adds a 5-second text at the playhead on the next free text track, never below track 1. No
    /// track lock is checked here.
    /// </summary>
    private void AddTextLayer()
    {
        SaveUndoSnapshot();
        var start = TimelinePositionSeconds;
        var layer = new VideoEditorLayerUiModel(TextLayers.Count + 1)
        {
            StartSeconds = start,
            DurationSeconds = 5,
            TrackIndex = Math.Max(1, NextFreeOverlayTrackIndex(VideoEditorTimelineTrackKind.Text)),
            Text = "Texto " + (TextLayers.Count + 1).ToString(CultureInfo.InvariantCulture),
            TimelinePixelsPerSecond = TimelinePixelsPerSecond
        };
        layer.PropertyChanged += OnOverlayPropertyChanged;
        TextLayers.Add(layer);
        SelectedLayer = layer;
        RefreshOverlayPreviewVisibility();

        RefreshTimelineLayout();
        OnPropertyChanged(nameof(LayerCountText));
        StatusMessage = "Texto adicionado em uma linha própria da linha do tempo. Arraste na prévia para posicionar ou para outra trilha.";
        OnProjectChanged();
        RefreshCommands();
    }

    /// <summary>
    /// The name comes from the procedure metadata when present, otherwise from _patientName. The ??
    /// only falls back on null, not on an empty string. Age and sex are appended with " · "
    /// separators.
    /// </summary>
    public string DadosPaciente
    {
        get
        {
            var nome = TextOrDefault(_procedureMetadata?.PatientName ?? _patientName, "Paciente não informado");
            var detalhes = new List<string>();
            if (!string.IsNullOrWhiteSpace(_patientAge))
            {
                var idade = _patientAge.Trim();
                // " anos" is added only when the age has no letters. "42" becomes "42 anos", while
                // "6 meses" is kept as typed.
                detalhes.Add(idade.Any(char.IsLetter) ? idade : idade + " anos");
            }

            if (!string.IsNullOrWhiteSpace(_patientSex))
            {
                detalhes.Add(_patientSex.Trim());
            }

            return detalhes.Count == 0 ? nome : nome + " · " + string.Join(" · ", detalhes);
        }
    }

    public string DadosProcedimento =>
        TextOrDefault(_procedureMetadata?.ProcedureName ?? _procedureName, "Procedimento não informado");

    public string DadosCrm =>
        TextOrDefault(_procedureMetadata?.Crm ?? string.Empty, "CRM não informado");

    public string DadosData => FormatarDataDoProcedimento();

    /// <summary>
    /// The setter trims the value and turns null into empty. Only a real change raises the
    /// dependent properties and starts a save that is not awaited; SalvarNomeDoProfissionalAsync
    /// logs its own failures.
    /// </summary>
    public string NomeDoProfissional
    {
        get => _nomeDoProfissional;
        set
        {
            var valor = (value ?? string.Empty).Trim();
            if (!SetProperty(ref _nomeDoProfissional, valor))
            {
                return;
            }

            OnPropertyChanged(nameof(DadosProfissional));
            OnPropertyChanged(nameof(DadosResumoText));
            _ = SalvarNomeDoProfissionalAsync();
        }
    }

    /// <summary>
    /// A typed name wins over the metadata DoctorName. The registry number gets the label from
    /// TipoDeRegistroDoProfissional. With no name it shows just "CRM 123" or "Profissional não
    /// informado"; with both it shows "Nome · CRM 123".
    /// </summary>
    public string DadosProfissional
    {
        get
        {
            var nome = NomeDoProfissional;
            if (string.IsNullOrWhiteSpace(nome))
            {
                nome = TextOrDefault(_procedureMetadata?.DoctorName ?? string.Empty, string.Empty);
            }

            var registro = _procedureMetadata?.Crm ?? string.Empty;
            var rotulo = TipoDeRegistroDoProfissional;
            if (string.IsNullOrWhiteSpace(nome))
            {
                return string.IsNullOrWhiteSpace(registro)
                    ? "Profissional não informado"
                    : rotulo + " " + registro;
            }

            return string.IsNullOrWhiteSpace(registro)
                ? nome
                : nome + " · " + rotulo + " " + registro;
        }
    }

    /// <summary>
    /// Falls back to "CRM" until a registry type has been loaded from settings.
    /// </summary>
    private string TipoDeRegistroDoProfissional =>
        string.IsNullOrWhiteSpace(_tipoDeRegistroProfissional) ? "CRM" : _tipoDeRegistroProfissional!;

    public string DadosResumoText =>
        "Paciente: " + DadosPaciente + "\n" +
        "Profissional: " + DadosProfissional + "\n" +
        "Data: " + DadosData + "\n" +
        "Procedimento: " + DadosProcedimento;

    /// <summary>
    /// A change refreshes the button caption and the CanExecute of the dictate and cancel commands,
    /// which depend on this flag.
    /// </summary>
    public bool IsDictating
    {
        get => _isDictating;
        private set
        {
            if (SetProperty(ref _isDictating, value))
            {
                OnPropertyChanged(nameof(DictationButtonText));
                DitarNoTextoCommand.NotifyCanExecuteChanged();
                CancelarDitadoCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Shows the configured recording length, which CarregarNomeDoProfissionalAsync sets. Example:
    /// "Ditar por voz (8s)".
    /// </summary>
    public string DictationButtonText => IsDictating
        ? "Gravando... " + _dictationSeconds + "s"
        : "Ditar por voz (" + _dictationSeconds + "s)";

    public string DictationStatusText
    {
        get => _dictationStatusText;
        private set => SetProperty(ref _dictationStatusText, value);
    }

    /// <summary>
    /// The target layer is captured before recording, so changing the selection mid-recording still
    /// writes into the original layer. A selected layer and a configured microphone are required
    /// before anything starts.
    /// </summary>
    private async Task DitarNoTextoAsync()
    {
        var camada = SelectedLayer;
        if (camada is null)
        {
            DictationStatusText = "Selecione um texto do vídeo (na prévia ou na faixa Texto) antes de ditar.";
            return;
        }

        if (string.IsNullOrWhiteSpace(_dictationMicrophoneName))
        {
            DictationStatusText = "Escolha o microfone em Configurações → Modelos de documentos (campo Microfone).";
            return;
        }

        IsDictating = true;
        // Each run gets its own token source, which CancelarDitado signals and the finally block
        // disposes.
        _dictationCancellation = new CancellationTokenSource();
        try
        {
            // The progress object is created on the UI thread, so each reported message is posted
            // back there before it touches the bound status text.
            var progress = new Progress<string>(mensagem => DictationStatusText = mensagem);
            // ConfigureAwait(true) resumes on the UI thread, which the following property writes
            // need.
            var resultado = await _ditado.DitarAsync(_dictationMicrophoneName, _dictationSeconds, progress, _dictationCancellation.Token).ConfigureAwait(true);
            // The undo snapshot is taken only after recognition succeeds, so a cancelled or failed
            // dictation leaves no undo entry.
            SaveUndoSnapshot();
            // An empty layer takes the result as is. Otherwise the result is appended after
            // trimming trailing space. Example: "Lesão " plus "benigna" becomes "Lesão benigna".
            camada.Text = string.IsNullOrWhiteSpace(camada.Text) ? resultado : camada.Text.TrimEnd() + " " + resultado;
            DictationStatusText = "Pronto: \"" + resultado + "\" entrou no texto selecionado.";
            OnProjectChanged();
            RefreshCommands();
        }
        catch (OperationCanceledException)
        {
            DictationStatusText = "Ditado cancelado.";
        }
        catch (Exception ex)
        {
            // Other failures are logged and their message is shown in the dictation status.
            App.LogFailure("EditorDictation", ex);
            DictationStatusText = ex.Message;
        }
        finally
        {
            // Clearing the field makes a later CancelarDitado do nothing, and resetting
            // IsDictating re-enables the dictate command.
            _dictationCancellation?.Dispose();
            _dictationCancellation = null;
            IsDictating = false;
        }
    }

    /// <summary>
    /// Does nothing when no dictation is running, because the field is null then.
    /// </summary>
    private void CancelarDitado() => _dictationCancellation?.Cancel();

    /// <summary>
    /// Ignores parameters that are not pen strokes or are no longer in PenStrokes. Otherwise it
    /// selects the stroke for dragging and shows the Elementos panel.
    /// </summary>
    private void SelectPenStrokeFromTimeline(object? parametro)
    {
        if (parametro is not VideoEditorPenStrokeUiModel stroke || !PenStrokes.Contains(stroke))
        {
            return;
        }

        SelectTimelineClipForDrag(stroke);
        ActiveEditorPanel = "Elementos";
    }

    /// <summary>
    /// A configured microphone id wins. Otherwise the first suggested device under
    /// "ditado-microfone" is used. Otherwise the result is empty, which DitarNoTextoAsync refuses.
    /// </summary>
    private static string ConfigurarMicrofoneDoDitado(DesktopSettingsUiModel configuracao)
    {
        var configurada = (configuracao.DictationMicrophoneId ?? string.Empty).Trim();
        if (configurada.Length > 0)
        {
            return configurada;
        }

        return configuracao.FieldSuggestions.TryGetValue("ditado-microfone", out var dispositivos) && dispositivos.Count > 0
            ? (dispositivos[0] ?? string.Empty).Trim()
            : string.Empty;
    }

    private void AbrirPainelDados()
    {
        ActiveEditorPanel = "Dados";
        // The settings load is started without awaiting so the panel switches at once.
        _ = CarregarNomeDoProfissionalAsync();
    }

    /// <summary>
    /// Loads the professional name, registry type and dictation settings once per view model.
    /// </summary>
    private async Task CarregarNomeDoProfissionalAsync()
    {
        if (_nomeDoProfissionalCarregado)
        {
            return;
        }

        // The flag is set before the await, so a second opening during the load does not reload.
        // Because it stays set after a failure, the load is not retried.
        _nomeDoProfissionalCarregado = true;
        try
        {
            var configuracao = await _settingsService.LoadAsync(CancellationToken.None).ConfigureAwait(true);
            _dictationMicrophoneName = ConfigurarMicrofoneDoDitado(configuracao);
            // A value of zero or less means 8, then the result is clamped to 3–60 seconds.
            // Example: 120 becomes 60 and 2 becomes 3.
            _dictationSeconds = Math.Clamp(configuracao.DictationSeconds <= 0 ? 8 : configuracao.DictationSeconds, 3, 60);
            OnPropertyChanged(nameof(DictationButtonText));
            if (!string.IsNullOrWhiteSpace(configuracao.ProfessionalRegistryType))
            {
                _tipoDeRegistroProfissional = configuracao.ProfessionalRegistryType.Trim();
                OnPropertyChanged(nameof(DadosProfissional));
                OnPropertyChanged(nameof(DadosResumoText));
            }
            // The stored name fills in only when nothing has been typed. It is written to the
            // field rather than the property, so it does not trigger a save back to settings.
            if (string.IsNullOrWhiteSpace(_nomeDoProfissional) && !string.IsNullOrWhiteSpace(configuracao.ProfessionalName))
            {
                _nomeDoProfissional = configuracao.ProfessionalName;
                OnPropertyChanged(nameof(NomeDoProfissional));
                OnPropertyChanged(nameof(DadosProfissional));
                OnPropertyChanged(nameof(DadosResumoText));
            }
        }
        catch (Exception ex)
        {
            App.LogFailure("DadosNomeProfissional", ex);
        }
    }

    /// <summary>
    /// Reloads the current settings and saves only when the stored name differs by ordinal
    /// comparison. Errors are logged and not shown to the user.
    /// </summary>
    private async Task SalvarNomeDoProfissionalAsync()
    {
        try
        {
            var configuracao = await _settingsService.LoadAsync(CancellationToken.None).ConfigureAwait(true);
            if (string.Equals(configuracao.ProfessionalName, NomeDoProfissional, StringComparison.Ordinal))
            {
                return;
            }

            configuracao.ProfessionalName = NomeDoProfissional;
            await _settingsService.SaveAsync(configuracao, CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            App.LogFailure("DadosNomeProfissionalSave", ex);
        }
    }

    /// <summary>
    /// A date string from the metadata is returned unchanged. Otherwise _procedureDate, or the
    /// current time, is shown in local time as dd/MM/yyyy.
    /// </summary>
    private string FormatarDataDoProcedimento()
    {
        var data = _procedureMetadata?.ProcedureDate;
        if (!string.IsNullOrEmpty(data))
        {
            return data;
        }

        var agora = _procedureDate ?? DateTimeOffset.Now;
        return agora.LocalDateTime.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Each insert helper passes a display name, the text, a style id, and X and Y as fractions of
    /// the preview size. 0.86 puts the text near the bottom and 0.07 near the top.
    /// </summary>
    private void InserirDadosPaciente() =>
        InserirDadoNoVideo("Paciente", DadosPaciente, "patient-footer", 0.03, 0.86);

    private void InserirDadosProfissional() =>
        InserirDadoNoVideo("Profissional e CRM", DadosProfissional, "signature", 0.03, 0.74);

    private void InserirDadosData() =>
        InserirDadoNoVideo("Data do procedimento", DadosData, "caption", 0.62, 0.86);

    private void InserirDadosProcedimento() =>
        InserirDadoNoVideo("Nome do procedimento", DadosProcedimento, "procedure-name", 0.03, 0.07);

    private void InserirCabecalhoDados() =>
        InserirDadoNoVideo("Cabeçalho do procedimento", DadosProcedimento, "clinical-header", 0.03, 0.07);

    /// <summary>
    /// Joins patient, professional and date into one footer line using the same " · " separator as
    /// the individual fields.
    /// </summary>
    private void InserirDadosCompletos() =>
        InserirDadoNoVideo(
            "Dados completos",
            DadosPaciente + " · " + DadosProfissional + " · " + DadosData,
            "patient-footer",
            0.03,
            0.86);

    /// <summary>
    /// Requires a loaded video and no export in progress. The new layer starts at 0 on track 1 and
    /// lasts the whole project, with at least 3 s.
    /// </summary>
    private void InserirDadoNoVideo(string nome, string texto, string estiloId, double xPercent, double yPercent)
    {
        if (!HasVideo || IsExporting)
        {
            StatusMessage = "Adicione um vídeo antes de inserir os dados do procedimento.";
            return;
        }

        SaveUndoSnapshot();
        // The 640×360 fallback covers a preview that has not been measured yet.
        var larguraPrevia = PreviewFrameWidth > 1 ? PreviewFrameWidth : 640d;
        var alturaPrevia = PreviewFrameHeight > 1 ? PreviewFrameHeight : 360d;
        var camada = new VideoEditorLayerUiModel(TextLayers.Count + 1)
        {
            Name = nome,
            Text = texto,
            StartSeconds = 0,
            DurationSeconds = Math.Max(3, GetProjectDurationSeconds()),
            TrackIndex = 1,
            X = (int)Math.Round(Math.Clamp(larguraPrevia * xPercent, 0, Math.Max(0, larguraPrevia - 40))),
            Y = (int)Math.Round(Math.Clamp(alturaPrevia * yPercent, 0, Math.Max(0, alturaPrevia - 24))),
            TimelinePixelsPerSecond = TimelinePixelsPerSecond
        };
        camada.PropertyChanged += OnOverlayPropertyChanged;
        TextLayers.Add(camada);
        SelectedLayer = camada;
        ActiveEditorPanel = "Dados";
        // The style is applied after SelectedLayer is set, so the style refresh at the end of
        // AplicarEstiloDeDado runs with the new layer selected.
        AplicarEstiloDeDado(camada, estiloId);
        RefreshOverlayPreviewVisibility();
        RefreshTimelineLayout();
        OnPropertyChanged(nameof(LayerCountText));
        StatusMessage = nome + " inserido como texto no vídeo. Arraste na prévia para posicionar e escolha o estilo abaixo.";
        OnProjectChanged();
        RefreshCommands();
    }

    /// <summary>
    /// Picks the option with a matching id, compared case-insensitively, among options that apply a
    /// style. Otherwise it takes the first such option; First throws if there is none.
    /// </summary>
    private void AplicarEstiloDeDado(VideoEditorLayerUiModel camada, string estiloId)
    {
        VideoEditorTextStyleOption opcao =
            TextStyleOptions.FirstOrDefault(item => string.Equals(item.Id, estiloId, StringComparison.OrdinalIgnoreCase) && item.AppliesStyle)
            ?? TextStyleOptions.First(item => item.AppliesStyle);

        camada.FontSize = opcao.FontSize;
        camada.FontColor = opcao.FontColor;
        camada.BoxEnabled = opcao.BoxEnabled;
        camada.BoxColor = opcao.BoxColor;
        camada.BoxPadding = opcao.BoxPadding;
        camada.Scale = opcao.Scale;
        RefreshSelectedTextStyleFromLayer();
    }

    /// <summary>
    /// Moves the selected text to a preset spot named by the parameter. A null or unknown name
    /// means bottom-left (0.03, 0.86).
    /// </summary>
    private void AplicarPosicaoDoDadoSelecionado(object? parametro)
    {
        var camada = SelectedLayer;
        if (camada is null || IsExporting)
        {
            return;
        }

        // Unlike the insert, a locked text track is refused with a message. The lock is checked
        // before the snapshot, so a refused move adds no undo entry.
        if (IsTextTrackLocked(camada.TrackIndex))
        {
            StatusMessage = "A trilha de texto está bloqueada. Libere a trilha antes de mover o dado.";
            return;
        }

        var larguraPrevia = PreviewFrameWidth > 1 ? PreviewFrameWidth : 640d;
        var alturaPrevia = PreviewFrameHeight > 1 ? PreviewFrameHeight : 360d;
        var (xPercent, yPercent) = (parametro as string) switch
        {
            "topo" => (0.03, 0.07),
            "topo-direita" => (0.58, 0.07),
            "rodape-direita" => (0.58, 0.86),
            "centro" => (0.33, 0.45),
            _ => (0.03, 0.86)
        };

        SaveUndoSnapshot();
        // Uses the same fractions, 640×360 fallback and 40×24 px margin as InserirDadoNoVideo.
        // Example: "centro" on 640×360 gives X 211 and Y 162.
        camada.X = (int)Math.Round(Math.Clamp(larguraPrevia * xPercent, 0, Math.Max(0, larguraPrevia - 40)));
        camada.Y = (int)Math.Round(Math.Clamp(alturaPrevia * yPercent, 0, Math.Max(0, alturaPrevia - 24)));
        StatusMessage = "Dado posicionado. Arraste na prévia se quiser ajustar fino.";
        OnProjectChanged();
        RefreshCommands();
    }

}
