/*
 * Pastes copied text, watermark and annotation snapshots at the playhead
 * (TimelinePositionSeconds), and moves the start or end of the selected timeline item to the
 * playhead. It also splits video and audio clips in two there and removes the selected video clip.
 * Track choice goes through ResolveWritableTrackIndex, which refuses a kind whose whole lane is
 * locked and otherwise steps past locked track numbers. The trim, split and remove edits check
 * their limits first, then call SaveUndoSnapshot, mutate the models, and finish with
 * RefreshTimelineLayout and OnProjectChanged so the layout and project state follow the change.
 * Every outcome, refused or done, is reported through StatusMessage.
 */
using System;
using System.Linq;
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.ViewModels;

public sealed partial class VideoEditorViewModel : PageViewModel
{
    /// <summary>
    /// Builds a new text layer from the snapshot's styling and duration but starts it at the
    /// playhead, not at the copied start time, and appends " cópia" to the name.
    /// </summary>
    private void PasteTextLayer(TextSnapshot saved)
    {
        // Returns -1 when the text lane is locked, so any value of 0 or below aborts the paste
        // with only a status message.
        var trackIndex = ResolveWritableTrackIndex(VideoEditorTimelineTrackKind.Text, saved.TrackIndex);
        if (trackIndex <= 0)
        {
            StatusMessage = "Nenhuma trilha de texto liberada para colar.";
            return;
        }

        var layer = new VideoEditorLayerUiModel(TextLayers.Count + 1)
        {
            Name = saved.Name + " cópia",
            Text = saved.Text,
            StartSeconds = TimelinePositionSeconds,
            DurationSeconds = saved.DurationSeconds,
            TrackIndex = trackIndex,
            X = saved.X,
            Y = saved.Y,
            FontSize = saved.FontSize,
            FontColor = saved.FontColor,
            BoxEnabled = saved.BoxEnabled,
            Scale = saved.Scale,
            RotationDegrees = saved.RotationDegrees,
            BoxColor = saved.BoxColor,
            BoxPadding = saved.BoxPadding,
            TimelinePixelsPerSecond = TimelinePixelsPerSecond
        };
        // Hooks the same handler as the other text layers so later edits to the pasted copy are
        // tracked like any other layer.
        layer.PropertyChanged += OnOverlayPropertyChanged;
        TextLayers.Add(layer);
        // Selecting the copy makes it the active layer right after pasting.
        SelectedLayer = layer;
        StatusMessage = "Texto colado na posição da linha vermelha.";
    }

    private void PasteWatermark(WatermarkSnapshot saved)
    {
        // Watermarks resolve through the Watermark kind, which ResolveWritableTrackIndex gates on
        // AnnotationTrackLocked, not on a watermark-specific lock.
        var trackIndex = ResolveWritableTrackIndex(VideoEditorTimelineTrackKind.Watermark, saved.TrackIndex);
        if (trackIndex <= 0)
        {
            StatusMessage = "Nenhuma trilha de marca d'água liberada para colar.";
            return;
        }

        var layer = new VideoEditorWatermarkUiModel(WatermarkLayers.Count + 1, saved.SourcePath)
        {
            Name = saved.Name + " cópia",
            StartSeconds = TimelinePositionSeconds,
            DurationSeconds = saved.DurationSeconds,
            TrackIndex = trackIndex,
            X = saved.X,
            Y = saved.Y,
            Width = saved.Width,
            Height = saved.Height,
            Opacity = saved.Opacity,
            RotationDegrees = saved.RotationDegrees,
            MultiplyBlend = saved.MultiplyBlend,
            TimelinePixelsPerSecond = TimelinePixelsPerSecond
        };
        // Watermarks use OnVisualOverlayPropertyChanged, while text and annotation layers use
        // OnOverlayPropertyChanged.
        layer.PropertyChanged += OnVisualOverlayPropertyChanged;
        WatermarkLayers.Add(layer);
        SelectedWatermark = layer;
        StatusMessage = "Marca d'água colada na posição da linha vermelha.";
    }

