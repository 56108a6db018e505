/*
 * Checks the desktop shell's services against a fresh data folder from CreateStoreAsync. These are
 * settings persisted to the settings file, the latest upload status, the licence guard on
 * recording, update download with SHA-256 checking, and pending crash-log packages. They also
 * include the camera page's busy flag, field suggestion history, contextual help and media
 * preview. The Offline helper supplies local HTTP servers, free ports and a process-wide proxy
 * that sends outside requests to a closed port, so the tests need no network.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using OblaVo.Core;
using OblaVo.Core.Models;
using OblaVo.Core.Storage;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;
using OblaVo.Desktop.ViewModels;

namespace OblaVo.Tests;

public sealed class ShellTests
{
    /// <summary>
    /// Each call makes its own temporary folder, creates the data directories and initializes the
    /// repository before returning it, so tests do not share stores.
    /// </summary>
    private static async Task<(OblaVoPaths Paths, OblaVoRepository Repository)> CreateStoreAsync()
    {
        var paths = OblaVoPaths.FromRoot(Directory.CreateTempSubdirectory("oblavo-shell-").FullName);
        paths.EnsureCreated();
        var repository = new OblaVoRepository(new OblaVoDatabase(paths));
        await repository.InitializeAsync();
        return (paths, repository);
    }

    /// <summary>
    /// Before any save, the automatic-deletion flag reads as null rather than false. After saving,
    /// a new service instance must read the same values back from disk. The cloud e-mail must sit
    /// at the top level of the settings JSON.
    /// </summary>
    [Fact]
    public async Task SettingsAreSavedToTheSettingsFileAndReadBack()
    {
        var (paths, repository) = await CreateStoreAsync();
        var service = new PersistentSettingsUiService(paths, repository, Task.CompletedTask);
        Assert.Null(await service.ReadAutomaticDeletionEnabledAsync(CancellationToken.None));

        var settings = await service.LoadAsync();
        settings.CloudEmail = "clinica@example.com";
        settings.AutomaticUpload = settings.AutomaticDelete = true;
        settings.FieldSuggestions["procedimento-local"] = ["Sala 2"];
        await service.SaveAsync(settings);

        var reloaded = await new PersistentSettingsUiService(paths, repository, Task.CompletedTask).LoadAsync();
        Assert.Equal("clinica@example.com", reloaded.CloudEmail);
        Assert.True(reloaded.AutomaticDelete);
        Assert.Equal(["Sala 2"], reloaded.FieldSuggestions["procedimento-local"]);
        Assert.True(await service.ReadAutomaticDeletionEnabledAsync(CancellationToken.None));
        // The log sender reads the cloud e-mail at the root of the same file.
        using var file = JsonDocument.Parse(await File.ReadAllTextAsync(paths.SettingsPath));
        Assert.Equal("clinica@example.com", file.RootElement.GetProperty("CloudEmail").GetString());
    }

    /// <summary>
    /// An empty queue reports no item. After one image is registered and queued, the newest entry
    /// must show a pending cloud upload, with a queue time and no confirmation time yet.
    /// </summary>
    [Fact]
    public async Task LatestUploadStatusShowsTheNewestQueuedMedia()
    {
        var (paths, repository) = await CreateStoreAsync();
        var settings = new PersistentSettingsUiService(paths, repository, Task.CompletedTask);
        var latest = new LatestUploadStatusService(repository, settings, Task.CompletedTask);
        Assert.False((await latest.GetLatestAsync(CancellationToken.None)).HasItem);

        var procedureId = await repository.CreateProcedureAsync(new Procedimento { Nome = "Paciente" });
        var image = Path.Combine(paths.MediaDirectory, "foto.jpg");
        await File.WriteAllBytesAsync(image, [1, 2, 3]);
        var imageId = await repository.CreateImageAsync(new ProcedimentoImagem { IdProcedimento = procedureId, Nome = image });
        // The size argument, 3, matches the three bytes written to the file above.
        Assert.True(await new UploadQueueEnqueueService(repository).TryEnqueueImageAsync(procedureId, imageId, image, 3, CancellationToken.None));

        var snapshot = await latest.GetLatestAsync(CancellationToken.None);
        Assert.True(snapshot.HasItem);
        Assert.True(snapshot.HasPendingCloudUpload);
        Assert.NotNull(snapshot.QueuedUtc);
        Assert.Null(snapshot.ConfirmedUtc);
    }

    /// <summary>
    /// With the disabled licence service, the guard must return a reason that blocks recording into
    /// the media folder.
    /// </summary>
    [Fact]
    public async Task DisabledLicenceBlocksRecording()
    {
        var (paths, repository) = await CreateStoreAsync();
        var settingsService = new PersistentSettingsUiService(paths, repository, Task.CompletedTask);

        Assert.NotNull(await new TrialRecordingGuard(DisabledCloudLicenseUiService.Instance, settingsService, repository).GetBlockReasonAsync(paths.MediaDirectory, CancellationToken.None));
    }

    /// <summary>
    /// Serves an update manifest locally, carrying the SHA-256 of a small test installer and an
    /// installer file name. Three manifest addresses are tried in turn: a socket that listens but
    /// never accepts or answers, so the 2-second timeout ends it; a port nobody listens on; and the
    /// working server. A download with a wrong expected hash must throw and leave the Updates
    /// folder empty. A download with the real hash must write the served bytes, even with older
    /// installers present.
    /// </summary>
    [Fact]
    public async Task UpdateFoundOnALocalManifestIsDownloadedOnlyWhenItsSha256Matches()
    {
        var (paths, _) = await CreateStoreAsync();
        var instalador = "instalador de teste"u8.ToArray();
        // Requests for a .json path get the manifest; every other path gets the installer bytes.
        using var servidor = Offline.Serve(pedido => pedido.Url!.AbsolutePath.EndsWith(".json", StringComparison.Ordinal)
            ? Encoding.UTF8.GetBytes($$"""{"version":"999.0.0-beta","installerUrl":"OblaVo-Setup-999.0.0-beta.exe","sha256":"{{Convert.ToHexString(SHA256.HashData(instalador))}}"}""")
            : instalador, out var porta);
        using var mudo = new TcpListener(IPAddress.Loopback, 0);
        mudo.Start();
        using var atualizacoes = new ApplicationUpdateUiService(paths, new HttpClient { Timeout = TimeSpan.FromSeconds(2) }, true,
            [new($"http://127.0.0.1:{((IPEndPoint)mudo.LocalEndpoint).Port}/app.json"), new($"http://127.0.0.1:{Offline.FreePort()}/app.json"), new($"http://127.0.0.1:{porta}/updates/app.json")]);

        var encontrada = await atualizacoes.CheckAsync(CancellationToken.None);
        await Assert.ThrowsAsync<InvalidDataException>(() => atualizacoes.DownloadAsync(encontrada with { Sha256 = new string('0', 64) }, null, CancellationToken.None));
        Assert.Empty(Directory.GetFiles(Path.Combine(paths.RootDirectory, "Updates")));
        foreach (var anterior in new[] { "1.0.0", "1.1.0", "1.2.0" })
            File.WriteAllText(Path.Combine(paths.RootDirectory, "Updates", $"OblaVo-Setup-{anterior}.exe"), anterior);
        var baixada = await atualizacoes.DownloadAsync(encontrada, null, CancellationToken.None);

        Assert.Equal((true, "999.0.0-beta"), (encontrada.IsUpdateAvailable, encontrada.LatestVersion));
        Assert.Equal(instalador, File.ReadAllBytes(baixada.InstallerPath));
    }

    /// <summary>
    /// Offline.Apply routes outside requests to a dead port, so sending the log package fails. The
    /// error must say the package was kept, and the pending file records the package's path.
    /// Retrying pending sends while still offline must keep both files, which the finally block
    /// then deletes.
    /// </summary>
    [Fact]
    public async Task CrashLogSendThatFailsOfflineStaysPending()
    {
        Offline.Apply();
        var pendencia = Path.Combine(OblaVoLog.PastaDeLogs, "Enviados", "pendente-de-envio.json");
        OblaVoLog.Info("Teste", "Pacote de logs sem rede.");

        var erro = await Assert.ThrowsAsync<InvalidOperationException>(() => new EnvioDeLogsService().EnviarAsync("clinica@example.test", "C1", null, CancellationToken.None));
        var pacote = JsonDocument.Parse(File.ReadAllText(pendencia)).RootElement.GetProperty("Arquivo").GetString()!;
        await EnvioDeLogsService.TentarEnviarPendentesAsync(CancellationToken.None);
        try
        {
            Assert.Contains("O pacote ficou guardado", erro.Message);
            Assert.True(File.Exists(pacote));
            Assert.True(File.Exists(pendencia));
        }
        finally
        {
            File.Delete(pendencia);
            File.Delete(pacote);
        }
    }

    /// <summary>
    /// Runs the diagnostics send through a real capture host with the disabled licence and records
    /// every change of Ocupado. After waiting up to thirty seconds for the result dialog, the busy
    /// flag must have turned on once and off once.
    /// </summary>
    [Fact]
    public async Task CameraDiagnosticsSendShowsTheScreenBusyWhileItRuns()
    {
        var (paths, repository) = await CreateStoreAsync();
        var settings = new PersistentSettingsUiService(paths, repository, Task.CompletedTask);
        await using var capture = new CaptureHostUiService(settings, new SqliteProcedureUiService(repository, paths, settings), new TrialRecordingGuard(DisabledCloudLicenseUiService.Instance, settings, repository));
        var dialogos = new RecordingDialogs();
        var pagina = new CamerasOblaVoViewModel(settings, capture, dialogos);
        var ocupado = new List<bool>();
        pagina.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(pagina.Ocupado)) ocupado.Add(pagina.Ocupado); };

        pagina.EnviarDiagnosticoCommand.Execute(null);
        for (var espera = 0; espera < 300 && dialogos.Shown.Count == 0; espera++) await Task.Delay(100);

        Assert.Equal([true, false], ocupado);
    }

    /// <summary>
    /// Remember trims the new value, drops any earlier entry equal to it ignoring case, and puts it
    /// first with its new casing. A blank value leaves the history unchanged. Merge keeps the
    /// stored order and appends extra values not already present in any casing. A missing key with
    /// no extras gives an empty list.
    /// </summary>
    [Fact]
    public void FieldSuggestionsRememberTheLatestValueFirstWithoutRepeats()
    {
        var history = FieldSuggestions.Remember(["Sala 1", "Sala 2"], " sala 2 ");
        Assert.Equal(["sala 2", "Sala 1"], history);
        Assert.Equal(history, FieldSuggestions.Remember(history, "  "));

        var stored = new Dictionary<string, List<string>> { ["procedimento-local"] = history };
        Assert.Equal(["sala 2", "Sala 1", "Sala 3"], FieldSuggestions.Merge(stored, "procedimento-local", ["SALA 1", "Sala 3"]));
        Assert.Empty(FieldSuggestions.Merge(stored, "procedimento-convenio", null));
    }

    /// <summary>
    /// Each accented page title must map to its own help text, and none may fall back to the
    /// general help.
    /// </summary>
    [Fact]
    public void HelpIsFoundForTheAccentedPageTitles()
    {
        var textos = new[] { "Início", "Histórico", "Configurações", "Transmissão ao vivo", "Relatórios" }.Select(AjudaContextual.ParaTela).ToArray();

        Assert.Equal(5, textos.Distinct().Count());
        Assert.DoesNotContain(AjudaContextual.Geral(), textos);
    }

    /// <summary>
    /// A preview of a file that does not exist must report it unavailable, and validation must
    /// refuse a relative path.
    /// </summary>
    [Fact]
    public async Task PreviewOfAMissingFileReportsItUnavailable()
    {
        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".mp4");
        var asset = new MediaAssetUiModel(1, "video.mp4", "Vídeo", null, missing, false, false, null, string.Empty);

        var preview = await new MediaPresentationService().LoadThumbnailAsync(asset, CancellationToken.None);

        Assert.False(preview.FileAvailable);
        Assert.Throws<ArgumentException>(() => MediaPresentationService.ValidateLocalMediaPath(asset with { FilePath = "relativo.mp4" }));
    }
}

/// <summary>Sends every request for an address off this machine to a dead local port; loopback addresses stay direct.</summary>
internal static class Offline
{
    /// <summary>
    /// Picked once, when the class is first used; the probing listener is closed again, so nothing
    /// in these tests listens on that port.
    /// </summary>
    private static readonly int DeadPort = FreePort();

    /// <summary>
    /// DefaultProxy is process-wide, so this reaches every HttpClient in the test process that
    /// relies on the default proxy.
    /// </summary>
    public static void Apply() => HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{DeadPort}", BypassOnLocal: true);

    /// <summary>
    /// Binding to port 0 lets the system pick a free port. The listener is disposed on return, so
    /// the caller gets a closed port it can bind or leave dead.
    /// </summary>
    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>A local HTTP server on a free port that answers every request with the given body.</summary>
    public static HttpListener Serve(Func<HttpListenerRequest, byte[]> answer, out int port)
    {
        // Reserves a port through FreePort, then binds HttpListener to that exact loopback prefix.
        port = FreePort();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Serves on a background task: each request gets the answer computed for it and is closed,
        // until the caller disposes the returned listener.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                await context.Response.OutputStream.WriteAsync(answer(context.Request));
                context.Response.Close();
            }
        });
        return listener;
    }
}
