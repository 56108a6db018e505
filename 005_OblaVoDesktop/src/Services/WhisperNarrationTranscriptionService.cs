/*
 * Runs local Whisper speech recognition and several ffmpeg passes for the video editor.
 * EnsureEngineAsync has to succeed before TranscribeAsync, which throws while the model file is
 * missing. Transcription extracts a temporary mono 16 kHz WAV with ffmpeg and turns each non-empty
 * Whisper segment into a NarrationCue. DetectDeadTimeAsync runs ffmpeg's freeze, black and silence
 * detectors in one decode pass and parses their stderr lines into merged, labelled stretches.
 * Every ffmpeg call goes through RunFfmpegAsync, which turns a non-zero exit code into
 * InvalidOperationException.
 */
using System.Globalization;
using Whisper.net;
using Whisper.net.Ggml;

namespace OblaVo.Desktop.Services;

/// <summary>Idle stretch of the source video, in source seconds; Reason is "Parado", "Pausa" or "Silêncio".</summary>
public sealed record DeadTimeSuggestion(double StartSeconds, double EndSeconds, string Reason);

/// <summary>One transcribed phrase of the narration.</summary>
public sealed record NarrationCue(string Text, double StartSeconds, double EndSeconds);

/// <summary>
/// Local speech-to-text (Whisper, Portuguese) for subtitles and dictation, plus the ffmpeg analyses
/// of the editor: dead-time detection and narration clean-up. The Whisper model is downloaded once,
/// with the user's consent, into the local application data folder; no audio leaves the computer.
/// </summary>
public sealed class WhisperNarrationTranscriptionService
{
    /// <summary>
    /// The final length filter in DetectDeadTimeAsync also uses this value to drop the empty or
    /// inverted pieces left after silences are split around still stretches.
    /// </summary>
    private const double MinimumStretchSeconds = 1d;

    /// <summary>
    /// IsEngineAvailable only checks whether this file exists, so the download writes to another
    /// name first and moves the file here only when it is complete.
    /// </summary>
    private readonly string _modelPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OblaVo", "whisper", "ggml-small.bin");

    public bool IsEngineAvailable => File.Exists(_modelPath);

    public string EngineHint => IsEngineAvailable
        ? "Transcrição local com Whisper (neste computador)."
        : "O motor local de legenda (Whisper) ainda não foi baixado.";