    private void PasteAnnotation(AnnotationSnapshot saved)
    {
        // Annotations live on Element tracks, also gated by AnnotationTrackLocked.
        var trackIndex = ResolveWritableTrackIndex(VideoEditorTimelineTrackKind.Element, saved.TrackIndex);
        if (trackIndex <= 0)
        {
            StatusMessage = "Nenhuma trilha de elementos liberada para colar.";
            return;
        }

        // The prefix and text go to the constructor. The rest of the snapshot is copied as with
        // text layers, minus the box color and padding.
        var layer = new VideoEditorAnnotationUiModel(AnnotationLayers.Count + 1, saved.Prefix, saved.Text)
        {
            Name = saved.Name + " cópia",
            StartSeconds = TimelinePositionSeconds,
            DurationSeconds = saved.DurationSeconds,
            TrackIndex = trackIndex,
            X = saved.X,
            Y = saved.Y,
            FontSize = saved.FontSize,
            FontColor = saved.FontColor,
            BoxEnabled = saved.BoxEnabled,
            Scale = saved.Scale,
            RotationDegrees = saved.RotationDegrees,
            TimelinePixelsPerSecond = TimelinePixelsPerSecond
        };
        layer.PropertyChanged += OnOverlayPropertyChanged;
        AnnotationLayers.Add(layer);
        SelectedAnnotation = layer;
        StatusMessage = "Sinalização colada na posição da linha vermelha.";
    }

    /// <summary>
    /// Picks the first writable track above the highest one already used by that kind. With text
    /// layers on tracks 1 and 3, the request is 4, and if 4 is locked the result is 5. An empty
    /// collection or an unlisted kind gives 0, so the request becomes track 1.
    /// </summary>
    private int NextFreeOverlayTrackIndex(VideoEditorTimelineTrackKind kind)
    {
        int highest = kind switch
        {
            VideoEditorTimelineTrackKind.Reaction => ReactionClips.Count == 0 ? 0 : ReactionClips.Max(item => item.TrackIndex),
            VideoEditorTimelineTrackKind.Audio => AudioClips.Count == 0 ? 0 : AudioClips.Max(item => item.AudioTrackIndex),
            VideoEditorTimelineTrackKind.Text => TextLayers.Count == 0 ? 0 : TextLayers.Max(item => item.TrackIndex),
            VideoEditorTimelineTrackKind.Watermark => WatermarkLayers.Count == 0 ? 0 : WatermarkLayers.Max(item => item.TrackIndex),
            VideoEditorTimelineTrackKind.Element => AnnotationLayers.Count == 0 ? 0 : AnnotationLayers.Max(item => item.TrackIndex),
            _ => 0
        };

        // Math.Max keeps the request at 1 or more before the lock walk.
        return ResolveWritableTrackIndex(kind, Math.Max(1, highest + 1));
    }

    /// <summary>
    /// Returns -1 when the kind's whole lane is locked. Reaction follows VideoTrackLocked, and
    /// Watermark and Element share AnnotationTrackLocked. Otherwise it returns the requested index
    /// (at least 1), moved upward past individually locked tracks.
    /// </summary>
    private int ResolveWritableTrackIndex(VideoEditorTimelineTrackKind kind, int requestedIndex)
    {
        if (kind == VideoEditorTimelineTrackKind.Video && VideoTrackLocked
            || kind == VideoEditorTimelineTrackKind.Reaction && VideoTrackLocked
            || kind == VideoEditorTimelineTrackKind.Audio && AudioTrackLocked
            || kind == VideoEditorTimelineTrackKind.Text && TextTrackLocked
            || kind == VideoEditorTimelineTrackKind.Watermark && AnnotationTrackLocked
            || kind == VideoEditorTimelineTrackKind.Element && AnnotationTrackLocked)
        {
            return -1;
        }

        var index = Math.Max(1, requestedIndex);
        // Walks one track at a time while IsTrackLocked holds. The guard stops after 1000 steps
        // and returns whatever index it reached. Example: a request of 2 with tracks 2 and 3
        // locked yields 4.
        for (var guard = 0; guard < 1000 && IsTrackLocked(kind, index); guard++, index++)
        {
        }

        return index;
    }

