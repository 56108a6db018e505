using System.Diagnostics;
using OblaVo.Core.Models;
using OblaVo.Core.Storage;
using OblaVo.Core.Uploads;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;

namespace OblaVo.Tests;

/// <summary>The desktop capture client against the real capture host (test camera) on a temporary data root.</summary>
public sealed class CaptureClientTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own data root, database
    /// and procedure.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("oblavo-capclient-").FullName;
    private readonly MemorySettings _settings = new();
    private OblaVoRepository _repository = null!;
    private SqliteProcedureUiService _procedures = null!;
    private long _procedureId;

    public async Task InitializeAsync()
    {
        // Everything the test writes stays under the temporary root, so DisposeAsync removes it
        // all.
        var paths = OblaVoPaths.FromRoot(_root);
        _repository = new OblaVoRepository(new OblaVoDatabase(paths));
        // Keeping the procedures folder inside the root means recordings and photos are deleted
        // with it. The photo test later blanks this value to see the refusal.
        _settings.Value.ProceduresFolder = Path.Combine(_root, "procedimentos");
        _procedures = new SqliteProcedureUiService(_repository, paths, _settings);
        // The draft names the test camera as its device, so no real camera is needed.
        _procedureId = await _procedures.CreateAsync(new ProcedureDraftUiModel(DateTimeOffset.Now, "Paciente Teste", null, null, null, null, null, null, null, null, null, null,
            null, null, "Endoscopia", "12345", null, null, null, null, CaptureDeviceSelectionPolicy.TestCameraDeviceId), default);
    }

    public Task DisposeAsync()
    {
        // Deletion is best-effort. A file still held open makes Directory.Delete throw
        // IOException, and that leaves the folder behind rather than failing the test.
        try { Directory.Delete(_root, true); } catch (IOException) { }
        return Task.CompletedTask;
    }

    [Fact]
    public async Task PreviewOfTheTestCameraDeliversFrames()
    {
        await using var capture = Create(new PaidLicence());
        var frames = 0;
        // Frames arrive off the test thread, so the count uses Interlocked. Empty JPEG payloads
        // are not counted.
        capture.PreviewFrameReceived += (_, frame) => { if (!frame.JpegBytes.IsEmpty) Interlocked.Increment(ref frames); };
        Assert.Contains(await capture.GetVideoDevicesAsync(), device => device.Id == CaptureDeviceSelectionPolicy.TestCameraDeviceId);

        await capture.StartPreviewAsync(CaptureDeviceSelectionPolicy.TestCameraDeviceId);

        await WaitForAsync(() => frames > 0);
        Assert.Equal(CaptureUiStatus.Previewing, capture.CurrentState.Status);
    }

    [Fact]
    public async Task PhotoIsSavedAndRegisteredInTheProcedure()
    {
        await using var capture = Create(new PaidLicence());
        await capture.StartPreviewAsync(CaptureDeviceSelectionPolicy.TestCameraDeviceId);

        await capture.CaptureImageAsync(_procedureId);

        var image = Assert.Single((await _procedures.GetByIdAsync(_procedureId, default))!.Images);
        Assert.True(File.Exists(image.FilePath));
    }

    [Fact]
    public async Task RecordingIsRegisteredFramesExtractAndLocalOperationsWaitForItsEnd()
    {
        await using var capture = Create(new PaidLicence());
        await capture.StartPreviewAsync(CaptureDeviceSelectionPolicy.TestCameraDeviceId);

        await capture.StartRecordingAsync(_procedureId);
        // Waiting for more than 10 written frames makes sure recording is really running before
        // the idle check.
        await WaitForAsync(() => capture.CurrentState.RecordingFramesWritten > 10);
        // While recording, the idle gate refuses at once with InvalidOperationException instead of
        // waiting for the end.
        await Assert.ThrowsAsync<InvalidOperationException>(() => capture.RunWhenCaptureIdleAsync(_ => Task.FromResult(1), default));
        await capture.StopRecordingAsync();

        var video = Assert.Single((await _procedures.GetByIdAsync(_procedureId, default))!.Videos);
        Assert.True(new FileInfo(video.FilePath).Length > 0);
        Assert.False(capture.CurrentState.RecordingFinalizationFailed);
        var frame = await VideoFrameExtractionService.ExtractFrameAsync(video.FilePath, Path.GetDirectoryName(video.FilePath)!, TimeSpan.FromSeconds(0.1), default);
        Assert.True(new FileInfo(frame).Length > 0);
        // Once recording has stopped, the same gate runs the work and passes its result back.
        Assert.Equal(2, await capture.RunWhenCaptureIdleAsync(_ => Task.FromResult(2), default));
    }

    [Fact]
    public async Task LivePreviewSendsRawFramesAndAPhotoNeedsTheProceduresFolder()
    {
        await using var capture = Create(new PaidLicence());
        PreviewFrameEventArgs? raw = null;
        // Live preview also sends raw frames. Only bgr24 ones are kept here.
        capture.PreviewFrameReceived += (_, frame) => { if (frame.PixelFormat == "bgr24") raw = frame; };
        await capture.StartLivePreviewAsync(CaptureDeviceSelectionPolicy.TestCameraDeviceId);
        await WaitForAsync(() => raw is not null);
        // Rows may be padded, but each holds at least 3 bytes per pixel. At width 640 the stride
        // is at least 1920. At height 480 with no padding the buffer is 1920 × 480 = 921,600
        // bytes.
        Assert.True(raw!.Stride >= raw.Width * 3 && raw.PixelBytes.Length == raw.Stride * raw.Height);

        // The service reads this same settings instance, so blanking the folder here affects the
        // next capture.
        _settings.Value.ProceduresFolder = string.Empty;
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => capture.CaptureImageAsync(_procedureId));
        Assert.Equal("A pasta operacional de procedimentos não foi configurada.", refused.Message);
        // A refused photo registers nothing in the procedure.
        Assert.Empty((await _procedures.GetByIdAsync(_procedureId, default))!.Images);
    }

    [Fact]
    public async Task VideoIsRepairedIntoACopyAndAFramePastTheEndIsRefused()
    {
        var video = Path.Combine(_root, "video.mp4");
        // Working on a copy keeps the bundled asset untouched.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Assets", "Demo", "VIDEO-EXEMPLO-35SEGUNDOS.mp4"), video);
        MediaAssetUiModel Asset(string path) => new(1, "video", "Vídeo", null, path, true, false, null, string.Empty);
        var repair = new MediaRepairService();

        var repaired = await repair.RepairVideoAsync(Asset(video), default);
        Assert.True(repaired.Success);
        // Repair writes a new file and never overwrites its input.
        Assert.NotEqual(video, repaired.OutputPath);
        Assert.True(new FileInfo(repaired.OutputPath).Length > 0);
        var missing = await repair.RepairVideoAsync(Asset(Path.Combine(_root, "ausente.mp4")), default);
        // A missing file comes back as a failed result, not an exception.
        Assert.Equal((false, "Arquivo não encontrado neste computador."), (missing.Success, missing.Message));

        var pastTheEnd = await Assert.ThrowsAsync<InvalidDataException>(() => VideoFrameExtractionService.ExtractFrameAsync(video, _root, TimeSpan.FromSeconds(60), default));
        Assert.Equal("O vídeo não tem quadro nesse segundo.", pastTheEnd.Message);
        // A refused extraction must not leave a partial frame file behind.
        Assert.Empty(Directory.GetFiles(_root, "quadro-*"));
    }

    [Fact]
    public async Task RecordingIsRefusedWhenTheLicenceIsRefused()
    {
        var licences = DisabledCloudLicenseUiService.Instance;
        await using var capture = Create(licences);
        await capture.StartPreviewAsync(CaptureDeviceSelectionPolicy.TestCameraDeviceId);

        await capture.StartRecordingAsync(_procedureId);

        // The licence refusal message is shown in the capture state, and preview keeps running.
        Assert.Equal((await licences.GetCachedAsync(_settings.Value)).Message, capture.CurrentState.Message);
        Assert.Equal(CaptureUiStatus.Previewing, capture.CurrentState.Status);
        // No video file may appear anywhere under the procedures folder.
        Assert.Empty(Directory.EnumerateFiles(_settings.Value.ProceduresFolder, "*.mp4", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task KilledHostIsNoticedAndPreviewResumesOnANewOne()
    {
        await using var capture = Create(new PaidLicence());
        var frames = 0;
        capture.PreviewFrameReceived += (_, _) => Interlocked.Increment(ref frames);
        await capture.StartPreviewAsync(CaptureDeviceSelectionPolicy.TestCameraDeviceId);
        var first = capture.HostProcessId!.Value;

        // Killing the host stands in for a crash. The client has to notice and start a fresh host
        // on its own.
        using (var host = Process.GetProcessById(first)) host.Kill();
        await WaitForAsync(() => capture.HostProcessId is { } id && id != first && capture.CurrentState.Status == CaptureUiStatus.Previewing);
        // Frames from the old host may already be counted. Resetting means only frames from the
        // new host satisfy the wait.
        Interlocked.Exchange(ref frames, 0);

        await WaitForAsync(() => frames > 0);
    }

    private CaptureHostUiService Create(ICloudLicenseUiService licences) =>
        new(_settings, _procedures, new TrialRecordingGuard(licences, _settings, _repository));

    /// <summary>
    /// Polls every 100 ms for up to 30 s. The final Assert checks once more, so a timeout fails the
    /// test instead of passing silently.
    /// </summary>
    private static async Task WaitForAsync(Func<bool> condition)
    {
        for (var clock = Stopwatch.StartNew(); !condition() && clock.Elapsed < TimeSpan.FromSeconds(30);) await Task.Delay(100);
        Assert.True(condition());
    }

    private sealed class MemorySettings : ISettingsUiService
    {
        /// <summary>
        /// Load hands back the same instance and Save does nothing, so edits made by the test reach
        /// the services directly.
        /// </summary>
        public DesktopSettingsUiModel Value { get; } = new();
        public Task<DesktopSettingsUiModel> LoadAsync(CancellationToken cancellationToken) => Task.FromResult(Value);
        public Task SaveAsync(DesktopSettingsUiModel settings, CancellationToken cancellationToken) => Task.CompletedTask;
    }

    /// <summary>The test's own licence answer: a paid plan that allows the app.</summary>
    private sealed class PaidLicence : ICloudLicenseUiService
    {
        public Task<CloudLicenseUiModel> GetCachedAsync(DesktopSettingsUiModel settings, CancellationToken cancellationToken) =>
            Task.FromResult(new CloudLicenseUiModel { Status = "active", SubscriptionStatus = "active", AppAllowed = true });
        public Task<CloudLicenseUiModel> RefreshAsync(DesktopSettingsUiModel settings, CancellationToken cancellationToken) => GetCachedAsync(settings, cancellationToken);
        /// <summary>
        /// Members the tests never call throw, so any unexpected call fails loudly.
        /// </summary>
        public Task<IReadOnlyList<CloudPlanUiModel>> GetPlansAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<CloudTrialActivationResult> StartFreeTrialAsync(DesktopSettingsUiModel settings, CloudTrialActivationRequest request, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<CloudActivationRecoveryResult> RequestActivationCodeEmailAsync(DesktopSettingsUiModel settings, CloudActivationRecoveryRequest request, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<CloudFileListUiModel> GetCloudFilesAsync(DesktopSettingsUiModel settings, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<CloudLicenseUiModel> RemoveCloudFilesAsync(DesktopSettingsUiModel settings, IReadOnlyList<long> fileIds, CancellationToken cancellationToken) => throw new NotSupportedException();
        /// <summary>
        /// Uploads are refused so nothing is sent anywhere.
        /// </summary>
        public ValueTask<bool> IsUploadAllowedAsync(DesktopSettingsUiModel settings, CancellationToken cancellationToken) => ValueTask.FromResult(false);
        public ValueTask<bool> IsApplicationAllowedAsync(DesktopSettingsUiModel settings, CancellationToken cancellationToken) => ValueTask.FromResult(true);
        public Task<CloudLicenseUiModel> ReportUploadedFileAsync(DesktopSettingsUiModel settings, UploadTransportRequest request, UploadRemoteConfirmation confirmation, CancellationToken cancellationToken) => throw new NotSupportedException();
    }
}
