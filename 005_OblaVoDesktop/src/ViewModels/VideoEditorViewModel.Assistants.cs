/*
 * Holds the video editor's assistant actions: finding idle stretches and stepping through them,
 * cleaning up narration audio, turning narration into caption layers with a local transcription
 * engine, and rewriting those captions with a cloud service or a local medical-term pass. Most
 * long actions set a busy flag, call RefreshCommands so command states follow it, report through
 * SubtitleProgressText and StatusMessage, and clear the flag again in a finally block.
 * PrepareReadyToUseAsync chains the narration cleanup and caption generation. The caption passes
 * find captions only by layer names starting with "Legenda", the prefix
 * GenerateSubtitlesFromNarrationAsync gives them. FecharVaoDoCorte closes the gap left by a
 * removed range by moving later items back.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;
using OblaVo.Capture.Contracts;
using OblaVo.Core;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;
using Microsoft.Win32;

namespace OblaVo.Desktop.ViewModels;

public sealed partial class VideoEditorViewModel : PageViewModel
{
    /// <summary>
    /// Moves every video, audio and reaction clip, text, watermark and annotation layer and pen
    /// stroke that starts at or after corteFinalSeconds back by duracao, never below 0. The 0.01 s
    /// tolerance also catches starts a hair before the cut end. Example: cut end 20, duracao 5: an
    /// item at 30 goes to 25, one at 19.995 goes to 14.995, and one at 18 stays even if it runs
    /// past 20.
    /// </summary>
    private void FecharVaoDoCorte(double corteFinalSeconds, double duracao)
    {
        // ToArray fixes the set of clips to shift before any start time is changed.
        foreach (var clip in VideoClips.Where(clip => clip.TimelineStartSeconds >= corteFinalSeconds - 0.01).ToArray())
        {
            clip.TimelineStartSeconds = Math.Max(0d, clip.TimelineStartSeconds - duracao);
            // Only video clips are marked pinned after the shift; the other loops below only move
            // the start.
            clip.IsTimelinePositionPinned = true;
        }

        foreach (var clip in AudioClips.Where(clip => clip.TimelineStartSeconds >= corteFinalSeconds - 0.01).ToArray())
        {
            clip.TimelineStartSeconds = Math.Max(0d, clip.TimelineStartSeconds - duracao);
        }

        foreach (var clip in ReactionClips.Where(clip => clip.TimelineStartSeconds >= corteFinalSeconds - 0.01).ToArray())
        {
            clip.TimelineStartSeconds = Math.Max(0d, clip.TimelineStartSeconds - duracao);
        }

        foreach (var layer in TextLayers.Where(layer => layer.StartSeconds >= corteFinalSeconds - 0.01).ToArray())
        {
            layer.StartSeconds = Math.Max(0d, layer.StartSeconds - duracao);
        }

        foreach (var layer in WatermarkLayers.Where(layer => layer.StartSeconds >= corteFinalSeconds - 0.01).ToArray())
        {
            layer.StartSeconds = Math.Max(0d, layer.StartSeconds - duracao);
        }

        foreach (var layer in AnnotationLayers.Where(layer => layer.StartSeconds >= corteFinalSeconds - 0.01).ToArray())
        {
            layer.StartSeconds = Math.Max(0d, layer.StartSeconds - duracao);
        }

        foreach (var stroke in PenStrokes.Where(stroke => stroke.StartSeconds >= corteFinalSeconds - 0.01).ToArray())
        {
            stroke.StartSeconds = Math.Max(0d, stroke.StartSeconds - duracao);
        }
    }

    /// <summary>
    /// Steps cyclically through the suggestions from the last FindDeadTimeAsync and moves the
    /// playhead to the start of the chosen one; it removes nothing itself.
    /// </summary>
    public void GoToNextDeadTimeSuggestion()
    {
        if (_deadTimeSuggestions.Count == 0)
        {
            StatusMessage = "Primeiro use \"Procurar tempos mortos no vídeo\".";
            return;
        }

        // After a search the index is -1, so the first call lands on 0; the modulo wraps around,
        // e.g. with 3 suggestions index 2 goes back to 0.
        _deadTimeSuggestionIndex = (_deadTimeSuggestionIndex + 1) % _deadTimeSuggestions.Count;
        var suggestion = _deadTimeSuggestions[_deadTimeSuggestionIndex];
        SetTimelinePlayheadSeconds(suggestion.StartSeconds);
        StatusMessage = $"Trecho {_deadTimeSuggestionIndex + 1} de {_deadTimeSuggestions.Count} — começa em {TimeSpan.FromSeconds(suggestion.StartSeconds):mm\\:ss} e termina em {TimeSpan.FromSeconds(suggestion.EndSeconds):mm\\:ss} ({suggestion.Reason}). Use \"Terminar aqui\" antes dele e \"Começar aqui\" depois para remover o trecho.";
    }

    public async Task FindDeadTimeAsync()
    {
        if (IsFindingDeadTime || IsExporting)
        {
            return;
        }

        // Only the first video clip on the timeline is analysed, and its file must still exist on
        // disk.
        var source = VideoClips.FirstOrDefault();
        if (source is null || !File.Exists(source.SourcePath))
        {
            StatusMessage = "Adicione o vídeo na linha do tempo antes de procurar tempos mortos.";
            return;
        }

        IsFindingDeadTime = true;
        SubtitleProgressText = "Procurando tempos mortos...";
        RefreshCommands();
        try
        {
            // The Progress object is built on the UI thread, so messages from the service are
            // posted back there before they touch the bound text.
            var progress = new Progress<string>(message => SubtitleProgressText = message);
            // ConfigureAwait(true) resumes on the UI thread, which the property setters and
            // collections below need.
            var suggestions = await _narrationTranscription.DetectDeadTimeAsync(source.SourcePath, progress, CancellationToken.None).ConfigureAwait(true);
            _deadTimeSuggestions = suggestions;
            // Resetting to -1 makes the next GoToNextDeadTimeSuggestion start at the first new
            // suggestion.
            _deadTimeSuggestionIndex = -1;
            // HasDeadTimeSuggestions is not set through a setter here, so its change is raised by
            // hand after the list is replaced.
            OnPropertyChanged(nameof(HasDeadTimeSuggestions));
            if (suggestions.Count == 0)
            {
                StatusMessage = "Nenhum tempo morto encontrado: o vídeo está contínuo (sem câmera coberta nem silêncio longo).";
                SubtitleProgressText = "Nenhum tempo morto encontrado.";
                return;
            }

            var total = suggestions.Sum(item => item.EndSeconds - item.StartSeconds);
            // At most six stretches are listed; e.g. with 8 suggestions six are shown and " ..."
            // marks the rest. The total sums every suggestion, not only the listed ones.
            var listed = string.Join("; ", suggestions.Take(6).Select(item => $"{TimeSpan.FromSeconds(item.StartSeconds):mm\\:ss}–{TimeSpan.FromSeconds(item.EndSeconds):mm\\:ss} ({item.Reason})"));
            var moreText = suggestions.Count > 6 ? " ..." : string.Empty;
            var summary = $"Encontrei {suggestions.Count.ToString(CultureInfo.CurrentCulture)} trecho(s) ocioso(s), total {total.ToString("0", CultureInfo.CurrentCulture)}s: {listed}{moreText}";
            SubtitleProgressText = summary;
            // DeadTimeReviewText is read after StartDeadTimeReview, so the status carries whatever
            // that call leaves in it.
            StartDeadTimeReview();
            StatusMessage = $"{summary} {DeadTimeReviewText}. Aceitar corte remove este trecho; recusar mantém o vídeo como está.";
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // Only these four exception types are turned into a message; any other propagates to
            // the caller, while the finally block still clears the busy flag.
            StatusMessage = $"Não foi possível analisar o vídeo: {ex.Message}";
            SubtitleProgressText = "Falha ao procurar tempos mortos.";
        }
        finally
        {
            IsFindingDeadTime = false;
            RefreshCommands();
        }
    }

    /// <summary>
    /// Uses the selected audio clip when its file exists, otherwise the first narration clip; the
    /// selected clip is taken whatever its kind.
    /// </summary>
    public async Task ImproveNarrationAudioAsync()
    {
        var sourcePath = SelectedAudioClip?.SourcePath;
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            sourcePath = AudioClips.FirstOrDefault(clip => clip.Kind == VideoEditorAudioKind.Narration)?.SourcePath;
        }

        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            StatusMessage = "Selecione a narração na linha do tempo antes de melhorar o áudio.";
            return;
        }

        // Output goes to the procedure folder when one is active and exists, else next to the
        // source file, else to the temp folder.
        var workingFolder = HasProcedureContext && Directory.Exists(_procedureFolder)
            ? _procedureFolder
            : Path.GetDirectoryName(sourcePath) ?? Path.GetTempPath();
        SubtitleProgressText = "Melhorando a narração...";
        try
        {
            var progress = new Progress<string>(message => SubtitleProgressText = message);
            var improvedPath = await _narrationTranscription.ImproveNarrationAudioAsync(sourcePath, workingFolder, progress, CancellationToken.None).ConfigureAwait(true);
            // A null path from the service means no improved file was produced; the project is
            // left untouched.
            if (improvedPath is null)
            {
                StatusMessage = "Não foi possível gerar o áudio melhorado.";
                return;
            }

            // The undo snapshot is taken before the new clip is added, so undo drops the added
            // track.
            SaveUndoSnapshot();
            // The treated audio is added as a new narration clip and the original clip stays on
            // the timeline.
            var improved = AddAudioClip(improvedPath, VideoEditorAudioKind.Narration, DateTimeOffset.Now, 0);
            SelectedAudioClip = improved;
            StatusMessage = "Narração melhorada (ruído reduzido e volume ajustado). O áudio tratado entrou como nova faixa: use a faixa antiga se quiser comparar.";
            SubtitleProgressText = "Narração melhorada pronta.";
            OnProjectChanged();
            RefreshCommands();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            StatusMessage = $"Não foi possível melhorar o áudio: {ex.Message}";
            SubtitleProgressText = "Falha ao melhorar o áudio.";
        }
    }

    public bool IsPreparingReady
    {
        get => _isPreparingReady;
        private set => SetProperty(ref _isPreparingReady, value);
    }

    /// <summary>
    /// Runs narration cleanup and then caption generation in order, collecting a short description
    /// of each step for one final status line.
    /// </summary>
    public async Task PrepareReadyToUseAsync()
    {
        if (IsPreparingReady || IsExporting)
        {
            return;
        }

        IsPreparingReady = true;
        RefreshCommands();
        var feitos = new List<string>();
        try
        {
            if (AudioClips.Any(clip => clip.Kind == VideoEditorAudioKind.Narration))
            {
                // ImproveNarrationAudioAsync handles its expected errors itself and returns
                // nothing, so this step moves on to captions whatever it reported.
                await ImproveNarrationAudioAsync().ConfigureAwait(true);
                feitos.Add("narração com ruído reduzido e volume ajustado");
            }
            else
            {
                feitos.Add("sem narração para tratar");
            }

            // Caption generation runs only when CanGenerateSubtitles allows it; otherwise nothing
            // about captions is added to the summary.
            if (CanGenerateSubtitles)
            {
                await GenerateSubtitlesFromNarrationAsync().ConfigureAwait(true);
                if (TextLayers.Count > 0)
                {
                    // The reported number is the count of all text layers on the timeline at this
                    // point.
                    feitos.Add($"{TextLayers.Count.ToString(CultureInfo.CurrentCulture)} legenda(s) na linha do tempo");
                }
            }

            // This replaces whatever status message the two steps left.
            StatusMessage = "Deixar pronto concluído: " + string.Join("; ", feitos) + ". Revise e ajuste como quiser — nada foi apagado.";
            SubtitleProgressText = "Pronto para revisar.";
        }
        finally
        {
            IsPreparingReady = false;
            RefreshCommands();
        }
    }

    /// <summary>
    /// Transcribes the narration (or video) into timed cues and adds each cue as a text layer in
    /// the caption style; if the local engine is missing it first asks to download it.
    /// </summary>
    public async Task GenerateSubtitlesFromNarrationAsync()
    {
        if (IsGeneratingSubtitles || IsExporting)
        {
            return;
        }

        var source = ResolveSubtitleSourcePath();
        if (source is null)
        {
            StatusMessage = "Grave a narração (ou adicione um vídeo) antes de gerar a legenda.";
            return;
        }

        // The download runs under the same busy flag, which the inner finally clears; after a
        // successful install the flag is set again below for the transcription itself.
        if (!_narrationTranscription.IsEngineAvailable)
        {
            var confirm = _dialogService.Confirm(
                "A legenda automática usa um motor local de transcrição que ainda não está neste computador.\n\nBaixar agora (~430 MB)? Ele roda dentro do seu PC — nenhum áudio ou vídeo é enviado para a internet. O download é feito uma única vez e serve para as próximas legendas.",
                "Motor de legenda local");
            if (!confirm)
            {
                StatusMessage = "Download do motor de legenda cancelado. A função fica disponível quando você quiser.";
                SubtitleProgressText = _narrationTranscription.EngineHint;
                return;
            }

            IsGeneratingSubtitles = true;
            SubtitleProgressText = "Baixando o motor de legenda...";
            RefreshCommands();
            try
            {
                var engineProgress = new Progress<string>(message => SubtitleProgressText = message);
                var downloadProgress = new Progress<double>(value => SubtitleProgressText = "Baixando o motor de legenda... " + value.ToString("0", CultureInfo.CurrentCulture) + "%");
                var installed = await _narrationTranscription.EnsureEngineAsync(engineProgress, downloadProgress, CancellationToken.None).ConfigureAwait(true);
                // Returning here still runs the inner finally. Exceptions from EnsureEngineAsync
                // are not caught in this block and leave the method.
                if (!installed)
                {
                    StatusMessage = "O motor de legenda não pôde ser instalado agora. " + _narrationTranscription.EngineHint;
                    return;
                }
            }
            finally
            {
                IsGeneratingSubtitles = false;
                RefreshCommands();
            }
        }

        IsGeneratingSubtitles = true;
        SubtitleProgressText = "Preparando a legenda da narração...";
        RefreshCommands();
        try
        {
            var progress = new Progress<string>(message => SubtitleProgressText = message);
            var cues = await _narrationTranscription.TranscribeAsync(source, progress, CancellationToken.None).ConfigureAwait(true);
            // Falls back to the first style when none has the id "caption", so TextStyleOptions
            // must hold at least one entry.
            var captionStyle = TextStyleOptions.FirstOrDefault(item => string.Equals(item.Id, "caption", StringComparison.OrdinalIgnoreCase))
                ?? TextStyleOptions[0];
            // Captions sit 150 above the bottom of the frame, and never higher than 40. For
            // example, a 1080 frame gives Y = 930.
            var captionY = Math.Max(40d, PreviewFrameHeight - 150d);

            foreach (var cue in cues)
            {
                // The "Legenda N" name is what ImproveCaptionWithCloudAiAsync and
                // ImproveCaptionWithMedicalTerms use to find captions. Duration is at least 0.6 s,
                // e.g. a cue from 2.0 to 2.3 lasts 0.6. Each caption goes on track 1 at X 60.
                var layer = new VideoEditorLayerUiModel(TextLayers.Count + 1)
                {
                    Name = "Legenda " + (TextLayers.Count + 1).ToString(CultureInfo.CurrentCulture),
                    Text = cue.Text,
                    StartSeconds = cue.StartSeconds,
                    DurationSeconds = Math.Max(0.6, cue.EndSeconds - cue.StartSeconds),
                    TrackIndex = 1,
                    X = 60,
                    Y = (int)Math.Round(captionY),
                    FontSize = captionStyle.FontSize,
                    FontColor = captionStyle.FontColor,
                    BoxEnabled = captionStyle.BoxEnabled,
                    BoxColor = captionStyle.BoxColor,
                    BoxPadding = captionStyle.BoxPadding,
                    Scale = captionStyle.Scale,
                    TimelinePixelsPerSecond = TimelinePixelsPerSecond
                };
                // Subscribing lets later edits to the caption reach OnOverlayPropertyChanged like
                // any other overlay.
                layer.PropertyChanged += OnOverlayPropertyChanged;
                TextLayers.Add(layer);
            }

            // Project change and pen geometry sync run once after all cues are added, not per
            // layer.
            OnProjectChanged();
            SyncPenTimelineGeometry();
            StatusMessage = "Legenda gerada: " + cues.Count.ToString(CultureInfo.CurrentCulture) + " fala(s) na timeline (estilo \"" + captionStyle.Name + "\"). Ajuste o texto como qualquer outra camada.";
            SubtitleProgressText = "Legenda pronta: " + cues.Count.ToString(CultureInfo.CurrentCulture) + " fala(s).";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Geração de legenda cancelada.";
            SubtitleProgressText = string.Empty;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            StatusMessage = "Não foi possível gerar a legenda: " + ex.Message;
            SubtitleProgressText = "Falha na legenda: " + ex.Message;
        }
        finally
        {
            IsGeneratingSubtitles = false;
            RefreshCommands();
        }
    }

    /// <summary>
    /// Sends the caption texts to the cloud text service and applies the corrected lines, then adds
    /// a title and a summary layer. It shares IsGeneratingSubtitles with caption generation, so the
    /// two cannot run at the same time.
    /// </summary>
    public async Task ImproveCaptionWithCloudAiAsync()
    {
        if (IsExporting || IsGeneratingSubtitles)
        {
            return;
        }

        // Any text layer whose name starts with "Legenda", in any case, counts as a caption,
        // including one the user named that way.
        var captions = TextLayers
            .Where(layer => layer.Name.StartsWith("Legenda", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (captions.Length == 0)
        {
            StatusMessage = "Gere a legenda da narração primeiro; depois use o assistente de IA.";
            return;
        }

        IsGeneratingSubtitles = true;
        SubtitleProgressText = "Assistente de IA revisando a legenda...";
        RefreshCommands();
        try
        {
            // Settings are loaded on each call to supply the cloud e-mail and activation code.
            var settings = await _settingsService.LoadAsync(CancellationToken.None).ConfigureAwait(true);
            var ai = new CloudAiTextService();
            var correction = await ai.ImproveCaptionLinesAsync(settings.CloudEmail, settings.CloudActivationCode, _procedureName, captions.Select(item => item.Text).ToArray(), CancellationToken.None).ConfigureAwait(true);
            if (!correction.Ok)
            {
                StatusMessage = correction.Message;
                SubtitleProgressText = correction.Message;
                return;
            }

            var applied = 0;
            // Replies are matched to captions by position up to the shorter list; e.g. 10 captions
            // and 8 lines leave the last two captions unchanged.
            for (var index = 0; index < captions.Length && index < correction.Lines.Count; index++)
            {
                var corrected = correction.Lines[index];
                // Blank replies and replies equal to the current text are skipped and not counted
                // as applied.
                if (string.IsNullOrWhiteSpace(corrected) || string.Equals(corrected, captions[index].Text, StringComparison.Ordinal))
                {
                    continue;
                }

                // The equality test above uses the raw reply, but the stored text is the reply
                // after local sentence cleanup.
                captions[index].Text = MedicalNarrationTextService.ImproveSentence(corrected);
                applied++;
            }

            // Title spans min(4, max(2, duration)) from 0; summary starts at max(0, duration − 6)
            // and lasts min(6, max(3, duration)). Example: duration 10 gives a title of 4 s and a
            // summary from 4 to 10; duration 2 gives a title of 2 s and a summary from 0 lasting 3
            // s.
            var duration = GetProjectDurationSeconds();
            var title = MedicalNarrationTextService.BuildTitle(_procedureName, DateTimeOffset.Now);
            // The service answers the corrected lines and the summary (Text) in one reply. When
            // that text is empty, the summary is built locally from the current caption text.
            var fallbackSummary = correction.Text;
            if (string.IsNullOrWhiteSpace(fallbackSummary))
            {
                fallbackSummary = MedicalNarrationTextService.BuildSummary(captions.Select(item => item.Text), null);
            }

            AddAssistantTextLayer("Título do procedimento", title, "clinical-header", 0, Math.Min(4, Math.Max(2, duration)));
            AddAssistantTextLayer("Resumo do procedimento", fallbackSummary, "signature", Math.Max(0, duration - 6), Math.Min(6, Math.Max(3, duration)));
            OnProjectChanged();
            SyncPenTimelineGeometry();
            StatusMessage = "IA aplicada: " + applied.ToString(CultureInfo.CurrentCulture) + " legenda(s) revisada(s), com título e resumo. Revise o texto clínico antes de usar.";
            // Newlines are flattened so the summary fits the one-line progress text.
            SubtitleProgressText = fallbackSummary.Replace("\n", " ", StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or System.Net.Http.HttpRequestException)
        {
            StatusMessage = "Não foi possível usar o assistente de IA agora: " + ex.Message;
            SubtitleProgressText = "Assistente de IA indisponível. A correção local continua funcionando.";
        }
        finally
        {
            IsGeneratingSubtitles = false;
            RefreshCommands();
        }
    }

    /// <summary>
    /// Runs on the local machine and synchronously: each caption goes through medical-term
    /// correction and sentence cleanup, then a title and summary layer are added as in the cloud
    /// path.
    /// </summary>
    public void ImproveCaptionWithMedicalTerms()
    {
        if (IsExporting)
        {
            return;
        }

        try
        {
            // The same catalog drives both the term correction and the summary.
            var catalog = ProcedureNameCatalog.DefaultNames;
            var captions = TextLayers
                .Where(layer => layer.Name.StartsWith("Legenda", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            var corrected = 0;
            foreach (var layer in captions)
            {
                var improved = MedicalNarrationTextService.ImproveSentence(
                    MedicalNarrationTextService.CorrectMedicalTerms(layer.Text, catalog));
                // A caption counts as corrected only when the combined result differs from its
                // current text.
                if (!string.Equals(improved, layer.Text, StringComparison.Ordinal))
                {
                    layer.Text = improved;
                    corrected++;
                }
            }

            var duration = GetProjectDurationSeconds();
            var title = MedicalNarrationTextService.BuildTitle(_procedureName, DateTimeOffset.Now);
            // The summary is built after the corrections, so it reads the updated caption texts.
            var summary = MedicalNarrationTextService.BuildSummary(captions.Select(item => item.Text), catalog);
            AddAssistantTextLayer("Título do procedimento", title, "clinical-header", 0, Math.Min(4, Math.Max(2, duration)));
            AddAssistantTextLayer("Resumo do procedimento", summary, "signature", Math.Max(0, duration - 6), Math.Min(6, Math.Max(3, duration)));
            OnProjectChanged();
            SyncPenTimelineGeometry();
            // Title and summary are added even when there are no captions; only the message
            // changes.
            StatusMessage = captions.Length == 0
                ? "Título e resumo adicionados. Gere a legenda da narração para o assistente corrigir os termos médicos."
                : "Assistente aplicado: " + corrected.ToString(CultureInfo.CurrentCulture) + " legenda(s) corrigida(s) de " + captions.Length.ToString(CultureInfo.CurrentCulture) + ", com título e resumo. Revise e ajuste como quiser.";
            SubtitleProgressText = summary.Replace("\n", " ", StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            StatusMessage = "Não foi possível melhorar a legenda agora: " + ex.Message;
        }
    }
}