    /// <summary>
    /// Moves the selected item's start to the playhead while its end stays put. Video, audio and
    /// reaction clips do this by advancing TrimStartSeconds in the source. Text, watermark and
    /// annotation overlays change StartSeconds and DurationSeconds.
    /// </summary>
    private void SetSelectedTimelineItemStart()
    {
        if (!CanSetSelectedTimelineItemStart())
        {
            return;
        }

        if (SelectedTimelineItem is null)
        {
            // Arquivo novo, ainda sem clipe, e o botao fica habilitado sem nada selecionado.
            IrParaInicioDaLinha();
            return;
        }

        var posicao = TimelinePositionSeconds;
        switch (SelectedTimelineItem)
        {
            case VideoEditorClipUiModel clipe:
            {
                // Aparar o video: define onde ele comeca dentro do arquivo (TrimStart) e
                // encurta o trecho pelo mesmo tanto, para a ponta que nao mexeu continuar no mesmo lugar.
                var avancar = posicao - clipe.TimelineStartSeconds;
                var duracao = DuracaoDoTrecho(clipe);
                // A playhead at, before or too close to the clip's start does not trim. It snaps
                // the playhead to the clip start, so a first click just positions and a second
                // click trims.
                if (avancar <= MinimoDeTrecho)
                {
                    SeekTimelineFromSeconds(clipe.TimelineStartSeconds);
                    StatusMessage = $"Linha vermelha no início do vídeo selecionado. Avance a linha até onde quer cortar e clique de novo em Início para apara-lo (o trecho precisa ficar com pelo menos {MinimoDeTrecho:0.0}s).";
                    return;
                }

                // Also rejects a playhead past the clip's end, because the remaining length is
                // then negative.
                if (duracao - avancar < MinimoDeTrecho)
                {
                    StatusMessage = $"Apara-lo aqui deixaria o trecho menor que o minimo ({MinimoDeTrecho:0.0}s). Aproxime a linha vermelha.";
                    return;
                }

                // The source-length check runs only when SourceDurationSeconds is known, so the
                // new trim start stays inside the file.
                if (clipe.SourceDurationSeconds is { } duracaoDoArquivo && clipe.TrimStartSeconds + avancar >= duracaoDoArquivo)
                {
                    StatusMessage = "Nao ha video suficiente no arquivo para aparar ate aqui.";
                    return;
                }

                // The undo snapshot is taken only after every check passes, so refused attempts
                // leave no undo entry.
                SaveUndoSnapshot();
                clipe.TrimStartSeconds += avancar;
                clipe.TrimDurationSeconds = duracao - avancar;
                clipe.TimelineStartSeconds = posicao;
                clipe.IsTimelinePositionPinned = true;
                StatusMessage = $"Inicio do video aparado na linha vermelha ({FormatSeconds(clipe.VisualDurationSeconds)} restantes).";
                break;
            }

            case VideoEditorAudioClipUiModel audio:
            {
                var avancar = posicao - audio.TimelineStartSeconds;
                var duracao = DuracaoDoTrecho(audio);
                // Audio accepts only a playhead strictly more than the minimum past its start that
                // still leaves the minimum before its end. Unlike video, it does not seek on
                // refusal and has no source-length check.
                if (avancar <= MinimoDeTrecho || duracao - avancar < MinimoDeTrecho)
                {
                    StatusMessage = $"Posicione a linha vermelha dentro do audio (minimo de {MinimoDeTrecho:0.0}s de trecho).";
                    return;
                }

                SaveUndoSnapshot();
                audio.TrimStartSeconds += avancar;
                audio.TrimDurationSeconds = duracao - avancar;
                audio.TimelineStartSeconds = posicao;
                StatusMessage = "Inicio do audio aparado na linha vermelha.";
                break;
            }

            case VideoEditorReactionClipUiModel reaction:
            {
                // Reaction clips follow the same rule and arithmetic as audio.
                var avancar = posicao - reaction.TimelineStartSeconds;
                var duracao = DuracaoDoTrecho(reaction);
                if (avancar <= MinimoDeTrecho || duracao - avancar < MinimoDeTrecho)
                {
                    StatusMessage = $"Posicione a linha vermelha dentro do comentario (minimo de {MinimoDeTrecho:0.0}s de trecho).";
                    return;
                }

                SaveUndoSnapshot();
                reaction.TrimStartSeconds += avancar;
                reaction.TrimDurationSeconds = duracao - avancar;
                reaction.TimelineStartSeconds = posicao;
                StatusMessage = "Inicio do comentario com video aparado na linha vermelha.";
                break;
            }

            case VideoEditorLayerUiModel texto:
            {
                // PodeMoverInicio refuses without setting any status message, so the bar keeps its
                // previous text.
                if (!PodeMoverInicio(posicao, texto.StartSeconds, texto.DurationSeconds))
                {
                    return;
                }

                SaveUndoSnapshot();
                // The new duration is the old end minus the playhead. Example: start 4s and
                // duration 6s (end 10s) with the playhead at 7s gives duration 3s and start 7s.
                texto.DurationSeconds = Math.Max(MinimoDeTrecho, texto.StartSeconds + texto.DurationSeconds - posicao);
                texto.StartSeconds = posicao;
                StatusMessage = "Inicio do texto ajustado para a linha vermelha.";
                break;
            }

            case VideoEditorWatermarkUiModel marca:
            {
                if (!PodeMoverInicio(posicao, marca.StartSeconds, marca.DurationSeconds))
                {
                    return;
                }

                SaveUndoSnapshot();
                marca.DurationSeconds = Math.Max(MinimoDeTrecho, marca.StartSeconds + marca.DurationSeconds - posicao);
                marca.StartSeconds = posicao;
                StatusMessage = "Inicio da marca d'agua ajustado para a linha vermelha.";
                break;
            }

            case VideoEditorAnnotationUiModel sinalizacao:
            {
                if (!PodeMoverInicio(posicao, sinalizacao.StartSeconds, sinalizacao.DurationSeconds))
                {
                    return;
                }

                SaveUndoSnapshot();
                sinalizacao.DurationSeconds = Math.Max(MinimoDeTrecho, sinalizacao.StartSeconds + sinalizacao.DurationSeconds - posicao);
                sinalizacao.StartSeconds = posicao;
                StatusMessage = "Inicio da sinalizacao ajustado para a linha vermelha.";
                break;
            }

            // Any other selected type leaves the method before the refresh steps.
            default:
                return;
        }

        // Shared by every successful branch, since each one ends with break.
        RefreshTimelineLayout();
        OnProjectChanged();
        RefreshCommands();
    }

