/*
 * Serves one capture client over a current-user named pipe that carries newline-delimited JSON
 * both ways. Each command line is parsed and run on a CaptureEngine, and its result goes into a
 * CaptureEventQueue. Engine events, one-second heartbeats and lifecycle events go into the same
 * queue. One background writer drains that queue to the pipe, so all outbound traffic passes
 * through a single writer. A linked cancellation source ties the read loop, the writer and the
 * heartbeat together, and a writer failure cancels it so the read loop also stops. Cleanup runs in
 * a fixed order: publish the stopping event, dispose the engine, complete the queue, give the
 * writer up to two seconds, then cancel and observe the background tasks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using OblaVo.Capture.Contracts;

namespace OblaVo.CaptureHost;

/// <summary>
/// Each RunAsync call accepts exactly one client connection and returns when that connection ends.
/// </summary>
internal sealed class NamedPipeCaptureServer
{
    /// <summary>
    /// Supplies the pipe name, which is used both to create the pipe and to report it in
    /// HostReadyEvent.
    /// </summary>
    private readonly CaptureHostOptions _options;

    public NamedPipeCaptureServer(CaptureHostOptions options)
    {
        _options = options;
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // CurrentUserOnly limits clients to the same user account. With maxNumberOfServerInstances
        // set to 1, only one server can hold this pipe name at a time.
        await using var pipe = new NamedPipeServerStream(
            _options.PipeName,
            PipeDirection.InOut,
            maxNumberOfServerInstances: 1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly | PipeOptions.WriteThrough,
            inBufferSize: 64 * 1024,
            outBufferSize: 64 * 1024);
        // If cancellation arrives while waiting here, the exception leaves RunAsync before any
        // engine or queue exists.
        await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);

        // Either host cancellation or a connection-local Cancel, from the writer or from cleanup,
        // stops the read loop, the writer and the heartbeat together.
        using var connectionLifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        using var events = new CaptureEventQueue();
        // The engine publishes into the same queue, so its events are written by the single
        // writer, interleaved with command results.
        var engine = new CaptureEngine(events.Publish);
        try
        {
            // throwOnInvalidBytes rejects malformed UTF-8 instead of substituting replacement
            // characters. leaveOpen keeps the pipe alive because the outer await using owns it.
            using var reader = new StreamReader(
                pipe,
                new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true),
                detectEncodingFromByteOrderMarks: false,
                bufferSize: 64 * 1024,
                leaveOpen: true);
            // NewLine "\n" frames each JSON event as exactly one LF-terminated line on every
            // platform.
            await using var writer = new StreamWriter(
                pipe,
                new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
                bufferSize: 64 * 1024,
                leaveOpen: true)
            {
                NewLine = "\n"
            };

            // Only this task writes to the pipe; the read loop never writes directly, so no two
            // writes can interleave.
            Task writerTask = WriteEventsAsync(writer, events, connectionLifetime);
            Task heartbeatTask = PublishHeartbeatsAsync(engine, events, connectionLifetime.Token);
            events.Publish(new HostReadyEvent
            {
                PipeName = _options.PipeName,
                HostVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0.0",
                Architecture = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(),
                ProcessId = Environment.ProcessId
            });

            // Stays unchanged when the loop ends because ReadLineAsync returned null or the pipe
            // reports it is no longer connected.
            var stopReason = "client-disconnected";
            try
            {
                while (!connectionLifetime.IsCancellationRequested && pipe.IsConnected)
                {
                    string? line = await reader.ReadLineAsync(connectionLifetime.Token).ConfigureAwait(false);
                    if (line is null)
                        break;
                    // Blank lines are skipped, so an extra newline from the client produces no
                    // failure event.
                    if (line.Length == 0)
                        continue;

                    CaptureCommand command;
                    try
                    {
                        // Only JSON and argument errors are turned into a recoverable failure
                        // event; the connection stays open and the next line is read.
                        command = CaptureProtocol.DeserializeCommand(line);
                    }
                    catch (Exception ex) when (ex is JsonException or ArgumentException)
                    {
                        events.Publish(new CaptureFailureEvent
                        {
                            ErrorCode = "invalid_command_json",
                            Stage = "protocol",
                            Message = ex.Message,
                            Recoverable = true,
                            ExceptionType = ex.GetType().FullName
                        });
                        continue;
                    }

                    // Commands run one at a time: the next line is not read until this call
                    // finishes, so a slow command delays every later one.
                    EngineCommandResult result = await engine.ExecuteAsync(command, connectionLifetime.Token).ConfigureAwait(false);
                    // Each parsed command gets exactly one result event, and it echoes CommandId
                    // so responses can be matched to requests.
                    events.Publish(new CommandResultEvent
                    {
                        CommandId = command.CommandId,
                        CommandType = CommandName(command),
                        Success = result.Success,
                        ErrorCode = result.ErrorCode,
                        Message = result.Message,
                        CameraImageSettings = result.CameraImageSettings
                    });

                    if (result.ShutdownRequested)
                    {
                        stopReason = "shutdown-command";
                        // Give the writer a short chance to drain the command result before cancellation.
                        await Task.Delay(100, connectionLifetime.Token).ConfigureAwait(false);
                        break;
                    }
                }
            }
            catch (OperationCanceledException) when (connectionLifetime.IsCancellationRequested)
            {
                // Separates host cancellation from a connection-only cancel, such as the writer
                // cancelling after a pipe failure.
                stopReason = cancellationToken.IsCancellationRequested ? "host-cancelled" : "connection-cancelled";
            }
            catch (IOException ex)
            {
                stopReason = "pipe-disconnected";
                Console.Error.WriteLine($"{DateTimeOffset.UtcNow:O} Named pipe disconnected: {ex}");
            }
            finally
            {
                // Queued before Complete so the writer can still send it.
                events.Publish(new HostStoppingEvent { Reason = stopReason });
                // The engine is disposed before the queue is completed, so any events it publishes
                // while shutting down can still be written.
                await engine.DisposeAsync().ConfigureAwait(false);
                // After this, the writer gets null from DequeueAsync once the queue is empty and
                // returns.
                events.Complete();
                // Waits at most two seconds for the writer to drain. The delay uses
                // CancellationToken.None so it still runs when the host token is already
                // cancelled.
                await Task.WhenAny(writerTask, Task.Delay(TimeSpan.FromSeconds(2), CancellationToken.None)).ConfigureAwait(false);
                // Stops the heartbeat loop and any write still blocked on a slow pipe.
                connectionLifetime.Cancel();
                // ObserveAsync absorbs the expected cancellation and IO exceptions, so awaiting
                // these tasks does not throw out of the finally block.
                await ObserveAsync(heartbeatTask).ConfigureAwait(false);
                await ObserveAsync(writerTask).ConfigureAwait(false);
            }
        }
        catch (IOException ex) when (!pipe.IsConnected)
        {
            // The client closed its end: the writer's dispose can no longer flush the pipe.
            Console.Error.WriteLine($"{DateTimeOffset.UtcNow:O} Named pipe closed by the client: {ex.Message}");
        }
        finally
        {
            await engine.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Serializes each dequeued event as one line and flushes it at once, so it does not sit in the
    /// 64 KB buffer. On an IO or disposed-stream error it cancels the shared source, which also
    /// stops the read loop and the heartbeat.
    /// </summary>
    private static async Task WriteEventsAsync(
        StreamWriter writer,
        CaptureEventQueue events,
        CancellationTokenSource connectionLifetime)
    {
        try
        {
            while (!connectionLifetime.IsCancellationRequested)
            {
                CaptureEvent? captureEvent = await events.DequeueAsync(connectionLifetime.Token).ConfigureAwait(false);
                // Null means the queue was completed and fully drained.
                if (captureEvent is null)
                    return;

                var json = CaptureProtocol.SerializeEvent(captureEvent);
                await writer.WriteLineAsync(json.AsMemory(), connectionLifetime.Token).ConfigureAwait(false);
                await writer.FlushAsync(connectionLifetime.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (connectionLifetime.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            Console.Error.WriteLine($"{DateTimeOffset.UtcNow:O} Named pipe writer failed: {ex}");
            connectionLifetime.Cancel();
        }
    }

    private static async Task PublishHeartbeatsAsync(
        CaptureEngine engine,
        CaptureEventQueue events,
        CancellationToken cancellationToken)
    {
        // Stopwatch timestamps are monotonic, so uptime and FPS are unaffected by wall-clock
        // changes.
        long started = Stopwatch.GetTimestamp();
        long previousTimestamp = started;
        long previousFrames = 0;
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                long timestamp = Stopwatch.GetTimestamp();
                CaptureEngineSnapshot snapshot = engine.GetSnapshot();
                double elapsed = Stopwatch.GetElapsedTime(previousTimestamp, timestamp).TotalSeconds;
                // Frames gained since the previous tick divided by the real elapsed time. Example:
                // 30 new frames over 1.0 s gives 30.0. The first tick measures from start, with
                // zero previous frames.
                double measuredFps = elapsed > 0
                    ? (snapshot.FramesCaptured - previousFrames) / elapsed
                    : 0;
                var now = DateTimeOffset.UtcNow;
                // Reported as stalled only while capture is Running and either no frame has ever
                // arrived or the last one is more than 3 s old.
                bool stalled = snapshot.CaptureState == CaptureState.Running
                    && (snapshot.LastFrameUtc is null || now - snapshot.LastFrameUtc.Value > TimeSpan.FromSeconds(3));

                using Process currentProcess = Process.GetCurrentProcess();
                events.Publish(new HeartbeatEvent
                {
                    ProcessId = Environment.ProcessId,
                    UptimeMilliseconds = (long)Stopwatch.GetElapsedTime(started, timestamp).TotalMilliseconds,
                    CaptureState = snapshot.CaptureState,
                    IsRecording = snapshot.IsRecording,
                    RecordingSessionId = snapshot.RecordingSessionId,
                    RecordingFramesWritten = snapshot.RecordingFramesWritten,
                    LastRecordingFrameUtc = snapshot.LastRecordingFrameUtc,
                    RecordingFreeDiskBytes = snapshot.RecordingFreeDiskBytes,
                    RecordingStorageState = snapshot.RecordingStorageState,
                    IsStalled = stalled,
                    FramesCaptured = snapshot.FramesCaptured,
                    ReadFailures = snapshot.ReadFailures,
                    FailuresReported = snapshot.FailuresReported,
                    MeasuredFramesPerSecond = measuredFps,
                    LastFrameUtc = snapshot.LastFrameUtc,
                    CurrentSegmentPath = snapshot.CurrentSegmentPath,
                    WorkingSetBytes = currentProcess.WorkingSet64
                });

                // The baseline moves forward after each publish, so the next tick counts only
                // frames captured since this one.
                previousFrames = snapshot.FramesCaptured;
                previousTimestamp = timestamp;
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
    }


    /// <summary>
    /// Maps known commands to their protocol names; any other command type falls back to its CLR
    /// type name.
    /// </summary>
    private static string CommandName(CaptureCommand command) => command switch
    {
        StartCaptureCommand => "startCapture",
        StopCaptureCommand => "stopCapture",
        TakePhotoCommand => "takePhoto",
        GetCameraImageSettingsCommand => "getCameraImageSettings",
        ApplyCameraImageSettingsCommand => "applyCameraImageSettings",
        ShowCameraDriverSettingsCommand => "showCameraDriverSettings",
        StartRecordingCommand => "startRecording",
        StopRecordingCommand => "stopRecording",
        PingCommand => "ping",
        ShutdownCommand => "shutdown",
        _ => command.GetType().Name
    };

    /// <summary>
    /// Awaits a background task without rethrowing. Cancellation and IO errors are expected during
    /// teardown; anything else is logged to stderr.
    /// </summary>
    private static async Task ObserveAsync(Task task)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (IOException)
        {
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"{DateTimeOffset.UtcNow:O} Background capture task failed: {ex}");
        }
    }
}
