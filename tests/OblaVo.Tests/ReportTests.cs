/*
 * Exercises the report workflow end to end against a temporary data root from CoreTestRoot. It
 * covers saving and versioning reports, the phrase library and its aliases, Word and PDF export,
 * and PAdES signing and validation. It also covers clinical statistics, prescriptions and
 * equipment cleaning, DICOM loading and rendering, SMTP delivery, certificate import and the
 * report page's commands. Most tests seed a procedure and a draft report through LaudoAsync, then
 * export through Procedures, which reads everything back from the database. Tests that touch the
 * current user's certificate stores add a certificate and remove it again in a finally block, even
 * when an assertion fails.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using OblaVo.Core.Dicom;
using OblaVo.Core.Models;
using OblaVo.Desktop;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;
using OblaVo.Desktop.ViewModels;

namespace OblaVo.Tests;

public sealed class ReportTests
{
    /// <summary>
    /// Creates a procedure, then saves a report for it with the given status (draft unless told
    /// otherwise) and fixed findings text. The saved object is returned with its service, so a test
    /// can change it and save it again, or export the procedure through IdProcedimento.
    /// </summary>
    private static async Task<(LaudoService Service, LaudoRegistro Laudo)> LaudoAsync(CoreTestRoot root, string status = LaudoStatus.Rascunho)
    {
        var service = new LaudoService(root.Repository, root.Paths);
        var laudo = new LaudoRegistro { IdProcedimento = await root.ProcedureAsync(), Status = status, Achados = "Mucosa gástrica normal.", ProfissionalNome = "Ana" };
        await service.SalvarLaudoAsync(laudo);
        return (service, laudo);
    }

    // The export path the program takes: the procedure service reads the report, prescriptions and
    // equipment back from the database and hands them to the exporter.
    private static IProcedureUiService Procedures(CoreTestRoot root, LaudoService laudos)
        => new SqliteProcedureUiService(root.Repository, root.Paths, new MemorySettingsUiService(), null, laudos);

    /// <summary>A self-signed certificate for "Dra Ana", valid from yesterday for a year.</summary>
    private static X509Certificate2 CertificadoDraAna(RSA chave)
        => new CertificateRequest("CN=Dra Ana", chave, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));

    /// <summary>
    /// Opens the exported .docx as a zip package. The content-types part must exist for a valid
    /// package, and the body lives in word/document.xml. Root.Value concatenates every text node,
    /// so assertions find a phrase even if it is split across several runs.
    /// </summary>
    private static string DocumentoWord(string docx)
    {
        using var zip = ZipFile.OpenRead(docx);
        Assert.NotNull(zip.GetEntry("[Content_Types].xml"));
        using var reader = new StreamReader(zip.GetEntry("word/document.xml")!.Open());
        return System.Xml.Linq.XDocument.Parse(reader.ReadToEnd()).Root!.Value;
    }

    /// <summary>
    /// Versions count saves: the first draft is version 1, finalizing makes it 2, and saving a new
    /// draft object for the same procedure makes it 3. The reopened report keeps the first record's
    /// Id, so a save is matched by procedure rather than by object. Reopening leaves the
    /// finalization time untouched.
    /// </summary>
    [Fact]
    public async Task ReportIsSavedFinalizedAndReopened()
    {
        using var root = new CoreTestRoot();
        var (service, laudo) = await LaudoAsync(root);

        laudo.Status = LaudoStatus.Finalizado;
        await service.SalvarLaudoAsync(laudo);
        var finalizado = await service.ObterLaudoAsync(laudo.IdProcedimento);
        laudo.Status = LaudoStatus.Rascunho;
        // A fresh object with no Id and no professional name; only the procedure id ties it to the
        // stored report.
        await service.SalvarLaudoAsync(new LaudoRegistro { IdProcedimento = laudo.IdProcedimento, Status = LaudoStatus.Rascunho, Achados = laudo.Achados });
        var reaberto = await service.ObterLaudoAsync(laudo.IdProcedimento);

        Assert.Equal((LaudoStatus.Finalizado, 2), (finalizado!.Status, finalizado.Versao));
        Assert.Equal((laudo.Id, LaudoStatus.Rascunho, 3, "Mucosa gástrica normal."), (reaberto!.Id, reaberto.Status, reaberto.Versao, reaberto.Achados));
        Assert.Equal(finalizado.FinalizadoUtc, reaberto.FinalizadoUtc);
    }

    /// <summary>
    /// Seeds the built-in phrase library, then checks the assistant's lookups against it. A
    /// trailing "/alias" selects entries by alias within a section, and RemoverAtalho strips that
    /// alias and the space before it. A slash inside a date such as "12/05" is not read as an
    /// alias. Sugerir ranks free text against the library with at most 8 results. The voice phrase
    /// "inserir forrest" resolves to the same entry as the typed alias, while ordinary dictation is
    /// not a command.
    /// </summary>
    [Fact]
    public async Task SeedLibraryAnswersAliasesAndTypedText()
    {
        using var root = new CoreTestRoot();
        var service = new LaudoService(root.Repository, root.Paths);
        await service.GarantirBibliotecaAsync();
        var biblioteca = await service.ListarBibliotecaCompletaAsync();

        var forrest = Assert.Single(LaudoAssistente.PorAtalho("Úlcera antral /forrest", "achados", biblioteca));
        var hp = LaudoAssistente.PorAtalho("/hp", "recomendacoes", biblioteca);
        var sugestoes = LaudoAssistente.Sugerir("esofagite erosiva distal", "achados", biblioteca, 8);
        var voz = LaudoAssistente.LerComandoVoz("inserir forrest", string.Empty, "achados", biblioteca);

        Assert.True(forrest.Id > 0);
        Assert.Contains("Forrest III", forrest.Texto);
        Assert.Equal("Úlcera antral", LaudoAssistente.RemoverAtalho("Úlcera antral /forrest"));
        Assert.Equal(string.Empty, LaudoAssistente.LerAtalho("exame em 12/05"));
        Assert.Contains(hp, s => s.Nome.StartsWith("H. pylori", StringComparison.Ordinal));
        Assert.Equal("Esofagite Los Angeles A", sugestoes[0].Nome);
        Assert.True(voz.EhComando);
        Assert.Equal(forrest.Texto, voz.Sugestao!.Texto);
        Assert.False(LaudoAssistente.LerComandoVoz("mucosa normal", string.Empty, "achados", biblioteca).EhComando);
        // DadosProntos yields (label, placeholder key, value) triples; the patient's name must
        // appear under the key "paciente".
        Assert.Contains(LaudoAssistente.DadosProntos(new ProcedureDetailsUiModel { PatientName = "Maria Silva" }, "Ana", "CRM 1"), d => d is ("Paciente", "paciente", "Maria Silva"));
    }

    /// <summary>
    /// Exports the same draft both ways. The PDF is decoded as Latin-1, so every byte maps to one
    /// character. The findings must then appear as a literal string drawn with the Tj operator,
    /// with the accented letter stored as a single byte. The patient's name must be present in both
    /// documents.
    /// </summary>
    [Fact]
    public async Task ReportExportsAsWordAndPdf()
    {
        using var root = new CoreTestRoot();
        var (service, laudo) = await LaudoAsync(root);
        var procedimentos = Procedures(root, service);

        var texto = DocumentoWord(await procedimentos.ExportReportAsync(laudo.IdProcedimento, ReportExportFormat.Word));
        var pdf = await procedimentos.ExportReportAsync(laudo.IdProcedimento, ReportExportFormat.Pdf);

        Assert.Contains("Mucosa gástrica normal.", texto);
        Assert.Contains("Maria", texto);
        var textoPdf = Encoding.Latin1.GetString(File.ReadAllBytes(pdf));
        Assert.StartsWith("%PDF", textoPdf);
        Assert.Contains("(Mucosa gástrica normal.) Tj", textoPdf);
        Assert.Contains("Maria", textoPdf);
    }

    /// <summary>
    /// Builds the procedure service the way the desktop composition does, with an already completed
    /// initialization task, and prepares a mass delivery for one procedure. Its single item must
    /// point at a PDF that contains the report text.
    /// </summary>
    [Fact]
    public async Task MassDeliveryPdfCarriesTheReport()
    {
        using var root = new CoreTestRoot();
        var (_, laudo) = await LaudoAsync(root);
        var procedimentos = DesktopComposition.CreateProcedureService(root.Repository, root.Paths, new MemorySettingsUiService(), Task.CompletedTask);

        var item = Assert.Single((await new EnvioEmMassaService(procedimentos).PrepararAsync([laudo.IdProcedimento])).Itens);

        Assert.Contains("Mucosa", Encoding.Latin1.GetString(File.ReadAllBytes(item.PdfCaminho)));
    }

    /// <summary>
    /// Signs the same PDF twice. A self-signed certificate must fail validation as untrusted. A
    /// certificate issued by a test authority, whose root is briefly placed in the current user's
    /// Root store, must validate. Its CRL distribution point names a local server that returns an
    /// empty revocation list, so the revocation check completes without the network. The test then
    /// checks the /ByteRange layout and that a one-bit change in the signed bytes breaks
    /// validation.
    /// </summary>
    [Fact]
    public async Task SignedPdfValidatesAndItsRangeLeavesOutTheHexString()
    {
        using var root = new CoreTestRoot();
        var (service, laudo) = await LaudoAsync(root);
        var pdf = await Procedures(root, service).ExportReportForSignatureAsync(laudo.IdProcedimento);
        using var rsa = RSA.Create(2048);
        using var certificado = CertificadoDraAna(rsa);
        using var chaveDaAutoridade = RSA.Create(2048);
        var pedidoDaAutoridade = new CertificateRequest("CN=AC Teste OblaVo", chaveDaAutoridade, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Marks the authority as a CA with no path length limit, as a critical extension, so chain
        // building accepts it as an issuer.
        pedidoDaAutoridade.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var autoridade = pedidoDaAutoridade.CreateSelfSigned(DateTimeOffset.Now.AddDays(-2), DateTimeOffset.Now.AddYears(2));
        // An empty CRL signed by the authority, with CRL number 1 and a next update a week ahead,
        // so it is current when the validator fetches it.
        var lista = new CertificateRevocationListBuilder().Build(autoridade, 1, DateTimeOffset.Now.AddDays(7), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The server returns the CRL bytes for whatever path it is asked for.
        using var servidor = Offline.Serve(_ => lista, out var porta);
        var pedidoDoEmitido = new CertificateRequest("CN=Dra Ana", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        pedidoDoEmitido.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension([$"http://127.0.0.1:{porta}/ac.crl"]));
        // Issued with serial bytes 1, 2, 3, which the empty CRL does not list; CopyWithPrivateKey
        // attaches the key so the certificate can sign.
        using var emitido = pedidoDoEmitido.Create(autoridade, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1), [1, 2, 3]).CopyWithPrivateKey(rsa);

        // Validated right away; the message asserted below expects rejection because the signer
        // does not come from a trusted authority.
        var falso = PadesService.Validar((await new PadesService().AssinarAsync(pdf, certificado)).CaminhoAssinado);
        using var raizes = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        raizes.Open(OpenFlags.ReadWrite);
        raizes.Add(autoridade);
        ResultadoAssinatura assinado;
        try
        {
            assinado = await new PadesService().AssinarAsync(pdf, emitido);
            Assert.True(PadesService.Validar(assinado.CaminhoAssinado).Ok);
        }
        finally
        {
            // Runs in finally so a failed assertion does not leave the test authority trusted for
            // the user.
            raizes.Remove(autoridade);
        }
        var bytes = File.ReadAllBytes(assinado.CaminhoAssinado);
        // The /ByteRange is [0 fim1 inicio2 tamanho2]. The signed bytes are the first fim1 bytes
        // plus tamanho2 bytes from inicio2, which leaves a hole for the signature contents.
        var faixa = Regex.Match(Encoding.Latin1.GetString(bytes), @"/ByteRange \[0 (\d+) (\d+) (\d+)\]");
        var (fim1, inicio2, tamanho2) = (int.Parse(faixa.Groups[1].Value), int.Parse(faixa.Groups[2].Value), int.Parse(faixa.Groups[3].Value));

        Assert.False(falso.Ok);
        Assert.StartsWith("O certificado que assinou o PDF nao e de uma autoridade confiavel", falso.Mensagem);
        // The hole must be exactly the hex string with its angle brackets. For example, with
        // /ByteRange [0 1000 9194 806], byte 1000 is "<" and byte 9193 is ">". The 8192 characters
        // between them are uppercase hex, and 9194 + 806 gives a file length of 10000.
        Assert.Equal((byte)'<', bytes[fim1]);
        Assert.Equal((byte)'>', bytes[inicio2 - 1]);
        Assert.Matches("^[0-9A-F]+$", Encoding.ASCII.GetString(bytes, fim1 + 1, inicio2 - fim1 - 2));
        Assert.Equal(bytes.Length, inicio2 + tamanho2);

        // Flips the lowest bit of the fifth byte from the end, which falls in the second signed
        // range after the signature, so the digest no longer matches.
        bytes[^5] ^= 1;
        File.WriteAllBytes(assinado.CaminhoAssinado, bytes);
        Assert.False(PadesService.Validar(assinado.CaminhoAssinado).Ok);
    }

    /// <summary>
    /// A leading "- " in the findings is expected to come out as the WinAnsi bullet, byte 0x95,
    /// drawn with Tj. The regex requires the page object's dictionary, on one line, to end with a
    /// one-entry /Annots array right before endobj. That means the signature widget is attached to
    /// the page itself.
    /// </summary>
    [Fact]
    public async Task PdfForSignatureHasTheWidgetInsidePageOneAndWinAnsiBullets()
    {
        using var root = new CoreTestRoot();
        var (service, laudo) = await LaudoAsync(root);
        laudo.Achados = "- Mucosa gástrica normal.";
        await service.SalvarLaudoAsync(laudo);

        var pdf = Encoding.Latin1.GetString(File.ReadAllBytes(await Procedures(root, service).ExportReportForSignatureAsync(laudo.IdProcedimento)));

        Assert.Matches(@"/Type /Page /Parent [^\n]*/Annots \[\d+ 0 R\] >>\nendobj", pdf);
        Assert.Contains("(\u0095) Tj", pdf);
    }

    /// <summary>
    /// Finalizes the report of the first procedure and adds a second procedure with no report. The
    /// test expects both seeded procedures inside March 2024, giving 2 exams, 2 patients, 1
    /// finalized and 1 without a report. The CSV writes label;value rows and quotes text fields
    /// such as names.
    /// </summary>
    [Fact]
    public async Task ClinicalStatisticsCountTwoProceduresAndExportCsv()
    {
        using var root = new CoreTestRoot();
        await LaudoAsync(root, LaudoStatus.Finalizado);
        await root.ProcedureAsync("Joana");

        var relatorio = await new RelatorioClinicoService(root.Repository).CarregarAsync(new DateTime(2024, 3, 1), new DateTime(2024, 3, 31));
        var csv = await File.ReadAllTextAsync(await RelatorioClinicoService.ExportarCsvAsync(relatorio, Path.Combine(root.Paths.RootDirectory, "relatorio.csv")));

        Assert.Equal((2, 2, 1, 1), (relatorio.Exames, relatorio.Pacientes, relatorio.LaudosFinalizados, relatorio.SemLaudo));
        Assert.Equal(["Finalizado", "Sem laudo"], relatorio.ExamesDoPeriodo.Select(e => e.Situacao).Order());
        Assert.Contains("Exames;2", csv);
        Assert.Contains("\"Joana\";", csv);
    }

    /// <summary>
    /// The procedure is dated two hours before now and its report is finalized right after, so the
    /// average time to report is expected to read "2 hora(s)". The one-day margin on each side of
    /// today keeps the exam in range even just after midnight.
    /// </summary>
    [Fact]
    public async Task ClinicalStatisticsAverageTheTimeFromExamToReport()
    {
        using var root = new CoreTestRoot();
        var laudos = new LaudoService(root.Repository, root.Paths);
        // Passes the repository's own InitializeAsync as the initialization task and wires in the
        // report service, so the created procedure and its report share one store.
        var procedimentos = DesktopComposition.CreateProcedureService(root.Repository, root.Paths, new MemorySettingsUiService(), root.Repository.InitializeAsync(), laudos);
        var id = await procedimentos.CreateAsync(new ProcedureDraftUiModel(DateTimeOffset.Now.AddHours(-2), "Ana", null, null, null, null, null, null, null, null, null, null,
            null, null, "Endoscopia", null, null, null, null, null, string.Empty), default);
        await laudos.SalvarLaudoAsync(new LaudoRegistro { IdProcedimento = id, Status = LaudoStatus.Finalizado, Achados = "Normal." });

        var relatorio = await new RelatorioClinicoService(root.Repository).CarregarAsync(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1));

        Assert.Equal("2 hora(s)", relatorio.TempoMedioAteLaudo);
    }

    /// <summary>
    /// Saves a prescription tied to the report's Id and a cleaning record tied to both the device
    /// and the procedure. The summary joins medicine and dose with an em dash, and the cleaning
    /// sets the device's last-cleaning time. The Word export pulls both the prescription and the
    /// device name back from the database.
    /// </summary>
    [Fact]
    public async Task PrescriptionAndEquipmentCleaningAreSavedAndListed()
    {
        using var root = new CoreTestRoot();
        var (service, laudo) = await LaudoAsync(root);
        var prescricoes = new PrescricaoUiService(root.Repository);
        var equipamentos = new EquipamentosUiService(root.Repository);

        await prescricoes.SalvarAsync(new PrescricaoUiModel { IdLaudo = laudo.Id, Medicamento = "Omeprazol", Dose = "20 mg" });
        var aparelho = await equipamentos.SalvarAsync(new EquipamentoUiModel { Nome = "Gastroscópio", NumeroSerie = "G-1" });
        await equipamentos.DefinirEquipamentoDoProcedimentoAsync(laudo.IdProcedimento, aparelho);
        await equipamentos.RegistrarLimpezaAsync(aparelho, laudo.IdProcedimento, EquipamentoLimpezaTipo.Desinfeccao, "Ácido peracético", "L7", "Ana");

        Assert.Equal("Omeprazol — 20 mg", Assert.Single(await prescricoes.ListarAsync(laudo.Id)).Resumo);
        Assert.Equal("L7", Assert.Single(await equipamentos.ListarLimpezasAsync(idProcedimento: laudo.IdProcedimento)).Lote);
        Assert.NotNull((await equipamentos.ObterEquipamentoDoProcedimentoAsync(laudo.IdProcedimento))!.UltimaLimpezaUtc);
        var texto = DocumentoWord(await Procedures(root, service).ExportReportAsync(laudo.IdProcedimento, ReportExportFormat.Word));
        Assert.Contains("Omeprazol", texto);
        Assert.Contains("Gastroscópio", texto);
    }

    /// <summary>
    /// Writes a minimal one-image DICOM file: a 2 by 2, 8-bit monochrome frame with a stored
    /// window. It then runs the file through the viewer's steps: series loading from a folder,
    /// frame decoding, initial window choice and BGRA rendering.
    /// </summary>
    [Fact]
    public void DicomSeriesLoadsAndRendersThroughTheViewerDecoder()
    {
        // Builds one explicit-VR little-endian element: group and element numbers, the two-letter
        // VR, then a 2-byte length. OB instead takes two reserved zero bytes and a 4-byte length.
        static byte[] Element(ushort group, ushort element, string vr, byte[] value)
        {
            byte[] head = [.. BitConverter.GetBytes(group), .. BitConverter.GetBytes(element), .. Encoding.ASCII.GetBytes(vr)];
            return vr == "OB"
                ? [.. head, 0, 0, .. BitConverter.GetBytes(value.Length), .. value]
                : [.. head, .. BitConverter.GetBytes((ushort)value.Length), .. value];
        }

        var pasta = Directory.CreateTempSubdirectory("oblavo-dicom-").FullName;
        // A 128-byte preamble and the "DICM" magic come before the elements. UI values end in a
        // zero byte and the CS value in a space, so every value has the even length the format
        // requires.
        File.WriteAllBytes(Path.Combine(pasta, "img.dcm"), [.. new byte[128], .. "DICM"u8,
            .. Element(0x0002, 0x0003, "UI", "1.2.3.4\0"u8.ToArray()),
            .. Element(0x0002, 0x0010, "UI", "1.2.840.10008.1.2.1\0"u8.ToArray()),
            .. Element(0x0020, 0x000E, "UI", "1.2.3.5\0"u8.ToArray()),
            .. Element(0x0028, 0x0002, "US", BitConverter.GetBytes((ushort)1)),
            .. Element(0x0028, 0x0004, "CS", "MONOCHROME2 "u8.ToArray()),
            .. Element(0x0028, 0x0010, "US", BitConverter.GetBytes((ushort)2)),
            .. Element(0x0028, 0x0011, "US", BitConverter.GetBytes((ushort)2)),
            .. Element(0x0028, 0x0030, "DS", "0.5\\0.25"u8.ToArray()),
            .. Element(0x0028, 0x0100, "US", BitConverter.GetBytes((ushort)8)),
            .. Element(0x0028, 0x0101, "US", BitConverter.GetBytes((ushort)8)),
            .. Element(0x0028, 0x0102, "US", BitConverter.GetBytes((ushort)7)),
            .. Element(0x0028, 0x0103, "US", BitConverter.GetBytes((ushort)0)),
            .. Element(0x0028, 0x1050, "DS", "40"u8.ToArray()),
            .. Element(0x0028, 0x1051, "DS", "80"u8.ToArray()),
            .. Element(0x7FE0, 0x0010, "OB", [0, 255, 255, 0])]);
        try
        {
            var serie = Assert.Single(Assert.Single(DicomSeriesBuilder.Load([pasta]).Studies).Series);
            var fatia = Assert.Single(serie.Slices);
            var quadro = DicomPixelData.ReadFrame(fatia.File, fatia.FrameIndex, new DicomFrameDecoder(), out var motivo);
            // The viewer opens each slice with the window its header stores.
            var janela = DicomWindowLevelPresets.ResolveInitial(quadro!.Info, quadro);
            var pixels = DicomRenderer.RenderBgra32(quadro!, new DicomRenderOptions { Window = janela });

            Assert.Null(motivo);
            Assert.Equal((40d, 80d), (janela.Center, janela.Width));
            // The spacing element holds "0.5\0.25"; the description is expected to give the second
            // value first.
            Assert.Equal("Pixel 0.25 x 0.5 mm", serie.DescribePositioning());
            Assert.Equal((2, 2), (quadro!.Width, quadro.Height));
            // Output is BGRA, four bytes a pixel, so indexes 0 and 4 are the blue bytes of the
            // first two pixels. With centre 40 and width 80, the stored 0 sits at the window's
            // lower edge and renders nearly black, while 255 lies far above the upper edge and
            // renders nearly white.
            Assert.True(pixels[0] < 10 && pixels[4] > 245);
        }
        finally
        {
            // Removes the temporary folder even when an assertion above fails.
            Directory.Delete(pasta, true);
        }
    }

    [Fact]
    public void SignedEightBitPixelsRenderNegativeValuesDark()
    {
        // PixelRepresentation 1 marks the samples as signed, so the bytes are read as
        // two's-complement values.
        var quadro = new DicomFrame(new DicomImageInfo { Rows = 1, Columns = 3, PixelRepresentation = 1 }, [0x80, 0xFF, 0x7F], 3, 1, 8, 1, true);

        // A width of 256 centred on 0 spans the whole signed 8-bit range; with BGRA output,
        // indexes 0, 4 and 8 are the first byte of each of the three pixels.
        var pixels = DicomRenderer.RenderBgra32(quadro, new DicomRenderOptions { Window = new DicomWindowLevel(0, 256) });

        // Stored -128, -1 and 127 across a window centred on 0.
        Assert.True(pixels[0] < 10 && pixels[4] is > 100 and < 150 && pixels[8] > 245);
    }

    [Fact]
    public void EncapsulatedFramesJoinTheirFragments()
    {
        // Wraps bytes as an encapsulated item: the item tag (FFFE,E000) in little-endian order, a
        // 4-byte length, then the value.
        static byte[] Item(params byte[] valor) => [0xFE, 0xFF, 0x00, 0xE0, .. BitConverter.GetBytes(valor.Length), .. valor];

        // The first item is the offset table; when it is left empty with a single frame, every
        // fragment after it belongs to that frame.
        var unico = DicomPixelData.SplitFrames([.. Item(), .. Item(1, 2), .. Item(3, 4)], 1, out _);
        // The offset table counts the 8-byte header of every item: the second frame starts at 20.
        var comTabela = DicomPixelData.SplitFrames([.. Item([.. BitConverter.GetBytes(0u), .. BitConverter.GetBytes(20u)]),
            .. Item(1, 2), .. Item(3, 4), .. Item(5, 6), .. Item(7, 8)], 2, out _);
        // With an empty table and two frames, a new frame starts at each fragment beginning with
        // FF D8, the JPEG start-of-image marker, and collects the fragments that follow.
        var semTabela = DicomPixelData.SplitFrames([.. Item(), .. Item(0xFF, 0xD8, 1), .. Item(2), .. Item(0xFF, 0xD8, 3), .. Item(4)], 2, out _);

        Assert.Equal([1, 2, 3, 4], Assert.Single(unico));
        Assert.Equal([[1, 2, 3, 4], [5, 6, 7, 8]], comTabela);
        Assert.Equal([[0xFF, 0xD8, 1, 2], [0xFF, 0xD8, 3, 4]], semTabela);
    }

    /// <summary>
    /// A bare TCP listener plays the SMTP server and accepts a single connection, which the second
    /// send needs. The blank recipient must therefore be refused with a message before any
    /// connection is made. The real send must name the recipient in RCPT TO and carry the
    /// attachment by name, with its bytes in Base64.
    /// </summary>
    [Fact]
    public async Task EmailReachesTheSmtpServerWithItsAttachmentAndABlankRecipientIsRefused()
    {
        using var root = new CoreTestRoot();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Started before the sends and awaited after them, so the fake server converses while
        // EnviarAsync runs.
        var recebido = ReceiveOneMailAsync(listener);
        // Port 0 let the system pick a free port, which the settings read back from the listener;
        // SSL is off because the fake server speaks plain text.
        var configuracao = new EmailSettingsUiModel { Servidor = "127.0.0.1", Porta = ((IPEndPoint)listener.LocalEndpoint).Port, UsarSsl = false, RemetenteEmail = "clinica@example.test" };
        var anexo = Path.Combine(Directory.CreateDirectory(root.Paths.RootDirectory).FullName, "laudo.pdf");
        File.WriteAllText(anexo, "%PDF-laudo");
        var email = new EmailUiService(root.Paths);

        var vazio = await email.EnviarAsync(configuracao, "  ", "Laudo", "Segue o laudo.", []);
        var enviado = await email.EnviarAsync(configuracao, "ana@example.test", "Laudo", "Segue o laudo.", [new EmailAnexoUiModel { Caminho = anexo, Nome = "laudo.pdf" }]);
        var conversa = await recebido;
        listener.Stop();

        Assert.Equal((false, "Informe o e-mail do destinatario."), (vazio.Ok, vazio.Mensagem));
        Assert.True(enviado.Ok, enviado.Mensagem);
        Assert.Contains("RCPT TO:<ana@example.test>", conversa);
        Assert.Contains("name=laudo.pdf", conversa);
        Assert.Contains(Convert.ToBase64String("%PDF-laudo"u8.ToArray()), conversa);
    }

    /// <summary>
    /// Plays a minimal SMTP server for one client. It greets with 220 and answers 250 to each
    /// command. For DATA it replies 354, copies the message lines up to the lone "." terminator,
    /// then answers 250. It stops at QUIT or when the client closes, answers 221 and returns every
    /// line it read, body included.
    /// </summary>
    private static async Task<string> ReceiveOneMailAsync(TcpListener listener)
    {
        using var client = await listener.AcceptTcpClientAsync();
        using var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
        // SMTP lines end in CRLF, and AutoFlush sends each reply at once so the client is never
        // left waiting on a buffered response.
        using var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
        var conversa = new StringBuilder();
        await writer.WriteLineAsync("220 teste");
        for (var linha = await reader.ReadLineAsync(); linha is not null && !linha.StartsWith("QUIT", StringComparison.Ordinal); linha = await reader.ReadLineAsync())
        {
            conversa.AppendLine(linha);
            if (linha.StartsWith("DATA", StringComparison.Ordinal))
            {
                await writer.WriteLineAsync("354 termine com .");
                while ((linha = await reader.ReadLineAsync()) is not null and not ".") conversa.AppendLine(linha);
            }

            await writer.WriteLineAsync("250 ok");
        }

        await writer.WriteLineAsync("221 fim");
        return conversa.ToString();
    }

    /// <summary>
    /// A PFX exported with one password is imported with another. The import must throw a message
    /// about the password and leave the certificate folder missing or empty.
    /// </summary>
    [Fact]
    public async Task CertificateWithAWrongPasswordIsRefusedAndNotCopied()
    {
        using var root = new CoreTestRoot();
        using var rsa = RSA.Create(2048);
        using var certificado = CertificadoDraAna(rsa);
        var pfx = Path.Combine(Directory.CreateDirectory(root.Paths.RootDirectory).FullName, "ana.pfx");
        File.WriteAllBytes(pfx, certificado.Export(X509ContentType.Pfx, "certa"));
        var certificados = new CertificadosUiService(root.Paths);

        var erro = await Assert.ThrowsAsync<InvalidOperationException>(() => certificados.ImportarArquivoAsync(pfx, "errada", "Ana", "1", "CRM"));

        Assert.StartsWith("Nao consegui abrir o certificado. Confira a senha", erro.Message);
        Assert.False(Directory.Exists(certificados.Pasta) && Directory.EnumerateFileSystemEntries(certificados.Pasta).Any());
    }

    /// <summary>
    /// Writes the certificate metadata file by hand, with one entry registered under the type
    /// "CRO". Searching that number with type "CRM" must find nothing, while searching without a
    /// type must return it. A trailing comma then makes the file invalid JSON. Registering a
    /// certificate must set the unreadable file aside with a ".ilegivel" suffix and keep its old
    /// contents.
    /// </summary>
    [Fact]
    public async Task CertificateSearchKeepsTheCouncilTypeAndAnUnreadableListOutlivesARegistration()
    {
        using var root = new CoreTestRoot();
        var certificados = new CertificadosUiService(root.Paths);
        var metadados = Path.Combine(Directory.CreateDirectory(root.Paths.RootDirectory).FullName, "certificados.json");
        File.WriteAllText(metadados, """{ "Certificados": [ { "Thumbprint": "AB12", "Registro": "12345", "RegistroTipo": "CRO" } ] }""");

        Assert.Null(await certificados.ProcurarPorRegistroAsync("12345", "CRM"));
        Assert.Equal("CRO", (await certificados.ProcurarPorRegistroAsync("12345"))!.RegistroTipo);

        File.AppendAllText(metadados, ",");
        using var rsa = RSA.Create(2048);
        using var certificado = CertificadoDraAna(rsa);
        // Only the thumbprint is passed to the registration, so the certificate is placed in the
        // current user's personal store for the call and removed again in finally.
        using var loja = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        loja.Open(OpenFlags.ReadWrite);
        loja.Add(certificado);
        try
        {
            await certificados.RegistrarDoWindowsAsync(new CertificadoDisponivelUiModel { Thumbprint = certificado.Thumbprint }, "Ana", "1", "CRM");
        }
        finally
        {
            loja.Remove(certificado);
        }

        Assert.Contains("\"AB12\"", File.ReadAllText(metadados + ".ilegivel"));
    }

    /// <summary>
    /// Exports a full template and a short phrase (Tipo "F") from one data root, into a folder that
    /// does not exist yet. It then imports the JSON file into a second, separately initialized
    /// root. Both counts must be 2, and the imported entries keep their fields, with EhFrase true
    /// only for the phrase.
    /// </summary>
    [Fact]
    public async Task TemplateLibraryExportedAsJsonIsImportedIntoAFreshDataFolder()
    {
        using var origem = new CoreTestRoot();
        using var destino = new CoreTestRoot();
        await origem.Repository.InitializeAsync();
        await destino.Repository.InitializeAsync();
        var laudos = new LaudoService(origem.Repository, origem.Paths);
        await laudos.SalvarModeloAsync(new LaudoModelo { Nome = "Colono normal", TipoExame = "Colonoscopia", Achados = "Mucosa colônica normal.", Conclusao = "Exame normal." });
        await laudos.SalvarModeloAsync(new LaudoModelo { Nome = "hp", Tipo = "F", Secao = "recomendacoes", Conteudo = "Pesquisar H. pylori." });
        var arquivo = Path.Combine(origem.Paths.RootDirectory, "exportado", "biblioteca.json");
        var novos = new LaudoService(destino.Repository, destino.Paths);

        var exportados = await laudos.ExportarBibliotecaAsync(arquivo);
        var (importados, _) = await novos.ImportarBibliotecaDeArquivoAsync(arquivo);
        var biblioteca = await novos.ListarBibliotecaCompletaAsync();

        Assert.Equal((2, 2), (exportados, importados));
        Assert.Contains(biblioteca, m => m is { Nome: "Colono normal", TipoExame: "Colonoscopia", Achados: "Mucosa colônica normal.", Conclusao: "Exame normal.", EhFrase: false });
        Assert.Contains(biblioteca, m => m is { Nome: "hp", Secao: "recomendacoes", Conteudo: "Pesquisar H. pylori.", EhFrase: true });
    }

    /// <summary>
    /// Registers a certificate under number 123, which the page's Registro is set to, then starts
    /// signing. Each CanExecuteChanged on the PDF export command records whether export is allowed.
    /// The first true being the last entry means export stayed disabled through signing and
    /// returned only when it ended.
    /// </summary>
    [Fact]
    public async Task ReportCommandsStayOffUntilSigningEnds()
    {
        using var root = new CoreTestRoot();
        var id = await root.ProcedureAsync();
        var laudos = new LaudoService(root.Repository, root.Paths);
        var certificados = new CertificadosUiService(root.Paths);
        using var rsa = RSA.Create(2048);
        using var certificado = CertificadoDraAna(rsa);
        using var loja = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        loja.Open(OpenFlags.ReadWrite);
        loja.Add(certificado);
        var dialogos = new RecordingDialogs();
        var exportar = new List<bool>();
        try
        {
            await certificados.RegistrarDoWindowsAsync(new CertificadoDisponivelUiModel { Thumbprint = certificado.Thumbprint }, "Ana", "123", "CRM");
            var pagina = new ReportViewModel(laudos, Procedures(root, laudos), new PersistentSettingsUiService(root.Paths, root.Repository, Task.CompletedTask), dialogos, certificadosService: certificados);
            Assert.True(await pagina.CarregarProcedimentoAsync(id));
            (pagina.Registro, pagina.Achados) = ("123", "Mucosa normal.");
            pagina.ExportarPdfCommand.CanExecuteChanged += (_, _) => exportar.Add(pagina.ExportarPdfCommand.CanExecute(null));

            pagina.AssinarPdfCommand.Execute(null);
            // Polls up to ten seconds, in 100 ms steps, for the dialog that reports the signing
            // result.
            for (var espera = 0; espera < 100 && dialogos.Shown.Count == 0; espera++) await Task.Delay(100);
        }
        finally
        {
            loja.Remove(certificado);
        }

        Assert.StartsWith("Laudo assinado digitalmente.", Assert.Single(dialogos.Shown));
        Assert.Equal(exportar.Count - 1, exportar.IndexOf(true));
    }

    /// <summary>
    /// Toggles an image's inclusion flag away and back, saving a draft after each change, then
    /// reopens the page. The stored flag must equal the final value, not the intermediate one.
    /// </summary>
    [Fact]
    public async Task ImageChangedAndChangedBackIsStoredAsItEnds()
    {
        using var root = new CoreTestRoot();
        var id = await root.ProcedureAsync();
        var laudos = new LaudoService(root.Repository, root.Paths);
        var procedimentos = await root.DesktopProceduresAsync();
        await CoreTestRoot.PhotoAsync(procedimentos, id, "foto.jpg");
        var configuracoes = new PersistentSettingsUiService(root.Paths, root.Repository, Task.CompletedTask);
        var pagina = new ReportViewModel(laudos, procedimentos, configuracoes, new RecordingDialogs());
        Assert.True(await pagina.CarregarProcedimentoAsync(id));
        var imagem = Assert.Single(pagina.Imagens);
        var incluida = imagem.Incluir;
        pagina.Achados = "Mucosa normal.";

        foreach (var incluir in new[] { !incluida, incluida })
        {
            imagem.Incluir = incluir;
            pagina.SalvarRascunhoCommand.Execute(null);
            // Waits for the save to finish, since the command is expected to stay disabled while a
            // save runs; the next toggle then cannot race the previous save.
            for (var espera = 0; espera < 100 && !pagina.SalvarRascunhoCommand.CanExecute(null); espera++) await Task.Delay(100);
        }
        var reaberta = new ReportViewModel(laudos, procedimentos, configuracoes, new RecordingDialogs());
        Assert.True(await reaberta.CarregarProcedimentoAsync(id));

        Assert.Equal(incluida, Assert.Single(reaberta.Imagens).Incluir);
    }

    /// <summary>
    /// Exporting an empty report must only show the warning. Applying a template fills {{paciente}}
    /// with the seeded patient's name, and expanding the appended "/forrest" replaces the alias
    /// with the library text. The second export is awaited through StatusMensagem, and the single
    /// dialog left shows that a successful export adds none.
    /// </summary>
    [Fact]
    public async Task ReportPageRefusesAnEmptyExportThenAppliesATemplateExpandsAnAliasAndExports()
    {
        using var root = new CoreTestRoot();
        var id = await root.ProcedureAsync();
        var laudos = new LaudoService(root.Repository, root.Paths);
        await laudos.SalvarModeloAsync(new LaudoModelo { Nome = "Meu modelo", Achados = "Exame de {{paciente}}: mucosa normal.", Conclusao = "Normal." });
        var dialogos = new RecordingDialogs();
        var pagina = new ReportViewModel(laudos, Procedures(root, laudos), new PersistentSettingsUiService(root.Paths, root.Repository, Task.CompletedTask), dialogos);
        Assert.True(await pagina.CarregarProcedimentoAsync(id));

        pagina.ExportarPdfCommand.Execute(null);
        Assert.Equal(["Escreva o laudo antes de gerar o documento."], dialogos.Shown);
        pagina.ModeloSelecionado = pagina.Modelos.Single(m => m.Nome == "Meu modelo");
        pagina.AplicarModeloCommand.Execute(null);
        Assert.Equal(("Exame de Maria: mucosa normal.", "Normal."), (pagina.Achados, pagina.Conclusao));
        pagina.Achados += " /forrest";
        pagina.ExpandirAtalhoCommand.Execute(null);
        Assert.StartsWith("Exame de Maria: mucosa normal.", pagina.Achados);
        Assert.Contains("Forrest III", pagina.Achados);
        Assert.DoesNotContain("/forrest", pagina.Achados);

        pagina.ExportarPdfCommand.Execute(null);
        for (var espera = 0; espera < 100 && !pagina.StatusMensagem.StartsWith("Documento gerado", StringComparison.Ordinal); espera++) await Task.Delay(100);
        Assert.StartsWith("Documento gerado", pagina.StatusMensagem);
        Assert.Single(dialogos.Shown);
    }
}
