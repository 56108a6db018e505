/*
 * Tests of the desktop's cloud clients and services against a local cloud server process, started
 * with its own temporary store folder. StartServerAsync picks a free loopback port, starts the
 * server DLL on it, points OBLAVO_CLOUD_API at it, and returns once a TCP connect succeeds. Tests
 * seed the store with JSON files before the server starts and read back the files it writes.
 * Dispose kills the server and clears the variable, which is process-wide. That is why the class
 * is in the cloud collection, which xUnit does not run in parallel with other tests in that
 * collection.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using OblaVo.Core.Storage;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;
using OblaVo.Desktop.ViewModels;

namespace OblaVo.Tests;

/// <summary>The cloud clients against the stand-in cloud server, started on a free loopback port.</summary>
[Collection("cloud")]
public sealed class CloudTests : IDisposable
{
    private const string Email = "clinica@example.test";
    private const string Codigo = "ATIV-1";
    /// <summary>
    /// xUnit builds a new instance per test, so every test gets a fresh store folder.
    /// </summary>
    private readonly string _store = Directory.CreateTempSubdirectory("oblavo-cloud-").FullName;
    private Process? _server;

    /// <summary>
    /// Clearing OBLAVO_CLOUD_API keeps a later test from reaching this test's port.
    /// </summary>
    public void Dispose()
    {
        StopServer();
        Environment.SetEnvironmentVariable("OBLAVO_CLOUD_API", null);
    }

    /// <summary>
    /// Lists the seeded appointment, marks it confirmed, and lists again filtered by that status. A
    /// call with an empty activation code must come back with Ok false.
    /// </summary>
    [Fact]
    public async Task AgendaIsListedAndAnAppointmentMarked()
    {
        File.WriteAllText(Path.Combine(_store, "agenda.json"),
            """[{"idAgenda":7,"dataHora":"2026-12-14T09:00:00","paciente":"Ana","telefoneWhatsApp":"5511999990000","tipoExame":"Endoscopia","status":"agendado","statusRotulo":"agendado"}]""");
        await StartServerAsync();
        var agenda = new CloudAgendaClient();

        // An empty status filter lists every status.
        var lista = await agenda.ListarAsync(Email, Codigo, "inst-1", new DateTime(2026, 12, 14), new DateTime(2026, 12, 15), string.Empty, CancellationToken.None);
        var marcado = await agenda.MarcarStatusAsync(Email, Codigo, "inst-1", 7, "confirmado", "recepcao", CancellationToken.None);
        var depois = await agenda.ListarAsync(Email, Codigo, "inst-1", new DateTime(2026, 12, 14), new DateTime(2026, 12, 15), "confirmado", CancellationToken.None);
        var negado = await agenda.ListarAsync(Email, string.Empty, "inst-1", DateTime.MinValue, DateTime.MaxValue, string.Empty, CancellationToken.None);

        Assert.Equal("Ana", Assert.Single(lista.Itens).Paciente);
        Assert.True(marcado.Ok);
        Assert.Equal(7, Assert.Single(depois.Itens).IdAgenda);
        Assert.False(negado.Ok);
    }

    /// <summary>
    /// The seeded telefoneWhatsApp is empty, so the link must be built from telefone with only its
    /// digits kept.
    /// </summary>
    [Fact]
    public async Task AgendaNoticeOpensTheWhatsAppLinkOfThePatientPhone()
    {
        File.WriteAllText(Path.Combine(_store, "agenda.json"),
            """[{"idAgenda":7,"dataHora":"2026-12-14T09:00:00","paciente":"Ana","telefone":"+55 (11) 99999-0000","telefoneWhatsApp":"","tipoExame":"Endoscopia","status":"agendado"}]""");
        await StartServerAsync();
        using var root = new CoreTestRoot();
        var settings = new MemorySettingsUiService();
        var model = await settings.LoadAsync();
        (model.CloudEmail, model.CloudActivationCode) = (Email, Codigo);
        await settings.SaveAsync(model);
        var links = new List<string>();
        // links.Add receives every link the view model opens, so nothing is launched during the
        // test.
        var agenda = new AgendaViewModel(new CloudAgendaClient(), settings, new SqliteProcedureUiService(root.Repository, root.Paths, settings), new RecordingDialogs(),
            (_, _, _) => { }, links.Add, () => "recepcao", () => "inst-1");
        // Loads one day from that date; the asserts below rely on the seeded appointment then
        // being selected.
        await agenda.DefinirPeriodoAsync(new DateTime(2026, 12, 14), 1);

        agenda.WhatsAppCommand.Execute(null);
        // The command completes asynchronously, so the test polls up to 100 times, 100 ms apart
        // (about 10 s), for the link.
        for (var wait = 0; wait < 100 && links.Count == 0; wait++) await Task.Delay(100);

        // The link must start with the WhatsApp address for the digits-only number followed by a
        // text parameter, and the selected item must count one notice sent.
        Assert.StartsWith("https://wa.me/5511999990000?text=", Assert.Single(links));
        Assert.Equal(links[0], agenda.UltimoLinkWhatsApp);
        Assert.Equal("1 aviso(s) por whatsapp", agenda.Selecionado!.AvisoTexto);
    }

    [Fact]
    public async Task CaptionLinesGoThroughTheCloudAssistant()
    {
        await StartServerAsync();

        // The server must return the two lines as given, in the same order.
        var result = await new CloudAiTextService().ImproveCaptionLinesAsync(Email, Codigo, "Endoscopia", ["linha um", "linha dois"], CancellationToken.None);

        Assert.True(result.Ok, result.Message);
        Assert.Equal(["linha um", "linha dois"], result.Lines);
    }

    /// <summary>
    /// Syncs a saved report and imports the seeded library. The server must store the report under
    /// the installation id and procedure id. The import counts the model and the phrase as 2 models
    /// and the voice correction as 1. The full library then lists the model as M and the phrase as
    /// F.
    /// </summary>
    [Fact]
    public async Task SavedReportIsSyncedAndTheLibraryImported()
    {
        File.WriteAllText(Path.Combine(_store, "biblioteca.json"),
            """{"versao":"3","modelos":[{"nome":"EDA normal","secao":"achados","achados":"Sem alteracoes."}],"frases":[{"nome":"hp","conteudo":"Pesquisa de H. pylori."}],"correcoesVoz":[{"de":"gastrite","para":"gastrite"}]}""");
        await StartServerAsync();
        using var root = new CoreTestRoot();
        var instalacao = Guid.NewGuid().ToString("D");
        // The installation id is read from this file, and it names the report file the server
        // stores.
        Directory.CreateDirectory(Path.Combine(root.Paths.RootDirectory, "cloud-license"));
        File.WriteAllText(Path.Combine(root.Paths.RootDirectory, "cloud-license", "installation-id.txt"), instalacao);
        var laudos = new LaudoService(root.Repository, root.Paths);
        var laudo = new LaudoRegistro { IdProcedimento = await root.ProcedureAsync(), Conclusao = "Normal" };
        await laudos.SalvarLaudoAsync(laudo);

        var resultado = await laudos.SincronizarComNuvemAsync(Email, Codigo, laudo.IdProcedimento, laudo, []);

        Assert.True(resultado.Ok, resultado.Mensagem);
        Assert.Equal((2, 1), (resultado.Modelos, resultado.Correcoes));
        Assert.Contains("Normal", File.ReadAllText(Path.Combine(_store, "laudos", $"{instalacao}-{laudo.IdProcedimento}.json")));
        // Order sorts the tuples, so the check does not depend on the order the library is listed
        // in.
        Assert.Equal([("EDA normal", "M"), ("hp", "F")], (await laudos.ListarBibliotecaCompletaAsync()).Select(modelo => (modelo.Nome, modelo.Tipo)).Order());
    }

    /// <summary>
    /// A pending suggestion must stay in the outbox while the server is unreachable and leave it
    /// only once the server accepts it.
    /// </summary>
    [Fact]
    public async Task PendingSuggestionLeavesTheOutboxOnlyWhenTheServerTakesIt()
    {
        var repository = new OblaVoRepository(new OblaVoDatabase(OblaVoPaths.FromRoot(Directory.CreateTempSubdirectory("oblavo-data-").FullName)));
        await repository.InitializeAsync();
        var settings = new MemorySettingsUiService();
        var model = await settings.LoadAsync(CancellationToken.None);
        model.CloudEmail = Email;
        model.CloudActivationCode = Codigo;
        await settings.SaveAsync(model, CancellationToken.None);
        using var suggestions = new SuggestionService(repository, settings);
        // FreePort's listener is already closed, so nothing answers on this port and the first
        // send attempt fails.
        Environment.SetEnvironmentVariable("OBLAVO_CLOUD_API", $"http://127.0.0.1:{FreePort()}/");

        await suggestions.RegistrarAsync("Captura", "melhoria", "Atalho para foto", "teste");
        Assert.Equal(1, await suggestions.ContarPendentesAsync());

        await StartServerAsync();
        // After the server starts, the retry sends the pending suggestion and the server appends
        // its text to sugestoes.jsonl.
        await suggestions.TentarEnviarPendentesAsync();
        Assert.Equal(0, await suggestions.ContarPendentesAsync());
        Assert.Contains("Atalho para foto", File.ReadAllText(Path.Combine(_store, "sugestoes.jsonl")));
    }

    /// <summary>
    /// Two resets must give different passwords. A whitespace-only email is refused with the
    /// activation message, and only the valid send adds a line to emails.jsonl.
    /// </summary>
    [Fact]
    public async Task CloudAccessIsResetAndSentByEmailButNotForABlankEmail()
    {
        await StartServerAsync();

        var reset = await CloudAccessClient.ResetAsync(Email, Codigo);
        var again = await CloudAccessClient.ResetAsync(Email, Codigo);
        var sent = await CloudAccessClient.SendByEmailAsync(Email, Codigo);
        var blank = await CloudAccessClient.SendByEmailAsync(" ", Codigo);

        Assert.True(reset.Ok, reset.Message);
        Assert.False(string.IsNullOrEmpty(reset.Password));
        Assert.NotEqual(reset.Password, again.Password);
        Assert.True(sent.Ok, sent.Message);
        Assert.Equal((false, "Ative o OblaVo na nuvem (e-mail e codigo) para acessar a sua nuvem."), (blank.Ok, blank.Message));
        Assert.Contains(Email, Assert.Single(File.ReadAllLines(Path.Combine(_store, "emails.jsonl"))));
    }

    /// <summary>
    /// The server DLL is its Debug net10.0 build output, reached five folders above the test output
    /// folder; it must already be built.
    /// </summary>
    private async Task StartServerAsync()
    {
        var port = FreePort();
        var standIn = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/OblaVo.CloudStandIn/bin/Debug/net10.0/OblaVo.CloudStandIn.dll"));
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // --urls binds only the loopback address on the chosen port, and --store points the server
        // at this test's folder.
        foreach (var argument in new[] { standIn, "--urls", $"http://127.0.0.1:{port}", "--store", _store })
        {
            start.ArgumentList.Add(argument);
        }

        _server = Process.Start(start)!;
        _server.OutputDataReceived += (_, _) => { };
        _server.BeginOutputReadLine();
        Environment.SetEnvironmentVariable("OBLAVO_CLOUD_API", $"http://127.0.0.1:{port}/");
        // Polls up to 100 times, 100 ms apart (about 10 s); the first successful connect returns,
        // otherwise TimeoutException is thrown.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException)
            {
                await Task.Delay(100);
            }
        }

        throw new TimeoutException("The stand-in cloud server did not start.");
    }

    /// <summary>
    /// Kills the whole process tree and waits for it to end; nothing is done when no server was
    /// started or it has already exited.
    /// </summary>
    private void StopServer()
    {
        if (_server is { HasExited: false })
        {
            _server.Kill(entireProcessTree: true);
            _server.WaitForExit();
        }
    }

    /// <summary>
    /// Port 0 makes the OS choose an unused loopback port, read back from LocalEndpoint; the
    /// listener is disposed before returning, so the server can bind the port.
    /// </summary>
    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