    /// <summary>
    /// Moves the selected item's end to the playhead, with its start untouched. Clips get
    /// TrimDurationSeconds set to the distance from their timeline start, and overlays get
    /// DurationSeconds set the same way.
    /// </summary>
    private void SetSelectedTimelineItemEnd()
    {
        if (!CanSetSelectedTimelineItemEnd())
        {
            return;
        }

        if (SelectedTimelineItem is null)
        {
            // Arquivo novo, ainda sem clipe, e o botao fica habilitado sem nada selecionado.
            IrParaFimDaLinha();
            return;
        }

        var posicao = TimelinePositionSeconds;
        switch (SelectedTimelineItem)
        {
            case VideoEditorClipUiModel clipe:
            {
                var avancar = posicao - clipe.TimelineStartSeconds;
                // The source seconds available after the trim start. When the source length is
                // unknown it falls back to the advance itself, so the stretch check below always
                // passes.
                var sobra = clipe.SourceDurationSeconds is { } duracaoDoArquivo
                    ? duracaoDoArquivo - clipe.TrimStartSeconds
                    : avancar;
                // Too close to the start: the playhead jumps to the clip's visual end (at least
                // the minimum past its start), so the user can then drag back and press again.
                if (avancar < MinimoDeTrecho)
                {
                    SeekTimelineFromSeconds(clipe.TimelineStartSeconds + Math.Max(clipe.VisualDurationSeconds, MinimoDeTrecho));
                    StatusMessage = $"Linha vermelha no fim do vídeo selecionado. Volte a linha e clique de novo em Fim para aparar o final (minimo de {MinimoDeTrecho:0.0}s de trecho).";
                    return;
                }

                // Example: a 20s source trimmed from 5s has 15s available, so a playhead 16s after
                // the clip start is refused. The 0.001s margin lets a playhead a hair past the
                // file's end through.
                if (avancar > sobra + 0.001)
                {
                    StatusMessage = $"O arquivo tem {FormatSeconds(sobra)} a partir do inicio do trecho; nao da para esticar alem disso.";
                    return;
                }

                SaveUndoSnapshot();
                // This can shorten or lengthen the clip within what the file has left, because
                // only the duration changes.
                clipe.TrimDurationSeconds = avancar;
                StatusMessage = $"Fim do video aparado na linha vermelha ({FormatSeconds(avancar)}).";
                break;
            }

            case VideoEditorAudioClipUiModel audio:
            {
                var avancar = posicao - audio.TimelineStartSeconds;
                // Audio and reaction clips check only the minimum, not how much source remains.
                if (avancar < MinimoDeTrecho)
                {
                    StatusMessage = $"Posicione a linha vermelha depois do inicio do audio (minimo de {MinimoDeTrecho:0.0}s).";
                    return;
                }

                SaveUndoSnapshot();
                audio.TrimDurationSeconds = avancar;
                StatusMessage = "Fim do audio aparado na linha vermelha.";
                break;
            }

            case VideoEditorReactionClipUiModel reaction:
            {
                var avancar = posicao - reaction.TimelineStartSeconds;
                if (avancar < MinimoDeTrecho)
                {
                    StatusMessage = $"Posicione a linha vermelha depois do inicio do comentario (minimo de {MinimoDeTrecho:0.0}s).";
                    return;
                }

                SaveUndoSnapshot();
                reaction.TrimDurationSeconds = avancar;
                StatusMessage = "Fim do comentario com video aparado na linha vermelha.";
                break;
            }

            case VideoEditorLayerUiModel texto:
            {
                // Overlays check only the minimum; the new duration is simply playhead minus
                // start.
                if (posicao - texto.StartSeconds < MinimoDeTrecho)
                {
                    StatusMessage = "Posicione a linha vermelha depois do inicio do texto.";
                    return;
                }

                SaveUndoSnapshot();
                texto.DurationSeconds = posicao - texto.StartSeconds;
                StatusMessage = "Fim do texto ajustado para a linha vermelha.";
                break;
            }

            case VideoEditorWatermarkUiModel marca:
            {
                if (posicao - marca.StartSeconds < MinimoDeTrecho)
                {
                    StatusMessage = "Posicione a linha vermelha depois do inicio da marca d'agua.";
                    return;
                }

                SaveUndoSnapshot();
                marca.DurationSeconds = posicao - marca.StartSeconds;
                StatusMessage = "Fim da marca d'agua ajustado para a linha vermelha.";
                break;
            }

            case VideoEditorAnnotationUiModel sinalizacao:
            {
                if (posicao - sinalizacao.StartSeconds < MinimoDeTrecho)
                {
                    StatusMessage = "Posicione a linha vermelha depois do inicio da sinalizacao.";
                    return;
                }

                SaveUndoSnapshot();
                sinalizacao.DurationSeconds = posicao - sinalizacao.StartSeconds;
                StatusMessage = "Fim da sinalizacao ajustado para a linha vermelha.";
                break;
            }

            default:
                return;
        }

        RefreshTimelineLayout();
        OnProjectChanged();
        RefreshCommands();
    }

