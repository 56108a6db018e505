/*
 * Tests WhatsAppUiService against a temporary data root: QR pairing, reconnecting and logging out,
 * the licence gate, recipients stored on disk, sending files into a per-phone outbox folder, and
 * refusing a video that cannot be compressed enough. `Create` builds each service. Passing an
 * existing root to it gives a second instance that reads the same files, which is how the tests
 * check persistence. `PairAsync` plays the clinic's phone by dropping a device file in the outbox.
 * The video tests launch `ffmpeg`, so it must be on PATH.
 */
using System.Diagnostics;
using System.Text.Json;
using OblaVo.Core.Storage;
using OblaVo.Core.Uploads;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;
using OblaVo.Desktop.Services.WhatsApp;

namespace OblaVo.Tests;

// The service drives the stand-in engine (stubs/WhatsAppEngine), copied beside the tests.
public sealed class WhatsAppTests
{
    /// <summary>
    /// Unless told otherwise, the service runs under ActivePlan, which allows WhatsApp, and keeps
    /// its settings only in memory.
    /// </summary>
    private static (IWhatsAppUiService Service, string Root) Create(ICloudLicenseUiService? license = null, string? root = null)
    {
        root ??= Directory.CreateTempSubdirectory("oblavo-whatsapp-").FullName;
        return (new WhatsAppUiService(OblaVoPaths.FromRoot(root), license ?? new ActivePlan(), new MemorySettingsUiService()), root);
    }

    private static async Task PairAsync(IWhatsAppUiService service, string root)
    {
        var pairing = await service.ConnectAsync();
        Assert.Equal(WhatsAppConnectionState.Pairing, pairing.State);
        // The QR view draws rows of '0'/'1' modules, starting with the top-left finder pattern.
        Assert.Equal(pairing.Qr!.Size * pairing.Qr.Size, pairing.Qr.Modules.Length);
        // The module string has Size × Size characters, so a 21 × 21 code has 441. The first row
        // opens with the finder's 7 dark modules and then one light separator module.
        Assert.StartsWith("11111110", pairing.Qr.Modules);
        // The clinic's phone reads the QR code.
        File.WriteAllText(Path.Combine(root, "whatsapp", "outbox", "aparelho.json"),
            JsonSerializer.Serialize(new { code = pairing.Qr.Code, phone = "5511900001111", name = "Clínica" }));
        // The status is requested right after the device file is written, and the test expects
        // Connected with that file's phone at once.
        var connected = await service.GetStatusAsync();
        Assert.Equal((WhatsAppConnectionState.Connected, "5511900001111"), (connected.State, connected.Phone));
    }

    [Fact]
    public async Task PairsByQrCodeAndReconnectsWithTheSavedSession()
    {
        var (service, root) = Create();
        using (service)
        {
            await PairAsync(service, root);
            // Disconnecting keeps the session, which is why the next ConnectAsync skips pairing
            // and returns Connected.
            var stopped = await service.DisconnectAsync();
            Assert.Equal(WhatsAppConnectionState.Stopped, stopped.State);
            Assert.True(stopped.SessionSaved);
            Assert.Equal(WhatsAppConnectionState.Connected, (await service.ConnectAsync()).State);
            // Logging out drops the saved session, so the ConnectAsync that follows is back to
            // Pairing.
            Assert.Equal(WhatsAppConnectionState.LoggedOut, (await service.LogoutAsync()).State);
            Assert.Equal(WhatsAppConnectionState.Pairing, (await service.ConnectAsync()).State);
        }

        // Behind the disabled licence nothing starts, and the licence's own warning is shown.
        using var blocked = Create(DisabledCloudLicenseUiService.Instance).Service;
        var access = await blocked.GetAccessAsync();
        Assert.False(access.IsActive);
        Assert.Contains("licenças", access.Message);
        // ConnectAsync under the disabled licence throws rather than returning a state.
        Assert.Equal("plano_inativo", (await Assert.ThrowsAsync<WhatsAppEngineException>(() => blocked.ConnectAsync())).Code);
    }

