/*
 * Drives a single video source for the capture host. A start validates the request, stops whatever
 * runs, opens the source on the thread pool and checks its first frame, then hands the source and
 * that frame to a long-running loop. The loop reads, crops and counts frames, keeps the newest one
 * under _frameGate for photos and recording starts, passes each frame to the active
 * CaptureRecording and publishes throttled previews. Every state change and failure leaves through
 * the publish callback as an event. GetSnapshot uses interlocked and volatile reads, so another
 * thread can call it while the loop runs.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using OblaVo.Capture.Contracts;
using OpenCvSharp;

namespace OblaVo.CaptureHost;

/// <summary>
/// Reply to one command; CameraImageSettings is filled only by the camera settings commands, and
/// ShutdownRequested only by ShutdownCommand.
/// </summary>
internal sealed record EngineCommandResult(
    bool Success,
    string? ErrorCode = null,
    string? Message = null,
    CameraImageSettingsSnapshot? CameraImageSettings = null,
    bool ShutdownRequested = false)
{
    /// <summary>
    /// Message is free text: TakePhoto puts the output path here, StartRecording the session id and
    /// a capture start the backend and frame size.
    /// </summary>
    public static EngineCommandResult Ok(string? message = null) => new(true, Message: message);

    public static EngineCommandResult Fail(string errorCode, string message) => new(false, errorCode, message);
}

/// <summary>
/// Built by GetSnapshot from separate reads, so its fields can come from slightly different moments
/// while the loop runs.
/// </summary>
internal sealed record CaptureEngineSnapshot
{
    public CaptureState CaptureState { get; init; }
    public long FramesCaptured { get; init; }
    public DateTimeOffset? LastFrameUtc { get; init; }
    public bool IsRecording { get; init; }
    public string? RecordingSessionId { get; init; }
    public long RecordingFramesWritten { get; init; }
    public DateTimeOffset? LastRecordingFrameUtc { get; init; }
    /// <summary>
    /// Null when there is no recording or its last free-space probe timed out or failed.
    /// </summary>
    public long? RecordingFreeDiskBytes { get; init; }
    public RecordingStorageState RecordingStorageState { get; init; }
    public long ReadFailures { get; init; }
    public long FailuresReported { get; init; }
    public string? CurrentSegmentPath { get; init; }
}

/// <summary>
/// A start, recording or photo failure that answers the command with its error code.
/// </summary>
internal sealed class CaptureCommandException(string errorCode, string message) : Exception(message)
{
    /// <summary>
    /// Returned unchanged as the ErrorCode of the failed EngineCommandResult.
    /// </summary>
    public string ErrorCode { get; } = errorCode;
}

/// <summary>
/// Runs one camera source for the pipe server: a DirectShow device index, a network URL or the test
/// camera video. Frames are read on a background loop that publishes previews, feeds the recording
/// and keeps the newest frame for photos. Commands arrive one at a time from the server.
/// </summary>
internal sealed class CaptureEngine : IAsyncDisposable
{
    /// <summary>
    /// The 30th consecutive failed read, with about 10 ms waits between reads, makes the loop
    /// reopen the source or fault.
    /// </summary>
    private const int ReadFailuresBeforeReconnect = 30;
    private readonly Action<CaptureEvent> _publish;
    private readonly object _frameGate = new();
    /// <summary>
    /// Swapped and disposed under _frameGate by the loop, and by StopCaptureAsync once the loop has
    /// ended; readers measure or encode it only while holding the lock.
    /// </summary>
    private Mat? _latestFrame;
    /// <summary>
    /// Set only after a start succeeds; StartRecording requires it, and the stop events reuse it
    /// for the device index.
    /// </summary>
    private StartCaptureCommand? _configuration;
    private CancellationTokenSource? _loopCancellation;
    private Task? _loopTask;
    private CaptureRecording? _recording;
    /// <summary>
    /// Holds a CaptureState as an int so Volatile can read and write it across threads.
    /// </summary>
    private int _state;
    private int _disposed;
    private long _framesCaptured;
    /// <summary>
    /// UTC ticks of the last frame; zero means no frame yet.
    /// </summary>
    private long _lastFrameTicks;
    private long _readFailures;
    private long _failuresReported;
    private long _previewSequence;
    /// <summary>
    /// Rate the source reported at start, used as the recording frame rate; a reconnect leaves it
    /// unchanged.
    /// </summary>
    private double _sourceFramesPerSecond;

    public CaptureEngine(Action<CaptureEvent> publish)
    {
        _publish = publish;
    }

    private CaptureState State => (CaptureState)Volatile.Read(ref _state);

    /// <summary>
    /// Dispatches on the command's type. CaptureCommandException and the listed library and I/O
    /// exceptions become Fail results, and any other exception reaches the caller. The token is
    /// used only while a start opens its source.
    /// </summary>
    public async Task<EngineCommandResult> ExecuteAsync(CaptureCommand command, CancellationToken cancellationToken)
    {
        try
        {
            switch (command)
            {
                case StartCaptureCommand start:
                    return await StartCaptureAsync(start, cancellationToken).ConfigureAwait(false);
                case StopCaptureCommand:
                    await StopCaptureAsync("stop-command").ConfigureAwait(false);
                    return EngineCommandResult.Ok();
                case TakePhotoCommand photo:
                    return TakePhoto(photo);
                // The test camera is a video file: like a source without driver controls, it has no settings to read or change.
                case GetCameraImageSettingsCommand { DeviceName: var name } when CaptureTestCamera.IsTestCameraName(name):
                    return TestCameraSettings(name);
                case ApplyCameraImageSettingsCommand { DeviceName: var name } when CaptureTestCamera.IsTestCameraName(name):
                    return TestCameraSettings(name);
                case ShowCameraDriverSettingsCommand { DeviceName: var name } when CaptureTestCamera.IsTestCameraName(name):
                    return TestCameraSettings(name);
                // These cases follow the test-camera guards on purpose: switch cases are tried in
                // order, so moving them up would send the test camera name to DirectShow.
                case GetCameraImageSettingsCommand get:
                    // A missing device name is passed on as an empty string.
                    return Settings(DirectShowCameraPropertyController.Read(get.DeviceIndex, get.DeviceName ?? string.Empty));
                case ApplyCameraImageSettingsCommand apply:
                    return Settings(DirectShowCameraPropertyController.Apply(apply.DeviceIndex, apply.DeviceName, apply.Adjustments));
                case ShowCameraDriverSettingsCommand show:
                    // The driver dialog blocks until closed, so it runs on its own thread and is
                    // awaited.
                    return Settings(await RunOnStaAsync(() => DirectShowCameraPropertyController.ShowNativeDriverSettings(
                        show.DeviceIndex, show.DeviceName ?? string.Empty, show.OwnerWindowHandle)).ConfigureAwait(false));
                case StartRecordingCommand startRecording:
                    return StartRecording(startRecording);
                case StopRecordingCommand:
                    // StopRecordingAsync returns false when no recording is held.
                    return await StopRecordingAsync("stop-command").ConfigureAwait(false)
                        ? EngineCommandResult.Ok()
                        : EngineCommandResult.Fail("not_recording", "Nenhuma gravação em andamento.");
                case PingCommand:
                    return EngineCommandResult.Ok();
                case ShutdownCommand:
                    // Nothing is stopped here; the flag only tells the caller that a shutdown was
                    // asked for.
                    return new EngineCommandResult(true, ShutdownRequested: true);
                default:
                    return EngineCommandResult.Fail("unsupported_command", $"Comando não suportado: {command.GetType().Name}.");
            }
        }
        catch (CaptureCommandException ex)
        {
            // Covers start, photo and recording failures thrown with their own error code.
            return EngineCommandResult.Fail(ex.ErrorCode, ex.Message);
        }
        catch (Exception ex) when (ex is OpenCvSharpException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Expected runtime failures share one generic code, and the exception message is
            // passed through.
            return EngineCommandResult.Fail("command_failed", ex.Message);
        }
    }

    /// <summary>
    /// Also starts a background free-space probe through RefreshStorage, so this snapshot carries
    /// the previous probe's value.
    /// </summary>
    public CaptureEngineSnapshot GetSnapshot()
    {
        var recording = Volatile.Read(ref _recording);
        long lastFrame = Interlocked.Read(ref _lastFrameTicks);
        recording?.RefreshStorage();
        return new CaptureEngineSnapshot
        {
            CaptureState = State,
            FramesCaptured = Interlocked.Read(ref _framesCaptured),
            LastFrameUtc = lastFrame == 0 ? null : new DateTimeOffset(lastFrame, TimeSpan.Zero),
            IsRecording = recording is { IsStopped: false },
            RecordingSessionId = recording?.SessionId,
            RecordingFramesWritten = recording?.FramesWritten ?? 0,
            LastRecordingFrameUtc = recording?.LastFrameUtc,
            RecordingFreeDiskBytes = recording?.Storage.AvailableBytes,
            RecordingStorageState = recording is null ? RecordingStorageState.Unknown : CaptureRecording.Classify(recording.Storage),
            ReadFailures = Interlocked.Read(ref _readFailures),
            FailuresReported = Interlocked.Read(ref _failuresReported),
            CurrentSegmentPath = recording?.CurrentSegmentPath
        };
    }

    public async ValueTask DisposeAsync()
    {
        // The server disposes twice on its normal path; only the first call stops anything.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        await StopCaptureAsync("host-stopping").ConfigureAwait(false);
    }

    /// <summary>
    /// Validation runs before the stop, so an invalid request leaves the running capture untouched.
    /// Order: Opening, open and read on the thread pool, Running, then the loop is started.
    /// </summary>
    private async Task<EngineCommandResult> StartCaptureAsync(StartCaptureCommand command, CancellationToken cancellationToken)
    {
        if (!CaptureResolutionPolicy.IsValidRequest(command.PreferredWidth, command.PreferredHeight))
            return EngineCommandResult.Fail("invalid_resolution_request", $"Resolução inválida: {command.PreferredWidth}×{command.PreferredHeight}.");
        if (!CaptureResolutionPolicy.IsValidCropRequest(command))
            return EngineCommandResult.Fail("invalid_crop_request", "Área de corte inválida.");

        // A new start replaces the running source.
        await StopCaptureAsync("restart").ConfigureAwait(false);
        // Published before the open, which can take time, so clients see that a start is underway.
        SetState(CaptureState.Opening, command, reason: "start-command");
        CaptureSource source;
        Mat first;
        try
        {
            (source, first) = await Task.Run(() => OpenAndReadFirst(command), cancellationToken).ConfigureAwait(false);
        }
        catch (CaptureCommandException ex)
        {
            SetState(CaptureState.Faulted, command, reason: ex.ErrorCode);
            return EngineCommandResult.Fail(ex.ErrorCode, ex.Message);
        }

        // Stored only after the open succeeds, so a failed start keeps the previous value.
        _configuration = command;
        _sourceFramesPerSecond = source.FramesPerSecond;
        // Running is published before the command result, so a client sees the state first.
        SetState(CaptureState.Running, command, first.Width, first.Height, source.FramesPerSecond, source.BackendName);
        // A fresh source per run, cancelled and disposed by StopCaptureAsync.
        _loopCancellation = new CancellationTokenSource();
        var token = _loopCancellation.Token;
        // LongRunning gives the loop its own thread, since it blocks on reads and waits. From here
        // the loop owns source and first, and disposes both in its finally.
        _loopTask = Task.Factory.StartNew(() => RunLoop(command, source, first, token), token,
            TaskCreationOptions.LongRunning, TaskScheduler.Default);
        // The backend name followed by the first frame's size.
        return EngineCommandResult.Ok($"{source.BackendName} {first.Width}×{first.Height}");
    }

    /// <summary>
    /// Opens the source and checks its first frame against the request; the cropped first frame is
    /// handed to the loop so no frame is lost.
    /// </summary>
    private static (CaptureSource Source, Mat First) OpenAndReadFirst(StartCaptureCommand command)
    {
        // Trace is passed in as the source's logging callback.
        var source = CaptureSource.Open(command, Trace);
        try
        {
            // Disposed on return; Crop hands back a clone, so the returned frame outlives it.
            using var frame = new Mat();
            if (!source.Capture.Read(frame) || frame.Empty())
                throw new CaptureCommandException("no_frame_received", "A fonte de vídeo não entregou o primeiro quadro.");
            // ValidateFrame returns null when the size is accepted, or the error code to report.
            if (CaptureResolutionPolicy.ValidateFrame(command, frame.Width, frame.Height) is { } code)
                throw new CaptureCommandException(code, $"A fonte entregou {frame.Width}×{frame.Height}; solicitado {command.PreferredWidth}×{command.PreferredHeight}.");
            if (!CaptureResolutionPolicy.IsCropInsideFrame(command, frame.Width, frame.Height))
                throw new CaptureCommandException("crop_outside_frame", $"A área de corte não cabe no quadro {frame.Width}×{frame.Height}.");
            return (source, Crop(frame, command));
        }
        catch
        {
            // Any failure releases the device before rethrowing, since no caller would own the
            // source.
            source.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Each pass uses the pending frame, which is the first frame on the first pass, or reads a new
    /// one, then publishes it. Cancellation ends the loop quietly; a lost source without
    /// AutoReconnect or an OpenCV error ends it Faulted.
    /// </summary>
    private void RunLoop(StartCaptureCommand command, CaptureSource source, Mat first, CancellationToken token)
    {
        var clock = Stopwatch.StartNew();
        // Zero or less means no throttle and a preview for every frame; 10 previews per second
        // gives 0.1 s.
        double previewInterval = command.PreviewFramesPerSecond > 0 ? 1.0 / command.PreviewFramesPerSecond : 0;
        // Starting at zero makes the first frame a preview.
        double nextPreview = 0;
        // Frames scheduled since the clock last started; only paced sources use it.
        long paced = 0;
        int consecutiveFailures = 0;
        using var raw = new Mat();
        // Null means the next pass must read a frame.
        Mat? frame = first;
        try
        {
            while (!token.IsCancellationRequested)
            {
                if (frame is null)
                {
                    // The test camera plays at the file's frame rate, as a real camera would deliver it.
                    if (source.Paced)
                    {
                        // Frame n is due at n divided by the rate: at 25 fps frame 50 is due at
                        // 2.0 s, so at 1.96 s elapsed the loop waits 0.04 s.
                        double due = ++paced / source.FramesPerSecond;
                        double wait = due - clock.Elapsed.TotalSeconds;
                        // More than a second behind, the schedule jumps to now instead of bursting
                        // to catch up: at 25 fps and 10.0 s elapsed, paced becomes 250 and the
                        // next frame is due at 10.04 s.
                        if (wait > 0) token.WaitHandle.WaitOne(TimeSpan.FromSeconds(wait));
                        else if (wait < -1) paced = (long)(clock.Elapsed.TotalSeconds * source.FramesPerSecond);
                        // The wait above also ends on cancellation.
                        if (token.IsCancellationRequested) break;
                    }
                    if (!source.Capture.Read(raw) || raw.Empty())
                    {
                        // The first failed read of the test camera is its end: it starts over.
                        if (consecutiveFailures++ == 0 && source.Rewind())
                            continue;
                        // Counts every failed read except one answered by a rewind.
                        Interlocked.Increment(ref _readFailures);
                        if (consecutiveFailures < ReadFailuresBeforeReconnect)
                        {
                            token.WaitHandle.WaitOne(10);
                            continue;
                        }
                        // The old source is released first; Reconnect throws when AutoReconnect is
                        // off or the capture is cancelled.
                        source.Dispose();
                        source = Reconnect(command, token);
                        consecutiveFailures = 0;
                        // Pacing restarts from zero for the new source.
                        clock.Restart();
                        paced = 0;
                        continue;
                    }
                    consecutiveFailures = 0;
                    // Crop returns a new Mat, so raw can be reused for the next read.
                    frame = Crop(raw, command);
                }

                Interlocked.Increment(ref _framesCaptured);
                Interlocked.Exchange(ref _lastFrameTicks, DateTimeOffset.UtcNow.UtcTicks);
                // Kept first, so a photo asked for after any preview finds this frame; only this
                // loop replaces or disposes it.
                lock (_frameGate)
                {
                    _latestFrame?.Dispose();
                    _latestFrame = frame;
                }
                // Nulling frame keeps the finally from disposing a Mat now owned by _latestFrame,
                // and forces a read on the next pass.
                var current = frame;
                frame = null;
                // current is used outside the lock; only this thread replaces or disposes it, and
                // StopCaptureAsync does so only after the loop ends.
                Volatile.Read(ref _recording)?.Write(current);
                // A preview is due once the clock passes nextPreview; the next is scheduled an
                // interval after now.
                if (clock.Elapsed.TotalSeconds >= nextPreview)
                {
                    nextPreview = clock.Elapsed.TotalSeconds + previewInterval;
                    PublishPreview(current, command);
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is CaptureCommandException or OpenCvSharpException)
        {
            // The reason is the command error code, or read_failed for an OpenCV error.
            SetState(CaptureState.Faulted, command, reason: (ex as CaptureCommandException)?.ErrorCode ?? "read_failed");
            ReportFailure(ex is CaptureCommandException c ? c.ErrorCode : "capture_loop_failed", "capture", ex, recoverable: false);
        }
        finally
        {
            // Disposes a frame that was never published, such as the first frame when cancelled
            // before its pass.
            frame?.Dispose();
            source.Dispose();
        }
    }

    /// <summary>
    /// Without AutoReconnect the loop ends faulted; with it the source is reopened once a second
    /// until it answers or the capture is stopped.
    /// </summary>
    private CaptureSource Reconnect(StartCaptureCommand command, CancellationToken token)
    {
        // Thrown here, it ends RunLoop through its CaptureCommandException handler.
        if (!command.AutoReconnect)
            throw new CaptureCommandException("source_lost", "A fonte de vídeo parou de entregar quadros.");
        // Reported as recoverable, unlike the failure that ends the loop.
        SetState(CaptureState.Reconnecting, command, reason: "read-failures");
        ReportFailure("source_lost", "capture", null, recoverable: true);
        while (true)
        {
            token.ThrowIfCancellationRequested();
            // The wait comes before each attempt, so the first reopen is one second after the 30th
            // failed read.
            token.WaitHandle.WaitOne(TimeSpan.FromSeconds(1));
            token.ThrowIfCancellationRequested();
            try
            {
                var source = CaptureSource.Open(command, Trace);
                // Size is zero because no frame has been read yet; this open does not compare the
                // frame size with the request as a start does.
                SetState(CaptureState.Running, command, 0, 0, source.FramesPerSecond, source.BackendName);
                return source;
            }
            catch (CaptureCommandException ex)
            {
                // Failed opens are only traced and retried without limit; other exception types
                // reach RunLoop's handler.
                Trace("capture.reconnect-failed", ex.Message);
            }
        }
    }

    private void PublishPreview(Mat frame, StartCaptureCommand command)
    {
        // Zero limits mean no limit on that side, and the minimum with 1.0 never upscales:
        // 1920×1080 with limits 640×480 gives min(0.333, 0.444), so 640×360.
        double scale = Math.Min(1.0, Math.Min(
            command.PreviewMaximumWidth > 0 ? command.PreviewMaximumWidth / (double)frame.Width : 1.0,
            command.PreviewMaximumHeight > 0 ? command.PreviewMaximumHeight / (double)frame.Height : 1.0));
        using var scaled = new Mat();
        if (scale < 1.0)
            Cv2.Resize(frame, scaled, new Size(Math.Max(1, (int)(frame.Width * scale)), Math.Max(1, (int)(frame.Height * scale))), 0, 0, InterpolationFlags.Area);
        else
            frame.CopyTo(scaled);
        // Quality is clamped to the encoder's 1 to 100 range.
        Cv2.ImEncode(".jpg", scaled, out byte[] jpeg, new ImageEncodingParam(ImwriteFlags.JpegQuality, Math.Clamp(command.PreviewJpegQuality, 1, 100)));
        string? pixels = null;
        int stride = 0;
        if (command.PreviewHighQuality)
        {
            // Raw BGR rows for the desktop's full-quality path; the copy is always continuous.
            stride = scaled.Width * 3;
            // Three bytes per pixel: 640×360 gives a 1920-byte stride and 691200 bytes.
            var bytes = new byte[stride * scaled.Height];
            Marshal.Copy(scaled.Data, bytes, 0, bytes.Length);
            pixels = Convert.ToBase64String(bytes);
        }
        // Sequence starts at 1 and grows by one per preview.
        _publish(new PreviewFrameEvent
        {
            Sequence = Interlocked.Increment(ref _previewSequence),
            Width = scaled.Width,
            Height = scaled.Height,
            JpegBase64 = Convert.ToBase64String(jpeg),
            PixelBase64 = pixels,
            PixelFormat = pixels is null ? null : "bgr24",
            Stride = stride
        });
    }

    /// <summary>
    /// Encodes inside the lock so the loop cannot dispose the frame mid-encode; the comment segment
    /// and the file write happen after the lock, so the loop waits only for the encode.
    /// </summary>
    private EngineCommandResult TakePhoto(TakePhotoCommand command)
    {
        byte[] jpeg;
        int width, height;
        lock (_frameGate)
        {
            // While Reconnecting or Faulted a last frame may still be held, but no photo is taken
            // from it.
            if (_latestFrame is null || State != CaptureState.Running)
                return EngineCommandResult.Fail("no_frame_available", "Nenhum quadro disponível para a foto.");
            width = _latestFrame.Width;
            height = _latestFrame.Height;
            // Quality is clamped to 1 to 100.
            Cv2.ImEncode(".jpg", _latestFrame, out jpeg, new ImageEncodingParam(ImwriteFlags.JpegQuality, Math.Clamp(command.JpegQuality, 1, 100)));
        }
        // Missing metadata becomes an empty CaptureMediaMetadata; metadataWritten says whether the
        // segment was added.
        jpeg = CaptureMediaMetadataFormatter.AddJpegCommentSegment(jpeg, command.Metadata ?? new CaptureMediaMetadata(), out bool metadataWritten);
        string? outputPath = null;
        // With a blank path no file is written; the JPEG can still reach the client through the
        // event.
        if (!string.IsNullOrWhiteSpace(command.OutputPath))
        {
            // A relative path is resolved against the process's current directory; an existing
            // file is overwritten.
            outputPath = Path.GetFullPath(command.OutputPath);
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
            File.WriteAllBytes(outputPath, jpeg);
        }
        // Published before the command's result returns.
        _publish(new PhotoCapturedEvent
        {
            CommandId = command.CommandId,
            Width = width,
            Height = height,
            ByteLength = jpeg.Length,
            OutputPath = outputPath,
            JpegBase64 = command.IncludeJpegBase64 ? Convert.ToBase64String(jpeg) : null,
            MetadataWritten = metadataWritten
        });
        return EngineCommandResult.Ok(outputPath);
    }

    private EngineCommandResult StartRecording(StartRecordingCommand command)
    {
        // Only one recording at a time; a recording that stopped itself still blocks until
        // StopRecording clears it.
        if (Volatile.Read(ref _recording) is not null)
            return EngineCommandResult.Fail("already_recording", "Já existe uma gravação em andamento.");
        // Read once so the check and the later use see the same configuration.
        var configuration = _configuration;
        int width, height;
        lock (_frameGate)
        {
            if (_latestFrame is null || configuration is null || State != CaptureState.Running)
                return EngineCommandResult.Fail("capture_not_running", "Inicie a captura antes de gravar.");
            // Taken from the latest frame, so the recording size is the cropped size.
            width = _latestFrame.Width;
            height = _latestFrame.Height;
        }
        // CaptureRecording.Start throws CaptureCommandException on failure, which ExecuteAsync
        // turns into a Fail result.
        var recording = CaptureRecording.Start(command, width, height, _sourceFramesPerSecond, _publish, ReportFailure);
        // Published only after Start returns, so the loop sees only recordings with an open
        // segment.
        Volatile.Write(ref _recording, recording);
        return EngineCommandResult.Ok(recording.SessionId);
    }

    private async Task<bool> StopRecordingAsync(string reason)
    {
        // Removes the recording atomically, so a second stop finds null and the loop gets no new
        // reference; a loop holding an earlier reference calls Write, which returns because the
        // recording is stopped.
        var recording = Interlocked.Exchange(ref _recording, null);
        if (recording is null)
            return false;
        // Waits for every closed segment to finish, including any re-encoding.
        await recording.StopAsync(reason).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// The recording stops first, so its segments close before the source goes away. With no loop
    /// only that step runs.
    /// </summary>
    private async Task StopCaptureAsync(string reason)
    {
        await StopRecordingAsync(reason).ConfigureAwait(false);
        if (_loopTask is null)
            return;
        SetState(CaptureState.Stopping, _configuration, reason: reason);
        _loopCancellation?.Cancel();
        // The loop's finally releases the source before this completes.
        await _loopTask.ConfigureAwait(false);
        _loopCancellation?.Dispose();
        _loopCancellation = null;
        _loopTask = null;
        // Disposed only now, since the loop could otherwise replace the frame again.
        lock (_frameGate)
        {
            _latestFrame?.Dispose();
            _latestFrame = null;
        }
        // Idle still reports the last configuration's device index.
        SetState(CaptureState.Idle, _configuration, reason: reason);
    }

    private void SetState(CaptureState state, StartCaptureCommand? command, int width = 0, int height = 0,
        double fps = 0, string? backend = null, string? reason = null)
    {
        // The state is written before the event, so a client that reacts to the event reads the
        // new state.
        Volatile.Write(ref _state, (int)state);
        _publish(new CaptureStateChangedEvent
        {
            State = state,
            DeviceIndex = command?.DeviceIndex,
            Width = width,
            Height = height,
            FramesPerSecond = fps,
            BackendName = backend,
            Reason = reason
        });
    }

    private void ReportFailure(string errorCode, string stage, Exception? exception, bool recoverable)
    {
        // Counted before the event is published, so GetSnapshot can report how many failures were
        // sent.
        Interlocked.Increment(ref _failuresReported);
        _publish(new CaptureFailureEvent
        {
            ErrorCode = errorCode,
            Stage = stage,
            Message = exception?.Message ?? errorCode,
            Recoverable = recoverable,
            ExceptionType = exception?.GetType().FullName
        });
    }

    /// <summary>
    /// Success is true even when the snapshot's Message reports a problem.
    /// </summary>
    private static EngineCommandResult Settings(CameraImageSettingsSnapshot snapshot) =>
        new(true, Message: snapshot.Message, CameraImageSettings: snapshot);

    private static EngineCommandResult TestCameraSettings(string name) =>
        Settings(new CameraImageSettingsSnapshot { DeviceName = name.Trim(), Message = CaptureTestCamera.NoDriverSettingsMessage });

    /// <summary>
    /// The driver dialog is modal and needs a single-threaded apartment, which only Windows has.
    /// </summary>
    private static Task<T> RunOnStaAsync<T>(Func<T> action)
    {
        // Elsewhere the action runs inline, and the task is already complete.
        if (!OperatingSystem.IsWindows())
            return Task.FromResult(action());
        // Continuations run asynchronously, so awaiting code does not resume on the STA thread.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { completion.SetResult(action()); }
            catch (Exception ex) { completion.SetException(ex); }
        }) { IsBackground = true, Name = "OblaVo driver settings" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }

    /// <summary>
    /// The Rect view shares the source's memory; Clone makes an independent copy, so the caller may
    /// reuse or dispose the input. A disabled crop still clones.
    /// </summary>
    private static Mat Crop(Mat frame, StartCaptureCommand command) =>
        CaptureResolutionPolicy.IsCropDisabled(command)
            ? frame.Clone()
            : new Mat(frame, new Rect(command.CropX, command.CropY, command.CropWidth, command.CropHeight)).Clone();

    /// <summary>
    /// Writes to stderr as "round-trip UTC time stage: detail", leaving out ": detail" when detail
    /// is null.
    /// </summary>
    internal static void Trace(string stage, string? detail) =>
        Console.Error.WriteLine($"{DateTimeOffset.UtcNow:O} {stage}{(detail is null ? string.Empty : ": " + detail)}");
}