    /// <summary>
    /// Used when Início is pressed with nothing selected: it seeks to zero.
    /// </summary>
    private void IrParaInicioDaLinha()
    {
        SeekTimelineFromSeconds(0);
        StatusMessage = "Linha vermelha no inicio da linha do tempo.";
    }

    private void IrParaFimDaLinha()
    {
        // ProjectEndSeconds of zero or less is treated as an empty timeline, and no seek happens.
        var fim = ProjectEndSeconds;
        if (fim <= 0)
        {
            StatusMessage = "Nao ha nada na linha do tempo ainda.";
            return;
        }

        SeekTimelineFromSeconds(fim);
        StatusMessage = $"Linha vermelha no fim do projeto ({FormatSeconds(fim)}).";
    }

    // O tamanho de um trecho: TrimDurationSeconds explicito quando existe,
    // senao vai ate o fim do arquivo original.
    private static double DuracaoDoTrecho(VideoEditorClipUiModel clip)
    {
        // An explicit positive TrimDurationSeconds wins. A null, zero or negative one means "to
        // the end of the file". Example: a 30s source trimmed from 12s gives 18s. An unknown
        // source length gives 0 - 12, clamped to 0.
        return clip.TrimDurationSeconds is { } explicito && explicito > 0
            ? explicito
            : Math.Max(0, (clip.SourceDurationSeconds ?? 0) - clip.TrimStartSeconds);
    }

