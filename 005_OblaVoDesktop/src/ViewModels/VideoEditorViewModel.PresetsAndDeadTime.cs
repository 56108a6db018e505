using System.IO;
using OblaVo.Capture.Contracts;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;

namespace OblaVo.Desktop.ViewModels;

public sealed partial class VideoEditorViewModel : PageViewModel
{
    public void SelectOverlay(object overlay)
    {
        switch (overlay)
        {
            // Selecting the live preview clears every other selection. Selecting any other overlay
            // only deselects the preview and leaves other kinds of selection as they were.
            case VideoEditorLiveReactionPreviewUiModel preview:
                preview.IsSelected = true;
                SelectedLayer = null;
                SelectedAnnotation = null;
                SelectedReactionClip = null;
                SelectedWatermark = null;
                break;
            case VideoEditorLayerUiModel layer:
                LiveReactionPreview.IsSelected = false;
                SelectedLayer = layer;
                break;
            case VideoEditorAnnotationUiModel annotation:
                LiveReactionPreview.IsSelected = false;
                SelectedAnnotation = annotation;
                break;
            case VideoEditorReactionClipUiModel reactionClip:
                LiveReactionPreview.IsSelected = false;
                SelectedReactionClip = reactionClip;
                break;
            case VideoEditorWatermarkUiModel watermark:
                LiveReactionPreview.IsSelected = false;
                SelectedWatermark = watermark;
                break;
        }
    }

    // ===================================================================== canetas

    /// <summary>Modo lousa: enquanto ligado, o preview captura o mouse e cada traço
    /// livre vira um item da faixa Caneta em vez de mover os textos/elementos.</summary>
    public bool IsPenMode
    {
        get => _isPenMode;
        private set
        {
            if (SetProperty(ref _isPenMode, value))
            {
                OnPropertyChanged(nameof(PenModeHint));
            }
        }
    }

    public string PenModeHint => IsPenMode
        ? "A caneta está ligada: clique e arraste sobre a prévia para desenhar. Enquanto ela está ligada, o clique não seleciona textos nem a logo."
        : "Desenhe à mão livre sobre o vídeo (círculos, setas escritas na mão). Cada traço vira uma barra na faixa Caneta, com o tempo que você escolher abaixo.";

    /// <summary>
    /// A cor do próximo traço (vira a cor da barra da faixa e é desenhada no exportado).
    /// </summary>
    public string SelectedPenColor
    {
        get => _selectedPenColor;
        // Null or blank input resets the color to the default red ARGB value instead of storing an
        // empty color.
        set => SetProperty(ref _selectedPenColor, string.IsNullOrWhiteSpace(value) ? "#FFFF3B30" : value.Trim());
    }

    /// <summary>Espessura do próximo traço, em pixels do vídeo na resolução de exportação.</summary>
    public double PenThickness
    {
        get => _penThickness;
        // Non-finite values such as NaN or infinity reset to 5; the others are clamped to 1–40.
        set => SetProperty(ref _penThickness, double.IsFinite(value) ? Math.Clamp(value, 1, 40d) : 5d);
    }

    /// <summary>Tempo, em segundos, que o próximo traço (e a barra da faixa) dura.</summary>
    public double PenDurationSeconds
    {
        get => _penDurationSeconds;
        // Non-finite values reset to 4 s; the others are clamped between MinimoDeTrecho and 600 s.
        set => SetProperty(ref _penDurationSeconds, double.IsFinite(value) ? Math.Clamp(value, MinimoDeTrecho, 600d) : 4d);
    }

    public VideoEditorPenStrokeUiModel? SelectedPenStroke
    {
        get => _selectedPenStroke;
        set
        {
            // Only the previous stroke is deselected, and only when a different one (or null) is
            // assigned, so that exactly one stroke shows as selected.
            if (_selectedPenStroke is not null && !ReferenceEquals(_selectedPenStroke, value))
            {
                _selectedPenStroke.IsSelected = false;
            }
            if (SetProperty(ref _selectedPenStroke, value) && value is not null)
            {
                value.IsSelected = true;
            }
        }
    }

