/*
 * Turns the capture loop's frames into numbered MP4 segments for one recording session. Start
 * checks the codec and size, creates the output folder, refuses a critically full disk and opens
 * the first segment. Write runs on the capture thread, rolls segments over on size change or
 * elapsed time, and stops the session itself when a new segment cannot open or space turns
 * critical. Each closed segment is finished by a thread-pool task that releases the writer,
 * rewrites timing, may re-encode and renames it; StopAsync awaits every such task. _gate guards
 * the open segment and the stop flag, while free-space probes run in the background and replace
 * Storage.
 */
using System.Diagnostics;
using System.Globalization;
using OblaVo.Capture.Contracts;
using OpenCvSharp;

namespace OblaVo.CaptureHost;

/// <summary>
/// One recording session: frames from the capture loop go into MP4 segments written by OpenCV. A
/// segment is written as "*.partial.mp4"; once closed its timing is rewritten from the frame
/// timestamps, ffmpeg (when it is found) encodes it at the quality preset's rate with the metadata,
/// and the file gets its final name.
/// </summary>
internal sealed class CaptureRecording
{
    /// <summary>
    /// Free space below 5 GiB (5368709120 bytes) classifies as Warning.
    /// </summary>
    public const long WarningFreeBytes = 5L * 1024 * 1024 * 1024;
    /// <summary>
    /// Free space below 1 GiB ends or refuses a recording.
    /// </summary>
    public const long CriticalFreeBytes = 1L * 1024 * 1024 * 1024;
    private static readonly TimeSpan StorageProbeInterval = TimeSpan.FromSeconds(5);
    private readonly StartRecordingCommand _command;
    private readonly double _framesPerSecond;
    private readonly Action<CaptureEvent> _publish;
    private readonly Action<string, string, Exception?, bool> _reportFailure;
    private readonly object _gate = new();
    /// <summary>
    /// One finishing task per closed segment, kept for the whole session so StopAsync can await
    /// them all.
    /// </summary>
    private readonly List<Task> _closing = [];
    private readonly string _directory;
    /// <summary>
    /// Local start time to the second, shared by every segment name of the session.
    /// </summary>
    private readonly string _started = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
    private Segment? _segment;
    /// <summary>
    /// Incremented before each open, so a failed open still uses up its number.
    /// </summary>
    private int _segmentNumber;
    private bool _stopped;
    private long _framesWritten;
    private long _lastFrameTicks;
    /// <summary>
    /// Stopwatch timestamp of the last finished probe, which spaces out RefreshStorage queries.
    /// </summary>
    private long _lastProbeTimestamp;
    /// <summary>
    /// 1 while a background probe runs, so at most one runs at a time.
    /// </summary>
    private int _probing;

    private CaptureRecording(StartRecordingCommand command, string directory, double framesPerSecond,
        Action<CaptureEvent> publish, Action<string, string, Exception?, bool> reportFailure)
    {
        _command = command;
        _directory = directory;
        _framesPerSecond = framesPerSecond;
        _publish = publish;
        _reportFailure = reportFailure;
        // Falls back to a new GUID in "N" format, 32 hex digits without hyphens.
        SessionId = string.IsNullOrWhiteSpace(command.RecordingSessionId) ? Guid.NewGuid().ToString("N") : command.RecordingSessionId;
    }

    public string SessionId { get; }

    public bool IsStopped => Volatile.Read(ref _stopped);

    public long FramesWritten => Interlocked.Read(ref _framesWritten);

    /// <summary>
    /// Zero ticks means no frame written yet.
    /// </summary>
    public DateTimeOffset? LastFrameUtc => Interlocked.Read(ref _lastFrameTicks) is var ticks and > 0 ? new DateTimeOffset(ticks, TimeSpan.Zero) : null;

    /// <summary>
    /// Partial file of the open segment; null between segments and after stopping.
    /// </summary>
    public string? CurrentSegmentPath => Volatile.Read(ref _segment)?.PartialPath;

    /// <summary>
    /// Starts with no value, which classifies as Unknown; every probe replaces it whole.
    /// </summary>
    public RecordingStorageProbeResult Storage { get; private set; } = new(null);

