/*
 * Each test builds its own database and folders through CoreTestRoot, creates procedures, and
 * calls services or view models directly. Where expiry matters, raw SQL on the Procedimento table
 * moves dates into the past instead of waiting. View-model commands finish asynchronously, so some
 * tests poll a status before asserting. RecordingDialogs records every message and confirms every
 * question, so commands that ask the user go ahead without a window.
 */
using OblaVo.Core.Models;
using OblaVo.Core.Storage;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;
using OblaVo.Desktop.ViewModels;

namespace OblaVo.Tests;

public sealed class CoreDesktopServicesTests
{
    /// <summary>
    /// Both procedures go to the trash and one is restored. The other's expiry is then pushed into
    /// the past, so the purge removes exactly that one, even from lookups that include deleted
    /// rows.
    /// </summary>
    [Fact]
    public async Task TrashMovesRestoresAndPurgesExpiredProcedures()
    {
        using var root = new CoreTestRoot();
        var kept = await root.ProcedureAsync("Restaurado");
        var expired = await root.ProcedureAsync("Expirado");
        var auditoria = new AuditoriaService(root.Repository);
        var lixeira = new LixeiraService(root.Repository, auditoria);

        await lixeira.MoverParaLixeiraAsync(kept, "teste");
        await lixeira.MoverParaLixeiraAsync(expired, "teste");
        Assert.Equal(2, await lixeira.ContarAsync());
        Assert.True(await lixeira.RestaurarAsync(kept, "teste"));
        await using (var connection = await root.Repository.Database.OpenConnectionAsync(default))
        await using (var command = connection.CreateCommand())
        {
            // A fixed past timestamp makes the procedure count as expired without waiting.
            command.CommandText = "UPDATE \"Procedimento\" SET \"ExpiracaoLixeiraUtc\" = '2000-01-01T00:00:00.0000000+00:00' WHERE \"IdProcedimento\" = @id;";
            command.Parameters.AddWithValue("@id", expired);
            await command.ExecuteNonQueryAsync();
        }

        Assert.Equal(1, await lixeira.LimparExpiradosAsync("teste"));
        Assert.Null(await root.Repository.GetProcedureAsync(expired, includeDeleted: true));
        Assert.NotNull(await root.Repository.GetProcedureAsync(kept));
        // Restoring must leave an exame-restaurado entry in the audit log.
        Assert.Contains(await auditoria.ListarAsync(50), e => e.Acao == "exame-restaurado");
    }

    /// <summary>
    /// Here the recent item's stored expiry is in the past but its deletion time is not, while the
    /// old item only has its deletion time moved back. With 60 days of retention set on the page,
    /// only the old item is purged, so the purge goes by deletion time plus the chosen retention,
    /// not by the stored expiry.
    /// </summary>
    [Fact]
    public async Task TrashPurgeFollowsTheRetentionChosenOnTheScreen()
    {
        using var root = new CoreTestRoot();
        var recent = await root.ProcedureAsync("Recente");
        var old = await root.ProcedureAsync("Antigo");
        var lixeira = new LixeiraService(root.Repository);
        await lixeira.MoverParaLixeiraAsync(recent, "teste");
        await lixeira.MoverParaLixeiraAsync(old, "teste");
        await using (var connection = await root.Repository.Database.OpenConnectionAsync(default))
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = "UPDATE \"Procedimento\" SET \"ExpiracaoLixeiraUtc\" = @antes WHERE \"IdProcedimento\" = @recente; UPDATE \"Procedimento\" SET \"DeletadoUtc\" = @antes WHERE \"IdProcedimento\" = @antigo;";
            command.Parameters.AddWithValue("@antes", "2000-01-01T00:00:00.0000000+00:00");
            command.Parameters.AddWithValue("@recente", recent);
            command.Parameters.AddWithValue("@antigo", old);
            await command.ExecuteNonQueryAsync();
        }