    public bool IsGeneratingSubtitles
    {
        get => _isGeneratingSubtitles;
        private set => SetProperty(ref _isGeneratingSubtitles, value);
    }

    /// <summary>
    /// Status da geração das legendas automáticas (ex.: "Transcrevendo a narração... · usando Whisper"),
    /// mostrado no painel de créditos para o usuário não ficar no escuro enquanto espera.
    /// </summary>
    public string SubtitleProgressText
    {
        get => _subtitleProgressText;
        private set => SetProperty(ref _subtitleProgressText, value ?? string.Empty);
    }

    /// <summary>Engine que vai transcrever. Use Whisper local quando estiver configurado.</summary>
    public string SubtitleEngineHint => _narrationTranscription.EngineHint;

    /// <summary>
    /// Also false while an export is running, so that transcription and export do not both use the
    /// project at once.
    /// </summary>
    public bool CanGenerateSubtitles => !IsExporting && !IsGeneratingSubtitles &&
                                        (AudioClips.Any(clip => clip.Kind == VideoEditorAudioKind.Narration) || VideoClips.Count > 0);

    private string? ResolveSubtitleSourcePath()
    {
        // A narração (microfone ou áudio importado) é a fonte mais certeira para
        // transcrever; se não houver, tenta o áudio do vídeo.
        var narration = AudioClips.FirstOrDefault(clip => clip.Kind == VideoEditorAudioKind.Narration);
        if (narration is not null && File.Exists(narration.SourcePath))
        {
            return narration.SourcePath;
        }

        var video = VideoClips.FirstOrDefault();
        return video is not null && File.Exists(video.SourcePath) ? video.SourcePath : null;
    }

    // ===================================================================== presets

    /// <summary>
    /// "Tudo pronto": aplica um formato de tela (recorte da janela) e sugere o
    /// nome/caminho do arquivo final. Não regrava nada — só mexe na janela de
    /// visualização (não-destrutivo) e no caminho de saída, ainda editável.
    /// </summary>
    public void ApplyExportPreset(VideoEditorExportPreset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);

        // If no aspect option matches the preset, the current selection is re-applied unchanged.
        var option = FrameAspectOptions.FirstOrDefault(option => option.Aspect == preset.Aspect) ?? SelectedFrameAspect;
        SelectedFrameAspect = option;

        var baseName = Path.GetFileNameWithoutExtension(OutputPath);
        if (string.IsNullOrWhiteSpace(baseName))
        {
            // With no usable name in OutputPath, a default base name is chosen from the procedure
            // context.
            baseName = HasProcedureContext ? "procedimento" : "video-editado";
        }

        var suffix = preset.FileSuffix;
        // The suffix is appended only once, case-insensitively, so applying the same preset again
        // does not stack suffixes. Switching presets does stack them, because the earlier suffix
        // stays in the name.
        if (!baseName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
        {
            baseName += suffix;
        }

        var folder = Path.GetDirectoryName(OutputPath);
        // The extension is always forced to .mp4. With no folder, the result is a bare file name.
        OutputPath = string.IsNullOrWhiteSpace(folder)
            ? baseName + ".mp4"
            : Path.Combine(folder, baseName + ".mp4");

        StatusMessage = "Preset \"" + preset.Name + "\" aplicado: " + preset.Description;
    }

    public VideoEditorExportResolutionOption SelectedExportResolution
    {
        get => _selectedExportResolution;
        set
        {
            if (value is null || !ExportResolutions.Contains(value))
            {
                return;
            }

            if (SetProperty(ref _selectedExportResolution, value))
            {
                RefreshExportEstimate();
                StatusMessage = "Resolucao do arquivo: " + value.Name + ". " + ExportResolutionSummaryText;
            }
        }
    }