    [Fact]
    public void RecipientsAreKeptAcrossInstances()
    {
        var (service, root) = Create();
        // The phone is stored in normalised form: the digits 11912345678 with the prefix 55 become
        // 5511912345678, as checked below.
        service.SaveRecipient("Maria", "(11) 91234-5678", "mãe");
        var kept = Assert.Single(Create(root: root).Service.Recipients);
        Assert.Equal(("Maria", "5511912345678"), (kept.Name, kept.Phone));
        service.RemoveRecipient(kept);
        // Removal is written to disk too, since a fresh instance on the same root finds no
        // recipients.
        Assert.Empty(Create(root: root).Service.Recipients);
        // A three-digit phone is refused when it is saved, with the error code
        // destinatario_invalido.
        Assert.Equal("destinatario_invalido", Assert.Throws<WhatsAppEngineException>(() => service.SaveRecipient("X", "123", "")).Code);
    }

    [Fact]
    public void RecipientSavedWhileTheListFileWasLockedKeepsTheStoredOnes()
    {
        var (service, root) = Create();
        service.SaveRecipient("Maria", "(11) 91234-5678", "");
        IWhatsAppUiService started;
        // FileShare.None makes the second instance's read of the list fail while this handle is
        // open, so it starts with an empty list.
        using (File.Open(Path.Combine(root, "whatsapp", "destinatarios.json"), FileMode.Open, FileAccess.Read, FileShare.None))
            started = Create(root: root).Service;
        Assert.Empty(started.Recipients);

        // This save comes from the instance that loaded nothing, and it must not overwrite Maria,
        // who is already in the file.
        started.SaveRecipient("João", "(11) 98765-4321", "");

        // The expected order is João then Maria, not the order in which they were saved.
        Assert.Equal(["João", "Maria"], Create(root: root).Service.Recipients.Select(item => item.Name));
    }

    [Fact]
    public async Task SendsTheReportAndACompressedVideoIntoTheOutbox()
    {
        var (service, root) = Create();
        using var _ = service;
        var pdf = Path.Combine(root, "laudo.pdf");
        File.WriteAllText(pdf, "%PDF-1.4 laudo");
        // 1 s of raw 1080p video: about 19 MB, over the 16 MB compatibility limit.
        var video = Path.Combine(root, "exame.avi");
        // Raw yuv420p uses 1.5 bytes per pixel, so one frame is 1920 × 1080 × 1.5 = 3,110,400
        // bytes, and 6 frames make about 18.7 MB.
        using (var ffmpeg = Process.Start("ffmpeg", ["-v", "error", "-f", "lavfi", "-i", "testsrc=size=1920x1080:rate=6", "-t", "1", "-c:v", "rawvideo", "-pix_fmt", "yuv420p", video]))
            await ffmpeg.WaitForExitAsync();
        // PlanFile judges each file against this limit: the PDF passes as it is, and the video
        // must be compressed.
        service.VideoLimitBytes = WhatsAppMediaPolicy.VideoCompatibilityLimitBytes;
        Assert.False(service.PlanFile(pdf).NeedsCompression);
        Assert.True(service.PlanFile(video).NeedsCompression);

        await PairAsync(service, root);
        var recipient = service.SaveRecipient("Maria", "11912345678", "");
        var caption = WhatsAppMessageTemplates.Aplicar(WhatsAppMessageTemplates.Padrao[0].Texto, new(Paciente: "Maria Souza", Exame: "endoscopia"));
        // The request carries its own VideoLimitBytes, set to the same value as the service's.
        var result = await service.SendAsync(
            new() { Recipient = recipient, FilePaths = [pdf, video], Caption = caption, VideoLimitBytes = service.VideoLimitBytes },
            new Progress<WhatsAppSendProgress>(), CancellationToken.None);

        Assert.True(result.Success, result.Summary);
        // The outbox folder is named after the normalised phone. The PDF must arrive unchanged and
        // the video as exame.mp4 of 1 byte up to the limit. The caption goes into mensagem.txt.
        var outbox = Path.Combine(root, "whatsapp", "outbox", "5511912345678");
        Assert.Equal("%PDF-1.4 laudo", File.ReadAllText(Path.Combine(outbox, "laudo.pdf")));
        Assert.InRange(new FileInfo(Path.Combine(outbox, "exame.mp4")).Length, 1, WhatsAppMediaPolicy.VideoCompatibilityLimitBytes);
        Assert.StartsWith("Olá, Maria! ", File.ReadAllText(Path.Combine(outbox, "mensagem.txt")));
        Assert.Contains("exame de endoscopia", File.ReadAllText(Path.Combine(outbox, "mensagem.txt")));

        // The `with` copy changes only the phone, so SendAsync is shown to check the number
        // itself, with the same code used when saving.
        var refused = await Assert.ThrowsAsync<WhatsAppEngineException>(() => service.SendAsync(
            new() { Recipient = recipient with { Phone = "123" }, FilePaths = [pdf] }, new Progress<WhatsAppSendProgress>(), CancellationToken.None));
        Assert.Equal("destinatario_invalido", refused.Code);
    }

