/*
 * Runs the ffmpeg-based editor services on media that ffmpeg itself generates into a temporary
 * folder per test instance, then checks the results through ProbeAsync and single-pixel reads.
 * GenerateAsync is the shared path: every input clip, WAV and pixel sample goes through
 * FfmpegVideoEditorExportService.RunAsync and fails the test with ffmpeg's error text. Further
 * tests cover waveform peaks, dead-time detection, narration cleanup, the demo procedure, the
 * offline subtitle-engine download, MP4 duration parsing and medical term correction. SyncProgress
 * collects progress strings synchronously so they can be asserted right after the awaited call.
 */
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;

namespace OblaVo.Tests;

public sealed class EditorTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("oblavo-editor-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// "-y" overwrites existing files and "-loglevel error" limits stderr to errors, so stderr
    /// works as the assertion message. The output path goes last, after all options.
    /// </summary>
    private async Task<string> GenerateAsync(string name, params string[] args)
    {
        var path = Path.Combine(_dir, name);
        var (code, _, stderr) = await FfmpegVideoEditorExportService.RunAsync(FfmpegVideoEditorExportService.ResolveFfmpegPath(),
            ["-hide_banner", "-y", "-loglevel", "error", .. args, path], null, CancellationToken.None);
        Assert.True(code == 0, stderr);
        return path;
    }

    /// <summary>
    /// Produces two seconds of a flat color at 320x240 and 25 fps with a 440 Hz tone; "-shortest"
    /// stops at the shorter stream.
    /// </summary>
    private Task<string> ClipAsync(string name, string color) => GenerateAsync(name,
        "-f", "lavfi", "-i", $"color=c={color}:s=320x240:r=25:d=2", "-f", "lavfi", "-i", "sine=f=440:d=2", "-shortest", "-pix_fmt", "yuv420p");

    [Fact]
    public async Task TwoClipTimelineWithTransitionAndTextIsExported()
    {
        var first = await ClipAsync("a.mp4", "red");
        var second = await ClipAsync("b.mp4", "blue");
        var output = Path.Combine(_dir, "editado.mp4");
        var progress = new List<string>();
        var request = new VideoEditorExportRequest(first, output, VideoEditorEncoderMode.CpuH264,
            [new VideoTextOverlay("Título", 0, 2, 10, 10, 24, "Branco", true)])
        {
            MediaClips = [new(first, "a", 0, null, VideoEditorTransitionKind.Dissolve, TransitionDurationSeconds: 0.5), new(second, "b", 0, null, VideoEditorTransitionKind.None, 2)],
            // Odd sizes must become even for yuv420p.
            FrameWidth = 321,
            FrameHeight = 241
        };

        var result = await new FfmpegVideoEditorExportService().ExportAsync(request, new SyncProgress(progress), CancellationToken.None);

        Assert.Equal(output, result.OutputPath);
        Assert.Equal("libx264", result.EncoderName);
        var (duration, hasAudio) = await FfmpegVideoEditorExportService.ProbeAsync(output);
        // Two 2 s clips joined by a 0.5 s dissolve overlap, giving 2 + 2 − 0.5 = 3.5 s, so the
        // range allows ±0.2 s of encoder slack.
        Assert.InRange(duration!.Value, 3.3, 3.7);
        Assert.True(hasAudio);
        // Running ffmpeg with only an input prints the stream info to stderr. Only that text is
        // used here, to confirm the requested 321x241 came out as 320x240.
        var (_, _, info) = await FfmpegVideoEditorExportService.RunAsync(FfmpegVideoEditorExportService.ResolveFfmpegPath(), ["-hide_banner", "-i", output], null, CancellationToken.None);
        Assert.Contains("320x240", info);
        Assert.Contains(progress, line => line.StartsWith(FfmpegVideoEditorExportService.ProgressPrefix + "100|", StringComparison.Ordinal));
    }

    [Fact]
    public async Task HigherVideoTrackGoesOverTheLowestAtItsStart()
    {
        // Red lasts 6 s with sound, and blue lasts 4 s with no audio stream.
        var red = await GenerateAsync("red.mp4", "-f", "lavfi", "-i", "color=c=red:s=320x240:r=25:d=6", "-f", "lavfi", "-i", "sine=d=6", "-shortest", "-pix_fmt", "yuv420p");
        var blue = await GenerateAsync("blue.mp4", "-f", "lavfi", "-i", "color=c=blue:s=320x240:r=25:d=4", "-pix_fmt", "yuv420p");
        var output = Path.Combine(_dir, "trilhas.mp4");
        // Ordered as VideoEditorViewModel sends them: by timeline start, the higher track first.
        await new FfmpegVideoEditorExportService().ExportAsync(new VideoEditorExportRequest(red, output, VideoEditorEncoderMode.CpuH264, [])
        {
            MediaClips = [new(red, "red", 0, null, VideoEditorTransitionKind.None), new(blue, "blue", 0, null, VideoEditorTransitionKind.None, 1, VideoTrackIndex: 2)],
            FrameWidth = 320,
            FrameHeight = 240
        }, new SyncProgress([]), CancellationToken.None);

        // The output keeps the red clip's length of about 6 s.
        Assert.InRange((await FfmpegVideoEditorExportService.ProbeAsync(output)).DurationSeconds!.Value, 5.9, 6.2);
        // Blue must show only at 3 s, and red at 0.5 s and 5.5 s.
        foreach (var (second, blueOnTop) in new[] { (0.5, false), (3, true), (5.5, false) })
        {
            var pixel = await PixelAsync(output, second, 160, 120);
            // Pixel bytes are R, G, B. The >200 and <60 thresholds leave room for color drift from
            // encoding.
            Assert.True(blueOnTop ? pixel[2] > 200 && pixel[0] < 60 : pixel[0] > 200 && pixel[2] < 60, $"{second}s: {string.Join(",", pixel)}");
        }
    }

    [Fact]
    public async Task RotatedTextIsExportedRotated()
    {
        var red = await ClipAsync("a.mp4", "red");
        var output = Path.Combine(_dir, "rodado.mp4");
        // A white box from (160, 20) to the right, turned 90° clockwise about that corner: it then runs downwards.
        await new FfmpegVideoEditorExportService().ExportAsync(new VideoEditorExportRequest(red, output, VideoEditorEncoderMode.CpuH264,
            [new VideoTextOverlay("MMMMMM", 0, 2, 160, 20, 30, "Branco", true, 90, "#FFFFFFFF", 10)]) { FrameWidth = 320, FrameHeight = 240 },
            new SyncProgress([]), CancellationToken.None);

        // Green separates white text from the red background: high green means white. The first
        // point, below the corner, must be covered, while the second, where unturned text would
        // run, must stay red.
        Assert.True((await PixelAsync(output, 1, 150, 120))[1] > 200);
        Assert.True((await PixelAsync(output, 1, 250, 35))[1] < 60);
    }

    // The (R, G, B) bytes of one pixel of the frame at the given second.
    private async Task<byte[]> PixelAsync(string video, double second, int x, int y) => await File.ReadAllBytesAsync(await GenerateAsync($"px{second}-{x}-{y}.rgb",
        "-ss", second.ToString(System.Globalization.CultureInfo.InvariantCulture), "-i", video, "-frames:v", "1", "-vf", $"format=rgb24,crop=1:1:{x}:{y}", "-f", "rawvideo", "-pix_fmt", "rgb24"));

    [Fact]
    public async Task CancelledExportLeavesNoOutput()
    {
        // A 60 s clip made with the ultrafast preset is quick to generate, yet long enough that
        // the export is still running when the token fires after 1 s.
        var first = await GenerateAsync("long.mp4", "-f", "lavfi", "-i", "testsrc=s=640x480:r=25:d=60", "-pix_fmt", "yuv420p", "-preset", "ultrafast");
        var output = Path.Combine(_dir, "cancelado.mp4");
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(1));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new FfmpegVideoEditorExportService().ExportAsync(
            new VideoEditorExportRequest(first, output, VideoEditorEncoderMode.CpuH264, []) { FrameWidth = 640, FrameHeight = 480 },
            new SyncProgress([]), cancellation.Token));
        Assert.False(File.Exists(output));
        // No dot-prefixed .mp4 file may be left in the folder either.
        Assert.Empty(Directory.GetFiles(_dir, ".*.mp4"));
    }

    [Fact]
    public async Task WaveformShowsToneThenSilence()
    {
        // A 0.8-amplitude tone plays for the first second, then zeros until 2 s, sampled at 8 kHz.
        var wav = await GenerateAsync("tom.wav", "-f", "lavfi", "-i", "aevalsrc='if(lt(t,1),0.8*sin(2*PI*440*t),0)':d=2:s=8000");

        // Twenty peaks over 2 s give about 0.1 s per peak.
        var waveform = await VideoEditorWaveformService.LoadWaveformAsync(wav, 20);

        Assert.InRange(waveform.SourceDurationSeconds, 1.9, 2.1);
        // Peaks 0–8 fall inside the tone and peaks 11 and later inside the silence. Peaks 9 and 10
        // straddle the 1 s edge and are not checked.
        Assert.All(waveform.Peaks.Take(9), peak => Assert.InRange(peak, 0.5f, 1f));
        Assert.All(waveform.Peaks.Skip(11), peak => Assert.InRange(peak, 0f, 0.01f));
    }

    [Fact]
    public async Task FrozenAndSilentStretchesAreSuggestedAsDeadTime()
    {
        // Picture frozen from 2 s to 5 s (frame 20 repeated), sound silent from 6.5 s to the end.
        var video = await GenerateAsync("parado.mp4",
            "-f", "lavfi", "-i", "testsrc=s=160x120:r=10:d=10,loop=loop=30:size=1:start=20,setpts=N/10/TB",
            "-f", "lavfi", "-i", "aevalsrc='if(lt(t,6.5),0.5*sin(2*PI*440*t),0)':d=10:s=16000",
            "-t", "10", "-pix_fmt", "yuv420p");

        var suggestions = await new WhisperNarrationTranscriptionService().DetectDeadTimeAsync(video, null, CancellationToken.None);

        // Expects exactly two suggestions, ordered by start: the freeze first, then the silence.
        Assert.Equal(2, suggestions.Count);
        Assert.Equal("Parado", suggestions[0].Reason);
        Assert.InRange(suggestions[0].StartSeconds, 1.8, 2.1);
        Assert.InRange(suggestions[0].EndSeconds, 4.8, 5.2);
        Assert.Equal("Silêncio", suggestions[1].Reason);
        Assert.InRange(suggestions[1].StartSeconds, 6.3, 6.7);
        Assert.InRange(suggestions[1].EndSeconds, 9.8, 10.1);
    }

    [Fact]
    public async Task DemoProcedureIsCreatedOnceWithItsVideo()
    {
        using var root = new CoreTestRoot();
        await root.Repository.InitializeAsync();
        var settings = new PersistentSettingsUiService(root.Paths, root.Repository, Task.CompletedTask);
        var model = await settings.LoadAsync();
        model.ProceduresFolder = Path.Combine(_dir, "procedimentos");
        await settings.SaveAsync(model);
        var procedures = new SqliteProcedureUiService(root.Repository, root.Paths, settings);
        var demo = new DemoProcedureUiService(procedures);

        var id = await demo.EnsureDemoAsync(CancellationToken.None);
        // A second call returns the same id instead of creating another demo procedure.
        var again = await demo.EnsureDemoAsync(CancellationToken.None);
        var details = (await procedures.GetByIdAsync(id!.Value, CancellationToken.None))!;

        Assert.Equal(id, again);
        Assert.True(DemoEditorProject.IsDemoProcedure(details));
        var video = Assert.Single(details.Videos);
        Assert.StartsWith(model.ProceduresFolder, video.FilePath);
        // The stored video must last exactly as long as the bundled sample.
        Assert.Equal((await FfmpegVideoEditorExportService.ProbeAsync(DemoEditorProject.ResolveSampleVideoPath()!)).DurationSeconds, (await FfmpegVideoEditorExportService.ProbeAsync(video.FilePath)).DurationSeconds);
    }

    [Fact]
    public async Task SubtitleEngineDownloadOfflineFailsWithAMessageAndLeavesNoFile()
    {
        Offline.Apply();
        var whisper = new WhisperNarrationTranscriptionService();
        // The model file under the local application data folder must not exist after the failed
        // download.
        var model = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OblaVo", "whisper", "ggml-small.bin");
        Assert.False(whisper.IsEngineAvailable);
        var messages = new List<string>();

        Assert.False(await whisper.EnsureEngineAsync(new SyncProgress(messages), null, CancellationToken.None));

        Assert.StartsWith("Falha ao baixar o motor de legenda: ", messages[^1]);
        // Neither the model nor its ".part" file may remain.
        Assert.False(File.Exists(model) || File.Exists(model + ".part"));
    }

    [Fact]
    public async Task ImprovedNarrationIsWrittenToANewFile()
    {
        var narration = await GenerateAsync("fala.wav", "-f", "lavfi", "-i", "sine=f=300:d=2");
        var folder = Path.Combine(_dir, "narracao");
        var whisper = new WhisperNarrationTranscriptionService();

        var improved = await whisper.ImproveNarrationAudioAsync(narration, folder, null, CancellationToken.None);

        Assert.Equal(folder, Path.GetDirectoryName(improved));
        Assert.StartsWith("fala-melhorada-", Path.GetFileName(improved));
        var (duration, hasAudio) = await FfmpegVideoEditorExportService.ProbeAsync(improved!);
        Assert.True(hasAudio);
        Assert.InRange(duration!.Value, 1.8, 2.2);
        // A missing input gives null instead of throwing.
        Assert.Null(await whisper.ImproveNarrationAudioAsync(Path.Combine(_dir, "ausente.wav"), folder, null, CancellationToken.None));
    }

    [Fact]
    public async Task ExportOfAMissingSourceFailsWithItsMessage()
    {
        var output = Path.Combine(_dir, "saida.mp4");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new FfmpegVideoEditorExportService().ExportAsync(
            new VideoEditorExportRequest(Path.Combine(_dir, "ausente.mp4"), output, VideoEditorEncoderMode.CpuH264, []) { FrameWidth = 320, FrameHeight = 240 },
            new SyncProgress([]), CancellationToken.None));

        // The failure message must name the missing source, and no output file may exist.
        Assert.StartsWith("A exportação falhou", error.Message);
        Assert.Contains("ausente.mp4", error.Message);
        Assert.False(File.Exists(output));
    }

    [Fact]
    public void Mp4WithTheUnknownDurationMarkerHasNoDuration()
    {
        // A movie header of version 1 with timescale 1000 and a 64-bit duration of all ones.
        byte[] header = [0, 0, 0, 44, (byte)'m', (byte)'v', (byte)'h', (byte)'d', 1, .. new byte[19], 0, 0, 3, 232, .. Enumerable.Repeat((byte)0xFF, 8), 0, 0, 0, 0];
        var path = Path.Combine(_dir, "desconhecida.mp4");
        File.WriteAllBytes(path, [0, 0, 0, 52, (byte)'m', (byte)'o', (byte)'o', (byte)'v', .. header]);

        // A duration with every bit set means unknown, so no value is returned.
        Assert.Null(VideoEditorMp4DurationReader.TryReadDuration(path));
    }

    [Fact]
    public void NarrationKeepsACatalogueTermSpokenRightBesideASimilarOne()
    {
        // "Ureteroscopia", one edit away, comes first in the catalogue.
        const string Heard = "uretroscopia sem intercorrências";
        // The heard text must come back unchanged, with no replacement by the nearby catalogue
        // term.
        Assert.Equal(Heard, MedicalNarrationTextService.CorrectMedicalTerms(Heard, ProcedureNameCatalog.DefaultNames));
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, this calls back synchronously without a captured context, so the
    /// list is complete when the awaited call returns. The lock on the list covers reports that
    /// arrive from other threads.
    /// </summary>
    private sealed class SyncProgress(List<string> lines) : IProgress<string>
    {
        public void Report(string value)
        {
            lock (lines) lines.Add(value);
        }
    }
}
