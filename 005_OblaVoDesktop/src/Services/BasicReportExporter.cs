/*
 * Builds a report for one procedure as a Word or PDF file in the report directory and returns the
 * file path. Both writers take their text from BuildReportLines, which gives identification lines
 * plus template rows with placeholders filled in, and from BuildLaudoBlocos, which gives the
 * report sections, tracking, prescription, equipment, signature and status lines. They then add
 * the images marked for the report, ordered by PrintOrder and then Id. The PDF path uses the
 * nested SimplePdfDocument, which collects numbered PDF objects in memory. It draws text pages
 * with a header band, a one-time identification card and a footer, then image grid pages, and
 * SaveAsync writes the objects, the cross-reference table and the trailer. Every image is
 * re-encoded to JPEG through WPF in LoadJpeg, and images that fail to load are skipped rather than
 * failing the export.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OblaVo.Desktop.Models;
using OblaVo.Core.Storage;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Has no static fields; every call creates its own SimpleDocxWriter or SimplePdfDocument, so
/// nothing carries over between exports.
/// </summary>
internal static class BasicReportExporter
{
    /// <summary>
    /// Ensures the report directory exists, derives a file name from the procedure id and patient
    /// name, and hands off to the DOCX or PDF writer. It returns the path that was written. The
    /// optional laudo and list arguments may be null, and each one simply adds no block when
    /// absent. For PDF, an existing file at the same path is replaced because SaveAsync opens it
    /// with FileMode.Create.
    /// </summary>
    public static async Task<string> ExportAsync(
        ProcedureDetailsUiModel procedure,
        DesktopSettingsUiModel settings,
        OblaVoPaths paths,
        ReportExportFormat format,
        CancellationToken cancellationToken,
        LaudoRegistro? laudo = null,
        IReadOnlyList<LaudoRastreio>? rastreios = null,
        bool reservarAssinatura = false,
        IReadOnlyList<PrescricaoUiModel>? prescricoes = null,
        EquipamentoUiModel? equipamento = null,
        IReadOnlyList<EquipamentoLimpezaUiModel>? limpezas = null)
    {
        // Only these three are required; every other input is optional and is checked for null
        // further down.
        ArgumentNullException.ThrowIfNull(procedure);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(paths);

        // Does nothing if the directory already exists, so repeated exports are fine.
        Directory.CreateDirectory(paths.ReportDirectory);

        // Strips characters that are invalid in file names and caps the name at 60 characters; a
        // blank result falls back to "Procedimento".
        var safeName = SafeFileName(procedure.PatientName);
        // Any format other than Word produces a PDF.
        var extension = format == ReportExportFormat.Word ? ".docx" : ".pdf";
        // D6 pads the id to six digits, e.g. id 42 gives "OblaVo-000042-Name.pdf"; the same
        // patient and procedure always map to the same path.
        var outputPath = Path.Combine(paths.ReportDirectory, $"OblaVo-{procedure.Id:D6}-{safeName}{extension}");

        // reservarAssinatura reaches only the PDF writer; the Word output has no signature field.
        if (format == ReportExportFormat.Word)
        {
            await WriteDocxAsync(outputPath, procedure, settings, cancellationToken, laudo, rastreios, prescricoes, equipamento, limpezas).ConfigureAwait(false);
        }
        else
        {
            await WritePdfAsync(outputPath, procedure, settings, cancellationToken, laudo, rastreios, reservarAssinatura, prescricoes, equipamento, limpezas).ConfigureAwait(false);
        }

        return outputPath;
    }

    /// <summary>
    /// Writes content in this order: header image, title, identification and template lines, report
    /// blocks, one page per included image, then the footer image. Cancellation is checked before
    /// each image and passed on to the save.
    /// </summary>
    private static async Task WriteDocxAsync(string outputPath, ProcedureDetailsUiModel procedure, DesktopSettingsUiModel settings, CancellationToken cancellationToken, LaudoRegistro? laudo, IReadOnlyList<LaudoRastreio>? rastreios, IReadOnlyList<PrescricaoUiModel>? prescricoes, EquipamentoUiModel? equipamento, IReadOnlyList<EquipamentoLimpezaUiModel>? limpezas)
    {
        var documento = new SimpleDocxWriter();
        // A blank, missing or unreadable header image is skipped silently, and the document starts
        // at the title.
        AppendDocxImage(documento, settings.HeaderImagePath);
        documento.AdicionarTitulo(TituloDoDocumento(settings));
        // Calls BuildReportLines directly rather than BuildPreviewLines because the title was
        // already added on its own just above.
        foreach (var line in BuildReportLines(procedure, settings, incluirIdentificacao: true))
        {
            documento.AdicionarParagrafo(line);
        }

        foreach (var linha in BuildLaudoBlocos(laudo, rastreios, settings, prescricoes, equipamento, limpezas))
        {
            // Passes Numero through so numbered list items keep their numbers in Word.
            documento.AdicionarParagrafoFormatado(linha, linha.Numero);
        }

        // Keeps images flagged for the report that exist on disk; a null PrintOrder sorts last
        // through int.MaxValue, and Id breaks ties. WritePdfAsync uses the same filter and order.
        foreach (var image in procedure.Images
                     .Where(item => item.IncludeInReport && item.Exists)
                     .OrderBy(item => item.PrintOrder ?? int.MaxValue)
                     .ThenBy(item => item.Id))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each image starts on a new page, with its caption.
            AppendDocxImage(documento, image.FilePath, image.Caption, quebrarPaginaAntes: true);
        }

        AppendDocxImage(documento, settings.FooterImagePath);
        await documento.SalvarAsync(outputPath, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Adds one image to the Word document. It returns without doing anything for a blank or
    /// missing path, and swallows any exception from loading or adding, so one bad image never
    /// aborts the export.
    /// </summary>
    private static void AppendDocxImage(
        SimpleDocxWriter documento,
        string? imagePath,
        string caption = "",
        bool quebrarPaginaAntes = false)
    {
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
        {
            return;
        }

        try
        {
            var jpeg = LoadJpeg(imagePath);
            documento.AdicionarImagem(jpeg.Bytes, jpeg.Width, jpeg.Height, caption, quebrarPaginaAntes);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Resolves the style and specialty and builds the document with its title, footer text and
    /// identification card. It loads the header and footer images, wraps and paginates the text
    /// lines, emits image grid pages, and saves. The order matters: CartaoIdentificacao must be set
    /// before LinhasDoCartao is read for pagination, and all pages must exist before SaveAsync.
    /// </summary>
    private static async Task WritePdfAsync(string outputPath, ProcedureDetailsUiModel procedure, DesktopSettingsUiModel settings, CancellationToken cancellationToken, LaudoRegistro? laudo, IReadOnlyList<LaudoRastreio>? rastreios, bool reservarAssinatura, IReadOnlyList<PrescricaoUiModel>? prescricoes, EquipamentoUiModel? equipamento, IReadOnlyList<EquipamentoLimpezaUiModel>? limpezas)
    {
        // Images per sheet are picked from the setting, then the specialty, then the style, and
        // only 1, 2, 4, 6 or 8 is accepted. For example, a setting of 3 is rejected, so a
        // specialty value of 4 gives 4; with no specialty or an invalid one, the style's
        // ImagensPorPagina is used.
        var estilo = LaudoEstilos.Obter(settings.ReportStyle);
        var especialidade = LaudoEspecialidades.Obter(settings.ReportEspecialidade);
        // A configuracao de imagens por folha vale sobre o padrao da especialidade,
        // que por sua vez vale sobre o estilo.
        var imagensPorFolha = settings.ReportImagesPerPage is 1 or 2 or 4 or 6 or 8
            ? settings.ReportImagesPerPage
            : (especialidade?.ImagensPorFolha is 1 or 2 or 4 or 6 or 8 ? especialidade!.ImagensPorFolha : estilo.ImagensPorPagina);
        // The constructor checks the images-per-sheet value again against the same allowed set.
        var document = new SimplePdfDocument(estilo, imagensPorFolha)
        {
            ReservarAssinatura = reservarAssinatura,
            TituloDocumento = TituloDoDocumento(settings),
            TextoRodape = MontarTextoRodape(procedure, settings),
            PrefixoDaFigura = especialidade?.PrefixoDeFigura,
            CartaoIdentificacao = BuildIdentificacaoCampos(procedure, settings),
        };

        // A header image that fails to load leaves ImagemCabecalho null, and pages are then drawn
        // without a logo.
        if (!string.IsNullOrWhiteSpace(settings.HeaderImagePath) && File.Exists(settings.HeaderImagePath))
        {
            try
            {
                document.ImagemCabecalho = LoadJpeg(settings.HeaderImagePath);
            }
            catch
            {
            }
        }

        // The footer image follows the same rule: on failure the footer shows only text and the
        // page number.
        if (!string.IsNullOrWhiteSpace(settings.FooterImagePath) && File.Exists(settings.FooterImagePath))
        {
            try
            {
                document.ImagemRodape = LoadJpeg(settings.FooterImagePath);
            }
            catch
            {
            }
        }

        // incluirIdentificacao is false because the PDF shows identification in the drawn card;
        // only an Observations line, if it is filled, and the template rows stay in the text.
        var linhas = BuildDocumentoLinhas(procedure, settings, laudo, rastreios, prescricoes, equipamento, limpezas, especialidade, incluirIdentificacao: false);
        // O título já vai na faixa do cabeçalho; não se repete como primeira linha do texto.
        if (linhas.Count > 0 && string.Equals(TextoDaPrimeiraLinha(linhas[0]), TituloDoDocumento(settings), StringComparison.OrdinalIgnoreCase))
        {
            linhas = linhas.Skip(1).ToList();
        }

        // Wraps lines before counting them, so each entry counts as exactly one 15 pt baseline
        // during pagination.
        var linhasQuebradas = SimplePdfDocument.QuebrarLinhas(linhas, estilo.TamanhoFonte).ToList();
        // The first page loses the lines taken by the card but keeps at least 8. For example, with
        // LinhasPorPagina 48 and 19 card fields, LinhasDoCartao is 14, so the first page gets 34
        // lines.
        var linhasDaPrimeiraPagina = Math.Max(8, estilo.LinhasPorPagina - document.LinhasDoCartao);
        var linhasPorPagina = estilo.LinhasPorPagina;
        var totalDeLinhas = linhasQuebradas.Count;
        var paginas = 1;
        // Finds the smallest page count whose capacity covers all lines. With 60 lines, 34 on the
        // first page and 48 after it: 34 < 60 gives 2 pages, and 34 + 48 = 82 stops the loop.
        while (linhasDaPrimeiraPagina + (paginas - 1) * linhasPorPagina < totalDeLinhas)
        {
            paginas++;
        }

        // Distribui as linhas por igual entre as páginas necessárias.
        var linhasEquilibradas = (int)Math.Ceiling((double)totalDeLinhas / paginas);
        // With 60 lines over 2 pages, the balanced share is 30, so both pages get 30 lines instead
        // of 34 and 26. With zero lines the loop never runs and no text page is added.
        var inicio = 0;
        var primeiraPagina = true;
        while (inicio < totalDeLinhas)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var limite = primeiraPagina ? linhasDaPrimeiraPagina : linhasPorPagina;
            // Math.Max keeps at least one line per page when the balanced share is 0, and the page
            // limit caps the share on the first page.
            var quantidade = Math.Min(Math.Max(linhasEquilibradas, 1), limite);
            quantidade = Math.Min(quantidade, totalDeLinhas - inicio);
            // AddRichTextPage draws the identification card only on its first call, which is the
            // first page here.
            document.AddRichTextPage(linhasQuebradas.GetRange(inicio, quantidade), estilo.TamanhoFonte);
            inicio += quantidade;
            primeiraPagina = false;
        }

        var imagens = procedure.Images
            .Where(item => item.IncludeInReport && item.Exists)
            .OrderBy(item => item.PrintOrder ?? int.MaxValue)
            .ThenBy(item => item.Id)
            .ToList();

        // Uma única imagem danificada não deve derrubar a exportação inteira.
        var imagensCarregadas = new List<(JpegImage, string)>();
        // Figure numbers count only images that loaded, so a skipped file leaves no gap in the
        // numbering.
        var figura = 1;
        foreach (var image in imagens)
        {
            cancellationToken.ThrowIfCancellationRequested();
            JpegImage jpeg;
            try
            {
                // A file that cannot be decoded is dropped and the next image fills its slot in
                // the grid.
                jpeg = LoadJpeg(image.FilePath);
            }
            catch
            {
                continue;
            }

            imagensCarregadas.Add((jpeg, image.Caption ?? string.Empty));
            // A full batch becomes one grid page, and figura moves ahead by the batch size, so the
            // next page continues the numbering.
            if (imagensCarregadas.Count == imagensPorFolha)
            {
                document.AddImageGridPage(imagensCarregadas, figura);
                figura += imagensCarregadas.Count;
                // AddImageGridPage has already copied each image into its own stream object, so
                // clearing and reusing the batch list does not change the page.
                imagensCarregadas.Clear();
            }
        }

        // The last, partial batch gets its own page, with fewer images laid out by the same grid
        // logic.
        if (imagensCarregadas.Count > 0)
        {
            document.AddImageGridPage(imagensCarregadas, figura);
        }

        // SaveAsync adds a fallback page if neither text nor image pages were produced.
        await document.SaveAsync(outputPath, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Tipo do registro profissional a ser exibido no laudo (CRM, CRP ou CRO).
    /// Padrão CRM quando o profissional não define outro — o texto configurado vale como o está.
    /// </summary>
    internal static string TipoDeRegistro(DesktopSettingsUiModel settings)
    {
        // The same value is used as the registry label in the footer text, the identification
        // card, the signature line and the template identification line.
        return string.IsNullOrWhiteSpace(settings.ProfessionalRegistryType)
            ? "CRM"
            : settings.ProfessionalRegistryType.Trim();
    }

    /// <summary>Título do documento, que vai tanto no cabeçalho da página quanto na folha de impressão.</summary>
    internal static string TituloDoDocumento(DesktopSettingsUiModel settings)
    {
        // WritePdfAsync compares this trimmed value, ignoring case, with the first text line to
        // avoid printing the title twice.
        return string.IsNullOrWhiteSpace(settings.ReportTitle)
            ? "OBLAVO - DOCUMENTO DO PROCEDIMENTO"
            : settings.ReportTitle.Trim();
    }

    /// <summary>
    /// Texto do rodapé do laudo: profissional, registro e código.
    /// </summary>
    internal static string MontarTextoRodape(ProcedureDetailsUiModel procedure, DesktopSettingsUiModel settings)
    {
        // Joins the non-empty parts with a middle dot. An attendance code takes precedence over
        // the report code. For example, name N, registry 123 and only a report code R9 give "N  ·
        // CRM 123  ·  Registro R9". When every part is blank the result is empty, and
        // RodapeDaPagina then draws no footer text.
        var partes = new List<string>();
        if (!string.IsNullOrWhiteSpace(settings.ProfessionalName))
        {
            partes.Add(settings.ProfessionalName.Trim());
        }

        if (!string.IsNullOrWhiteSpace(procedure.Crm))
        {
            partes.Add($"{TipoDeRegistro(settings)} {procedure.Crm.Trim()}");
        }

        if (!string.IsNullOrWhiteSpace(procedure.AttendanceCode))
        {
            partes.Add($"Atendimento {procedure.AttendanceCode.Trim()}");
        }
        else if (!string.IsNullOrWhiteSpace(procedure.ReportCode))
        {
            partes.Add($"Registro {procedure.ReportCode.Trim()}");
        }

        return string.Join("  ·  ", partes);
    }

    /// <summary>
    /// Linhas do documento (PDF e DOCX), já no layout final: identificação do paciente seguida
    /// do laudo formatado, com títulos de seção numerados.
    /// </summary>
    internal static IReadOnlyList<LaudoLinha> BuildDocumentoLinhas(ProcedureDetailsUiModel procedure, DesktopSettingsUiModel settings, LaudoRegistro? laudo = null, IReadOnlyList<LaudoRastreio>? rastreios = null, IReadOnlyList<PrescricaoUiModel>? prescricoes = null, EquipamentoUiModel? equipamento = null, IReadOnlyList<EquipamentoLimpezaUiModel>? limpezas = null, LaudoEspecialidade? especialidade = null, bool incluirIdentificacao = true)
    {
        // Identification lines are wrapped as plain, non-bold runs, so even the title is an
        // ordinary line here; bold headings come only from LinhaTitulo in the report blocks.
        var linhas = BuildPreviewLines(procedure, settings, incluirIdentificacao).Select(LinhaSimples).ToList();
        linhas.AddRange(BuildLaudoBlocos(laudo, rastreios, settings, prescricoes, equipamento, limpezas, especialidade));
        return linhas;
    }

    /// <summary>
    /// Linhas de identificação do documento (mesmas do PDF, antes do laudo). Exposto sem RTF para
    /// o preview consumir os dados sem depender do formato de exportação.
    /// </summary>
    internal static IReadOnlyList<string> BuildPreviewLines(ProcedureDetailsUiModel procedure, DesktopSettingsUiModel settings, bool incluirIdentificacao = true)
    {
        // The title is always the first entry, which WritePdfAsync relies on when it removes the
        // duplicate title.
        var linhas = new List<string> { TituloDoDocumento(settings) };
        linhas.AddRange(BuildReportLines(procedure, settings, incluirIdentificacao));
        return linhas;
    }

    /// <summary>
    /// Builds the report body as styled lines. Each block starts with a blank line and a bold title
    /// and is skipped when its source is empty. Without a laudo it returns an empty list, so
    /// tracking, prescriptions and equipment are left out as well. The status line is always the
    /// last line whenever a laudo is given.
    /// </summary>
    private static IReadOnlyList<LaudoLinha> BuildLaudoBlocos(LaudoRegistro? laudo, IReadOnlyList<LaudoRastreio>? rastreios, DesktopSettingsUiModel settings, IReadOnlyList<PrescricaoUiModel>? prescricoes, EquipamentoUiModel? equipamento, IReadOnlyList<EquipamentoLimpezaUiModel>? limpezas, LaudoEspecialidade? especialidade = null)
    {
        var linhas = new List<LaudoLinha>();
        if (laudo is null)
        {
            return linhas;
        }

        // The report sections appear only when the laudo is not empty; the other blocks below do
        // not depend on this check.
        if (!laudo.Vazio())
        {
            linhas.Add(LinhaSimples(string.Empty));
            // The title is converted to upper case, so in the PDF it qualifies as a section
            // heading as long as it has at most 46 characters and does not end with a period.
            linhas.Add(LinhaTitulo("LAUDO" + (string.IsNullOrWhiteSpace(laudo.Titulo) ? string.Empty : " - " + laudo.Titulo.Trim().ToUpperInvariant())));
            // LaudoRegistro.Secoes sets the order of the sections, and sections with blank text
            // are left out completely, including their title.
            foreach (var secao in LaudoRegistro.Secoes)
            {
                var texto = laudo.TextoDaSecao(secao.Campo);
                if (!string.IsNullOrWhiteSpace(texto))
                {
                    linhas.Add(LinhaSimples(string.Empty));
                    // The label can come from the specialty; if it is not all upper case, the PDF
                    // draws it as a bold ordinary line rather than as a section heading.
                    linhas.Add(LinhaTitulo(LaudoEspecialidades.RotuloDaSecao(especialidade, secao.Campo, secao.RotuloPdf)));
                    linhas.AddRange(LaudoTextoRico.Analisar(texto));
                }
            }
        }

        // The pattern matches only a non-null list with at least one item.
        if (rastreios is { Count: > 0 })
        {
            linhas.Add(LinhaSimples(string.Empty));
            linhas.Add(LinhaTitulo("MATERIAL COLETADO / RASTREIO"));
            foreach (var rastreio in rastreios)
            {
                // Adds ": result" only when a result is present; otherwise only the summary
                // appears.
                linhas.Add(LinhaSimples(rastreio.Resumo + (string.IsNullOrWhiteSpace(rastreio.Resultado) ? string.Empty : ": " + rastreio.Resultado.Trim())));
            }
        }

        if (prescricoes is { Count: > 0 })
        {
            linhas.Add(LinhaSimples(string.Empty));
            linhas.Add(LinhaTitulo("RECEITA / PRESCRICAO"));
            foreach (var prescricao in prescricoes)
            {
                linhas.Add(LinhaSimples(prescricao.Resumo));
                if (!string.IsNullOrWhiteSpace(prescricao.Orientacao))
                {
                    // The guidance note is indented two spaces under its prescription.
                    linhas.Add(LinhaSimples("  Orientacao: " + prescricao.Orientacao.Trim()));
                }
            }
        }

        if (equipamento is not null)
        {
            linhas.Add(LinhaSimples(string.Empty));
            linhas.Add(LinhaTitulo("EQUIPAMENTO E LIMPEZA"));
            linhas.Add(LinhaSimples($"Equipamento: {equipamento.Identificacao}"));
            linhas.Add(LinhaSimples(equipamento.SituacaoLimpeza));
            if (limpezas is { Count: > 0 })
            {
                // Lists at most four cleaning entries, in the order the caller supplies them.
                foreach (var limpeza in limpezas.Take(4))
                {
                    linhas.Add(LinhaSimples("  " + limpeza.Resumo));
                }
            }
        }

        // The signature block appears when either the name or the registry is set; the underscore
        // line leaves room for a handwritten signature above the name.
        if (!string.IsNullOrWhiteSpace(laudo.ProfissionalNome) || !string.IsNullOrWhiteSpace(laudo.ProfissionalCRM))
        {
            linhas.Add(LinhaSimples(string.Empty));
            linhas.Add(LinhaSimples("_______________________________________"));
            linhas.Add(LinhaSimples((laudo.ProfissionalNome ?? string.Empty).Trim()));
            linhas.Add(LinhaSimples($"{TipoDeRegistro(settings)}: {(laudo.ProfissionalCRM ?? string.Empty).Trim()}"));
        }

        linhas.Add(LinhaSimples(string.Empty));
        // The completion time is stored in UTC and shown in local time as dd/MM/yyyy HH:mm; it
        // appears only when FinalizadoUtc has a value.
        linhas.Add(LinhaSimples($"Situação do laudo: {laudo.StatusRotulo}" + (laudo.FinalizadoUtc.HasValue ? $" em {laudo.FinalizadoUtc.Value.ToLocalTime():dd/MM/yyyy HH:mm}" : string.Empty)));
        return linhas;
    }

    /// <summary>
    /// A Normal line with one unstyled run and no colour; a null text becomes an empty run.
    /// </summary>
    private static LaudoLinha LinhaSimples(string texto)
        => new(LaudoLinhaTipo.Normal, new[] { new LaudoRun(texto ?? string.Empty, false, false, false, null) });

    /// <summary>
    /// Concatenates the text of all runs and trims it, so a title split across runs still matches.
    /// </summary>
    private static string TextoDaPrimeiraLinha(LaudoLinha linha)
        => string.Concat(linha.Runs.Select(run => run.Texto ?? string.Empty)).Trim();

    /// <summary>
    /// Only the bold flag is set and the type stays Normal; whether it is drawn as a heading is
    /// decided later by EhTituloDeSecao.
    /// </summary>
    private static LaudoLinha LinhaTitulo(string texto)
        => new(LaudoLinhaTipo.Normal, new[] { new LaudoRun(texto ?? string.Empty, true, false, false, null) });

    /// <summary>
    /// Campos do cabeçalho-cartão do PDF: só os preenchidos, em rótulo/valor. Rótulo e valor são
    /// texto separado de propósito — encurtar só o valor evita cortar o rótulo num campo estreito.
    /// </summary>
    internal static IReadOnlyList<(string Rotulo, string Valor)> BuildIdentificacaoCampos(ProcedureDetailsUiModel procedure, DesktopSettingsUiModel settings)
    {
        // The local Add trims each value and skips blank ones, so the card shows only filled
        // fields. The order of the calls below sets the grid order, left to right and then top to
        // bottom, in three columns.
        var campos = new List<(string Rotulo, string Valor)>();
        void Add(string rotulo, string? valor)
        {
            var valorLimpo = (valor ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(valorLimpo))
            {
                campos.Add((rotulo, valorLimpo));
            }
        }

        Add("Paciente", procedure.PatientName);
        Add("Nascimento", procedure.BirthDate?.ToString("dd/MM/yyyy"));
        Add("Idade", procedure.Age);
        Add("Sexo", procedure.Sex);
        Add("Convênio", procedure.HealthPlan);
        Add("Código do paciente", procedure.PatientCode);
        Add("Procedimento", procedure.ProcedureName);
        Add("Tipo", procedure.ProcedureType);
        Add("Data do exame", procedure.ProcedureDate?.LocalDateTime.ToString("dd/MM/yyyy HH:mm"));
        // The label is the configured registry type, so it matches the footer and the signature
        // line.
        Add(TipoDeRegistro(settings), procedure.Crm);
        Add("Local", procedure.Location);
        Add("Atendimento", procedure.AttendanceCode);
        Add("Laudo OblaVo", procedure.ReportCode);
        Add("Altura", procedure.Height);
        Add("Peso", procedure.Weight);
        Add("IMC", procedure.BodyMassIndex);
        Add("Pressão", procedure.BloodPressure);
        Add("E-mail", procedure.Email);
        Add("Telefone", procedure.Phone);
        return campos;
    }

    /// <summary>
    /// Builds the identification block, either in full or as just the observations, then a blank
    /// line. It then adds up to 10 template rows sorted by RowNumber, each made of at most 3 cells
    /// with placeholders filled in and joined by a separator.
    /// </summary>
    private static List<string> BuildReportLines(ProcedureDetailsUiModel procedure, DesktopSettingsUiModel settings, bool incluirIdentificacao = true)
    {
        // The comparer affects only key lookup; the actual replacement in ReplacePlaceholders
        // ignores case on its own.
        var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
        {
            ["[CRM]"] = procedure.Crm,
            ["[Local]"] = procedure.Location,
            ["[Data]"] = procedure.ProcedureDate?.LocalDateTime.ToString("dd/MM/yyyy HH:mm") ?? string.Empty,
            ["[Nome]"] = procedure.PatientName,
            ["[Tipo]"] = procedure.ProcedureType,
            ["[Convenio]"] = procedure.HealthPlan,
            ["[DataNascimento]"] = procedure.BirthDate?.ToString("dd/MM/yyyy") ?? string.Empty,
            ["[Sexo]"] = procedure.Sex,
            ["[Altura]"] = procedure.Height,
            ["[Peso]"] = procedure.Weight,
            ["[Pressao]"] = procedure.BloodPressure,
            ["[Obs]"] = procedure.Observations,
            ["[Laudo]"] = procedure.ReportCode,
            ["[Procedimento]"] = procedure.ProcedureName,
            ["[Atendimento]"] = procedure.AttendanceCode,
            ["[Email]"] = procedure.Email,
            ["[Telefone]"] = procedure.Phone,
            ["[Idade]"] = procedure.Age
        };

        var lines = new List<string>();

        // The full block is used for Word; the PDF passes false and shows the same data in the
        // card, keeping only the observations here.
        if (incluirIdentificacao)
        {
            lines.Add($"Paciente: {procedure.PatientName}");
            lines.Add($"E-mail: {procedure.Email}");
            lines.Add($"Telefone/WhatsApp: {procedure.Phone}");
            // When BirthDate is null the formatted value is empty, and the label still appears.
            lines.Add($"Nascimento: {procedure.BirthDate:dd/MM/yyyy}    Sexo: {procedure.Sex}    Idade: {procedure.Age}");
            lines.Add($"Altura: {procedure.Height}    Peso: {procedure.Weight}    IMC: {procedure.BodyMassIndex}    Pressão: {procedure.BloodPressure}");
            lines.Add($"Convênio: {procedure.HealthPlan}    Código paciente: {procedure.PatientCode}");
            lines.Add($"Procedimento: {procedure.ProcedureName}    Tipo: {procedure.ProcedureType}");
            lines.Add($"Data: {procedure.ProcedureDate?.LocalDateTime:dd/MM/yyyy HH:mm}    {TipoDeRegistro(settings)}: {procedure.Crm}");
            lines.Add($"Local: {procedure.Location}    Atendimento: {procedure.AttendanceCode}");
            lines.Add($"Laudo/Código OblaVo: {procedure.ReportCode}");
            lines.Add($"Observações: {procedure.Observations}");
        }
        else if (!string.IsNullOrWhiteSpace(procedure.Observations))
        {
            lines.Add($"Observações: {procedure.Observations}");
        }

        // This blank line always separates identification from the template rows, even when both
        // are empty.
        lines.Add(string.Empty);

        // Sorts before taking, so the 10 rows kept are the lowest-numbered ones.
        foreach (var row in settings.ReportRows.OrderBy(item => item.RowNumber).Take(10))
        {
            var cells = row.Cells.Take(3).Select(cell => ReplacePlaceholders(cell.Text, values));
            var line = string.Join("    |    ", cells).Trim();
            // A row whose cells are all blank joins to "|    |" after trimming; once the pipes are
            // removed only spaces remain, so the row is skipped.
            if (!string.IsNullOrWhiteSpace(line.Replace("|", string.Empty, StringComparison.Ordinal)))
            {
                lines.Add(line);
            }
        }

        return lines;
    }

    /// <summary>
    /// Replaces every occurrence of each known placeholder in the cell, ignoring case, so "[nome]"
    /// matches "[Nome]". Null values become empty, and bracketed text that is not a key is left as
    /// it is.
    /// </summary>
    private static string ReplacePlaceholders(string? input, IReadOnlyDictionary<string, string?> values)
    {
        var output = input ?? string.Empty;
        foreach (var pair in values)
        {
            output = output.Replace(pair.Key, pair.Value ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        return output;
    }

    /// <summary>
    /// Opens the file read-only and lets other readers share it. It decodes the first frame with
    /// OnLoad, so the pixels are in memory before the stream is disposed, and converts to Bgr24,
    /// which drops alpha. It then re-encodes as JPEG at quality 92 whatever the source format was.
    /// Any decode failure throws, and the callers catch it and skip the image.
    /// </summary>
    private static JpegImage LoadJpeg(string path)
    {
        using var sourceStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var decoder = BitmapDecoder.Create(sourceStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var frame = decoder.Frames[0];
        var encoder = new JpegBitmapEncoder { QualityLevel = 92 };
        encoder.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(frame, PixelFormats.Bgr24, null, 0)));
        using var output = new MemoryStream();
        encoder.Save(output);
        return new JpegImage(output.ToArray(), frame.PixelWidth, frame.PixelHeight);
    }

    private static string EscapeRtf(string value)
    {
        var builder = new StringBuilder(value.Length + 16);
        foreach (var character in value)
        {
            switch (character)
            {
                case '\\':
                    builder.Append(@"\\");
                    break;
                case '{':
                    builder.Append(@"\{");
                    break;
                case '}':
                    builder.Append(@"\}");
                    break;
                case '\r':
                    break;
                case '\n':
                    builder.Append(@"\line ");
                    break;
                default:
                    if (character <= 127)
                    {
                        builder.Append(character);
                    }
                    else
                    {
                        builder.Append(@"\u").Append((short)character).Append('?');
                    }

                    break;
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Removes every invalid file-name character, trims, falls back to "Procedimento" when nothing
    /// is left, and keeps at most 60 characters.
    /// </summary>
    private static string SafeFileName(string? value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var clean = new string(value!.Where(character => !invalid.Contains(character)).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(clean) ? "Procedimento" : clean[..Math.Min(60, clean.Length)];
    }

    /// <summary>
    /// JPEG bytes plus pixel dimensions; the PDF uses the dimensions for the image XObject size and
    /// for aspect-ratio scaling.
    /// </summary>
    internal sealed record JpegImage(byte[] Bytes, int Width, int Height);

    /// <summary>
    /// A minimal PDF writer for A4 pages (595 x 842 points). The object at position N - 1 in
    /// _objects is PDF object N. The catalog and page tree are reserved first, as objects 1 and 2,
    /// and the four Helvetica fonts follow as 3 to 6. Pages are added in call order, and SaveAsync
    /// fills in the reserved objects and writes the file.
    /// </summary>
    internal sealed class SimplePdfDocument
    {
        private readonly List<byte[]> _objects = new();
        private readonly List<int> _pages = new();
        /// <summary>
        /// Runs parallel to _pages and keeps each page dictionary as text, so SaveAsync can rebuild
        /// the first page with a signature annotation.
        /// </summary>
        private readonly List<string> _pageBodies = new();
        private readonly int _catalogObject;
        private readonly int _pagesObject;
        private readonly int _fontObject;
        private readonly int _fontNegritoObject;
        private readonly int _fontItalicoObject;
        private readonly int _fontNegritoItalicoObject;
        private readonly LaudoEstilo _estilo;
        private readonly int _imagensPorFolha;
        /// <summary>
        /// Makes sure the identification card is drawn only on the first text page.
        /// </summary>
        private bool _cartaoDesenhado;
        /// <summary>
        /// The logo and footer image objects are created once, on first use, and shared by every
        /// page that draws them.
        /// </summary>
        private int? _logoObject;
        private int? _rodapeObject;

        // Altura fixa de uma linha do cartão de identificação, usada tanto no
        // desenho quanto na conta das linhas que o cartão consome por página.
        private const double AlturaDaLinhaDoCartao = 24.0;

        /// <summary>
        /// Number of hex zeros in the signature's Contents placeholder.
        /// </summary>
        private const int TamanhoAssinaturaHex = 32768;
        private const double MargemDaPagina = 50.0;
        /// <summary>
        /// 595 minus two 50-point margins; both text wrapping and the section rule use this width.
        /// </summary>
        private const double LarguraUtilDaPagina = 495.0;

        /// <summary>
        /// Quantas das linhas-base da página (15 pt cada) o cartão de identificação consome na
        /// primeira página.
        /// </summary>
        public int LinhasDoCartao
        {
            // Estimates the card height in 15 pt baselines. For example, 7 fields need ceil(7/3) =
            // 3 rows, so 3 × 24 + 32 = 104 points, and 104 / 15 rounds up to 7 lines. With no
            // fields the result is 0.
            get
            {
                var campos = CartaoIdentificacao;
                if (campos is null || campos.Count <= 0)
                {
                    return 0;
                }

                const double colunasNoCartao = 3;
                var alturaDoCartao = Math.Ceiling(campos.Count / colunasNoCartao) * AlturaDaLinhaDoCartao + 16 + 16;
                return (int)Math.Ceiling(alturaDoCartao / 15.0);
            }
        }

        public JpegImage? ImagemCabecalho { get; set; }

        public JpegImage? ImagemRodape { get; set; }

        /// <summary>Substitui o "Fig." das imagens do documento, quando a especialidade pede outro prefixo.</summary>
        public string? PrefixoDaFigura { get; set; }

        /// <summary>
        /// Campos de identificação do paciente, desenhados como cartão-caixa encaixado abaixo da faixa
        /// de identificação. <see cref="LinhasDoCartao"/> estima as linhas que ele consome para
        /// reservar espaço ao laudo.
        /// </summary>
        public IReadOnlyList<(string Rotulo, string Valor)>? CartaoIdentificacao { get; set; }

        public string TituloDocumento { get; set; } = "OBLAVO";

        public string TextoRodape { get; set; } = string.Empty;

        public bool ReservarAssinatura { get; set; }

        /// <summary>
        /// A null style falls back to the default style, and an images-per-sheet value outside 1,
        /// 2, 4, 6 or 8 falls back to the style's own value. The fixed order of object creation
        /// here is what gives the catalog and page tree their object numbers.
        /// </summary>
        public SimplePdfDocument(LaudoEstilo? estilo = null, int imagensPorFolha = 0)
        {
            _estilo = estilo ?? LaudoEstilos.Obter(null);
            _imagensPorFolha = imagensPorFolha is 1 or 2 or 4 or 6 or 8 ? imagensPorFolha : _estilo.ImagensPorPagina;
            _catalogObject = ReserveObject();
            _pagesObject = ReserveObject();
            _fontObject = AddObject("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
            _fontNegritoObject = AddObject("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");
            _fontItalicoObject = AddObject("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Oblique /Encoding /WinAnsiEncoding >>");
            _fontNegritoItalicoObject = AddObject("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-BoldOblique /Encoding /WinAnsiEncoding >>");
        }

        /// <summary>
        /// F1 to F4 map to regular, bold, italic and bold-italic, and EscreverTrecho picks among
        /// these names.
        /// </summary>
        private string RecursosDeFonte
            => $"/Font << /F1 {_fontObject} 0 R /F2 {_fontNegritoObject} 0 R " +
               $"/F3 {_fontItalicoObject} 0 R /F4 {_fontNegritoItalicoObject} 0 R >>";

        /// <summary>
        /// Wraps plain strings as unstyled lines without width wrapping; SaveAsync uses it for the
        /// fallback page.
        /// </summary>
        public void AddTextPage(IEnumerable<string> lines)
        {
            AddRichTextPage(lines.Select(line => new LaudoLinha(
                LaudoLinhaTipo.Normal,
                new[] { new LaudoRun(line ?? string.Empty, false, false, false, null) })));
        }

        /// <summary>
        /// Quebra cada linha do laudo em sub-linhas que cabem na largura da página, mantendo o
        /// formato das runs. Feito antes da paginação, para que uma linha longa não ocupe mais de
        /// uma linha-base e seja cortada pela margem direita do PDF.
        /// </summary>
        internal static IEnumerable<LaudoLinha> QuebrarLinhas(IEnumerable<LaudoLinha> linhas, double tamanhoDaFonte = 11)
        {
            // Lazy: each line is split only when the result is enumerated.
            foreach (var linha in linhas)
            {
                foreach (var sublinha in QuebrarNaLargura(linha, LarguraUtilDaPagina, tamanhoDaFonte))
                {
                    yield return sublinha;
                }
            }
        }

        /// <summary>
        /// Returns the line unchanged if it fits. Otherwise it splits every run into words that
        /// keep the run's style and fills sub-lines greedily. A single word wider than the page
        /// still gets its own sub-line. Repeated spaces collapse and empty runs disappear. Numero
        /// is copied to every sub-line, but only the first keeps the list type.
        /// </summary>
        private static IEnumerable<LaudoLinha> QuebrarNaLargura(LaudoLinha linha, double largura, double tamanhoDaFonte)
        {
            // Mede com a mesma fonte usada na escrita, para o texto quebrado não estourar a margem.
            double Medir(LaudoRun run) => MedirTexto(run.Texto ?? string.Empty, run.Negrito, run.Italico, tamanhoDaFonte);

            double larguraTotal = linha.Runs.Sum(Medir);
            if (larguraTotal <= largura)
            {
                yield return linha;
                yield break;
            }

            var palavras = new List<LaudoRun>();
            foreach (var run in linha.Runs)
            {
                var texto = run.Texto ?? string.Empty;
                if (texto.Length == 0)
                {
                    continue;
                }

                foreach (var palavra in texto.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    palavras.Add(new LaudoRun(palavra, run.Negrito, run.Italico, run.Sublinhado, run.CorHex));
                }
            }

            // A line made only of spaces has no words, so it is passed through as it is.
            if (palavras.Count == 0)
            {
                yield return linha;
                yield break;
            }

            // O separador entre palavras nao vira palavra-run propria: ele e anexado ao fim da
            // palavra anterior.
            for (var indice = 0; indice < palavras.Count - 1; indice++)
            {
                palavras[indice] = palavras[indice] with { Texto = palavras[indice].Texto + " " };
            }

            var atual = new List<LaudoRun>();
            var larguraAtual = 0.0;
            var primeira = true;

            foreach (var palavra in palavras)
            {
                var larguraPalavra = MedirTexto(palavra.Texto, palavra.Negrito, palavra.Italico, tamanhoDaFonte);
                // The atual.Count > 0 check places an oversized first word on its own line instead
                // of producing an empty line.
                if (atual.Count > 0 && larguraAtual + larguraPalavra > largura)
                {
                    // Only the first sub-line keeps its marker or number; continuation lines are
                    // Normal, so no second bullet is drawn.
                    yield return new LaudoLinha(primeira ? linha.Tipo : LaudoLinhaTipo.Normal, atual) { Numero = linha.Numero };
                    primeira = false;
                    atual = new List<LaudoRun>();
                    larguraAtual = 0;
                }

                atual.Add(palavra);
                larguraAtual += larguraPalavra;
            }

            if (atual.Count > 0)
            {
                yield return new LaudoLinha(primeira ? linha.Tipo : LaudoLinhaTipo.Normal, atual) { Numero = linha.Numero };
            }
        }

        /// <summary>
        /// Draws one full page: the header band, the card if it has not been drawn yet, then the
        /// lines from the top down, then the footer. It does not check overflow, so the caller must
        /// pass no more lines than fit. Normal lines move the cursor down 15 pt and headings 24 pt
        /// (7 + 17).
        /// </summary>
        public void AddRichTextPage(IEnumerable<LaudoLinha> linhas, double tamanhoDaFonte = 11)
        {
            var content = new StringBuilder(4096);
            var xobjects = new List<(string Name, int ObjectId)>();
            var y = CabecalhoDaPagina(content, xobjects);
            if (!_cartaoDesenhado && CartaoIdentificacao is { Count: > 0 } campos)
            {
                y = DesenharCartaoIdentificacao(content, y, campos);
                _cartaoDesenhado = true;
            }

            foreach (var linha in linhas)
            {
                // For example, a bold single run "CONCLUSÃO" is drawn in the accent colour at 0.5
                // pt larger, with a light rule just below its baseline.
                if (EhTituloDeSecao(linha))
                {
                    // Respiro acima do título e filete acento abaixo dele, para as seções se
                    // distinguirem nitidamente e a leitura ganhar ordem visual.
                    y -= 7;
                    DesenharFileteDeSecao(content, y + 3);
                    foreach (var run in linha.Runs)
                    {
                        EscreverTrecho(content, MargemDaPagina, y, run.Texto, true, run.Italico, run.Sublinhado, _estilo.CorAcento, tamanhoDaFonte + 0.5);
                    }

                    y -= 17;
                    continue;
                }

                var x = MargemDaPagina;
                if (linha.Tipo != LaudoLinhaTipo.Normal)
                {
                    // In WinAnsiEncoding, byte 0x95 is the bullet glyph; this character is kept by
                    // EscapePdfText and written as one Latin-1 byte. A numbered line without a
                    // number shows "1.", and in both cases the text is indented 12 points.
                    var prefixo = linha.Tipo == LaudoLinhaTipo.Marcador ? "\u0095" : (linha.Numero > 0 ? linha.Numero.ToString(CultureInfo.InvariantCulture) + "." : "1.");
                    EscreverTrecho(content, x, y, prefixo, false, false, false, null, tamanhoDaFonte);
                    x += 12;
                }

                foreach (var run in linha.Runs)
                {
                    // Each run starts where the previous one ended, so mixed bold and italic runs
                    // flow on one baseline.
                    var larguraUsada = EscreverTrecho(content, x, y, run.Texto, run.Negrito, run.Italico, run.Sublinhado, run.CorHex, tamanhoDaFonte);
                    x += larguraUsada;
                }

                y -= 15;
            }

            RodapeDaPagina(content, xobjects);

            // Latin-1 writes every character up to 255 as a single byte, which EscapePdfText
            // ensures for the text.
            var contentBytes = Encoding.Latin1.GetBytes(content.ToString());
            var contentObject = AddStreamObject(string.Empty, contentBytes);
            var pageBody = DicionarioDaPagina(contentObject, xobjects);
            // The page object is added after its content stream, so the page dictionary refers to
            // an object that already exists.
            var pageObject = AddObject(pageBody);
            _pages.Add(pageObject);
            _pageBodies.Add(pageBody);
        }

        // Limites (em caracteres) entre os quais uma linha em negrito e CAIXA ALTA vira título de
        // seção. Uma letra só não é título; longo demais é parágrafo em caixa alta.
        private const int TamanhoMinimoDeTituloDeSecao = 1;
        private const int TamanhoMaximoDeTituloDeSecao = 46;

        /// <summary>
        /// A heading is one bold run with no italic or underline, 2 to 46 characters after
        /// trimming, no trailing period, and unchanged by upper-casing. For example, "LAUDO"
        /// qualifies, "Conclusão" fails the case test, and "OBS." fails the period test.
        /// </summary>
        private static bool EhTituloDeSecao(LaudoLinha linha)
        {
            if (linha.Runs.Count != 1 || !linha.Runs[0].Negrito || linha.Runs[0].Italico || linha.Runs[0].Sublinhado)
            {
                return false;
            }

            var texto = (linha.Runs[0].Texto ?? string.Empty).Trim();
            var tamanho = texto.Length;
            return tamanho > TamanhoMinimoDeTituloDeSecao
                   && tamanho <= TamanhoMaximoDeTituloDeSecao
                   && !texto.EndsWith(".", StringComparison.Ordinal)
                   && string.Equals(texto, texto.ToUpperInvariant(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Faixa acento sob o heading de seção: o que faz o olho reconhecer a mudança de assunto
        /// sem depender da mancha tipográfica.
        /// </summary>
        private void DesenharFileteDeSecao(StringBuilder content, double y)
        {
            // Versão mais clara da cor de acento: o filete marca a seção sem pintar o papel.
            var (ar, ag, ab) = LaudoTextoRico.Componentes(_estilo.CorAcento);
            // Blends each accent channel toward white: c becomes 0.7 + 0.3c, so 0.5 becomes 0.85.
            var tonalR = 0.7 + 0.3 * ar;
            var tonalG = 0.7 + 0.3 * ag;
            var tonalB = 0.7 + 0.3 * ab;
            // Fills a 0.8-point-tall bar across the full usable width.
            content.Append(FormattableString.Invariant($"{tonalR:0.###} {tonalG:0.###} {tonalB:0.###} rg {MargemDaPagina:0.###} {y:0.###} {LarguraUtilDaPagina:0.###} 0.8 re f\n"));
        }

        /// <summary>
        /// Desenha os campos da página como um cartão-caixa encaixado no topo do conteúdo, abaixo da
        /// faixa de identificação. Devolve o novo Y do cursor, já abaixo do cartão.
        /// </summary>
        private double DesenharCartaoIdentificacao(StringBuilder content, double y, IReadOnlyList<(string Rotulo, string Valor)> campos)
        {
            // The column width is (495 − 24) / 3 = 157 points. Seven fields fill 3 rows, so the
            // box is 3 × 24 + 14 = 86 points tall, starting 4 points above the cursor.
            const double colunasNoCartao = 3;
            const double larguraUtil = LarguraUtilDaPagina;
            const double alturaDaLinha = AlturaDaLinhaDoCartao;
            const double espacoEntreColunas = 12;
            const double recuoInterno = 12;
            const double recuoDoTopo = 16;
            const double espacoDoRotulo = 9;
            var larguraDaColuna = (larguraUtil - 2 * espacoEntreColunas) / colunasNoCartao;

            // Altura dinâmica: cresce de acordo com o número de campos, em uma grid de 3 colunas.
            var linhasNoCartao = (int)Math.Ceiling(campos.Count / colunasNoCartao);
            var alturaDoCartao = linhasNoCartao * alturaDaLinha + 14;

            var yTopo = y + 4;
            var yFundo = yTopo - alturaDoCartao;

            // Caixa clareada a partir da cor da faixa, com borda e um filete de cor na lateral
            // esquerda para integrar cartão e cabeçalho.
            var (fr, fg, fb) = LaudoTextoRico.Componentes(_estilo.CorFaixa);
            var fundoR = 0.95 + 0.05 * fr;
            var fundoG = 0.95 + 0.05 * fg;
            var fundoB = 0.95 + 0.05 * fb;
            var (ar, ag, ab) = LaudoTextoRico.Componentes(_estilo.CorAcento);
            // Draws three things in turn: the pale fill, the accent border at 0.7 pt, and a solid
            // 3-point accent bar on the left edge.
            content.Append(FormattableString.Invariant($"{fundoR:0.###} {fundoG:0.###} {fundoB:0.###} rg {MargemDaPagina:0.###} {yFundo:0.###} {larguraUtil:0.###} {alturaDoCartao:0.###} re f\n"));
            content.Append(FormattableString.Invariant($"{ar:0.###} {ag:0.###} {ab:0.###} RG 0.7 w {MargemDaPagina:0.###} {yFundo:0.###} {larguraUtil:0.###} {alturaDoCartao:0.###} re S\n"));
            content.Append(FormattableString.Invariant($"{ar:0.###} {ag:0.###} {ab:0.###} rg {MargemDaPagina:0.###} {yFundo:0.###} 3 {alturaDoCartao:0.###} re f\n"));

            for (var indice = 0; indice < campos.Count; indice++)
            {
                var coluna = indice % (int)colunasNoCartao;
                var linha = indice / (int)colunasNoCartao;

                var xCelula = MargemDaPagina + recuoInterno + coluna * (larguraDaColuna + espacoEntreColunas);
                var yCelulaTopo = yTopo - recuoDoTopo - linha * alturaDaLinha;

                var rotulo = (campos[indice].Rotulo ?? string.Empty).ToUpperInvariant();
                // The value is shortened to fit the column: 151 / 4.2 gives about 35 characters.
                // The label is not shortened.
                var valor = Encurtar(campos[indice].Valor ?? string.Empty, larguraDaColuna - 6);

                // The label is drawn 9 points above the value, at 7 pt bold in the accent colour;
                // the value is drawn at 9.5 pt in the text colour.
                EscreverTrecho(content, xCelula, yCelulaTopo + espacoDoRotulo, rotulo, true, false, false, _estilo.CorAcento, 7);
                EscreverTrecho(content, xCelula, yCelulaTopo, valor, false, false, false, _estilo.CorTexto, 9.5);
            }

            // Leaves 14 points between the card and the first text line.
            return yFundo - 14;
        }

        /// <summary>
        /// Desenha a faixa de título no topo da página nova, com o logo quando houver.
        /// Devolve o cursor Y.
        /// </summary>
        private double CabecalhoDaPagina(StringBuilder content, List<(string Name, int ObjectId)> xobjects)
        {
            // Draws the band across the top of the page, optionally with a logo, and the 13 pt
            // bold title 18 points above the band's bottom edge. It returns a cursor 30 points
            // below the band, so text and grids start at the same height on every page.
            const double largura = 595;
            const double altura = 842;
            var alturaFaixa = _estilo.AlturaFaixa;
            var (fr, fg, fb) = LaudoTextoRico.Componentes(_estilo.CorFaixa);
            var (tr, tg, tb) = LaudoTextoRico.Componentes(_estilo.CorTituloFaixa);
            var (ar, ag, ab) = LaudoTextoRico.Componentes(_estilo.CorAcento);

            if (_estilo.FaixaClara)
            {
                // Faixa clara: um fio de acento logo abaixo da faixa a separa do conteúdo.
                content.Append(FormattableString.Invariant($"{fr:0.###} {fg:0.###} {fb:0.###} rg 0 {altura - alturaFaixa:0.###} {largura:0.###} {alturaFaixa:0.###} re f\n"));
                content.Append(FormattableString.Invariant($"{ar:0.###} {ag:0.###} {ab:0.###} rg 0 {altura - alturaFaixa - 2.5:0.###} {largura:0.###} 2.5 re f\n"));
            }
            else
            {
                content.Append(FormattableString.Invariant($"{fr:0.###} {fg:0.###} {fb:0.###} rg 0 {altura - alturaFaixa:0.###} {largura:0.###} {alturaFaixa:0.###} re f\n"));
            }

            var xTitulo = MargemDaPagina;
            if (ImagemCabecalho is { } header)
            {
                var alturaLogo = Math.Min(alturaFaixa - 14, 30);
                // The logo is scaled to at most 30 points high and at most 140 wide, keeping the
                // aspect ratio when the width cap is not reached. For example, a 600×200 logo at
                // 30 points high is 90 wide, and the title then starts 14 points after it.
                var larguraLogo = Math.Min(140, header.Width * (alturaLogo / header.Height));
                var objetoLogo = _logoObject ??= AddImagemObjeto(header);
                // Each page has its own resource list, so /Logo is added once per page even though
                // the image object is shared.
                if (xobjects.All(item => item.Name != "/Logo"))
                {
                    xobjects.Add(("/Logo", objetoLogo));
                }

                content.Append(FormattableString.Invariant($"q\n{larguraLogo:0.###} 0 0 {alturaLogo:0.###} {MargemDaPagina:0.###} {altura - alturaFaixa + ((alturaFaixa - alturaLogo) / 2):0.###} cm\n/Logo Do\nQ\n"));
                xTitulo = MargemDaPagina + larguraLogo + 14;
            }

            content.Append(FormattableString.Invariant($"BT /F2 13 Tf {tr:0.###} {tg:0.###} {tb:0.###} rg 1 0 0 1 {xTitulo:0.###} {altura - alturaFaixa + 18:0.###} Tm ({EscapePdfText(TituloDocumento)}) Tj ET\n"));

            // A dark band gets a 2-point accent rule along its bottom edge, except in the
            // minimalist style.
            if (!_estilo.FaixaClara && _estilo.Id != "minimalista")
            {
                // Fio do acento na base da faixa (some na versão minimalista).
                content.Append(FormattableString.Invariant($"{ar:0.###} {ag:0.###} {ab:0.###} rg 0 {altura - alturaFaixa - 2:0.###} {largura:0.###} 2 re f\n"));
            }

            return altura - alturaFaixa - 30;
        }

        /// <summary>
        /// Rodapé de página do laudo: texto à esquerda (profissional, registro, código),
        /// paginação à direita e a imagem de rodapé, centralizada.
        /// </summary>
        private void RodapeDaPagina(StringBuilder content, List<(string Name, int ObjectId)> xobjects)
        {
            // Draws an accent rule at y = 48 and the footer text at y = 34, shortened to a
            // 380-point budget of about 90 characters. The page number is right-aligned on the
            // same baseline, and the footer image is centred at y = 30.
            const double largura = 595;
            var (ar, ag, ab) = LaudoTextoRico.Componentes(_estilo.CorAcento);
            content.Append(FormattableString.Invariant($"{ar:0.###} {ag:0.###} {ab:0.###} RG 0.5 w {MargemDaPagina:0.###} 48 m {largura - MargemDaPagina:0.###} 48 l S\n"));
            if (!string.IsNullOrWhiteSpace(TextoRodape))
            {
                EscreverTrecho(content, MargemDaPagina, 34, Encurtar(TextoRodape, 380), false, false, false, _estilo.CorTexto, 8);
            }

            // The current page is not in _pages yet, so the count plus one is this page's number.
            var paginacao = "Pagina " + (_pages.Count + 1).ToString(CultureInfo.InvariantCulture);
            var larguraPag = MedirTexto(paginacao, false, false, 8);
            EscreverTrecho(content, largura - MargemDaPagina - larguraPag, 34, paginacao, false, false, false, _estilo.CorTexto, 8);

            if (ImagemRodape is { } footer)
            {
                // The footer image height is the smaller of 22 points and a quarter of its pixel
                // height; for example, a height of 40 gives 10 points.
                var alturaRodape = Math.Min(22, footer.Height * 0.25);
                var larguraRodape = footer.Width * (alturaRodape / footer.Height);
                var objeto = _rodapeObject ??= AddImagemObjeto(footer);
                if (xobjects.All(item => item.Name != "/Rodape"))
                {
                    xobjects.Add(("/Rodape", objeto));
                }

                content.Append(FormattableString.Invariant($"q\n{larguraRodape:0.###} 0 0 {alturaRodape:0.###} {(largura - larguraRodape) / 2:0.###} {30:0.###} cm\n/Rodape Do\nQ\n"));
            }
        }

        /// <summary>
        /// Every page gets the same A4 media box and all four fonts, and the XObject entry appears
        /// only when the page draws images.
        /// </summary>
        private string DicionarioDaPagina(int contentObject, IReadOnlyList<(string Name, int ObjectId)> xobjects)
        {
            var xObject = xobjects.Count == 0 ? string.Empty : $" /XObject << {string.Join(' ', xobjects.Select(item => $"{item.Name} {item.ObjectId} 0 R"))} >>";
            return $"<< /Type /Page /Parent {_pagesObject} 0 R /MediaBox [0 0 595 842] " +
                   $"/Resources << {RecursosDeFonte}{xObject} >> /Contents {contentObject} 0 R >>";
        }

        /// <summary>
        /// Writes one text run and returns its measured width, so callers can place the next run.
        /// An empty text draws nothing and returns 0.
        /// </summary>
        private static double EscreverTrecho(StringBuilder content, double x, double y, string texto, bool negrito, bool italico, bool sublinhado, string? corHex, double tamanhoDaFonte)
        {
            if (string.IsNullOrEmpty(texto))
            {
                return 0;
            }

            // Escolhe a variante tipográfica pelos estilos combinados; o Sublinhado do DOCX não
            // tem fonte equivalente no PDF, então vira uma linha desenhada abaixo do trecho.
            var fonte = (negrito, italico) switch
            {
                (true, true) => "F4",
                (true, false) => "F2",
                (false, true) => "F3",
                _ => "F1",
            };

            // Text and underline take the same colour from the hex value.
            var (r, g, b) = LaudoTextoRico.Componentes(corHex);
            content.Append(FormattableString.Invariant($"BT /{fonte} {tamanhoDaFonte:0.##} Tf {r:0.###} {g:0.###} {b:0.###} rg "));
            content.Append(FormattableString.Invariant($"1 0 0 1 {x:0.###} {y:0.###} Tm ({EscapePdfText(texto)}) Tj ET\n"));
            var largura = MedirTexto(texto, negrito, italico, tamanhoDaFonte);
            if (sublinhado)
            {
                // The underline is a filled rectangle 0.6 points thick, 1.8 points below the
                // baseline, as wide as the measured text.
                content.Append(FormattableString.Invariant($"{r:0.###} {g:0.###} {b:0.###} rg {x:0.###} {y - 1.8:0.###} {largura:0.###} 0.6 re f\n"));
            }

            return largura;
        }

        /// <summary>
        /// Mede a largura de um texto com Arial, de métricas equivalentes à Helvetica base-14 usada
        /// no PDF, para que a quebra de linha do laudo bata com o que é de fato desenhado na página.
        /// </summary>
        internal static double MedirTexto(string texto, bool negrito, bool italico, double tamanhoDaFonte)
        {
            // If measuring fails, each character counts as half the font size wide; for example,
            // 10 characters at 11 pt give 55 points.
            try
            {
                return MedirComWpf(texto, negrito, italico, tamanhoDaFonte);
            }
            catch
            {
                // If the font cannot be measured (or WPF is not there at all), each char is
                // assumed to be half the font size wide.
                return texto.Length * tamanhoDaFonte * 0.5;
            }
        }

        // Kept apart so that a machine without the WPF assemblies fails at the call above, inside
        // its try, rather than when MedirTexto itself is compiled.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static double MedirComWpf(string texto, bool negrito, bool italico, double tamanhoDaFonte)
        {
                // WPF works in 96-per-inch device units, so points are scaled by 96/72 and back.
                // WidthIncludingTrailingWhitespace counts the space that wrapping appends to each
                // word.
                var typeface = new Typeface(
                    new FontFamily("Arial"),
                    italico ? FontStyles.Italic : FontStyles.Normal,
                    negrito ? FontWeights.Bold : FontWeights.Normal,
                    FontStretches.Normal);
                var formatted = new FormattedText(
                    texto,
                    CultureInfo.GetCultureInfo("pt-BR"),
                    FlowDirection.LeftToRight,
                    typeface,
                    tamanhoDaFonte * 96.0 / 72.0,
                    System.Windows.Media.Brushes.Black,
                    1.0);
                return formatted.WidthIncludingTrailingWhitespace * 72.0 / 96.0;
        }

        /// <summary>
        /// Lays out one page of images in a grid chosen by LaudoDocumentoLayout from the count, the
        /// available area and the batch's aspect ratio. An empty list adds no page. The area is 515
        /// points wide, and its height runs from below the header down to 78 points above the page
        /// bottom, leaving room for the footer.
        /// </summary>
        public void AddImageGridPage(IReadOnlyList<(JpegImage Image, string Caption)> imagens, int numeroDaPrimeiraFigura)
        {
            if (imagens.Count == 0)
            {
                return;
            }

            var content = new StringBuilder(4096);
            var xobjects = new List<(string Name, int ObjectId)>();
            var cursorY = CabecalhoDaPagina(content, xobjects);

            const double margemLateral = 40.0;
            const double espacoHorizontal = 12.0;
            const double espacoVertical = 16.0;
            var areaLargura = 595 - margemLateral * 2;
            var areaAltura = cursorY - 78;

            var aspecto = LaudoDocumentoLayout.AspectoDoLote(imagens.Select(item => (item.Image.Width, item.Image.Height)));
            var (colunas, linhasPorPagina, celulaLargura, celulaAltura) = LaudoDocumentoLayout.GradePara(
                imagens.Count,
                areaLargura,
                areaAltura,
                espacoHorizontal,
                espacoVertical,
                aspecto);

            for (var indice = 0; indice < imagens.Count; indice++)
            {
                var coluna = indice % colunas;
                var linha = indice / colunas;
                var x = margemLateral + coluna * (celulaLargura + espacoHorizontal);
                var topoDaCelula = cursorY - linha * (celulaAltura + espacoHorizontal);
                var nome = "/Im" + indice.ToString(CultureInfo.InvariantCulture);
                // Each image gets its own new XObject on every page where it appears.
                var objeto = AddImagemObjeto(imagens[indice].Image);
                xobjects.Add((nome, objeto));

                // The image takes the cell height minus 16 points; that bottom strip holds the
                // caption, drawn 4 points above the cell's bottom edge.
                var yImagem = topoDaCelula - celulaAltura + espacoVertical;
                DesenharImagem(content, nome, imagens[indice].Image, x, yImagem, celulaLargura, celulaAltura - espacoVertical, _estilo.CorAcento);

                // With no prefix, a first figure number of 5 and index 1, this gives "Fig. 6 -
                // caption"; the caption part is added only when it is not blank.
                var legenda = (string.IsNullOrWhiteSpace(PrefixoDaFigura) ? "Fig." : PrefixoDaFigura.Trim()) + " " + (numeroDaPrimeiraFigura + indice).ToString(CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(imagens[indice].Caption))
                {
                    legenda += " - " + imagens[indice].Caption.Trim();
                }

                EscreverTrecho(content, x, topoDaCelula - celulaAltura + 4, Encurtar(legenda, celulaLargura), false, false, false, _estilo.CorTexto, 8.5);
            }

            RodapeDaPagina(content, xobjects);

            var contentObject = AddStreamObject(string.Empty, Encoding.Latin1.GetBytes(content.ToString()));
            var pageBody = DicionarioDaPagina(contentObject, xobjects);
            var pageObject = AddObject(pageBody);
            _pages.Add(pageObject);
            _pageBodies.Add(pageBody);
        }

        private int AddImagemObjeto(JpegImage imagem)
        {
            // DCTDecode passes the JPEG bytes through unchanged, and DeviceRGB with 8 bits matches
            // the three-channel Bgr24 encoding done in LoadJpeg.
            return AddStreamObject(
                $"/Type /XObject /Subtype /Image /Width {imagem.Width} /Height {imagem.Height} " +
                "/ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode",
                imagem.Bytes);
        }

        /// <summary>
        /// Scales the image to fit the cell without distortion and centres it. For example, a
        /// 1000×500 image in a 250×200 cell uses the scale min(0.25, 0.4) = 0.25, so it is drawn at
        /// 250×125 with 37.5 points above and below. The frame is drawn 1 point outside the image.
        /// </summary>
        private static void DesenharImagem(StringBuilder content, string nome, JpegImage imagem, double x, double y, double largura, double altura, string? corAcentoHex)
        {
            // Encaixa a imagem na célula preservando a proporção e centralizada, sem distorcer o
            // conteúdo.
            var escala = Math.Min(largura / imagem.Width, altura / imagem.Height);
            var larguraUsada = imagem.Width * escala;
            var alturaUsada = imagem.Height * escala;
            var xImagem = x + (largura - larguraUsada) / 2;
            var yImagem = y + (altura - alturaUsada) / 2;

            // Fio acento na moldura da imagem.
            var (mr, mg, mb) = LaudoTextoRico.Componentes(corAcentoHex);
            content.Append(FormattableString.Invariant($"{mr:0.###} {mg:0.###} {mb:0.###} RG 0.6 w {xImagem - 1:0.###} {yImagem - 1:0.###} {larguraUsada + 2:0.###} {alturaUsada + 2:0.###} re S\n"));
            content.Append(FormattableString.Invariant($"q\n{larguraUsada:0.###} 0 0 {alturaUsada:0.###} {xImagem:0.###} {yImagem:0.###} cm\n{nome} Do\nQ\n"));
        }

        /// <summary>
        /// Estimates 4.2 points per character, with a floor of 16 characters. Longer text is cut at
        /// the last space at or before that limit if the space is more than 10 characters in;
        /// otherwise it is cut exactly at the limit, and "..." is appended. A blank input returns
        /// empty.
        /// </summary>
        internal static string Encurtar(string? texto, double largura)
        {
            if (string.IsNullOrWhiteSpace(texto))
            {
                return string.Empty;
            }

            var maximo = Math.Max(16, (int)(largura / 4.2));
            if (texto.Length <= maximo)
            {
                return texto;
            }

            var corte = texto.LastIndexOf(' ', Math.Min(maximo, texto.Length - 1));
            return (corte > 10 ? texto[..corte] : texto[..maximo]).TrimEnd() + "...";
        }

        public async Task SaveAsync(string path, CancellationToken cancellationToken)
        {
            // A PDF needs at least one page, so an empty document gets a single page reading
            // "OblaVo".
            if (_pages.Count == 0)
            {
                AddTextPage(new[] { "OblaVo" });
            }

            SetObject(_catalogObject, $"<< /Type /Catalog /Pages {_pagesObject} 0 R >>");
            // Fills the two objects reserved in the constructor; the Kids list follows the order
            // in which pages were added, which matches the printed page numbers.
            SetObject(_pagesObject, $"<< /Type /Pages /Count {_pages.Count} /Kids [{string.Join(' ', _pages.Select(id => $"{id} 0 R"))}] >>");

            // Adds an empty signature dictionary and a signature widget on page one, at points
            // 40,40 to 260,92. The catalog is rewritten with an AcroForm listing the widget, and
            // SigFlags 3 marks that signatures exist and the file is append-only. The /F value 132
            // sets the Print and Locked annotation flags.
            if (ReservarAssinatura)
            {
                var agora = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                var signature = AddObject("<< /Type /Sig /Filter /Adobe.PPKLite /SubFilter /adbe.pkcs7.detached " +
                    "/ByteRange [0 0000000000 0000000000 0000000000] /Name (Assinatura OblaVo) " +
                    $"/M (D:{agora}-03'00') /Contents <{new string('0', TamanhoAssinaturaHex)}> >>");
                var widget = ReserveObject();
                SetObject(widget, $"<< /Type /Annot /Subtype /Widget /FT /Sig /F 132 " +
                    $"/Rect [40 40 260 92] /P {_pages[0]} 0 R /T (Assinatura OblaVo) /V {signature} 0 R >>");
                SetObject(_catalogObject, $"<< /Type /Catalog /Pages {_pagesObject} 0 R " +
                    $"/AcroForm << /Fields [{widget} 0 R] /SigFlags 3 >> >>");
                // _pageBodies keeps the page dictionary text so it can be rebuilt here; the
                // " /Annots" entry goes before the final ">>", inside the dictionary, and only
                // page one (_pages[0]) is touched.
                SetObject(_pages[0], _pageBodies[0][..^2] + $"/Annots [{widget} 0 R] >>");
            }

            // FileMode.Create replaces any existing file. Together with WriteThrough and the final
            // Flush(true), the data is pushed to disk before the method returns.
            await using var stream = new FileStream(
                path,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 65536,
                FileOptions.Asynchronous | FileOptions.WriteThrough);
            await stream.WriteAsync(Encoding.ASCII.GetBytes("%PDF-1.4\n%âãÏÓ\n"), cancellationToken).ConfigureAwait(false);
            // Slot 0 matches the free entry of the cross-reference table and is never filled.
            var offsets = new long[_objects.Count + 1];
            for (var index = 0; index < _objects.Count; index++)
            {
                // The offset is taken before "N 0 obj", because the cross-reference table must
                // point at the start of each object.
                offsets[index + 1] = stream.Position;
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"{index + 1} 0 obj\n"), cancellationToken).ConfigureAwait(false);
                await stream.WriteAsync(_objects[index], cancellationToken).ConfigureAwait(false);
                await stream.WriteAsync(Encoding.ASCII.GetBytes("\nendobj\n"), cancellationToken).ConfigureAwait(false);
            }

            var xrefPosition = stream.Position;
            // A single subsection starting at object 0. Each entry is exactly 20 bytes: a 10-digit
            // offset, a 5-digit generation number, the letter n, and a space-newline ending.
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"xref\n0 {_objects.Count + 1}\n"), cancellationToken).ConfigureAwait(false);
            await stream.WriteAsync(Encoding.ASCII.GetBytes("0000000000 65535 f \n"), cancellationToken).ConfigureAwait(false);
            for (var index = 1; index < offsets.Length; index++)
            {
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"{offsets[index]:D10} 00000 n \n"), cancellationToken).ConfigureAwait(false);
            }

            // Size counts the free entry too; startxref gives the byte position of the "xref"
            // keyword recorded above.
            var trailer = $"trailer\n<< /Size {_objects.Count + 1} /Root {_catalogObject} 0 R >>\n" +
                          $"startxref\n{xrefPosition}\n%%EOF\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(trailer), cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            stream.Flush(flushToDisk: true);
        }

        /// <summary>
        /// Adds an empty slot to fix an object number before its content is known; SetObject must
        /// fill it before the file is written.
        /// </summary>
        private int ReserveObject()
        {
            _objects.Add(Array.Empty<byte>());
            return _objects.Count;
        }

        private int AddObject(string value)
        {
            _objects.Add(Encoding.Latin1.GetBytes(value));
            return _objects.Count;
        }

        /// <summary>
        /// Length is the byte count of the raw data only, not counting the stream and endstream
        /// keywords around it. The whole object is kept as bytes, so binary JPEG data stays intact.
        /// </summary>
        private int AddStreamObject(string dictionaryContent, byte[] bytes)
        {
            using var objectStream = new MemoryStream(bytes.Length + 256);
            var header = $"<< {dictionaryContent} /Length {bytes.Length} >>\nstream\n";
            objectStream.Write(Encoding.ASCII.GetBytes(header));
            objectStream.Write(bytes);
            objectStream.Write(Encoding.ASCII.GetBytes("\nendstream"));
            _objects.Add(objectStream.ToArray());
            return _objects.Count;
        }

        /// <summary>
        /// Object ids start at 1, so id N is stored at index N − 1.
        /// </summary>
        private void SetObject(int id, string value) => _objects[id - 1] = Encoding.Latin1.GetBytes(value);

        /// <summary>
        /// Escapes the backslash and parentheses that delimit PDF literal strings, drops CR, and
        /// turns LF into a space. Characters up to 255 are kept for Latin-1 output, and anything
        /// else becomes '?'.
        /// </summary>
        private static string EscapePdfText(string value)
        {
            var builder = new StringBuilder(value.Length + 8);

            foreach (var character in value)
            {
                builder.Append(character switch
                {
                    '\\' => @"\\",
                    '(' => @"\(",
                    ')' => @"\)",
                    '\r' => string.Empty,
                    '\n' => " ",
                    _ when character <= 255 => character.ToString(),
                    _ => "?"
                });
            }

            return builder.ToString();
        }
    }
}
