/*
 * Keeps the editor timeline in step with clip edits: it lays clips out, loads frame strips and
 * waveforms, and lists the MP4 files in a procedure folder. Property-change handlers on video and
 * audio clips reflow unpinned clips, clamp playback and call RefreshTimelineLayout. That method
 * recomputes pixel geometry and content width, raises notifications, and then calls the frame and
 * waveform loaders. Both loaders keep per-clip state dictionaries keyed by clip instance, each
 * holding a signature string, and a new async load starts only when that signature changes. Frame
 * loads are debounced and cancellable, while waveform loads run to completion and are applied only
 * if they return peaks.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using OblaVo.Core;
using OblaVo.Desktop.Infrastructure;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;
using Microsoft.Win32;

namespace OblaVo.Desktop.ViewModels;

public sealed partial class VideoEditorViewModel : PageViewModel
{
    // Somente nomes que realmente representam um arquivo MP4; estúdio e produção
    // também vivem na pasta do procedimento e nunca entram na biblioteca do vídeo.
    private static IReadOnlyList<string> EnumerateProcedureMp4Files(string folder)
    {
        // Only the listed filesystem and permission exceptions are turned into an empty list; any
        // other exception still reaches the caller.
        try
        {
            // The collection expression enumerates inside the try, so errors raised lazily during
            // enumeration are caught too.
            return
            [
                .. Directory.EnumerateFiles(folder, "*.mp4", SearchOption.TopDirectoryOnly)
            ];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
                                                       NotSupportedException or ArgumentException or
                                                       System.Security.SecurityException)
        {
            return [];
        }
    }

    /// <summary>
    /// Callers fire and forget this method; the loading status is shown at once, before the first
    /// await.
    /// </summary>
    private async void QueueThumbnailLoad(VideoEditorClipUiModel clip, MediaAssetUiModel asset)
    {
        if (_mediaPresentationService is null)
        {
            // Without a presentation service the clip only gets a status message, and no load is
            // attempted.
            clip.ApplyThumbnail(null, "Miniatura indisponível nesta execução.");
            return;
        }

        clip.ApplyThumbnail(null, "Carregando miniatura...");
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the membership check and
            // ApplyThumbnail run where the load began.
            var result = await _mediaPresentationService
                .LoadThumbnailAsync(asset, CancellationToken.None)
                .ConfigureAwait(true);
            // The clip may have been removed while the thumbnail loaded; a late result for a
            // removed clip is dropped.
            if (VideoClips.Contains(clip))
                clip.ApplyThumbnail(result.Image, result.Status);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
                                                       NotSupportedException or ArgumentException or
                                                       InvalidOperationException)
        {
            // The clip remains usable even if an unsupported codec does not expose a frame.
            if (VideoClips.Contains(clip))
                clip.ApplyThumbnail(null, "Miniatura indisponível; o arquivo continua na timeline.");
        }
    }

    /// <summary>
    /// Sends each clip property change to the least work it needs, from a project-change mark up to
    /// a reflow and full layout refresh.
    /// </summary>
    private void OnClipPropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        // O ganho original mexe apenas aceleração/peso no preview; a forma da onda
        // permanece estável até que trim ou tempo da trilha mudem.
        if (eventArgs.PropertyName is nameof(VideoEditorClipUiModel.OriginalAudioVolume) or
            nameof(VideoEditorClipUiModel.IncludeOriginalAudio))
        {
            // Volume and audio-inclusion changes return early, so they never trigger a reflow or a
            // playback clamp.
            RefreshTimelineLayout();
            OnProjectChanged();
            return;
        }

        // A duração fonte é apenas uma âncora de reordenação: sua conclusão pode
        // chegar depois do snapshot inicial ou durante a restauração de undo/redo.
        if (!_restoringSnapshot && sender is VideoEditorClipUiModel sizedClip &&
            eventArgs.PropertyName is nameof(VideoEditorClipUiModel.SourceDurationSeconds)
                or nameof(VideoEditorClipUiModel.TrimDurationSeconds)
                or nameof(VideoEditorClipUiModel.TrimStartSeconds))
        {
            // Um trim anterior também move os clipes seguintes. A rolagem precisa
            // considerar o novo comprimento antes do render, não depois dele.
            ReflowUnpinnedClips(sizedClip.VideoTrackIndex);
        }

        // Only trim edits on the selected clip move the playhead, and snapshot restores are
        // skipped so undo/redo does not rewrite playback.
        if (!_restoringSnapshot && sender == SelectedClip &&
            eventArgs.PropertyName is nameof(VideoEditorClipUiModel.TrimStartSeconds)
                or nameof(VideoEditorClipUiModel.TrimDurationSeconds))
        {
            ClampPlaybackToSelectedClip();
        }

        // Geometry-affecting properties refresh the layout; a reflow above can set
        // TimelineStartSeconds on other clips, which re-enters this handler for each one.
        if (eventArgs.PropertyName is nameof(VideoEditorClipUiModel.TimelineWidth) or
            nameof(VideoEditorClipUiModel.VisualDurationSeconds) or
            nameof(VideoEditorClipUiModel.SourceDurationSeconds) or
            nameof(VideoEditorClipUiModel.TrimDurationSeconds) or
            nameof(VideoEditorClipUiModel.TrimStartSeconds) or
            nameof(VideoEditorClipUiModel.TimelineStartSeconds) or
            nameof(VideoEditorClipUiModel.VideoTrackIndex) or
            nameof(VideoEditorClipUiModel.TransitionAfter) or
            nameof(VideoEditorClipUiModel.TransitionDurationSeconds) or
            nameof(VideoEditorClipUiModel.FrameScale) or
            nameof(VideoEditorClipUiModel.FrameX) or
            nameof(VideoEditorClipUiModel.FrameY))
        {
            RefreshTimelineLayout();
        }

        // Changing the frame transform of the selected clip bumps the revision counter so the
        // preview redraws.
        if (sender == SelectedClip && eventArgs.PropertyName is nameof(VideoEditorClipUiModel.FrameScale)
            or nameof(VideoEditorClipUiModel.FrameX) or nameof(VideoEditorClipUiModel.FrameY))
        {
            PreviewFrameRevision++;
            OnPropertyChanged(nameof(PreviewFrameRevision));
        }
    }

    /// <summary>
    /// Audio clip edits always mark the project changed, unlike most video clip geometry changes.
    /// </summary>
    private void OnAudioPropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        // Volume is handled here first, so its entry in the list below is never reached.
        if (eventArgs.PropertyName == nameof(VideoEditorAudioClipUiModel.Volume))
        {
            RefreshTimelineLayout();
            OnProjectChanged();
            return;
        }

        if (eventArgs.PropertyName is nameof(VideoEditorAudioClipUiModel.TrimDurationSeconds)
            or nameof(VideoEditorAudioClipUiModel.TrimStartSeconds)
            or nameof(VideoEditorAudioClipUiModel.TimelineStartSeconds)
            or nameof(VideoEditorAudioClipUiModel.AudioTrackIndex)
            or nameof(VideoEditorAudioClipUiModel.Volume)
            or nameof(VideoEditorAudioClipUiModel.SourceDurationSeconds))
        {
            RefreshTimelineLayout();
            OnProjectChanged();
        }
    }

    /// <summary>
    /// Keeps the playhead within the selected clip's visible length, with a floor of 0.1 s for
    /// empty clips.
    /// </summary>
    private void ClampPlaybackToSelectedClip()
    {
        if (SelectedClip is not { } clip)
            return;

        var maximumPosition = Math.Max(clip.VisualDurationSeconds, 0.1);
        // When the position is already in range it is left alone, but the source position is
        // re-announced because a trim shift changes what it maps to.
        if (PlaybackPositionSeconds > maximumPosition)
            PlaybackPositionSeconds = maximumPosition;
        else
            OnPropertyChanged(nameof(PreviewSourcePositionSeconds));
    }

    /// <summary>
    /// Does nothing without a frame strip service, so the state dictionary is neither pruned nor
    /// filled.
    /// </summary>
    private void EnsureTimelineFramesForClips()
    {
        if (_frameStripService is null)
            return;

        // ToArray snapshots the stale entries so the dictionary can be changed during the loop;
        // each removed entry's pending load is cancelled and its token source disposed.
        foreach (var removed in _timelineFramesStates.Where(item => !VideoClips.Contains(item.Key)).ToArray())
        {
            removed.Value.Cancellation?.Cancel();
            removed.Value.Cancellation?.Dispose();
            _timelineFramesStates.Remove(removed.Key);
        }

        foreach (var clip in VideoClips)
            EnsureTimelineFramesForClip(clip);
    }

    private void EnsureTimelineFramesForClip(VideoEditorClipUiModel clip)
    {
        if (_frameStripService is null)
            return;

        // The signature joins path, trim start, visible duration to three decimals and frame
        // count, e.g. "a.mp4|1.5|10|8"; any change to one of them triggers a reload.
        var frameCount = ResolveTimelineFrameCount(clip);
        var signature = string.Create(CultureInfo.InvariantCulture,
            $"{clip.SourcePath}|{clip.TrimStartSeconds:0.###}|{clip.VisualDurationSeconds:0.###}|{frameCount}");
        if (!_timelineFramesStates.TryGetValue(clip, out var state))
        {
            state = new TimelineFramesState();
            _timelineFramesStates[clip] = state;
        }

        // An unchanged signature means the current or pending strip is still valid.
        if (state.Signature == signature)
            return;

        state.Signature = signature;
        // The previous in-flight load is cancelled before a new token is issued, so at most one
        // load per clip is active.
        state.Cancellation?.Cancel();
        state.Cancellation?.Dispose();
        state.Cancellation = new CancellationTokenSource();
        _ = LoadTimelineFramesAsync(clip, frameCount, signature, state.Cancellation.Token);
    }

    /// <summary>
    /// The count is how many whole cells fit in the clip's pixel width: 3.9 cells gives 3, anything
    /// narrower than one cell gives 1, and the result is capped at MaximumTimelineFramesPerClip.
    /// </summary>
    private static int ResolveTimelineFrameCount(VideoEditorClipUiModel clip) =>
        Math.Clamp((int)Math.Floor(clip.TimelineWidth / TimelineFrameCellWidth), 1, MaximumTimelineFramesPerClip);

    /// <summary>
    /// Samples the centre of each of count equal slices of the visible range; trim start 2, visible
    /// 10, count 4 gives 3.25, 5.75, 8.25 and 10.75.
    /// </summary>
    private static IReadOnlyList<double> ResolveTimelineFramePositions(VideoEditorClipUiModel clip, int count)
    {
        // Negative trim starts are treated as 0, and zero-length clips as 0.1 s, so the positions
        // stay ordered.
        var visible = Math.Max(0.1, clip.VisualDurationSeconds);
        var start = Math.Max(0, clip.TrimStartSeconds);
        var positions = new List<double>(count);
        for (var index = 0; index < count; index++)
            positions.Add(start + visible * (index + 0.5) / count);

        return positions;
    }

    private async Task LoadTimelineFramesAsync(VideoEditorClipUiModel clip, int quantidade, string assinatura, CancellationToken cancellationToken)
    {
        try
        {
            // This debounce lets rapid edits cancel a load before any decoding starts.
            await Task.Delay(TimelineFramesDebounceMilliseconds, cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (_frameStripService is null || cancellationToken.IsCancellationRequested)
            return;

        IReadOnlyList<VideoFrameStripFrame> loaded;
        try
        {
            loaded = await _frameStripService
                .LoadFramesAsync(clip.SourcePath, ResolveTimelineFramePositions(clip, quantidade), cancellationToken)
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // A load is stale if the clip was removed or its signature moved on; the signature check
        // catches a newer request even when cancellation came too late.
        if (cancellationToken.IsCancellationRequested ||
            !VideoClips.Contains(clip) ||
            !_timelineFramesStates.TryGetValue(clip, out var state) ||
            state.Signature != assinatura)
        {
            return;
        }

        // Null frames are skipped, so the status counts only frames actually decoded.
        var prontos = loaded
            .Where(quadro => quadro is not null)
            .Select(quadro => new VideoEditorTimelineFrameUiModel(quadro.Image, quadro.PositionSeconds))
            .ToList();
        var status = prontos.Count == 0
            ? "Frames do trecho indisponíveis; a trilha mostra a miniatura do arquivo."
            : prontos.Count.ToString(CultureInfo.CurrentCulture) + " quadro(s) do próprio trecho do clipe";

        void Aplicar()
        {
            if (!VideoClips.Contains(clip))
                return;

            clip.ApplyTimelineFrames(prontos, status);
        }

        // The result is applied directly when already on the dispatcher thread and otherwise
        // queued to it; the clip membership check is repeated inside.
        if (_dispatcher.CheckAccess())
            Aplicar();
        else
            _dispatcher.BeginInvoke((Action)Aplicar);
    }

    private void EnsureWaveformsForClips()
    {
        // Stale waveform states are only removed, because waveform loads hold no cancellation
        // token.
        foreach (var removed in _clipWaveformStates.Where(item => !VideoClips.Contains(item.Key)).ToArray())
            _clipWaveformStates.Remove(removed.Key);
        foreach (var removed in _audioWaveformStates.Where(item => !AudioClips.Contains(item.Key)).ToArray())
            _audioWaveformStates.Remove(removed.Key);

        foreach (var clipe in VideoClips)
        {
            // The video waveform spans at least trim start plus visible length, or the source
            // duration if larger; trim 5, visible 10 and no source duration gives 15 s.
            GarantirOnda(clipe, _clipWaveformStates, clipe.SourcePath,
                Math.Max(clipe.VisualDurationSeconds + Math.Max(0, clipe.TrimStartSeconds),
                    clipe.SourceDurationSeconds ?? 0),
                (picos, duracao) => clipe.ApplyWaveform(picos, duracao));
        }
        foreach (var clipe in AudioClips)
        {
            // Audio clips fall back to their visible duration until the source duration is known.
            GarantirOnda(clipe, _audioWaveformStates, clipe.SourcePath,
                clipe.SourceDurationSeconds ?? clipe.VisualDurationSeconds,
                (picos, duracao) => clipe.ApplyWaveform(picos, duracao));
        }
    }

    private void GarantirOnda<T>(T clipe, Dictionary<T, WaveformState> estados, string caminho, double duracao,
        Action<float[], double> aplicar) where T : class
    {
        // A missing file is skipped before any state is written, so a later layout pass retries
        // once the file exists.
        if (string.IsNullOrWhiteSpace(caminho) || !File.Exists(caminho))
            return;

        // Uma chave pelo instante do load tolera o primeiro ADR mudar de 0,9 para 1 s.
        // Pontos demais em clipes longos tornam o histórico da timeline pesado.
        var pontos = Math.Clamp((int)Math.Round(Math.Max(1, duracao) * 2), 200, 2400);
        // Points are twice the duration in seconds, clamped to 200–2400: 15 s gives 200, 600 s
        // gives 1200 and 2000 s gives 2400. Trim is not in the signature, so trimming reloads only
        // when this value changes.
        var assinatura = string.Create(CultureInfo.InvariantCulture, $"{caminho}|{pontos}");
        if (!estados.TryGetValue(clipe, out var estado))
        {
            estado = new WaveformState();
            estados[clipe] = estado;
        }
        if (estado.Signature == assinatura)
            return;
        // The signature is recorded before loading, so a failed load is not retried until the path
        // or point count changes.
        estado.Signature = assinatura;
        _ = CarregarOndaAsync(caminho, pontos, aplicar);
    }

    /// <summary>
    /// Any load exception is swallowed, and the clip keeps whatever waveform it had.
    /// </summary>
    private async Task CarregarOndaAsync(string caminho, int pontos, Action<float[], double> aplicar)
    {
        VideoEditorWaveform onda;
        try
        {
            onda = await VideoEditorWaveformService.LoadWaveformAsync(caminho, pontos)
                .ConfigureAwait(true);
        }
        catch (Exception)
        {
            return;
        }
        // Empty or null results leave the existing waveform untouched.
        if (onda is null || onda.Peaks.Length == 0)
            return;
        if (_dispatcher.CheckAccess())
            aplicar(onda.Peaks, onda.SourceDurationSeconds);
        else
            _dispatcher.BeginInvoke(() => aplicar(onda.Peaks, onda.SourceDurationSeconds));
    }

    /// <summary>
    /// Lays the track's unpinned clips end to end in start order, while pinned clips stay put and
    /// still push later clips past their end.
    /// </summary>
    private void ReflowUnpinnedClips(int trackIndex)
    {
        // A inserção de áudio fixa o vídeo de propósito; sem este repouso ela
        // deixaria o trecho seguinte enterrado debaixo do áudio puxado.
        var nextStart = 0d;
        // OrderBy buffers its input, so start times changed inside the loop do not reorder it.
        // With A at 0 (5 s, unpinned), C at 4 (4 s, unpinned) and B pinned at 12 (3 s), A stays at
        // 0, C moves to 5 and B stays at 12.
        foreach (var clip in VideoClips
                     .Where(item => item.VideoTrackIndex == trackIndex)
                     .OrderBy(item => item.TimelineStartSeconds)
                     .ThenBy(item => item.Number))
        {
            if (!clip.IsTimelinePositionPinned)
                clip.TimelineStartSeconds = nextStart;

            // Max keeps a pinned clip that ends early from pulling the next clip backwards.
            nextStart = Math.Max(nextStart, clip.TimelineStartSeconds + clip.VisualDurationSeconds);
        }
    }

    /// <summary>
    /// Pixel geometry must be written here before content width, ticks and playhead are announced,
    /// since those read it.
    /// </summary>
    private void RefreshTimelineLayout()
    {
        // Flags clips that have a following clip on their track before the track rows are rebuilt.
        foreach (var clip in VideoClips)
            clip.TemClipeSeguinteNaTrilha = ProximoClipeNaTrilha(clip) is not null;

        RefreshTimelineTracks();

        // Every visible clip can move when the timeline scale changes. Keep the
        // rendered offset in the same ViewModel that computed it.
        var maxRight = 0.0;
        foreach (var clip in VideoClips)
        {
            clip.TimelinePixelsPerSecond = TimelinePixelsPerSecond;
            clip.TimelineLeft = clip.TimelineStartSeconds * TimelinePixelsPerSecond;
            clip.TimelineTrackTop = GetTrackTop(VideoEditorTimelineTrackKind.Video, clip.VideoTrackIndex) + TimelineClipTopMargin;
            // Original audio and transitions each share one lane at index 1, whatever the clip's
            // video track.
            clip.TimelineAudioTrackTop = GetTrackTop(VideoEditorTimelineTrackKind.OriginalAudio, 1) + TimelineClipTopMargin;
            clip.TimelineTransitionTrackTop = GetTrackTop(VideoEditorTimelineTrackKind.Transition, 1) + TimelineClipTopMargin;
            maxRight = Math.Max(maxRight, clip.TimelineLeft + clip.TimelineWidth);
            maxRight = Math.Max(maxRight, clip.TransitionLeft + clip.TransitionTimelineWidth);
        }

        // For reactions, audio, text, watermark and annotation items, only the scale and row are
        // set here; their TimelineLeft is read as it stands.
        foreach (var reaction in ReactionClips)
        {
            reaction.TimelinePixelsPerSecond = TimelinePixelsPerSecond;
            reaction.TimelineTrackTop = GetTrackTop(VideoEditorTimelineTrackKind.Reaction, reaction.TrackIndex) + TimelineClipTopMargin;
            maxRight = Math.Max(maxRight, reaction.TimelineLeft + reaction.TimelineWidth);
        }

        foreach (var audio in AudioClips)
        {
            audio.TimelinePixelsPerSecond = TimelinePixelsPerSecond;
            audio.TimelineTrackTop = GetTrackTop(VideoEditorTimelineTrackKind.Audio, audio.AudioTrackIndex) + TimelineClipTopMargin;
            maxRight = Math.Max(maxRight, audio.TimelineLeft + audio.TimelineWidth);
        }

        foreach (var overlay in TextLayers)
        {
            overlay.TimelinePixelsPerSecond = TimelinePixelsPerSecond;
            overlay.TimelineTrackTop = GetTrackTop(VideoEditorTimelineTrackKind.Text, overlay.TrackIndex) + TimelineClipTopMargin;
            maxRight = Math.Max(maxRight, overlay.TimelineLeft + overlay.TimelineWidth);
        }

        foreach (var watermark in WatermarkLayers)
        {
            watermark.TimelinePixelsPerSecond = TimelinePixelsPerSecond;
            watermark.TimelineTrackTop = GetTrackTop(VideoEditorTimelineTrackKind.Watermark, watermark.TrackIndex) + TimelineClipTopMargin;
            maxRight = Math.Max(maxRight, watermark.TimelineLeft + watermark.TimelineWidth);
        }

        foreach (var annotation in AnnotationLayers)
        {
            annotation.TimelinePixelsPerSecond = TimelinePixelsPerSecond;
            annotation.TimelineTrackTop = GetTrackTop(VideoEditorTimelineTrackKind.Element, annotation.TrackIndex) + TimelineClipTopMargin;
            maxRight = Math.Max(maxRight, annotation.TimelineLeft + annotation.TimelineWidth);
        }

        // Pen geometry is synced first so the width pass below sees current stroke extents.
        SyncPenTimelineGeometry();
        foreach (var stroke in PenStrokes)
            maxRight = Math.Max(maxRight, stroke.TimelineLeft + stroke.TimelineWidth);

        // Width is the largest of the minimum, the viewport and the rightmost edge plus 160 px;
        // with a rightmost edge of 1000 and a viewport of 800 that gives 1160.
        TimelineContentWidth = Math.Max(Math.Max(TimelineMinimumWidth, _timelineViewportContentWidth), maxRight + 160);
        RefreshTimelineTicks();
        OnPropertyChanged(nameof(TimelineContentWidth));
        OnPropertyChanged(nameof(TimelineGridWidth));
        OnPropertyChanged(nameof(TimelineTotalHeight));
        OnPropertyChanged(nameof(TimelinePlayheadHeight));
        OnPropertyChanged(nameof(TimelinePlayheadLeft));
        OnPropertyChanged(nameof(TimelinePlayheadHandleLeft));
        OnPropertyChanged(nameof(TimelinePositionSeconds));
        RefreshOverlayPreviewVisibility();
        RefreshTransitionPreview();

        // Frame strips and waveforms run last so frame counts use the clip widths just computed.
        EnsureTimelineFramesForClips();
        EnsureWaveformsForClips();
        AddLibraryMusicCommand.NotifyCanExecuteChanged();
    }
}