        var page = new LixeiraViewModel(lixeira, new RecordingDialogs()) { DiasRetencao = 60 };
        page.LimparExpiradosCommand.Execute(null);
        // The command finishes asynchronously; the test polls up to 100 times, 50 ms apart, until
        // the status mentions "prazo".
        for (var wait = 0; wait < 100 && !page.Status.Contains("prazo", StringComparison.Ordinal); wait++) await Task.Delay(50);

        Assert.NotNull(await root.Repository.GetProcedureAsync(recent, includeDeleted: true));
        Assert.Null(await root.Repository.GetProcedureAsync(old, includeDeleted: true));
    }

    [Fact]
    public async Task ExamWithCapturedPhotosIsPurgedFromTheTrash()
    {
        using var root = new CoreTestRoot();
        var procedures = await root.DesktopProceduresAsync();
        var id = await root.ProcedureAsync();
        await CoreTestRoot.PhotoAsync(procedures, id, "a.jpg");
        await CoreTestRoot.PhotoAsync(procedures, id, "b.jpg");
        var lixeira = new LixeiraService(root.Repository);

        await lixeira.MoverParaLixeiraAsync(id);
        // Purging for good an exam that has two photos must succeed; the returned text is shown if
        // it does not.
        var (ok, texto) = await lixeira.ExcluirDefinitivamenteAsync(id);

        Assert.True(ok, texto);
    }

    [Fact]
    public async Task CapturedPhotoIsDeletedLocallyFromTheProcedureFolder()
    {
        using var root = new CoreTestRoot();
        var procedures = await root.DesktopProceduresAsync();
        var id = await root.ProcedureAsync();
        await CoreTestRoot.PhotoAsync(procedures, id, "a.jpg");
        var foto = Assert.Single((await procedures.GetByIdAsync(id, default))!.Images);

        // Deleting a photo must remove both its file and its entry from the procedure's images.
        await procedures.DeleteLocalMediaAsync(id, foto, default);

        Assert.False(File.Exists(foto.FilePath));
        Assert.Empty((await procedures.GetByIdAsync(id, default))!.Images);
    }

    [Fact]
    public async Task AuditEntryIsExportedAsCsv()
    {
        using var root = new CoreTestRoot();
        var auditoria = new AuditoriaService(root.Repository);
        // The description contains a semicolon, the same character the CSV uses as its separator.
        await auditoria.RegistrarAsync(AuditoriaService.CategoriaLaudo, "laudo-finalizado", "Laudo; versão 2", 7, "Ana");

        var csv = await File.ReadAllTextAsync(await auditoria.ExportarRelatorioAsync(root.Paths.ReportDirectory));

        // The row puts the name before the id, the reverse of the argument order, and the
        // description is quoted because it contains the separator.
        Assert.Contains("laudo;laudo-finalizado;Ana;7;", csv);
        Assert.Contains("\"Laudo; versão 2\"", csv);
    }

    [Fact]
    public async Task DashboardCountsPatientsExamsAndTrash()
    {
        using var root = new CoreTestRoot();
        await root.ProcedureAsync("Ana");
        // Names that differ only in case and a trailing space count as one patient. The trashed
        // procedure counts only in the trash, which gives 1 patient, 2 exams and 1 in the trash.
        await root.ProcedureAsync("ana ");
        await new LixeiraService(root.Repository).MoverParaLixeiraAsync(await root.ProcedureAsync("Bia"));

        var painel = await new PainelContadoresService(root.Repository).CarregarAsync();

        Assert.Equal((1, 2, 1), (painel.Pacientes, painel.Exames, painel.Lixeira));
    }

    [Fact]
    public async Task CatalogMonitorNoticesAWrite()
    {
        using var root = new CoreTestRoot();
        await root.ProcedureAsync();
        using var monitor = new SqliteProcedureCatalogChangeMonitor(root.Repository.Database.ConnectionString, Task.CompletedTask);

        // The version must stay the same across reads with no write in between and change after a
        // new procedure is written.
        var before = await monitor.GetVersionAsync(default);
        Assert.Equal(before, await monitor.GetVersionAsync(default));
        await root.ProcedureAsync("Outro");
        Assert.NotEqual(before, await monitor.GetVersionAsync(default));
    }

    [Fact]
    public async Task NewProcedureRefusesABadEmailOrTimeAndSavesNothing()
    {
        using var root = new CoreTestRoot();
        await root.Repository.InitializeAsync();
        var settings = new PersistentSettingsUiService(root.Paths, root.Repository, Task.CompletedTask);
        var procedures = new SqliteProcedureUiService(root.Repository, root.Paths, settings);
        await using var capture = new CaptureHostUiService(settings, procedures, new TrialRecordingGuard(DisabledCloudLicenseUiService.Instance, settings, root.Repository));
        var page = new NewProcedureViewModel(procedures, capture, settings, new RecordingDialogs(), (_, _, _) => { }) { PatientName = "Ana", Email = "ana.exemplo.com" };

        // An email without @ is refused first. After it is fixed, a time of 25:00 is refused, and
        // neither attempt may save a procedure.
        page.SaveCommand.Execute(null);
        Assert.Equal("Informe um e-mail válido ou deixe o campo vazio.", page.StatusMessage);
        page.Email = "ana@exemplo.com";
        page.ProcedureTime = "25:00";
        page.SaveCommand.Execute(null);
        Assert.Equal("Informe a hora no formato HH:mm.", page.StatusMessage);
        Assert.True(page.StatusIsError);
        Assert.Empty(await procedures.SearchAsync("Ana", default));
    }

    [Fact]
    public async Task PatientHistoryListsTheOtherExamsOfThePatientNewestFirst()
    {
        using var root = new CoreTestRoot();
        var atual = await root.ProcedureAsync("Maria Silva");
        var janeiro = await root.Repository.CreateProcedureAsync(new Procedimento { Nome = "maria silva ", Data = "10/01/2024 09:00:00", Deletado = 0 });
        var fevereiro = await root.Repository.CreateProcedureAsync(new Procedimento { Nome = "MARIA SILVA", Data = "02/02/2024 08:00:00", Deletado = 0 });
        await root.ProcedureAsync("Mariana");
        await new LixeiraService(root.Repository).MoverParaLixeiraAsync(await root.ProcedureAsync("Maria Silva"));
        await new LaudoService(root.Repository, root.Paths).SalvarLaudoAsync(new LaudoRegistro { IdProcedimento = fevereiro, Status = LaudoStatus.Finalizado, Conclusao = "Gastrite\n  leve." });
        var historico = new HistoricoPacienteService(root.Repository);

        // Matching ignores case and surrounding spaces but not prefixes: a longer name with the
        // same start is left out. The current and the trashed procedures are skipped, and results
        // come newest first.
        var lista = await historico.BuscarAsync("Maria Silva", atual);

        Assert.Equal([fevereiro, janeiro], lista.Select(item => item.IdProcedimento));
        // The finalized report's conclusion is collapsed onto one line with single spaces.
        Assert.Equal((new DateTime(2024, 2, 2, 8, 0, 0), "Finalizado", "Gastrite leve."), (lista[0].Data!.Value.DateTime, lista[0].StatusLaudo, lista[0].ConclusaoResumo));
        // A two-character query returns no history.
        Assert.Empty(await historico.BuscarAsync("Ma"));
    }
}

/// <summary>The test's own dialog answers: records what a page shows and confirms every question.</summary>
internal sealed class RecordingDialogs : IUserDialogService
{
    /// <summary>
    /// Information and error messages go into one list, in the order they are shown.
    /// </summary>
    public List<string> Shown { get; } = [];
    public void ShowInformation(string message, string title = "OblaVo") => Shown.Add(message);
    public void ShowError(string message, string title = "OblaVo") => Shown.Add(message);
    /// <summary>
    /// Always true, so any confirmation step in a tested command goes ahead.
    /// </summary>
    public bool Confirm(string message, string title = "OblaVo") => true;
}