    public static CaptureRecording Start(StartRecordingCommand command, int width, int height, double framesPerSecond,
        Action<CaptureEvent> publish, Action<string, string, Exception?, bool> reportFailure)
    {
        // Every refusal below is a CaptureCommandException the engine returns with its code.
        if (!RecordingCompressionPolicy.IsSupportedCodecMode(command.Codec))
            throw new CaptureCommandException("unsupported_codec", $"Codec não suportado: {command.Codec}.");
        if (!CaptureResolutionPolicy.IsEncodableRecordingSize(width, height))
            throw new CaptureCommandException("recording_size_not_encodable", $"O tamanho {width}×{height} não pode ser gravado.");
        string directory;
        try
        {
            directory = Path.GetFullPath(command.OutputDirectory);
            Directory.CreateDirectory(directory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            throw new CaptureCommandException("recording_output_unavailable", ex.Message);
        }
        var recording = new CaptureRecording(command, directory, framesPerSecond, publish, reportFailure);
        // The first probe runs inline and can take up to two seconds; only Critical refuses the
        // start, so Unknown or Unavailable storage still records.
        recording.Storage = Probe(directory);
        recording._lastProbeTimestamp = Stopwatch.GetTimestamp();
        if (Classify(recording.Storage) == RecordingStorageState.Critical)
            throw new CaptureCommandException("recording_storage_critical", "Espaço livre insuficiente para gravar.");
        // Opened last; OpenSegment throws if no writer can be created.
        recording._segment = recording.OpenSegment(width, height);
        return recording;
    }

    /// <summary>
    /// Called by the capture loop for every frame; starts the next segment when the size changes or
    /// the segment has lasted SegmentDurationSeconds.
    /// </summary>
    public void Write(Mat frame)
    {
        lock (_gate)
        {
            // Frames after a stop, or after a failed rollover, are dropped quietly.
            if (_stopped || _segment is not { } segment)
                return;
            // One timestamp serves both the rollover check and the frame's recorded time.
            long now = Stopwatch.GetTimestamp();
            bool sizeChanged = CaptureResolutionPolicy.RequiresNewSegment(segment.Width, segment.Height, frame.Width, frame.Height);
            // Durations below 1 are treated as 1 second. The frame that triggers a rollover goes
            // into the new segment.
            if (sizeChanged || Stopwatch.GetElapsedTime(segment.StartedTimestamp, now).TotalSeconds >= Math.Max(1, _command.SegmentDurationSeconds))
            {
                // Close hands the old segment to a background task and clears _segment.
                Close(sizeChanged ? "frame-size-changed" : "segment-duration");
                try
                {
                    if (!CaptureResolutionPolicy.IsEncodableRecordingSize(frame.Width, frame.Height))
                        throw new CaptureCommandException("recording_size_not_encodable", $"O tamanho {frame.Width}×{frame.Height} não pode ser gravado.");
                    segment = _segment = OpenSegment(frame.Width, frame.Height);
                }
                catch (CaptureCommandException ex)
                {
                    // A segment that cannot open ends the session as unrecoverable, with no open
                    // segment left.
                    _stopped = true;
                    _reportFailure(ex.ErrorCode, "recording", ex, false);
                    return;
                }
            }
            segment.Writer.Write(frame);
            // Frame times feed the timing rewrite when the segment is finished.
            segment.Timestamps.Add(now);
            Interlocked.Increment(ref _framesWritten);
            Interlocked.Exchange(ref _lastFrameTicks, DateTimeOffset.UtcNow.UtcTicks);
            // A critical disk ends the recording so the files already written stay whole.
            if (Classify(Storage) == RecordingStorageState.Critical)
            {
                _stopped = true;
                Close("storage-critical");
                _reportFailure("recording_storage_critical", "recording", null, false);
            }
        }
    }

    /// <summary>
    /// Close runs under the lock so no Write can race it; the task list is copied there and awaited
    /// outside the lock. A second call awaits the same tasks.
    /// </summary>
    public async Task StopAsync(string reason)
    {
        Task[] closing;
        lock (_gate)
        {
            _stopped = true;
            Close(reason);
            closing = _closing.ToArray();
        }
        await Task.WhenAll(closing).ConfigureAwait(false);
    }

    /// <summary>
    /// Starts a free-space query unless one ran in the last five seconds or is still running.
    /// </summary>
    public void RefreshStorage()
    {
        // Returns when the last probe finished under five seconds ago, or when one is already
        // running.
        if (Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastProbeTimestamp)) < StorageProbeInterval ||
            Interlocked.Exchange(ref _probing, 1) != 0)
            return;
        // Fire and forget: the snapshot keeps the previous value until this assigns Storage.
        _ = Task.Run(() =>
        {
            Storage = Probe(_directory);
            Interlocked.Exchange(ref _lastProbeTimestamp, Stopwatch.GetTimestamp());
            Volatile.Write(ref _probing, 0);
        });
    }

    /// <summary>
    /// Unknown means no probe result yet; Unavailable means the query timed out or failed. For
    /// example, 3 GiB free is Warning and 500 MiB is Critical.
    /// </summary>
    public static RecordingStorageState Classify(RecordingStorageProbeResult probe) => probe.AvailableBytes switch
    {
        null when probe.QueryTimedOut || probe.NativeErrorCode is not null => RecordingStorageState.Unavailable,
        null => RecordingStorageState.Unknown,
        < CriticalFreeBytes => RecordingStorageState.Critical,
        < WarningFreeBytes => RecordingStorageState.Warning,
        _ => RecordingStorageState.Normal
    };

    /// <summary>
    /// A network folder may hang the query; after two seconds it is reported as timed out.
    /// </summary>
    public static RecordingStorageProbeResult Probe(string directory)
    {
        // Runs in a task so the wait below can give up on it.
        var query = Task.Run(() => new DriveInfo(directory).AvailableFreeSpace);
        try
        {
            // On timeout the query task is left running.
            return query.Wait(TimeSpan.FromSeconds(2)) ? new(query.Result) : new(null, QueryTimedOut: true);
        }
        catch (AggregateException ex)
        {
            // A failed query keeps the inner exception's HResult as the native error code.
            return new(null, ex.InnerException?.HResult ?? ex.HResult);
        }
    }

    private Segment OpenSegment(int width, int height)
    {
        int number = ++_segmentNumber;
        // Names read "prefix_time_NNN": the third segment ends in "_003".
        string name = $"{_command.FileNamePrefix}_{_started}_{number:D3}";
        string finalPath = Path.Combine(_directory, name + ".mp4");
        // A taken name gets "-2", "-3" and so on before ".mp4".
        for (int copy = 2; File.Exists(finalPath); copy++)
            finalPath = Path.Combine(_directory, $"{name}-{copy}.mp4");
        // ChangeExtension replaces ".mp4", so "x.mp4" becomes "x.partial.mp4".
        string partialPath = Path.ChangeExtension(finalPath, ".partial.mp4");
        var profile = RecordingCompressionPolicy.Select(
            RecordingCompressionPolicy.NormalizeCodecMode(_command.Codec), width, height, _command.CompressionPreset);
        var writer = TryOpenWriter(partialPath, profile, width, height);
        // One fallback to the legacy MP4V profile when the chosen codec cannot open; there is none
        // if MP4V already failed.
        if (writer is null && profile.FourCc != RecordingCompressionPolicy.LegacyMp4vCodec)
        {
            profile = RecordingCompressionPolicy.LegacyFallback(profile);
            writer = TryOpenWriter(partialPath, profile, width, height);
        }
        if (writer is null)
            throw new CaptureCommandException("recording_writer_failed", $"Não foi possível criar {partialPath} ({profile.TraceDetail}).");
        CaptureEngine.Trace("recording.segment-opened", profile.TraceDetail);
        var segment = new Segment(number, width, height, partialPath, finalPath, profile, writer, DateTimeOffset.UtcNow, Stopwatch.GetTimestamp());
        // Started reports the partial path, since the final name exists only after Finish.
        Publish(segment, RecordingSegmentState.Started, partialPath);
        return segment;
    }

    private VideoWriter? TryOpenWriter(string path, RecordingCompressionProfile profile, int width, int height)
    {
        // The rate is the source's nominal one; the true timing is written later from the frame
        // timestamps. The final flag asks for colour frames.
        var writer = new VideoWriter(path, FourCC.FromString(profile.FourCc), _framesPerSecond, new Size(width, height), true);
        if (writer.IsOpened())
            return writer;
        writer.Dispose();
        return null;
    }

    /// <summary>Detaches the open segment and finishes it off the capture loop.</summary>
    private void Close(string reason)
    {
        // Called with _gate held, by Write and StopAsync.
        if (_segment is not { } segment)
            return;
        _segment = null;
        // The end time bounds the last frame's duration in the timing rewrite.
        long end = Stopwatch.GetTimestamp();
        // Runs on the thread pool so releasing, rewriting and re-encoding never block the capture
        // loop.
        _closing.Add(Task.Run(() => Finish(segment, end, reason)));
    }

    private void Finish(Segment segment, long endTimestamp, string reason)
    {
        try
        {
            // Release finishes the file before anything else reads it.
            segment.Writer.Release();
            segment.Writer.Dispose();
            // A segment without frames is deleted and reported Failed.
            if (segment.Timestamps.Count == 0)
            {
                CaptureMediaMetadataSidecar.DeleteQuietly(segment.PartialPath);
                Publish(segment, RecordingSegmentState.Failed, segment.PartialPath, reason: "no-frames");
                return;
            }
            bool timingVerified = false;
            double? duration = null;
            try
            {
                var timing = Mp4TimingRewriter.RewriteFile(segment.PartialPath, segment.Timestamps, endTimestamp, Stopwatch.Frequency);
                timingVerified = timing.Rewritten;
                duration = timing.DurationSeconds;
            }
            catch (Exception ex) when (ex is InvalidDataException or ArgumentException or IOException)
            {
                // A timing failure is kept in the reason, and the segment still completes with
                // timingVerified false.
                reason = $"{reason}; timing: {ex.Message}";
            }
            bool metadataWritten = EncodeWithMetadata(segment);
            // The final name appears only after the file is complete.
            File.Move(segment.PartialPath, segment.FinalPath);
            Publish(segment, RecordingSegmentState.Completed, segment.FinalPath, reason, DateTimeOffset.UtcNow,
                new FileInfo(segment.FinalPath).Length, timingVerified, duration, metadataWritten);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OpenCvSharpException)
        {
            // On failure the partial file stays on disk under its partial name, and the failure is
            // reported as recoverable.
            Publish(segment, RecordingSegmentState.Failed, segment.PartialPath, ex.Message);
            _reportFailure("recording_segment_failed", "recording", ex, true);
        }
    }

    /// <summary>
    /// Encodes the segment again at its profile's rate (H.264 at its CRF, else MPEG-4 at its bitrate;
    /// both capped at the bitrate) at the recording's frame rate, each frame placed by its rewritten
    /// timing, with the metadata sidecar's tags when there are any; true when the tags were written.
    /// Without ffmpeg, or when it fails, the segment stays as OpenCV wrote it.
    /// </summary>
    private bool EncodeWithMetadata(Segment segment)
    {
        // Searched again for each segment.
        string? ffmpeg = FindFfmpeg();
        if (ffmpeg is null)
            return false;
        string path = segment.PartialPath;
        var profile = segment.Profile;
        // Null when there are no tags to write; the encode still runs without them.
        string? sidecar = CaptureMediaMetadataSidecar.TryCreateFfmpegMetadataFile(_command.Metadata, _directory);
        // "x.partial.mp4" becomes "x.partial.tagged.mp4", next to the input.
        string tagged = Path.ChangeExtension(path, ".tagged.mp4");
        try
        {
            var start = new ProcessStartInfo(ffmpeg)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                CreateNoWindow = true
            };
            // The sidecar is input 1; "-map 0" below keeps only the first input's streams.
            string[] metadata = sidecar is null ? [] : ["-f", "ffmetadata", "-i", sidecar, "-map_metadata", "1"];
            string[] video = profile.FourCc == RecordingCompressionPolicy.H264FourCc
                ? ["-c:v", "libx264", "-preset", "veryfast", "-crf", profile.Crf.ToString(CultureInfo.InvariantCulture)]
                : ["-c:v", "mpeg4", "-b:v", $"{profile.BitrateKbps}k"];
            foreach (var argument in (string[])["-hide_banner", "-loglevel", "error", "-y", "-i", path, .. metadata, "-map", "0", .. video,
                         "-maxrate", $"{profile.MaxRateKbps}k", "-bufsize", $"{profile.BufferSizeKbps}k", "-r", _framesPerSecond.ToString(CultureInfo.InvariantCulture), "-movflags", "+use_metadata_tags", tagged])
                start.ArgumentList.Add(argument);
            using var process = Process.Start(start)!;
            // Standard error is drained while ffmpeg runs, so a full pipe cannot stall it.
            var errors = process.StandardError.ReadToEndAsync();
            // Encoding takes time in proportion to the segment's length.
            if (!process.WaitForExit(TimeSpan.FromSeconds(120) + Stopwatch.GetElapsedTime(segment.StartedTimestamp)))
            {
                process.Kill(entireProcessTree: true);
                return false;
            }
            // A nonzero exit code, a missing output or an empty output leaves the partial file as
            // written.
            if (process.ExitCode != 0 || !File.Exists(tagged) || new FileInfo(tagged).Length == 0)
            {
                CaptureEngine.Trace("recording.metadata-failed", errors.Result);
                return false;
            }
            // The encoded file replaces the partial one under the same name, which Finish then
            // renames.
            File.Move(tagged, path, overwrite: true);
            // True only when tags were actually added.
            return sidecar is not null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            CaptureEngine.Trace("recording.metadata-failed", ex.Message);
            return false;
        }
        finally
        {
            // Both temporary files are deleted whether the encode succeeded or not.
            CaptureMediaMetadataSidecar.DeleteQuietly(sidecar);
            CaptureMediaMetadataSidecar.DeleteQuietly(tagged);
        }
    }

    /// <summary>ffmpeg next to the executable, then in Native/, then on PATH.</summary>
    internal static string? FindFfmpeg()
    {
        string fileName = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
        var folders = new[] { AppContext.BaseDirectory, Path.Combine(AppContext.BaseDirectory, "Native") }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        // The first existing candidate wins, in the order listed.
        return folders.Select(folder => Path.Combine(folder, fileName)).FirstOrDefault(File.Exists);
    }

    private void Publish(Segment segment, RecordingSegmentState state, string path, string? reason = null,
        DateTimeOffset? completed = null, long byteLength = 0, bool timingVerified = false, double? duration = null, bool metadataWritten = false) =>
        _publish(new RecordingSegmentEvent
        {
            State = state,
            SegmentNumber = segment.Number,
            Width = segment.Width,
            Height = segment.Height,
            FilePath = path,
            Codec = $"{segment.Profile.CodecName}/{segment.Profile.FourCc}",
            CompressionProfile = segment.Profile.DisplayName,
            CompressionFallback = segment.Profile.IsFallback,
            StartedUtc = segment.StartedUtc,
            CompletedUtc = completed,
            FramesWritten = segment.Timestamps.Count,
            ByteLength = byteLength,
            TimingVerified = timingVerified,
            MediaDurationSeconds = duration,
            MetadataWritten = metadataWritten,
            Reason = reason
        });

    /// <summary>
    /// Timestamps is filled under _gate while the segment is open and read only by Finish after
    /// Close has detached it.
    /// </summary>
    private sealed record Segment(
        int Number,
        int Width,
        int Height,
        string PartialPath,
        string FinalPath,
        RecordingCompressionProfile Profile,
        VideoWriter Writer,
        DateTimeOffset StartedUtc,
        long StartedTimestamp)
    {
        public List<long> Timestamps { get; } = [];
    }
}