    public string ExportResolutionSummaryText
    {
        get
        {
            var (width, height) = GetExportFrameDimensions();
            var estimatedSize = EstimateExportSizeBytes(width, height);
            var duration = FormatSeconds(Math.Max(1, GetProjectDurationSeconds()));
            var sizeText = !estimatedSize.HasValue ? "estimativa indisponivel" : "≈ " + FileSizeText.Format(estimatedSize.Value);
            return "Saida " + width.ToString(System.Globalization.CultureInfo.InvariantCulture) + " × " + height.ToString(System.Globalization.CultureInfo.InvariantCulture) + " · " + duration + " de video · " + sizeText;
        }
    }

    public string ExportResolutionComparisonText
    {
        get
        {
            var parts = new List<string>();
            foreach (var option in ExportResolutions)
            {
                var (width, height) = ResolveExportFrameDimensions(option);
                var estimatedSize = EstimateExportSizeBytes(width, height);
                var marker = option == SelectedExportResolution ? "• " : string.Empty;
                parts.Add(marker + width.ToString(System.Globalization.CultureInfo.InvariantCulture) + "x" + height.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ≈ " + (!estimatedSize.HasValue ? "?" : FileSizeText.Format(estimatedSize.Value)));
            }
            return "Estimativa " + string.Join(" · ", parts) + ". O tamanho final depende do que foi gravado.";
        }
    }

    private void RefreshExportEstimate()
    {
        OnPropertyChanged(nameof(ExportResolutionSummaryText));
        OnPropertyChanged(nameof(ExportResolutionComparisonText));
    }
    /// <summary>
    /// Estimativa de tamanho do arquivo final na resolução escolhida. Prefere o
    /// bitrate real do vídeo de origem (tamanho do gravado ÷ duração) escalado pela
    /// razão de pixels — assim as resoluções têm estimativas distintas e a
    /// "original" bate com o tamanho que o cliente já tem em disco. Sem informação
    /// da origem, cai no orçamento de streaming do RecordingQualityPolicy ("Baixo").
    /// </summary>
    private long? EstimateExportSizeBytes(int width, int height)
    {
        // A zero or negative frame size yields null, which the summaries show as an unavailable
        // estimate.
        if (width <= 0 || height <= 0)
        {
            return null;
        }
        // Duration is floored at 1 s, so an empty project still gets a non-zero estimate.
        var durationSeconds = Math.Max(1, GetProjectDurationSeconds());
        var sampleVideo = SelectedClip ?? VideoClips.FirstOrDefault();
        var sourceBytes = sampleVideo?.SourceFileSizeBytes ?? 0L;
        var sourceSeconds = sampleVideo?.SourceDurationSeconds ?? 0d;
        // Sources under half a second are not trusted for a byte rate and fall back to the policy
        // bitrate.
        if (sourceBytes > 0 && sourceSeconds > 0.5)
        {
            // When the preview size is unknown, the export size stands in for the source, so the
            // ratio becomes 1 and the estimate is the source byte rate.
            var sourceWidth = _previewVideoWidth > 0 ? _previewVideoWidth : width;
            var sourceHeight = _previewVideoHeight > 0 ? _previewVideoHeight : height;
            // The pixel ratio is clamped to 0.05–1.6 so that extreme resolution changes do not
            // give absurd sizes. Example: a 1920×1080 source of 300 MB over 100 s, exported at
            // 1280×720, gives ratio 0.444 and 3 MB/s × 0.444 × the project duration.
            var pixelRatio = Math.Clamp((double)width * height / Math.Max(1d, sourceWidth * sourceHeight), 0.05, 1.6);
            return (long)Math.Round(sourceBytes / sourceSeconds * pixelRatio * durationSeconds);
        }
        var videoKbps = RecordingQualityPolicy.SelectVideoBitrateKbps("Baixo", width, height);
        const int aacKbps = 128;
        // Fallback: (video kbps + 128 kbps AAC) × 1000 / 8 gives bytes per second. Example: 2000
        // kbps over 60 s gives 2128 × 125 × 60 = 15,960,000 bytes.
        return (long)Math.Round(((videoKbps + aacKbps) * 1000d / 8d) * durationSeconds);
    }

    // ===================================================== tempo morto (auto-cut)

    /// <summary>
    /// Procurando os trechos ociosos (analisando o vídeo quadro a quadro). Parado =
    /// evidência clara (tela congela definitivamente); Pausa = pausa do programador
    /// (fim do clipe + silêncio antes do próximo); Silêncio = sem áudio no trecho.
    /// </summary>
    public bool IsFindingDeadTime
    {
        get => _isFindingDeadTime;
        private set => SetProperty(ref _isFindingDeadTime, value);
    }

    public bool HasDeadTimeSuggestions => _deadTimeSuggestions.Count > 0;

    /// <summary>
    /// Remove de uma vez todos os trechos ociosos encontrados.
    /// </summary>
    public void RemoveSuggestedDeadTime()
    {
        if (_deadTimeSuggestions.Count == 0)
        {
            StatusMessage = "Primeiro use \"Procurar tempos mortos no vídeo\".";
            return;
        }

        // An export in progress is reported with the same message as having no video.
        if (IsExporting || VideoClips.Count == 0)
        {
            StatusMessage = "Adicione o vídeo na linha do tempo antes de cortar os tempos mortos.";
            return;
        }

        var totalIdleSeconds = _deadTimeSuggestions.Sum(item => item.EndSeconds - item.StartSeconds);
        var confirmed = _dialogService.Confirm(
            "Remover " + _deadTimeSuggestions.Count.ToString(System.Globalization.CultureInfo.CurrentCulture)
            + " trecho(s) ocioso(s) (" + totalIdleSeconds.ToString("0", System.Globalization.CultureInfo.CurrentCulture)
            + "s no total)?\n\nO vídeo é dividido nesses pontos, a parte ociosa sai e o restante é unido. O arquivo original não é alterado e você pode desfazer.",
            "Remover tempos mortos");
        if (!confirmed)
        {
            StatusMessage = "Nada foi cortado. Você pode usar \"Ir para o próximo tempo morto\" e cortar manualmente.";
            return;
        }

        // Do último para o primeiro, para os trechos definidos por timecode do
        // vídeo original ainda apontarem para os clipes certos.
        var cutCount = 0;
        var cutSeconds = 0d;
        // Suggestions are applied from the latest start to the earliest, so each cut only shifts
        // timeline content after it, and earlier stretches still resolve to the right clips. The
        // ToArray snapshot keeps the enumeration fixed while clips are split and removed.
        foreach (var suggestion in _deadTimeSuggestions.OrderByDescending(item => item.StartSeconds).ToArray())
        {
            if (AplicarCorteOcioso(suggestion))
            {
                cutCount++;
                cutSeconds += suggestion.EndSeconds - suggestion.StartSeconds;
            }
        }

        // The list is cleared even when some cuts failed, so stretches that could not be cut are
        // dropped rather than left pending.
        _deadTimeSuggestions = Array.Empty<DeadTimeSuggestion>();
        _deadTimeSuggestionIndex = -1;
        IsDeadTimeReviewActive = false;
        OnPropertyChanged(nameof(HasDeadTimeSuggestions));
        StatusMessage = cutCount == 0
            ? "Nenhum trecho pôde ser cortado (tente afastar o marcador das bordas do vídeo)."
            : "Tempos mortos removidos: " + cutCount.ToString(System.Globalization.CultureInfo.CurrentCulture)
                + " trecho(s), " + cutSeconds.ToString("0", System.Globalization.CultureInfo.CurrentCulture)
                + "s a menos. Use desfazer se quiser voltar.";
        OnProjectChanged();
        RefreshCommands();
    }

    /// <summary>
    /// Modo "revisar os tempos mortos encontrados": mostra um trecho por vez e o
    /// usuário decide se cada um tem mesmo que ser cortado. A lista de trechos já
    /// vem garantida sem áudio, sem movimento e (no modo conservador) com o congelamento
    /// confirmado — quadro repetido normal de um recurso lento do vídeo nunca aparece.
    /// </summary>
    public bool IsDeadTimeReviewActive
    {
        get => _isDeadTimeReviewActive;
        private set
        {
            if (SetProperty(ref _isDeadTimeReviewActive, value))
            {
                OnPropertyChanged(nameof(DeadTimeReviewText));
                OnPropertyChanged(nameof(DeadTimeReviewButtonText));
            }
        }
    }

    public string DeadTimeReviewButtonText => _isDeadTimeReviewActive
        ? "Encerrar revisão dos tempos mortos"
        : "Revisar os tempos mortos encontrados";

    public string DeadTimeReviewText
    {
        get
        {
            if (!_isDeadTimeReviewActive)
            {
                return _deadTimeSuggestions.Count == 0
                    ? "Nenhum trecho ocioso pendente."
                    : _deadTimeSuggestions.Count.ToString(System.Globalization.CultureInfo.CurrentCulture) + " trecho(s) esperando revisão. Abra a revisão para decidir um por um.";
            }

            var suggestion = TrechoOciosoAtual();
            if (suggestion is null)
            {
                return "Revisão encerrada.";
            }

            return "Trecho " + (_deadTimeSuggestionIndex + 1).ToString(System.Globalization.CultureInfo.CurrentCulture)
                + " de " + _deadTimeSuggestions.Count.ToString(System.Globalization.CultureInfo.CurrentCulture)
                + " · " + FormatSeconds(suggestion.StartSeconds) + " a " + FormatSeconds(suggestion.EndSeconds)
                + " (" + suggestion.Reason + ")";
        }
    }

    internal int TrechosOciososPendentes => _deadTimeSuggestions.Count;

    internal void DefinirTrechosOciosos(IEnumerable<DeadTimeSuggestion> trechos)
    {
        // Replacing the suggestions resets the review index and closes any open review, so a stale
        // index never points into the new list.
        _deadTimeSuggestions = trechos.ToArray();
        _deadTimeSuggestionIndex = -1;
        IsDeadTimeReviewActive = false;
        OnPropertyChanged(nameof(HasDeadTimeSuggestions));
        OnPropertyChanged(nameof(DeadTimeReviewText));
    }
    public void StartDeadTimeReview()
    {
        if (_deadTimeSuggestions.Count == 0)
        {
            StatusMessage = "Primeiro use \"Procurar tempos mortos no vídeo\".";
            return;
        }

        // The review always starts at the first suggestion, whatever was reviewed before.
        _deadTimeSuggestionIndex = 0;
        IsDeadTimeReviewActive = true;
        LevarMarcadorParaTrechoOcioso(_deadTimeSuggestions[0]);
        OnPropertyChanged(nameof(DeadTimeReviewText));
        StatusMessage = "Revisão dos tempos mortos — " + DeadTimeReviewText + ". Aceitar corte remove este trecho; recusar mantém o vídeo como está.";
    }

    public void StopDeadTimeReview()
    {
        if (!IsDeadTimeReviewActive)
        {
            return;
        }

        IsDeadTimeReviewActive = false;
        StatusMessage = _deadTimeSuggestions.Count == 0
            ? "Revisão dos tempos mortos concluída."
            : "Revisão encerrada. Continuam " + _deadTimeSuggestions.Count.ToString(System.Globalization.CultureInfo.CurrentCulture) + " trecho(s) sem decisão.";
        OnPropertyChanged(nameof(DeadTimeReviewText));
    }

    public void AcceptCurrentDeadTimeSuggestion()
    {
        if (!IsDeadTimeReviewActive)
        {
            StatusMessage = "Abra a revisão dos tempos mortos para aceitar um corte.";
            return;
        }

        var suggestion = TrechoOciosoAtual();
        if (suggestion is null)
        {
            StopDeadTimeReview();
            return;
        }

        var applied = AplicarCorteOcioso(suggestion);
        var duracao = suggestion.EndSeconds - suggestion.StartSeconds;

        // Garante que sai da lista mesmo se o corte falhar (trecho ocupado na borda).
        _deadTimeSuggestions = _deadTimeSuggestions.Where(item =>
            !(item.StartSeconds >= suggestion.StartSeconds - 0.01 && item.EndSeconds <= suggestion.EndSeconds + 0.01)).ToArray();
        OnPropertyChanged(nameof(HasDeadTimeSuggestions));

        AvancarRevisao(applied
            ? "Trecho de " + duracao.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + "s cortado."
            : "Não foi possível cortar este trecho (ele pode estar nas bordas do vídeo).");
    }

    public void RejectCurrentDeadTimeSuggestion()
    {
        if (!IsDeadTimeReviewActive)
        {
            StatusMessage = "Abra a revisão dos tempos mortos para recusar um corte.";
            return;
        }

        var suggestion = TrechoOciosoAtual();
        if (suggestion is null)
        {
            StopDeadTimeReview();
            return;
        }

        // Rejection matches by reference, so only this exact suggestion is dropped, unlike
        // acceptance, which also drops nested ones.
        _deadTimeSuggestions = _deadTimeSuggestions.Where(item => !ReferenceEquals(item, suggestion)).ToArray();
        OnPropertyChanged(nameof(HasDeadTimeSuggestions));
        AvancarRevisao("Trecho mantido (recusado).");
    }

    private DeadTimeSuggestion? TrechoOciosoAtual()
    {
        // A null result means there is no current item; callers treat it as the end of the review.
        if (_deadTimeSuggestions.Count == 0 || _deadTimeSuggestionIndex < 0 || _deadTimeSuggestionIndex >= _deadTimeSuggestions.Count)
        {
            return null;
        }
        return _deadTimeSuggestions[_deadTimeSuggestionIndex];
    }

    private void AvancarRevisao(string mensagem)
    {
        if (_deadTimeSuggestions.Count == 0)
        {
            IsDeadTimeReviewActive = false;
            StatusMessage = mensagem + " Revisão concluída: todos os trechos foram decididos.";
            OnPropertyChanged(nameof(DeadTimeReviewText));
            return;
        }

        // After removal the same index now points at the next item; it wraps to 0 only when the
        // removed item was the last one, so review keeps cycling until the list is empty.
        if (_deadTimeSuggestionIndex >= _deadTimeSuggestions.Count)
        {
            _deadTimeSuggestionIndex = 0;
        }
        LevarMarcadorParaTrechoOcioso(_deadTimeSuggestions[_deadTimeSuggestionIndex]);
        OnPropertyChanged(nameof(DeadTimeReviewText));
        StatusMessage = mensagem + " " + DeadTimeReviewText + ".";
    }

    /// <summary>Move o marcador do editor para o trecho ocioso (quando está na timeline atual).</summary>
    private void LevarMarcadorParaTrechoOcioso(DeadTimeSuggestion suggestion)
    {
        if (TryLocalizarTrechoNaTimeline(suggestion, out var clip, out var startInClip, out _))
        {
            SelectedClip = clip;
            // The playhead goes to the clip's timeline start plus the offset, but never below
            // MinimoDeTrecho.
            SetTimelinePlayheadSeconds(Math.Max(MinimoDeTrecho, clip.TimelineStartSeconds + startInClip));
            return;
        }

        // Fora de todos os clipes: usa o timecode do vídeo-fonte.
        SetTimelinePlayheadSeconds(Math.Max(0, suggestion.StartSeconds));
    }

    private bool TryLocalizarTrechoNaTimeline(DeadTimeSuggestion suggestion, out VideoEditorClipUiModel clip, out double startInClip, out double endInClip)
    {
        foreach (var candidate in VideoClips.OrderBy(item => item.TimelineStartSeconds))
        {
            var visibleStart = candidate.TrimStartSeconds;
            var visibleDuration = candidate.VisualDurationSeconds;
            // Matching is in source-video seconds: the stretch must lie within the clip's visible
            // window [TrimStart, TrimStart + VisualDuration], widened by the tolerance on both
            // sides. The first clip in timeline order that contains it wins.
            if (suggestion.StartSeconds >= visibleStart - SelectedClipEndToleranceSeconds &&
                suggestion.EndSeconds <= visibleStart + visibleDuration + SelectedClipEndToleranceSeconds)
            {
                clip = candidate;
                // Offsets are clamped into the clip, so a stretch reaching up to the tolerance
                // past an edge becomes 0 or VisualDuration; AplicarCorteOcioso then rejects it as
                // touching a border.
                startInClip = Math.Max(0, suggestion.StartSeconds - visibleStart);
                endInClip = Math.Min(visibleDuration, suggestion.EndSeconds - visibleStart);
                return true;
            }
        }
        clip = null!;
        startInClip = 0;
        endInClip = 0;
        return false;
    }

    /// <summary>
    /// Corta o trecho ocioso: divide o clipe nas fronteiras e remove a parte
    /// do meio, fechando o vão deixado pelo corte.
    /// </summary>
    private bool AplicarCorteOcioso(DeadTimeSuggestion suggestion)
    {
        if (IsExporting || VideoClips.Count == 0)
        {
            return false;
        }

        if (!TryLocalizarTrechoNaTimeline(suggestion, out var clip, out var startInClip, out var endInClip))
        {
            return false;
        }

        var removedDuration = endInClip - startInClip;
        // Stretches shorter than one second after clipping to the visible part are skipped and
        // count as not cut.
        if (removedDuration < 1d)
        {
            return false;
        }

        // Cuts that start or end within 0.1 s of the clip's visible edges are refused, so both
        // splits below fall strictly inside the clip and leave a kept piece on each side.
        if (IsVideoTrackLocked(clip.VideoTrackIndex) || startInClip <= 0.1 || endInClip >= clip.VisualDurationSeconds - 0.1)
        {
            return false;
        }

        // The undo snapshot is taken once before both splits and the removal, which pass save:
        // false, so the whole cut undoes as a single step.
        SaveUndoSnapshot();

        // Split at the end boundary first: the original clip keeps its start, so startInClip is
        // still measured from the same origin for the second split. Splitting at the start first
        // would shift the offset the end split needs.
        if (SplitClipAt(clip, endInClip, saveUndo: false) is null)
        {
            return false;
        }

        // The second split returns the middle piece, which is exactly the idle stretch; if it
        // fails, the undo snapshot already taken still holds the state from before the first
        // split.
        var removed = SplitClipAt(clip, startInClip, saveUndo: false);
        if (removed is null)
        {
            return false;
        }

        // Read the removed piece's length and timeline end before RemoveSelectedClip, because the
        // gap-closing step needs them after the clip is gone.
        var removedVisible = removed.VisualDurationSeconds;
        var removedTimelineEnd = removed.TimelineStartSeconds + removedVisible;
        SelectedClip = removed;
        RemoveSelectedClip(saveUndo: false);
        FecharVaoDoCorte(removedTimelineEnd, removedVisible);
        RefreshTimelineLayout();
        OnPropertyChanged(nameof(HasVideo));
        OnPropertyChanged(nameof(LayerCountText));
        OnProjectChanged();
        RefreshCommands();
        return true;
    }
}