    private static double DuracaoDoTrecho(VideoEditorAudioClipUiModel audio)
    {
        // Same rule as for video clips, applied to an audio clip's trim fields.
        return audio.TrimDurationSeconds is { } explicito && explicito > 0
            ? explicito
            : Math.Max(0, (audio.SourceDurationSeconds ?? 0) - audio.TrimStartSeconds);
    }

    private static double DuracaoDoTrecho(VideoEditorReactionClipUiModel reaction)
    {
        // Same rule, for reaction clips.
        return reaction.TrimDurationSeconds is { } explicito && explicito > 0
            ? explicito
            : Math.Max(0, (reaction.SourceDurationSeconds ?? 0) - reaction.TrimStartSeconds);
    }

    /// <summary>
    /// True when the playhead is strictly after the start and at least MinimoDeTrecho would remain.
    /// Unlike the clip branches, any positive advance is accepted, even one shorter than the
    /// minimum.
    /// </summary>
    private static bool PodeMoverInicio(double posicao, double inicio, double duracao)
    {
        var avancar = posicao - inicio;
        return avancar > 0 && duracao - avancar >= MinimoDeTrecho;
    }

    /// <summary>
    /// Does nothing when no video clip is selected.
    /// </summary>
    private void SplitSelectedClip()
    {
        if (SelectedClip is not null)
        {
            SplitClip(SelectedClip);
        }
    }

    /// <summary>
    /// Checks the track lock and the cut position, saves one undo snapshot, then calls SplitClipAt
    /// with saveUndo false so the split produces a single undo entry.
    /// </summary>
    private void SplitClip(VideoEditorClipUiModel clip)
    {
        if (IsVideoTrackLocked(clip.VideoTrackIndex))
        {
            return;
        }

        var cutSeconds = TimelinePositionSeconds - clip.TimelineStartSeconds;
        // The cut must fall more than 0.1s inside both ends. For a clip at 10s with 5s visual
        // length, the playhead must be between 10.1s and 14.9s.
        if (cutSeconds <= 0.1 || cutSeconds >= clip.VisualDurationSeconds - 0.1)
        {
            StatusMessage = "Avance a linha do tempo dentro do clipe antes de dividir.";
            return;
        }

        SaveUndoSnapshot();
        if (SplitClipAt(clip, cutSeconds, saveUndo: false) is null)
        {
            return;
        }

        RefreshTimelineLayout();
        StatusMessage = "Clipe dividido na linha do tempo. O arquivo original não foi alterado.";
        // A clip was added, so the derived layer count text is re-announced.
        OnPropertyChanged(nameof(LayerCountText));
        OnProjectChanged();
    }