    [Fact]
    public async Task OversizeVideoThatCannotBeMadeSmallEnoughIsRefused()
    {
        var (service, root) = Create();
        using var _ = service;
        // 12 minutes of noise at 1 frame/s (about 21 MB raw): even at the lowest bitrate it stays over 16 MB.
        var video = Path.Combine(root, "longo.avi");
        // At 160 × 120, one yuv420p frame is 28,800 bytes, and 720 frames make 20,736,000 bytes.
        // Noise that changes every frame gives the encoder little to remove.
        using (var ffmpeg = Process.Start("ffmpeg", ["-v", "error", "-f", "lavfi", "-i", "color=gray:s=160x120:r=1,noise=alls=100:allf=t", "-t", "720", "-c:v", "rawvideo", "-pix_fmt", "yuv420p", video]))
            await ffmpeg.WaitForExitAsync();
        service.VideoLimitBytes = WhatsAppMediaPolicy.VideoCompatibilityLimitBytes;
        var plan = service.PlanFile(video);
        Assert.True(plan.NeedsCompression);

        var temp = Path.Combine(root, "preparo");
        // The preparer is called directly with its own work folder and no progress reporter.
        var refused = await Assert.ThrowsAsync<WhatsAppEngineException>(() => new WhatsAppMediaPreparer(temp).PrepareAsync(plan, null, CancellationToken.None));
        Assert.Equal("compressao_insuficiente", refused.Code);
        // Directory.GetFiles throws if the folder is missing, so this needs the folder to exist
        // after the refusal with no files left in it.
        Assert.Empty(Directory.GetFiles(temp));
    }

    /// <summary>
    /// Only GetCachedAsync returns a value, a licence with WhatsApp allowed; any other member
    /// throws NotSupportedException, so a test fails if the service calls one of them.
    /// </summary>
    private sealed class ActivePlan : ICloudLicenseUiService
    {
        public Task<CloudLicenseUiModel> GetCachedAsync(DesktopSettingsUiModel settings, CancellationToken cancellationToken = default)
            => Task.FromResult(CloudLicenseUiModel.Unknown with { WhatsAppAllowed = true });
        public Task<CloudLicenseUiModel> RefreshAsync(DesktopSettingsUiModel settings, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<CloudPlanUiModel>> GetPlansAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<CloudTrialActivationResult> StartFreeTrialAsync(DesktopSettingsUiModel settings, CloudTrialActivationRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<CloudActivationRecoveryResult> RequestActivationCodeEmailAsync(DesktopSettingsUiModel settings, CloudActivationRecoveryRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<CloudFileListUiModel> GetCloudFilesAsync(DesktopSettingsUiModel settings, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<CloudLicenseUiModel> RemoveCloudFilesAsync(DesktopSettingsUiModel settings, IReadOnlyList<long> fileIds, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public ValueTask<bool> IsUploadAllowedAsync(DesktopSettingsUiModel settings, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public ValueTask<bool> IsApplicationAllowedAsync(DesktopSettingsUiModel settings, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<CloudLicenseUiModel> ReportUploadedFileAsync(DesktopSettingsUiModel settings, UploadTransportRequest request, UploadRemoteConfirmation confirmation, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
