/*
 * Captures a DirectShow camera, and optionally a microphone, on Windows by running ffmpeg as a
 * child process, either as a preview only or as an MP4 recording that also emits preview frames.
 * Each start builds an argument list, launches ffmpeg with redirected streams, and reads stdout as
 * a stream of JPEG frames raised through PreviewFrameReceived while collecting stderr lines for
 * diagnostics. A short wait after launch detects a device that cannot be opened. Running processes
 * are tracked in two dictionaries keyed by session id under one lock. Stopping removes the entry,
 * asks ffmpeg to quit through stdin, kills it if needed, and disposes it.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

public sealed class FfmpegVideoEditorLiveReactionService : IVideoEditorLiveReactionService
{
    /// <summary>
    /// Holds recordings that passed the startup check, keyed by session Id; StopAsync removes the
    /// entry before stopping, so a second stop for the same session finds nothing.
    /// </summary>
    private readonly Dictionary<Guid, ActiveRecording> _recordings = [];
    private readonly Dictionary<Guid, ActivePreview> _previews = [];
    /// <summary>
    /// Guards only the two dictionaries; starting, stopping and waiting on processes happen outside
    /// the lock.
    /// </summary>
    private readonly object _syncRoot = new();
    /// <summary>
    /// A JPEG buffered past this size (2 MiB) is dropped, and scanning resumes at the next start
    /// marker.
    /// </summary>
    private const int MaximumPreviewFrameBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Raised from the background stdout reader of every active preview and recording; the args
    /// carry only the JPEG bytes, so handlers may run on a thread-pool thread.
    /// </summary>
    public event EventHandler<PreviewFrameEventArgs>? PreviewFrameReceived;

    public Task<IReadOnlyList<VideoEditorLiveSourceOption>> GetVideoSourcesAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Enumeration runs synchronously; the token is checked only before it starts.
        return Task.FromResult(DirectShowMediaDeviceEnumerator.EnumerateVideoSources(cancellationToken));
    }

    public Task<IReadOnlyList<VideoEditorLiveSourceOption>> GetAudioSourcesAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(DirectShowMediaDeviceEnumerator.EnumerateAudioSources(cancellationToken));
    }

    public async Task<VideoEditorLiveReactionPreviewSession> StartPreviewAsync(
        VideoEditorLiveReactionPreviewStartRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.VideoSource);
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("A prévia da câmera usa DirectShow e está disponível no Windows.");
        if (string.IsNullOrWhiteSpace(request.VideoSource.Name)) throw new InvalidDataException("Câmera ou entrada de vídeo inválida.");

        var process = CreateFfmpegProcess(BuildPreviewArguments(request));
        var diagnostics = new StringBuilder();
        if (!process.Start()) { process.Dispose(); throw new InvalidOperationException("Não foi possível abrir a prévia da câmera."); }

        // Both readers start right after Start so the redirected pipes keep draining; a full pipe
        // would stall ffmpeg.
        var readPreviewTask = ReadPreviewFramesAsync(process.StandardOutput.BaseStream, cancellationToken);
        var readErrorTask = ReadLinesAsync(process.StandardError, diagnostics, cancellationToken);
        // A 700 ms grace period: if ffmpeg has exited by then, the device could not be opened. An
        // exit after this window is not detected here.
        try { await Task.Delay(TimeSpan.FromMilliseconds(700), cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            // Kill can throw InvalidOperationException when the process exits between the
            // HasExited check and the kill; that race is ignored.
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
            process.Dispose();
            throw;
        }
        if (process.HasExited)
        {
            // Lets stderr finish, for up to two seconds, so LastDiagnostic sees ffmpeg's final
            // error line.
            await WaitForReadersAsync(readPreviewTask, readErrorTask).ConfigureAwait(false);
            var failure = LastDiagnostic(diagnostics.ToString());
            process.Dispose();
            throw new InvalidOperationException("Não foi possível abrir a câmera ou entrada de vídeo." + (string.IsNullOrWhiteSpace(failure) ? string.Empty : Environment.NewLine + failure));
        }

        var session = new VideoEditorLiveReactionPreviewSession(Guid.NewGuid(), request.VideoSource.Name, DateTimeOffset.Now);
        lock (_syncRoot) _previews[session.Id] = new ActivePreview(process, session, diagnostics, readPreviewTask, readErrorTask);
        return session;
    }

    public async Task StopPreviewAsync(VideoEditorLiveReactionPreviewSession session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ActivePreview? preview;
        // Removing under the lock makes an unknown or already stopped session return quietly.
        lock (_syncRoot) _previews.Remove(session.Id, out preview);
        if (preview is null) return;
        try
        {
            await StopProcessAsync(preview.Process, cancellationToken).ConfigureAwait(false);
            await WaitForReadersAsync(preview.ReadPreviewTask, preview.ReadErrorTask).ConfigureAwait(false);
        }
        finally { preview.Process.Dispose(); }
    }

    public async Task<VideoEditorLiveReactionSession> StartAsync(VideoEditorLiveReactionStartRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.VideoSource);
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("A gravação de fonte de vídeo ao vivo usa DirectShow e está disponível no Windows.");
        if (string.IsNullOrWhiteSpace(request.VideoSource.Name)) throw new InvalidDataException("Fonte de vídeo inválida.");

        // Without a directory, output goes under LocalApplicationData\OblaVo\Editor\Reacoes. A
        // relative path is resolved against the current directory.
        var directory = string.IsNullOrWhiteSpace(request.OutputDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OblaVo", "Editor", "Reacoes")
            : Path.GetFullPath(request.OutputDirectory);
        Directory.CreateDirectory(directory);
        var fileName = SanitizeFileName(request.SuggestedFileName);
        // For example "aula" becomes "aula.mp4", while "clip.MP4" is kept because the check
        // ignores case.
        if (!fileName.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)) fileName += ".mp4";
        var outputPath = Path.Combine(directory, fileName);
        var arguments = BuildArguments(request, outputPath);
        var diagnostics = new StringBuilder();
        var process = CreateFfmpegProcess(arguments);
        if (!process.Start())
        {
            process.Dispose();
            throw new InvalidOperationException("Não foi possível iniciar a gravação da fonte de vídeo.");
        }

        var readPreviewTask = ReadPreviewFramesAsync(process.StandardOutput.BaseStream, cancellationToken);
        var readErrorTask = ReadLinesAsync(process.StandardError, diagnostics, cancellationToken);
        // Same startup check as the preview, with a 900 ms window.
        try { await Task.Delay(TimeSpan.FromMilliseconds(900), cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
            // Waits up to two seconds for the killed process so the partial file can be deleted.
            // The caller's token is already canceled, so None is passed.
            await WaitForExitWithTimeoutAsync(process, TimeSpan.FromSeconds(2), CancellationToken.None).ConfigureAwait(false);
            process.Dispose();
            SafeDelete(outputPath);
            throw;
        }
        if (process.HasExited)
        {
            await WaitForReadersAsync(readPreviewTask, readErrorTask).ConfigureAwait(false);
            var failure = LastDiagnostic(diagnostics.ToString());
            process.Dispose();
            SafeDelete(outputPath);
            // If the attempt with audio fails, it retries once with AudioSource null. That second
            // call has no audio, so it cannot recurse again, and the first attempt's diagnostics
            // are dropped.
            if (!string.IsNullOrWhiteSpace(request.AudioSource?.Name))
            {
                return await StartAsync(request with { AudioSource = null }, cancellationToken).ConfigureAwait(false);
            }
            throw new InvalidOperationException("Não foi possível abrir a fonte de vídeo ou o áudio selecionado." + (string.IsNullOrWhiteSpace(failure) ? string.Empty : Environment.NewLine + failure));
        }

        var session = new VideoEditorLiveReactionSession(
            Guid.NewGuid(),
            outputPath,
            request.VideoSource.Name,
            request.AudioSource?.Name,
            DateTimeOffset.Now);
        lock (_syncRoot) _recordings[session.Id] = new ActiveRecording(process, session, diagnostics, readPreviewTask, readErrorTask);
        return session;
    }

    public async Task<VideoEditorLiveReactionResult> StopAsync(VideoEditorLiveReactionSession session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ActiveRecording? recording;
        lock (_syncRoot) _recordings.Remove(session.Id, out recording);
        // An unknown session yields a failure result instead of an exception.
        if (recording is null) return new VideoEditorLiveReactionResult(false, null, TimeSpan.Zero, "Nenhuma gravação de comentário estava ativa.");

        try
        {
            await StopProcessAsync(recording.Process, cancellationToken).ConfigureAwait(false);
            await WaitForReadersAsync(recording.ReadPreviewTask, recording.ReadErrorTask).ConfigureAwait(false);
            // Falls back to wall-clock time when the MP4 duration can't be read. StartedAt is set
            // after the startup wait, so that wait is not counted.
            var duration = VideoEditorMp4DurationReader.TryReadDuration(recording.Session.OutputPath) ?? DateTimeOffset.Now - recording.Session.StartedAt;
            var file = new FileInfo(recording.Session.OutputPath);
            // Success requires an existing, non-empty file.
            if (file.Exists && file.Length > 0) return new VideoEditorLiveReactionResult(true, file.FullName, duration, "Comentário gravado.");
            var failure = LastDiagnostic(recording.Diagnostics.ToString());
            return new VideoEditorLiveReactionResult(false, null, duration, "A gravação foi encerrada, mas nenhum arquivo válido foi gerado." + (string.IsNullOrWhiteSpace(failure) ? string.Empty : " " + failure));
        }
        finally { recording.Process.Dispose(); }
    }

    /// <summary>
    /// Builds one DirectShow input and two outputs. Options before outputPath describe the MP4 (24
    /// fps, width capped at 960, H.264, keyframe every 48 frames = 2 s). Options after it describe
    /// the 12 fps MJPEG preview written to stdout.
    /// </summary>
    private static IReadOnlyList<string> BuildArguments(VideoEditorLiveReactionStartRequest request, string outputPath)
    {
        var source = BuildDirectShowInputName(request.VideoSource, request.AudioSource);
        var arguments = new List<string>
        {
            "-hide_banner",
            "-y",
            "-f", "dshow",
            "-rtbufsize", "512M",
            "-thread_queue_size", "512",
            "-i", source,
            "-map", "0:v:0",
            "-vf", BuildVideoFilter(24, 960, request.Enhancement),
            "-r", "24",
            "-c:v", "libx264",
            "-preset", "veryfast",
            "-crf", "23",
            "-pix_fmt", "yuv420p",
            "-g", "48"
        };
        if (!string.IsNullOrWhiteSpace(request.AudioSource?.Name))
        {
            // The trailing "?" makes the audio mapping optional, so a device without an audio
            // stream does not make ffmpeg fail.
            arguments.AddRange(["-map", "0:a:0?", "-c:a", "aac", "-b:a", "128k", "-ar", "48000", "-ac", "2"]);
        }
        else arguments.Add("-an");

        // "-movflags +faststart" still belongs to the MP4 output because it precedes outputPath.
        arguments.AddRange(
        [
            "-movflags", "+faststart", outputPath,
            "-map", "0:v:0", "-an",
            "-vf", BuildVideoFilter(12, 360, request.Enhancement),
            "-q:v", "6",
            "-f", "image2pipe", "-vcodec", "mjpeg", "pipe:1"
        ]);
        return arguments;
    }

    /// <summary>
    /// Preview-only: a single MJPEG stdout output with no file, so "-y" is not needed.
    /// </summary>
    private static IReadOnlyList<string> BuildPreviewArguments(VideoEditorLiveReactionPreviewStartRequest request)
    {
        return
        [
            "-hide_banner",
            "-f", "dshow",
            "-rtbufsize", "256M",
            "-thread_queue_size", "256",
            "-i", BuildDirectShowInputName(request.VideoSource, null),
            "-map", "0:v:0", "-an",
            "-vf", BuildVideoFilter(12, 360, request.Enhancement),
            "-q:v", "6",
            "-f", "image2pipe", "-vcodec", "mjpeg", "pipe:1"
        ];
    }

    /// <summary>
    /// The scale expression never upscales, and -2 keeps the aspect ratio with an even height. For
    /// example, 1280x720 at max 960 becomes 960x540, while 640x480 stays unchanged.
    /// </summary>
    private static string BuildVideoFilter(int framesPerSecond, int maximumWidth, VideoEditorCameraEnhancementSettings? enhancement)
    {
        var filters = new List<string>
        {
            "fps=" + framesPerSecond.ToString(CultureInfo.InvariantCulture),
            "scale='min(" + maximumWidth.ToString(CultureInfo.InvariantCulture) + ",iw)':-2"
        };
        var enhancementFilter = BuildEnhancementFilter(enhancement);
        if (!string.IsNullOrWhiteSpace(enhancementFilter)) filters.Add(enhancementFilter);
        return string.Join(",", filters);
    }

    private static string BuildEnhancementFilter(VideoEditorCameraEnhancementSettings? enhancement)
    {
        // Returning empty leaves the chain as just fps and scale.
        if (enhancement is null || !enhancement.Enabled || !enhancement.HasVisibleEffect) return string.Empty;
        // Each value is clamped into a fixed range before use; for example Contrast 2.0 is written
        // as 1.6, and Brightness -0.5 as -0.2.
        var filters = new List<string>
        {
            "eq=brightness=" + FormatFilterNumber(Math.Clamp(enhancement.Brightness, -0.2, 0.2))
            + ":contrast=" + FormatFilterNumber(Math.Clamp(enhancement.Contrast, 0.7, 1.6))
            + ":saturation=" + FormatFilterNumber(Math.Clamp(enhancement.Saturation, 0.5, 1.7))
            + ":gamma=" + FormatFilterNumber(Math.Clamp(enhancement.Gamma, 0.7, 1.4))
        };

        var red = Math.Clamp(enhancement.RedBalance, -0.05, 0.05);
        var green = Math.Clamp(enhancement.GreenBalance, -0.05, 0.05);
        var blue = Math.Clamp(enhancement.BlueBalance, -0.05, 0.05);
        // colorbalance is added only when some channel's magnitude exceeds 0.0001 after clamping
        // to ±0.05.
        if (Math.Abs(red) > 0.0001 || Math.Abs(green) > 0.0001 || Math.Abs(blue) > 0.0001)
        {
            filters.Add("colorbalance=rm=" + FormatFilterNumber(red) + ":gm=" + FormatFilterNumber(green) + ":bm=" + FormatFilterNumber(blue));
        }

        var sharpness = Math.Clamp(enhancement.Sharpness, 0, 0.6);
        // A 5x5 luma unsharp mask with the clamped amount (0 to 0.6), plus a 3x3 chroma mask with
        // amount 0.
        if (sharpness > 0.0001) filters.Add("unsharp=5:5:" + FormatFilterNumber(sharpness) + ":3:3:0");
        return string.Join(",", filters);
    }

    private static string FormatFilterNumber(double value)
    {
        // Invariant culture keeps '.' as the decimal separator, since a locale comma would clash
        // with ffmpeg's filter separators. 0.12345 becomes "0.123", and 1.0 becomes "1".
        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// ArgumentList quotes each argument separately. Stdin is redirected so StopProcessAsync can
    /// send "q", and stdout is read raw through BaseStream, not as text.
    /// </summary>
    private static Process CreateFfmpegProcess(IEnumerable<string> arguments)
    {
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(ResolveFfmpegPath())
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardErrorEncoding = Encoding.UTF8,
                StandardOutputEncoding = Encoding.UTF8
            },
            EnableRaisingEvents = true
        };
        foreach (var argument in arguments) process.StartInfo.ArgumentList.Add(argument);
        return process;
    }

    /// <summary>
    /// Writing "q" asks ffmpeg to finish cleanly so the MP4 is finalized. Ffmpeg gets up to 8 s to
    /// exit; on cancellation it is killed and the cancellation rethrown.
    /// </summary>
    private static async Task StopProcessAsync(Process process, CancellationToken cancellationToken)
    {
        if (process.HasExited) return;
        try
        {
            await process.StandardInput.WriteLineAsync("q").ConfigureAwait(false);
            await process.StandardInput.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException) { }
        bool exited;
        try { exited = await WaitForExitWithTimeoutAsync(process, TimeSpan.FromSeconds(8), cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
            throw;
        }
        // After the 8 s timeout the process tree is killed and given two more seconds.
        if (!exited && !process.HasExited)
        {
            process.Kill(entireProcessTree: true);
            await WaitForExitWithTimeoutAsync(process, TimeSpan.FromSeconds(2), CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Produces "video=Name" or "video=Name:audio=Name".
    /// </summary>
    private static string BuildDirectShowInputName(VideoEditorLiveSourceOption videoSource, VideoEditorLiveSourceOption? audioSource)
    {
        var input = "video=" + NormalizeDirectShowName(videoSource.Name);
        if (!string.IsNullOrWhiteSpace(audioSource?.Name)) input += ":audio=" + NormalizeDirectShowName(audioSource.Name);
        return input;
    }

    /// <summary>
    /// Splits the MJPEG byte stream at JPEG markers: FF D8 starts a frame and FF D9 ends it.
    /// previous carries across reads, so a marker split between two buffers is still found. Bytes
    /// outside a frame are skipped.
    /// </summary>
    private async Task ReadPreviewFramesAsync(Stream stream, CancellationToken cancellationToken)
    {
        var buffer = new byte[8192];
        using var frame = new MemoryStream(128 * 1024);
        var inFrame = false;
        byte previous = 0;
        try
        {
            while (true)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false);
                // Zero bytes means ffmpeg closed stdout, usually because it exited.
                if (read <= 0) break;
                for (var index = 0; index < read; index++)
                {
                    var value = buffer[index];
                    if (!inFrame)
                    {
                        if (previous == 0xff && value == 0xd8)
                        {
                            inFrame = true;
                            // The start marker is written back because it was consumed while
                            // searching.
                            frame.SetLength(0);
                            frame.WriteByte(0xff);
                            frame.WriteByte(0xd8);
                        }

                        previous = value;
                        continue;
                    }

                    frame.WriteByte(value);
                    if (previous == 0xff && value == 0xd9)
                    {
                        // ToArray hands subscribers their own copy before the buffer is reset.
                        PublishPreviewFrame(frame.ToArray());
                        inFrame = false;
                        frame.SetLength(0);
                    }
                    else if (frame.Length > MaximumPreviewFrameBytes)
                    {
                        inFrame = false;
                        frame.SetLength(0);
                    }

                    previous = value;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException) { }
    }

    private void PublishPreviewFrame(byte[] jpegBytes)
    {
        if (jpegBytes.Length == 0) return;
        // A snapshot of handlers; each is called separately so one throwing
        // InvalidOperationException or IOException does not skip the rest. Other exception types
        // escape and end the reader.
        var subscribers = PreviewFrameReceived?.GetInvocationList();
        if (subscribers is null) return;
        var args = new PreviewFrameEventArgs(jpegBytes);
        foreach (EventHandler<PreviewFrameEventArgs> subscriber in subscribers)
        {
            try { subscriber(this, args); }
            catch (Exception ex) when (ex is InvalidOperationException or IOException) { }
        }
    }

    /// <summary>
    /// Collects stderr until end of stream; ffmpeg writes both progress and errors there.
    /// </summary>
    private static async Task ReadLinesAsync(StreamReader reader, StringBuilder destination, CancellationToken cancellationToken)
    {
        string? line;
        while ((line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false)) is not null)
            destination.AppendLine(line);
    }


    /// <summary>
    /// Returns true if the process exited and false on timeout. Cancellation by the caller's own
    /// token is rethrown, because the filter catches only the timeout.
    /// </summary>
    private static async Task<bool> WaitForExitWithTimeoutAsync(Process process, TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        try
        {
            await process.WaitForExitAsync(timeoutSource.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }

    private static async Task WaitForReadersAsync(Task readOutputTask, Task readErrorTask)
    {
        // Gives readers at most two seconds; it neither throws their exceptions nor waits longer.
        _ = await Task.WhenAny(Task.WhenAll(readOutputTask, readErrorTask), Task.Delay(TimeSpan.FromSeconds(2))).ConfigureAwait(false);
    }

    private static string NormalizeDirectShowName(string value)
    {
        // Quotes are removed because ArgumentList already handles quoting and a quote would break
        // the name.
        return value.Trim().Replace("\"", string.Empty, StringComparison.Ordinal);
    }

    private static void SafeDelete(string path)
    {
        // Best-effort deletion; listed I/O and permission errors are ignored.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException) { }
    }

    private static string SanitizeFileName(string fileName)
    {
        // A blank name becomes a timestamped default with milliseconds, such as
        // "comentario-medico-…-HHmmssfff.mp4".
        var value = string.IsNullOrWhiteSpace(fileName)
            ? "comentario-medico-" + DateTime.Now.ToString("yyyyMMdd-HHmmssfff", CultureInfo.InvariantCulture) + ".mp4"
            : fileName.Trim();
        // Invalid characters become '-', so "a/b.mp4" turns into "a-b.mp4".
        foreach (var invalid in Path.GetInvalidFileNameChars()) value = value.Replace(invalid, '-');
        return value;
    }

    private static string ResolveFfmpegPath() => FfmpegVideoEditorExportService.ResolveFfmpegPath();

    /// <summary>
    /// Picks the last non-empty stderr line that is not a "frame=" progress line, which is usually
    /// ffmpeg's error message.
    /// </summary>
    private static string LastDiagnostic(string diagnostics)
    {
        if (string.IsNullOrWhiteSpace(diagnostics)) return string.Empty;
        return diagnostics
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Reverse()
            .FirstOrDefault(line => !line.StartsWith("frame=", StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
    }

    /// <summary>
    /// Bundles a running recording's process, its session, stderr text and the two reader tasks, so
    /// StopAsync can tear them down together.
    /// </summary>
    private sealed record ActiveRecording(
        Process Process,
        VideoEditorLiveReactionSession Session,
        StringBuilder Diagnostics,
        Task ReadPreviewTask,
        Task ReadErrorTask);
    /// <summary>
    /// Same bundle for a preview; StopPreviewAsync does not read the diagnostics.
    /// </summary>
    private sealed record ActivePreview(
        Process Process,
        VideoEditorLiveReactionPreviewSession Session,
        StringBuilder Diagnostics,
        Task ReadPreviewTask,
        Task ReadErrorTask);
}