    /// <summary>
    /// Shortens the clip to splitAt seconds and inserts a continuation right after it that covers
    /// the rest of the same source. It returns the new half, or null when the clip is not in
    /// VideoClips or the cut is within 0.1s of either end.
    /// </summary>
    private VideoEditorClipUiModel? SplitClipAt(VideoEditorClipUiModel clip, double splitAt, bool saveUndo = true)
    {
        var index = VideoClips.IndexOf(clip);
        if (index < 0)
        {
            return null;
        }

        if (splitAt <= 0.1 || splitAt >= clip.VisualDurationSeconds - 0.1)
        {
            return null;
        }

        if (saveUndo)
        {
            SaveUndoSnapshot();
        }

        // The source-time end of the original stretch, known only when the trim duration is
        // explicit. When it is null the clip runs to the file's end, and the second half inherits
        // that open end.
        double? originalEnd = clip.TrimDurationSeconds is not null
            ? clip.TrimStartSeconds + clip.TrimDurationSeconds.Value
            : null;
        // Example: trim start 3s with duration 10s (source end 13s), split at 4s. The first half
        // becomes 3s–7s, and the second starts at source 7s for 6s, placed 4s later on the
        // timeline.
        var secondTrimStart = clip.TrimStartSeconds + splitAt;
        clip.IsTimelinePositionPinned = true;
        clip.TrimDurationSeconds = splitAt;
        // Floors the second half at 0.1s.
        double? secondTrimDuration = originalEnd is not null
            ? Math.Max(0.1, originalEnd.Value - secondTrimStart)
            : null;
        // The continuation receives the original's TransitionAfter, keeping whatever transition
        // led to the clip that followed.
        var second = new VideoEditorClipUiModel(VideoClips.Count + 1, clip.SourcePath, clip.CreatedAt, clip.TransitionAfter)
        {
            Name = clip.Name + " continuação",
            TrimStartSeconds = secondTrimStart,
            TrimDurationSeconds = secondTrimDuration,
            SourceDurationSeconds = clip.SourceDurationSeconds,
            TimelineStartSeconds = clip.TimelineStartSeconds + splitAt,
            VideoTrackIndex = clip.VideoTrackIndex,
            IncludeOriginalAudio = clip.IncludeOriginalAudio,
            OriginalAudioVolume = clip.OriginalAudioVolume,
            IsTimelinePositionPinned = true,
            TimelinePixelsPerSecond = TimelinePixelsPerSecond
        };
        // Reuses the original's thumbnail and status for the new half.
        second.ApplyThumbnail(clip.Thumbnail, clip.ThumbnailStatus);
        second.PropertyChanged += OnClipPropertyChanged;
        // Inserting right after the original keeps VideoClips in the same order as the clips sit
        // on the timeline.
        VideoClips.Insert(index + 1, second);
        // Either half without a transition gets the default one, so the new cut point gets a
        // transition too.
        var transitionPadrao = TransicaoPadrao();
        if (clip.TransitionAfter.Kind == VideoEditorTransitionKind.None)
        {
            clip.TransitionAfter = transitionPadrao;
        }

        if (second.TransitionAfter.Kind == VideoEditorTransitionKind.None)
        {
            second.TransitionAfter = transitionPadrao;
        }

        // Pulls the second half back so the transition at the cut overlaps the two halves.
        AjustarSobreposicaoDaTransicao(clip);
        // Selection moves to the continuation.
        SelectedClip = second;
        return second;
    }

    /// <summary>
    /// Prefers the Dissolve option and otherwise takes the first one. An empty TransitionOptions
    /// makes the [0] index throw.
    /// </summary>
    private VideoEditorTransitionOption TransicaoPadrao()
    {
        return TransitionOptions.FirstOrDefault(opcao => opcao.Kind == VideoEditorTransitionKind.Dissolve)
            ?? TransitionOptions[0];
    }

    // A transição entre dois clipes sobrepõe o fim do primeiro com o início do segundo.
    // O segundo clipe é adiantado o suficiente para a sobreposição sair completa.
    private void AjustarSobreposicaoDaTransicao(VideoEditorClipUiModel clip)
    {
        // Transition length is clamped to 0.2–2.0s, or 0 when the clip has no transition.
        var transicao = clip.TransitionAfter.Kind == VideoEditorTransitionKind.None
            ? 0
            : Math.Clamp(clip.TransitionDurationSeconds, 0.2, 2.0);
        var seguinte = ProximoClipeNaTrilha(clip);
        if (seguinte is null)
        {
            return;
        }

        var fimDoClip = clip.TimelineStartSeconds + Math.Max(clip.VisualDurationSeconds, 0.1);
        // Only a following clip that starts at or before the clip's end plus the tolerance is
        // adjusted. A clip after a wider gap is left alone.
        if (seguinte.TimelineStartSeconds > fimDoClip + SelectedClipEndToleranceSeconds)
        {
            return;
        }

        // Example: a clip at 10s lasting 5s ends at 15s, and a 1s transition puts the next start
        // at 14s. For a 0.5s clip with a 1s transition, the 0.2s floor gives 10.2s instead of
        // 9.5s.
        var inicioMinimo = Math.Max(clip.TimelineStartSeconds + 0.2, fimDoClip - transicao);
        // Skips the write when the start is already within 0.01s, so nothing changes needlessly.
        if (Math.Abs(seguinte.TimelineStartSeconds - inicioMinimo) < 0.01)
        {
            return;
        }

        seguinte.TimelineStartSeconds = inicioMinimo;
        seguinte.IsTimelinePositionPinned = true;
    }

