/*
 * Integration tests that run the capture host as a separate dotnet process and drive it over a
 * named pipe, one JSON line per command and one per event. They also check its pure timeline and
 * compression helpers directly. StartHost launches the DLL that FindHost locates and drains its
 * stdout and stderr so the host never stalls on a full pipe. It can also hand the test camera a
 * video file through OBLAVO_TEST_CAMERA_FILE. HostClient wraps the pipe: Send writes a command and
 * reads events until the result with the same CommandId arrives, keeping every event read in
 * Events for later asserts. The worker modes run as separate processes that take one base64
 * request on stdin and answer with prefixed lines on stdout.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using OblaVo.Capture.Contracts;
using OblaVo.CaptureHost;
using OpenCvSharp;

namespace OblaVo.Tests;

public sealed class CaptureHostTests
{
    /// <summary>
    /// End-to-end run over a raw pipe. The local Next throws away every event that does not match,
    /// so each wait must come before its event arrives in the host's order, or that event is lost
    /// and the wait times out.
    /// </summary>
    [Fact]
    public async Task HostPreviewsPhotographsAndRecordsTheTestCamera()
    {
        // The folder is only named here, not created: the photo command's output path lies inside
        // it, and the finally block deletes it only if it exists.
        string folder = Path.Combine(Path.GetTempPath(), "oblavo-host-" + Guid.NewGuid().ToString("N"));
        // A fresh GUID suffix gives every run its own pipe, so a host left over from another run
        // cannot answer.
        string pipeName = "oblavo.test." + Guid.NewGuid().ToString("N");
        using var host = StartHost("--pipe", pipeName);
        try
        {
            // CurrentUserOnly connects only to a pipe owned by the same user; ConnectAsync waits
            // up to 20 seconds for the host to create its server end.
            await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await pipe.ConnectAsync(20_000);
            // leaveOpen lets the pipe be disposed once, by its own using, rather than by the
            // reader or writer.
            using var reader = new StreamReader(pipe, leaveOpen: true);
            // AutoFlush sends each command at once; a command left in the buffer would leave the
            // await on its reply waiting until the timeout.
            await using var writer = new StreamWriter(pipe, leaveOpen: true) { NewLine = "\n", AutoFlush = true };
            // The ready event must be the very first line, before any command is written.
            Assert.IsType<HostReadyEvent>(CaptureProtocol.DeserializeEvent((await reader.ReadLineAsync())!));

            // Reads lines until one deserializes to T and passes match, discarding the rest. The
            // single 20-second token covers the whole loop, so a host that keeps sending other
            // events still fails the wait.
            async Task<T> Next<T>(Func<T, bool>? match = null) where T : CaptureEvent
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                while (true)
                {
                    if (CaptureProtocol.DeserializeEvent((await reader.ReadLineAsync(timeout.Token))!) is T found && (match?.Invoke(found) ?? true))
                        return found;
                }
            }
            // Pairs a command with its result by CommandId, skipping any events and other results
            // read in between.
            async Task<CommandResultEvent> Send(CaptureCommand command)
            {
                await writer.WriteLineAsync(CaptureProtocol.SerializeCommand(command));
                return await Next<CommandResultEvent>(result => result.CommandId == command.CommandId);
            }

            // A line that is not JSON carries no command id to match, so the test waits for the
            // failure event and its error code instead of a command result.
            await writer.WriteLineAsync("{not json");
            Assert.Equal("invalid_command_json", (await Next<CaptureFailureEvent>()).ErrorCode);
            Assert.True((await Send(new PingCommand())).Success);

            // A very large preferred size is refused through the result's ErrorCode; capture is
            // then started again below with no preferred size.
            var refused = await Send(new StartCaptureCommand { DeviceName = CaptureTestCamera.DeviceName, PreferredWidth = 7680, PreferredHeight = 4320 });
            Assert.Equal("requested_resolution_unavailable", refused.ErrorCode);

            // Written without Send: the test waits for the Running state and a preview frame, and
            // the command's result is later skipped by other waits.
            await writer.WriteLineAsync(CaptureProtocol.SerializeCommand(new StartCaptureCommand { DeviceName = CaptureTestCamera.DeviceName }));
            await Next<CaptureStateChangedEvent>(state => state.State == CaptureState.Running);
            // JpegBase64 must decode to a non-empty array; text that is not valid base64 would
            // throw here.
            Assert.NotEmpty(Convert.FromBase64String((await Next<PreviewFrameEvent>()).JpegBase64));

            string photoPath = Path.Combine(folder, "foto.jpg");
            var metadata = new CaptureMediaMetadata { PatientName = "Paciente Teste" };
            Assert.True((await Send(new TakePhotoCommand { OutputPath = photoPath, Metadata = metadata })).Success);
            // The first four bytes must equal a fixed header, and the patient name must appear in
            // the file's bytes read as UTF-8, so the metadata is stored inside the image file.
            byte[] jpeg = File.ReadAllBytes(photoPath);
            Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF, 0xFE }, jpeg[..4]);
            Assert.Contains("Paciente Teste", Encoding.UTF8.GetString(jpeg));

            // The 1.5-second delay gives the segment frames; the duration check below accepts 0.5
            // to 10 seconds.
            Assert.True((await Send(new StartRecordingCommand { OutputDirectory = folder, Metadata = metadata })).Success);
            await Task.Delay(1500);
            // The closed segment is reported before the command result.
            await writer.WriteLineAsync(CaptureProtocol.SerializeCommand(new StopRecordingCommand()));
            // The segment's Started event may come first, so the match skips it and waits for the
            // closing state.
            var segment = await Next<RecordingSegmentEvent>(item => item.State != RecordingSegmentState.Started);
            Assert.Equal(RecordingSegmentState.Completed, segment.State);
            Assert.True(segment.TimingVerified);
            // The `.Value` call throws if the host reported no duration, so a missing value fails
            // here.
            Assert.InRange(segment.MediaDurationSeconds!.Value, 0.5, 10);
            // OpenCV must open the finished file and read a frame whose width equals the width in
            // the segment event.
            using (var video = new VideoCapture(segment.FilePath))
            using (var frame = new Mat())
                Assert.True(video.Read(frame) && frame.Width == segment.Width);

            // The shutdown result is read but not checked; the host must then announce that it is
            // stopping and exit with code 0 within 20 seconds.
            await Send(new ShutdownCommand());
            await Next<HostStoppingEvent>();
            Assert.True(host.WaitForExit(20_000));
            Assert.Equal(0, host.ExitCode);
        }
        finally
        {
            // Runs even after a failed assert, so a host still running is killed and the temporary
            // folder removed.
            if (!host.HasExited) host.Kill();
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// Checks that a photo with no frame is refused and that one-second segments roll over.
    /// Stopping capture must finish every segment with metadata in a playable file. A client
    /// leaving mid-recording must still leave a finished .mp4 and no .partial.mp4.
    /// </summary>
    [Fact]
    public async Task HostRollsSegmentsOverStopsCaptureAndFinishesTheOpenSegmentWhenTheClientLeaves()
    {
        // CreateTempSubdirectory makes the folder with a random suffix, so the finally block can
        // delete it without checking.
        string folder = Directory.CreateTempSubdirectory("oblavo-host-").FullName;
        try
        {
            // StartAsync returns only after the ready event, so commands can be sent at once.
            await using var host = await HostClient.StartAsync();
            // Before capture starts there is no frame, so the photo is refused with
            // no_frame_available.
            Assert.Equal("no_frame_available", (await host.Send(new TakePhotoCommand { OutputPath = Path.Combine(folder, "foto.jpg") })).ErrorCode);

            Assert.True((await host.Send(new StartCaptureCommand { DeviceName = CaptureTestCamera.DeviceName })).Success);
            var metadata = new CaptureMediaMetadata { PatientName = "Paciente Teste" };
            // SegmentDurationSeconds = 1 makes the host close a segment and open the next one
            // about once a second.
            Assert.True((await host.Send(new StartRecordingCommand { OutputDirectory = folder, SegmentDurationSeconds = 1, Metadata = metadata })).Success);
            // Once segment 2 has completed, stopping capture must also complete the segment open
            // at that moment. That is why three or more completed segments are expected below.
            await host.Next<RecordingSegmentEvent>(segment => segment.SegmentNumber == 2 && segment.State == RecordingSegmentState.Completed);
            Assert.True((await host.Send(new StopCaptureCommand())).Success);
            // Events holds only what Send read, so the Idle state event must have arrived before
            // the stop command's result.
            Assert.Contains(host.Events, item => item is CaptureStateChangedEvent { State: CaptureState.Idle });
            // In the same way, every completed segment counted here was reported before the
            // StopCapture result.
            var segments = host.Events.OfType<RecordingSegmentEvent>().Where(item => item.State == RecordingSegmentState.Completed).ToList();
            Assert.True(segments.Count >= 3 && segments.All(segment => segment.MetadataWritten && Playable(segment.FilePath)));
            // ffprobe prints only the value of the oblavo_patient format tag of the first segment,
            // with no key, so the trimmed output must equal the patient name given in the
            // metadata.
            var probe = Process.Start(new ProcessStartInfo("ffprobe", ["-v", "error", "-show_entries", "format_tags=oblavo_patient", "-of", "csv=p=0", segments[0].FilePath]) { RedirectStandardOutput = true })!;
            Assert.Equal("Paciente Teste", (await probe.StandardOutput.ReadToEndAsync()).Trim());

            // The client goes away mid-recording: the open segment is still finished under its final name.
            Assert.True((await host.Send(new StartCaptureCommand { DeviceName = CaptureTestCamera.DeviceName })).Success);
            // This recording sets no segment duration. The last segment event read by Send is its
            // Started event, whose path is the open file that the host renames when it finishes.
            Assert.True((await host.Send(new StartRecordingCommand { OutputDirectory = folder })).Success);
            var open = host.Events.OfType<RecordingSegmentEvent>().Last();
            // Waits until the heartbeat reports more than five frames written, so the open segment
            // has content when the client leaves.
            await host.Next<HeartbeatEvent>(beat => beat.RecordingFramesWritten > 5);
            // Disposing closes the pipe, which is the client leaving; ExitCode is read only after
            // that, once the process has ended.
            await host.DisposeAsync();
            Assert.Equal(0, host.ExitCode);
            // The finished file is the open path with .partial.mp4 replaced by .mp4, and no
            // partial file may remain in the folder.
            Assert.True(Playable(open.FilePath.Replace(".partial.mp4", ".mp4")));
            Assert.Empty(Directory.GetFiles(folder, "*.partial.mp4"));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// A file counts as playable only if OpenCV reads a first frame that is not empty.
    /// </summary>
    private static bool Playable(string path)
    {
        using var video = new VideoCapture(path);
        using var frame = new Mat();
        return video.Read(frame) && !frame.Empty();
    }

    /// <summary>
    /// Each worker runs in its own process: the request is base64 of UTF-8 text on stdin, and the
    /// answer is lines on stdout that start with a versioned prefix.
    /// </summary>
    [Fact]
    public void WorkersAnswerWithAThumbnailAndFrames()
    {
        // The workers take drive-letter paths only: a folder named "C:" in the working folder gives one here.
        string folder = Directory.CreateTempSubdirectory("oblavo-worker-").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "C:"));
        // The demo video comes from the Assets folder beside the host DLL that FindHost picks.
        File.Copy(Path.Combine(Path.GetDirectoryName(FindHost())!, "Assets", "Demo", "VIDEO-EXEMPLO-35SEGUNDOS.mp4"), Path.Combine(folder, "C:", "video.mp4"));
        // Closing stdin after the single request line ends the worker's input. Stdout is read to
        // the end before WaitForExit, so a full output pipe cannot block the worker; exit code 0
        // is required.
        string[] Run(string mode, string request)
        {
            var start = new ProcessStartInfo("dotnet", [FindHost(), mode]) { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true };
            using var worker = Process.Start(start)!;
            worker.StandardInput.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(request)));
            worker.StandardInput.Close();
            // Splitting on \n and dropping empty entries means a trailing newline adds no empty
            // line.
            var lines = worker.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            Assert.True(worker.WaitForExit(30_000) && worker.ExitCode == 0);
            return lines;
        }
        try
        {
            // The thumbnail request is just the path, and exactly one output line is expected.
            var thumbnail = Assert.Single(Run("--thumbnail", "C:/video.mp4"));
            Assert.StartsWith("OBLAVO_THUMBNAIL_V1:iVBORw0KGgo", thumbnail);
            // The frames request is the path, a tab, and comma-separated positions. Each frame
            // comes back on its own line tagged with its zero-based index in the request.
            var frames = Run("--frames", "C:/video.mp4\t0,2.5");
            // The first 30 characters cover the 16-character prefix, a colon, the one-digit index,
            // a colon and the first 11 characters of the image data.
            Assert.Equal(["OBLAVO_FRAMES_V1:0:iVBORw0KGgo", "OBLAVO_FRAMES_V1:1:iVBORw0KGgo"], frames.Select(line => line[..30]));
        }
        finally { Directory.Delete(folder, recursive: true); }
    }

    /// <summary>
    /// An ffmpeg-generated 320x240, four-second noisy clip feeds the test camera. Each preset
    /// records for about three seconds, and the measured rate is compared with
    /// SelectVideoBitrateKbps for that preset and size. ffmpeg must be on the PATH.
    /// </summary>
    [Fact]
    public async Task RecordingFollowsTheQualityPresetBitrate()
    {
        // Noise needs more than either preset's bitrate, so each file shows the rate it was encoded at.
        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "oblavo-host-" + Guid.NewGuid().ToString("N"))).FullName;
        string clip = Path.Combine(folder, "ruido.mp4");
        using (var ffmpeg = Process.Start("ffmpeg", ["-v", "error", "-f", "lavfi", "-i", "testsrc2=size=320x240:rate=15,noise=alls=20:allf=t", "-t", "4", "-q:v", "2", clip]))
            ffmpeg.WaitForExit();
        try
        {
            await using var host = await HostClient.StartAsync(clip);
            Assert.True((await host.Send(new StartCaptureCommand { DeviceName = CaptureTestCamera.DeviceName })).Success);
            foreach (var preset in new[] { RecordingQualityPolicy.Low, RecordingQualityPolicy.High })
            {
                Assert.True((await host.Send(new StartRecordingCommand { OutputDirectory = folder, CompressionPreset = preset })).Success);
                await Task.Delay(3000);
                await host.Write(new StopRecordingCommand());
                // Stop is written without waiting for its result; that result is later skipped by
                // the next Send, which matches only its own CommandId.
                var segment = await host.Next<RecordingSegmentEvent>(item => item.State == RecordingSegmentState.Completed);
                // Bytes times 8 divided by 1000 gives kilobits, and dividing by seconds gives
                // kbps: for example 375,000 bytes over 3.0 s gives 3,000,000 / 1000 / 3 = 1000
                // kbps.
                double kbps = segment.ByteLength * 8 / 1000.0 / segment.MediaDurationSeconds!.Value;
                // A short file may overshoot by part of the two-second buffer.
                Assert.InRange(kbps / RecordingQualityPolicy.SelectVideoBitrateKbps(preset, 320, 240), 0.75, 1.4);
            }
        }
        finally { Directory.Delete(folder, recursive: true); }
    }

    /// <summary>
    /// Getting, applying and showing driver settings for the test camera's name must each answer
    /// with no controls and the fixed no-driver message.
    /// </summary>
    [Fact]
    public async Task TestCameraAnswersWithoutDriverSettings()
    {
        // The desktop sends index 0 with the test camera's name: no DirectShow camera may answer for it.
        await using var host = await HostClient.StartAsync();
        string name = CaptureTestCamera.DeviceName;
        foreach (var command in new CaptureCommand[] { new GetCameraImageSettingsCommand { DeviceName = name },
                     new ApplyCameraImageSettingsCommand { DeviceName = name, Adjustments = new() { Brightness = 10 } }, new ShowCameraDriverSettingsCommand { DeviceName = name } })
        {
            var settings = (await host.Send(command)).CameraImageSettings!;
            Assert.Equal((0, CaptureTestCamera.NoDriverSettingsMessage), (settings.Controls.Count, settings.Message));
        }
    }

    /// <summary>
    /// --parent-pid passes this test's process id. Closing the pipe right after the ready line must
    /// make the host exit by itself with code 0 within 20 seconds.
    /// </summary>
    [Fact]
    public async Task HostEndsCleanlyWhenTheClientGoesAway()
    {
        string pipeName = "oblavo.test." + Guid.NewGuid().ToString("N");
        using var host = StartHost("--pipe", pipeName, "--parent-pid", Environment.ProcessId.ToString());
        // The pipe is closed at the end of this block, which is the client going away.
        await using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
        {
            await pipe.ConnectAsync(20_000);
            Assert.Contains("hostReady", await new StreamReader(pipe).ReadLineAsync());
        }
        Assert.True(host.WaitForExit(20_000));
        Assert.Equal(0, host.ExitCode);
    }

    /// <summary>
    /// Input that is not base64 must end the worker with exit code 2, unlike the 0 required when a
    /// request succeeds.
    /// </summary>
    [Fact]
    public void WorkerModeRefusesABadRequest()
    {
        using var worker = StartHost("--thumbnail");
        worker.StandardInput.WriteLine("not base64!");
        worker.StandardInput.Close();
        Assert.True(worker.WaitForExit(20_000));
        Assert.Equal(2, worker.ExitCode);
    }

    /// <summary>
    /// Build takes frame times, an end value and a clock rate. The expected durations are the gaps
    /// 33, 34 and 33 (from 67 to the end value 100), each times 90, totalling 9000, which is 100
    /// times 90.
    /// </summary>
    [Fact]
    public void TimelineRoundsFramePositionsAndRefusesDisorder()
    {
        // Three frames 1/30 s apart on a 1000 Hz clock: 33 ms gaps still give 3000 ticks on average.
        var timeline = RecordingTimelineBuilder.Build([0, 33, 67], 100, 1000);
        Assert.Equal(new uint[] { 2970, 3060, 2970 }, timeline.SampleDurations);
        Assert.Equal(9000UL, timeline.DurationTicks);
        // Equal times, an end value not after the last frame, and an empty list all throw
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => RecordingTimelineBuilder.Build([10, 10], 20, 1000));
        Assert.Throws<ArgumentException>(() => RecordingTimelineBuilder.Build([10], 10, 1000));
        Assert.Throws<ArgumentException>(() => RecordingTimelineBuilder.Build([], 10, 1000));
    }

    /// <summary>
    /// In the test environment, automatic selection falls back to mp4v, while an explicit mp4v
    /// request is not counted as a fallback. LegacyFallback keeps the tier and bitrate and changes
    /// only the codec and the fallback flag.
    /// </summary>
    [Fact]
    public void CompressionFallsBackToMp4vWithoutTheH264Library()
    {
        var automatic = RecordingCompressionPolicy.Select("auto", 1920, 1080, "Alto");
        Assert.Equal(("mp4v", true), (automatic.FourCc, automatic.IsFallback));
        Assert.False(RecordingCompressionPolicy.Select("mp4v", 1920, 1080, "Alto").IsFallback);
        // The `with` expression copies the automatic selection, changing only FourCc and
        // IsFallback, to get an H.264 selection to fall back from.
        var h264 = automatic with { FourCc = RecordingCompressionPolicy.H264FourCc, IsFallback = false };
        var fallback = RecordingCompressionPolicy.LegacyFallback(h264);
        Assert.Equal((h264.Tier, h264.BitrateKbps, "mp4v", true), (fallback.Tier, fallback.BitrateKbps, fallback.FourCc, fallback.IsFallback));
    }

    private static Process StartHost(params string[] arguments) => StartHost(arguments, testCameraFile: null);

    /// <summary>
    /// Runs dotnet on the host DLL with the given arguments. Stdin stays writable for the worker
    /// tests, and stdout and stderr are read asynchronously into no-op handlers, so the test that
    /// needs a worker's output starts its own process instead.
    /// </summary>
    private static Process StartHost(string[] arguments, string? testCameraFile)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardError = true, RedirectStandardOutput = true };
        // The variable is set only when a file is given; otherwise the child inherits the test
        // process's environment.
        if (testCameraFile is not null) start.Environment["OBLAVO_TEST_CAMERA_FILE"] = testCameraFile;
        start.ArgumentList.Add(FindHost());
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        var process = Process.Start(start)!;
        process.ErrorDataReceived += (_, _) => { };
        process.OutputDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        process.BeginOutputReadLine();
        return process;
    }

    /// <summary>A client of a host started on a new pipe: Send waits for a command's result, Next for an event.</summary>
    private sealed class HostClient(Process host, NamedPipeClientStream pipe) : IAsyncDisposable
    {
        private readonly StreamReader _reader = new(pipe);
        /// <summary>
        /// AutoFlush sends each command line at once, so Send never waits on a reply to a command
        /// still in the buffer.
        /// </summary>
        private readonly StreamWriter _writer = new(pipe) { NewLine = "\n", AutoFlush = true };

        /// <summary>Every event read so far, in order.</summary>
        public List<CaptureEvent> Events { get; } = [];

        /// <summary>
        /// Process.ExitCode throws while the process is running, so it is read only after
        /// DisposeAsync has waited for exit.
        /// </summary>
        public int ExitCode => host.ExitCode;

        /// <summary>
        /// --parent-pid ties the host to this test process. The ready event is read before
        /// returning, so it is always the first entry in Events.
        /// </summary>
        public static async Task<HostClient> StartAsync(string? testCameraFile = null)
        {
            string pipeName = "oblavo.test." + Guid.NewGuid().ToString("N");
            var host = StartHost(["--pipe", pipeName, "--parent-pid", Environment.ProcessId.ToString()], testCameraFile);
            var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(20_000);
            var client = new HostClient(host, pipe);
            await client.Next<HostReadyEvent>();
            return client;
        }

        /// <summary>
        /// Sends a command without waiting, for tests that wait for an event and let the result be
        /// skipped.
        /// </summary>
        public Task Write(CaptureCommand command) => _writer.WriteLineAsync(CaptureProtocol.SerializeCommand(command));

        public async Task<CommandResultEvent> Send(CaptureCommand command)
        {
            await Write(command);
            return await Next<CommandResultEvent>(result => result.CommandId == command.CommandId);
        }

        /// <summary>
        /// Unlike the local Next in the first test, every line read is appended to Events, matched
        /// or not, so passed-over events stay available to asserts.
        /// </summary>
        public async Task<T> Next<T>(Func<T, bool>? match = null) where T : CaptureEvent
        {
            // Each call gets its own token, so each wait has its own 20 seconds.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            while (true)
            {
                Events.Add(CaptureProtocol.DeserializeEvent((await _reader.ReadLineAsync(timeout.Token))!));
                if (Events[^1] is T found && (match?.Invoke(found) ?? true))
                    return found;
            }
        }

        /// <summary>
        /// Closing the pipe tells the host the client has left; the host then has 30 seconds to
        /// exit before it is killed.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await pipe.DisposeAsync();
            // Waits for the host to end; a second call finds it ended.
            if (!host.WaitForExit(30_000)) host.Kill();
        }
    }

    /// <summary>The host's own build output (with its deps and runtimes), else the copy beside the tests.</summary>
    private static string FindHost()
    {
        // Walks up from the test output folder toward the root. At the first folder holding
        // 001_OblaVoCaptureHost/bin with a host DLL anywhere below it, the most recently written
        // copy across all configurations wins.
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
        {
            var bin = new DirectoryInfo(Path.Combine(folder.FullName, "001_OblaVoCaptureHost", "bin"));
            if (bin.Exists && bin.GetFiles("OblaVo.CaptureHost.dll", SearchOption.AllDirectories)
                    .OrderByDescending(file => file.LastWriteTimeUtc).FirstOrDefault() is { } built)
                return built.FullName;
        }
        // Used when no ancestor folder holds a host build.
        return Path.Combine(AppContext.BaseDirectory, "OblaVo.CaptureHost.dll");
    }
}