    /// <summary>
    /// Returns true at once when the model is present. Otherwise it streams the unquantised small
    /// ggml model while reporting percent, and returns false after a network, disk, permission or
    /// cancellation failure.
    /// </summary>
    public async Task<bool> EnsureEngineAsync(IProgress<string>? progress, IProgress<double>? percent, CancellationToken cancellationToken)
    {
        if (IsEngineAvailable) return true;
        // The download goes to a file beside the final path, so an interrupted download is never
        // taken for an installed model.
        var partial = _modelPath + ".part";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_modelPath)!);
            progress?.Report("Baixando o motor de legenda...");
            await using (var model = await WhisperGgmlDownloader.Default.GetGgmlModelAsync(GgmlType.Small, QuantizationType.NoQuantization, cancellationToken).ConfigureAwait(false))
            await using (var file = File.Create(partial))
            {
                // The model is about 460 MB; the stream does not always tell its length.
                const double expected = 465_000_000d;
                var buffer = new byte[1 << 16];
                long done = 0;
                int read;
                while ((read = await model.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    done += read;
                    // The value is capped at 99, so 100 is only reported after the move; for
                    // example, 232,500,000 bytes read gives 50.
                    percent?.Report(Math.Min(99d, done / expected * 100d));
                }
            }
            // The move happens after both streams are closed and installs the model in one step;
            // overwrite replaces any stale file at the target.
            File.Move(partial, _modelPath, overwrite: true);
            percent?.Report(100d);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or TaskCanceledException)
        {
            progress?.Report("Falha ao baixar o motor de legenda: " + ex.Message);
            // Deleting the partial file is best effort, so the method still returns false if the
            // delete fails.
            try { File.Delete(partial); } catch (IOException) { }
            return false;
        }
    }

    public async Task<IReadOnlyList<NarrationCue>> TranscribeAsync(string path, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        if (!IsEngineAvailable) throw new InvalidOperationException(EngineHint);
        // A GUID in the file name keeps concurrent transcriptions from sharing one temp file.
        var wav = Path.Combine(Path.GetTempPath(), "oblavo-fala-" + Guid.NewGuid().ToString("N") + ".wav");
        try
        {
            progress?.Report("Preparando o áudio para a transcrição...");
            // -vn drops the video, and the WAV is mono, 16000 Hz, 16-bit PCM, which is the layout
            // Whisper.net reads.
            await RunFfmpegAsync(["-hide_banner", "-y", "-loglevel", "error", "-i", path, "-vn", "-ac", "1", "-ar", "16000", "-c:a", "pcm_s16le", wav], cancellationToken).ConfigureAwait(false);
            progress?.Report("Transcrevendo a narração... · usando Whisper");
            using var factory = WhisperFactory.FromPath(_modelPath);
            await using var processor = factory.CreateBuilder().WithLanguage("pt").Build();
            await using var audio = File.OpenRead(wav);
            var cues = new List<NarrationCue>();
            await foreach (var segment in processor.ProcessAsync(audio, cancellationToken).ConfigureAwait(false))
            {
                var text = segment.Text.Trim();
                if (text.Length > 0) cues.Add(new NarrationCue(text, segment.Start.TotalSeconds, segment.End.TotalSeconds));
            }
            return cues;
        }
        finally
        {
            // The WAV is deleted after success, failure and cancellation alike; a locked file is
            // left in place so that the original exception is not hidden.
            try { File.Delete(wav); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Frozen or black picture ("Parado"), the same together with silence ("Pausa") and long
    /// silence ("Silêncio"), merged where they overlap; stretches under one second are dropped.
    /// </summary>
    public async Task<IReadOnlyList<DeadTimeSuggestion>> DetectDeadTimeAsync(string videoPath, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        progress?.Report("Analisando o vídeo quadro a quadro...");
        // The probed duration closes stretches that are still open at the end of the file. When
        // there is no audio, -an replaces the silence detector.
        var (duration, hasAudio) = await FfmpegVideoEditorExportService.ProbeAsync(videoPath, cancellationToken).ConfigureAwait(false);
        // freezedetect n is the noise tolerance and d the minimum length in seconds; blackdetect
        // pix_th is the darkness threshold for a pixel. "-f null -" decodes without writing a
        // file, so the results appear only on stderr.
        var args = new List<string> { "-hide_banner", "-nostats", "-i", videoPath, "-vf", "freezedetect=n=-50dB:d=2,blackdetect=d=2:pix_th=0.10" };
        args.AddRange(hasAudio ? ["-af", "silencedetect=noise=-40dB:d=3"] : ["-an"]);
        args.AddRange(["-f", "null", "-"]);
        var stderr = await RunFfmpegAsync(args, cancellationToken).ConfigureAwait(false);
        // When the duration is unknown, end is 0, and starts that are still open are discarded
        // below.
        var end = duration ?? 0d;

        var still = new List<(double Start, double End)>();
        var silent = new List<(double Start, double End)>();
        double? freezeStart = null, silenceStart = null;
        // Freeze and silence print their start and end on separate lines, so each start is held
        // until its end arrives; blackdetect prints both on one line.
        foreach (var line in stderr.Split('\n'))
        {
            if (Read(line, "freeze_start:") is { } fs) freezeStart = fs;
            else if (Read(line, "freeze_end:") is { } fe && freezeStart is { } f) { still.Add((f, fe)); freezeStart = null; }
            else if (Read(line, "silence_start:") is { } ss) silenceStart = ss;
            else if (Read(line, "silence_end:") is { } se && silenceStart is { } s) { silent.Add((s, se)); silenceStart = null; }
            else if (Read(line, "black_start:") is { } bs && Read(line, "black_end:") is { } be) still.Add((bs, be));
        }
        // A freeze or silence still running at the end of the file gets no end line, so it is
        // closed at the probed duration.
        if (freezeStart is { } openFreeze && end > openFreeze) still.Add((openFreeze, end));
        if (silenceStart is { } openSilence && end > openSilence) silent.Add((openSilence, end));

        var result = new List<DeadTimeSuggestion>();
        foreach (var (start, stop) in Merge(still))
        {
            // Only a strict overlap counts, so a silence that merely touches a still stretch
            // leaves it as "Parado".
            var paused = silent.Any(item => item.Start < stop && item.End > start);
            result.Add(new DeadTimeSuggestion(start, stop, paused ? "Pausa" : "Parado"));
        }
        foreach (var (start, stop) in Merge(silent))
        {
            // Silence already inside a still stretch is part of that pause.
            var pieces = new List<(double Start, double End)> { (start, stop) };
            foreach (var item in result)
            {
                // Example: silence (10, 20) against a still stretch (12, 15) gives (10, 12) and
                // (15, 20). Against (5, 15) it gives (10, 5) and (15, 20), and the length filter
                // drops the inverted piece.
                pieces = pieces.SelectMany(piece => piece.End <= item.StartSeconds || piece.Start >= item.EndSeconds
                    ? new[] { piece }
                    : new[] { (piece.Start, item.StartSeconds), (item.EndSeconds, piece.End) }).ToList();
            }
            result.AddRange(pieces.Select(piece => new DeadTimeSuggestion(piece.Start, piece.End, "Silêncio")));
        }
        var list = result.Where(item => item.EndSeconds - item.StartSeconds >= MinimumStretchSeconds).OrderBy(item => item.StartSeconds).ToArray();
        progress?.Report(list.Length == 0 ? "Nenhum tempo morto encontrado." : $"{list.Length} trecho(s) ocioso(s) encontrado(s).");
        return list;
    }

    /// <summary>Noise reduction and loudness normalisation into a new file; null when ffmpeg fails.</summary>
    public async Task<string?> ImproveNarrationAudioAsync(string sourcePath, string workingFolder, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(workingFolder);
        // The local timestamp in the name means runs in different seconds write different files.
        var output = Path.Combine(workingFolder, Path.GetFileNameWithoutExtension(sourcePath) + "-melhorada-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".m4a");
        progress?.Report("Reduzindo ruído e ajustando o volume da narração...");
        try
        {
            // highpass cuts below 80 Hz, afftdn denoises with a -25 dB noise floor, and loudnorm
            // targets -16 LUFS integrated, -1.5 dBTP peak and an 11 LU range.
            await RunFfmpegAsync(["-hide_banner", "-y", "-loglevel", "error", "-i", sourcePath, "-vn",
                "-af", "highpass=f=80,afftdn=nf=-25,loudnorm=I=-16:TP=-1.5:LRA=11", "-ar", "48000", "-c:a", "aac", "-b:a", "160k", output], cancellationToken).ConfigureAwait(false);
            // A missing or empty output file counts as failure even after a zero exit code.
            return File.Exists(output) && new FileInfo(output).Length > 0 ? output : null;
        }
        catch (InvalidOperationException)
        {
            // Only the InvalidOperationException from RunFfmpegAsync becomes null; other exception
            // types reach the caller.
            return null;
        }
    }

    /// <summary>
    /// Sorts the intervals by start and joins those that overlap or touch; for example, (0, 3), (2,
    /// 5), (5, 6) and (7, 8) yield (0, 6) and (7, 8). Empty input yields nothing.
    /// </summary>
    private static IEnumerable<(double Start, double End)> Merge(IEnumerable<(double Start, double End)> items)
    {
        (double Start, double End)? current = null;
        foreach (var item in items.OrderBy(item => item.Start))
        {
            // Math.Max keeps the outer end when one interval lies inside another, so (0, 10)
            // followed by (2, 4) stays (0, 10).
            if (current is { } open && item.Start <= open.End) current = (open.Start, Math.Max(open.End, item.End));
            else
            {
                if (current is { } done) yield return done;
                current = item;
            }
        }
        if (current is { } last) yield return last;
    }

    /// <summary>
    /// Finds the key anywhere in the line and parses the number that follows, up to the next space,
    /// '|' or carriage return. For example, "silence_end: 12.5 | silence_duration: 3.1" gives 12.5.
    /// Returns null when the key is absent or the text is not a number.
    /// </summary>
    private static double? Read(string line, string key)
    {
        var at = line.IndexOf(key, StringComparison.Ordinal);
        if (at < 0) return null;
        var value = line[(at + key.Length)..].TrimStart();
        var stop = value.IndexOfAny([' ', '|', '\r']);
        return double.TryParse(stop < 0 ? value : value[..stop], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) ? seconds : null;
    }

    private static async Task<string> RunFfmpegAsync(IEnumerable<string> args, CancellationToken cancellationToken)
    {
        var (code, _, stderr) = await FfmpegVideoEditorExportService.RunAsync(FfmpegVideoEditorExportService.ResolveFfmpegPath(), args, null, cancellationToken).ConfigureAwait(false);
        // Only the last stderr line goes into the message; on success the full stderr is returned
        // for the detector parsing.
        if (code != 0) throw new InvalidOperationException("O FFmpeg falhou: " + stderr.Trim().Split('\n').LastOrDefault());
        return stderr;
    }
}