    /// <summary>
    /// Removes the selected video clip, detaches its change handler and selects a neighbour. The
    /// source file on disk is not touched.
    /// </summary>
    private void RemoveSelectedClip(bool saveUndo = true)
    {
        if (SelectedClip is null || IsVideoTrackLocked(SelectedClip.VideoTrackIndex))
        {
            return;
        }

        if (saveUndo)
        {
            SaveUndoSnapshot();
        }

        var index = VideoClips.IndexOf(SelectedClip);
        SelectedClip.PropertyChanged -= OnClipPropertyChanged;
        VideoClips.Remove(SelectedClip);
        // The clip now sitting at the removed clip's index is selected, or the new last one.
        // Example: removing index 2 of 3 leaves 2 clips, and Clamp(2,0,1) selects index 1.
        SelectedClip = VideoClips.Count == 0 ? null : VideoClips[Math.Clamp(index, 0, VideoClips.Count - 1)];
        // Assigns the _selectedTimelineItem field directly rather than through
        // SelectedTimelineItem.
        _selectedTimelineItem = SelectedClip;
        // With no clips left, SourceVideoUri is cleared.
        if (VideoClips.Count == 0)
        {
            SourceVideoUri = null;
        }

        RefreshTimelineLayout();
        StatusMessage = "Clipe removido da linha do tempo. O arquivo original não foi apagado.";
        // These derived properties depend on the clip list, so each one is re-announced.
        OnPropertyChanged(nameof(HasVideo));
        OnPropertyChanged(nameof(IsFloatingToolPanelVisible));
        OnPropertyChanged(nameof(LayerCountText));
        OnProjectChanged();
        RefreshCommands();
    }

    private void SplitSelectedAudioClip()
    {
        if (SelectedAudioClip is not null)
        {
            SplitAudioClip(SelectedAudioClip);
        }
    }

    /// <summary>
    /// Splits inline with the same trim arithmetic as SplitClipAt, but with no transition handling
    /// and no position pinning.
    /// </summary>
    private void SplitAudioClip(VideoEditorAudioClipUiModel audio)
    {
        if (IsAudioTrackLocked(audio.AudioTrackIndex))
        {
            return;
        }

        // A clip missing from AudioClips is ignored before any undo snapshot is taken.
        var index = AudioClips.IndexOf(audio);
        if (index < 0)
        {
            return;
        }

        var cutSeconds = TimelinePositionSeconds - audio.TimelineStartSeconds;
        if (cutSeconds <= 0.1 || cutSeconds >= audio.VisualDurationSeconds - 0.1)
        {
            StatusMessage = "Posicione a linha vermelha dentro do áudio antes de dividir.";
            return;
        }

        SaveUndoSnapshot();
        double? originalEnd = audio.TrimDurationSeconds is not null
            ? audio.TrimStartSeconds + audio.TrimDurationSeconds.Value
            : null;
        var secondTrimStart = audio.TrimStartSeconds + cutSeconds;
        // Example: trim start 2s with an explicit duration of 9s (end 11s) and a cut at 3s. The
        // first part keeps 2s–5s, and the second starts at source 5s for 6s.
        audio.TrimDurationSeconds = cutSeconds;
        double? secondTrimDuration = originalEnd is not null
            ? Math.Max(0.1, originalEnd.Value - secondTrimStart)
            : null;
        var second = new VideoEditorAudioClipUiModel(AudioClips.Count + 1, audio.SourcePath, audio.Kind, audio.CreatedAt)
        {
            Name = audio.Name + " continuação",
            TrimStartSeconds = secondTrimStart,
            TrimDurationSeconds = secondTrimDuration,
            SourceDurationSeconds = audio.SourceDurationSeconds,
            TimelineStartSeconds = audio.TimelineStartSeconds + cutSeconds,
            AudioTrackIndex = audio.AudioTrackIndex,
            Volume = audio.Volume,
            TimelinePixelsPerSecond = TimelinePixelsPerSecond
        };
        second.PropertyChanged += OnAudioPropertyChanged;
        // Inserted right after the original so AudioClips order follows the timeline.
        AudioClips.Insert(index + 1, second);
        SelectedAudioClip = second;
        RefreshTimelineLayout();
        StatusMessage = "Áudio dividido na linha do tempo. O arquivo original não foi alterado.";
        OnPropertyChanged(nameof(LayerCountText));
        OnProjectChanged();
    }

    /// <summary>
    /// Does nothing when no reaction clip is selected.
    /// </summary>
    private void SplitSelectedReactionClip()
    {
        if (SelectedReactionClip is not null)
        {
            SplitReactionClip(SelectedReactionClip);
        }
    }
}
