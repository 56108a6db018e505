/*
 * Builds a minimal Word document in memory: each Adicionar call appends paragraph XML to one
 * buffer in call order, and AdicionarImagem also keeps the JPEG bytes, numbered from 1.
 * SalvarAsync writes the package parts into a zip held in memory, with one media entry and one
 * relationship per stored image whose number matches the r:embed id of its drawing. It then writes
 * the bytes to disk in one step. Run produces the text runs used by every paragraph kind.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Gera o laudo em .docx (WordprocessingML): tipos de conteudo, relacoes, o documento e as imagens
/// JPEG em word/media. Marcadores e numeros saem no proprio texto, sem tabela de numeracao.
/// </summary>
internal sealed class SimpleDocxWriter
{
    // A4 with 2 cm margins leaves about 17 cm of text width; one pixel at 96 dpi is 9525 EMU.
    private const long LarguraMaximaEmu = 6_120_000;
    /// <summary>
    /// About 21.9 cm, which is below the 25.7 cm between the top and bottom margins set in
    /// SalvarAsync (A4's 29.7 cm less 2 cm at each end).
    /// </summary>
    private const long AlturaMaximaEmu = 7_900_000;
    private const long EmuPorPixel = 9525;

    /// <summary>
    /// Holds body paragraphs in call order. SalvarAsync places them between &lt;w:body&gt; and the
    /// section properties.
    /// </summary>
    private readonly StringBuilder _corpo = new();
    /// <summary>
    /// Entry n - 1 is image n, the number used in rIdImg{n} and media/imagem{n}.jpeg.
    /// </summary>
    private readonly List<byte[]> _imagens = new();

    /// <summary>
    /// Centered bold title at 32 half-points (16 pt), with 240 twips (12 pt) of space after it.
    /// </summary>
    public void AdicionarTitulo(string texto)
        => _corpo.Append("<w:p><w:pPr><w:spacing w:after=\"240\"/><w:jc w:val=\"center\"/></w:pPr>")
            .Append(Run(texto, negrito: true, tamanhoMeioPonto: 32))
            .Append("</w:p>");

    public void AdicionarParagrafo(string texto)
        => _corpo.Append("<w:p>").Append(Run(texto)).Append("</w:p>");

    /// <summary>Linha do laudo com negrito, italico, sublinhado e cor; marcador ou numero na frente.</summary>
    public void AdicionarParagrafoFormatado(LaudoLinha linha, int numero)
    {
        _corpo.Append("<w:p>");
        // Bullets and numbers sit in a 360-twip hanging indent, and the tab moves the text to the
        // indent. A numero below 1 is shown as 1, so 0 prints "1.".
        if (linha.Tipo != LaudoLinhaTipo.Normal)
        {
            _corpo.Append("<w:pPr><w:ind w:left=\"360\" w:hanging=\"360\"/></w:pPr>")
                .Append(Run(linha.Tipo == LaudoLinhaTipo.Marcador ? "•\t" : Math.Max(numero, 1).ToString(CultureInfo.InvariantCulture) + ".\t"));
        }

        foreach (var run in linha.Runs)
        {
            _corpo.Append(Run(run.Texto, run.Negrito, run.Italico, run.Sublinhado, run.CorHex));
        }

        _corpo.Append("</w:p>");
    }

    /// <summary>Imagem centralizada, reduzida para caber na pagina, com a legenda embaixo.</summary>
    public void AdicionarImagem(byte[] jpeg, int widthPx, int heightPx, string caption, bool quebrarPaginaAntes)
    {
        ArgumentNullException.ThrowIfNull(jpeg);
        _imagens.Add(jpeg);
        var numero = _imagens.Count;
        // A zero or negative size counts as 1 pixel before conversion to EMU.
        var largura = Math.Max(widthPx, 1) * EmuPorPixel;
        var altura = Math.Max(heightPx, 1) * EmuPorPixel;
        // The scale is the tighter of the two limits and never above 1, so images only shrink.
        // 1200x900 px gives 11,430,000 x 8,572,500 EMU and ratios 0.535 and 0.922, so the result
        // is 6,120,000 x 4,590,000 EMU. 400x300 px stays at 3,810,000 x 2,857,500.
        var escala = Math.Min(1.0, Math.Min(LarguraMaximaEmu / (double)largura, AlturaMaximaEmu / (double)altura));
        var cx = (long)(largura * escala);
        var cy = (long)(altura * escala);

        // The same numero serves as the drawing id, the picture id and the relationship id, so
        // each image gets its own ids, and they match its media entry.
        _corpo.Append("<w:p><w:pPr>").Append(quebrarPaginaAntes ? "<w:pageBreakBefore/>" : string.Empty)
            .Append("<w:jc w:val=\"center\"/></w:pPr><w:r><w:drawing>")
            .Append(CultureInfo.InvariantCulture, $"<wp:inline distT=\"0\" distB=\"0\" distL=\"0\" distR=\"0\"><wp:extent cx=\"{cx}\" cy=\"{cy}\"/>")
            .Append(CultureInfo.InvariantCulture, $"<wp:docPr id=\"{numero}\" name=\"Imagem {numero}\"/>")
            .Append("<a:graphic xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\">")
            .Append("<a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\">")
            .Append("<pic:pic xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\">")
            .Append(CultureInfo.InvariantCulture, $"<pic:nvPicPr><pic:cNvPr id=\"{numero}\" name=\"imagem{numero}.jpeg\"/><pic:cNvPicPr/></pic:nvPicPr>")
            .Append(CultureInfo.InvariantCulture, $"<pic:blipFill><a:blip r:embed=\"rIdImg{numero}\"/><a:stretch><a:fillRect/></a:stretch></pic:blipFill>")
            .Append(CultureInfo.InvariantCulture, $"<pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{cx}\" cy=\"{cy}\"/></a:xfrm>")
            .Append("<a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></pic:spPr></pic:pic></a:graphicData></a:graphic></wp:inline></w:drawing></w:r></w:p>");

        // A caption that is empty or only whitespace is left out. Otherwise it is trimmed and set
        // as a centered italic paragraph.
        if (!string.IsNullOrWhiteSpace(caption))
        {
            _corpo.Append("<w:p><w:pPr><w:jc w:val=\"center\"/></w:pPr>").Append(Run(caption.Trim(), italico: true)).Append("</w:p>");
        }
    }

    public async Task SalvarAsync(string path, CancellationToken cancellationToken)
    {
        using var memoria = new MemoryStream();
        // leaveOpen keeps memoria usable after the archive is disposed. Disposal writes the zip's
        // central directory, so ToArray must come after this block.
        using (var zip = new ZipArchive(memoria, ZipArchiveMode.Create, leaveOpen: true))
        {
            Escrever(zip, "[Content_Types].xml",
                "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                + "<Default Extension=\"jpeg\" ContentType=\"image/jpeg\"/>"
                + "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>"
                + "</Types>");
            Escrever(zip, "_rels/.rels",
                "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/>"
                + "</Relationships>");

            var relacoes = new StringBuilder("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
            for (var i = 1; i <= _imagens.Count; i++)
            {
                relacoes.Append(CultureInfo.InvariantCulture, $"<Relationship Id=\"rIdImg{i}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"media/imagem{i}.jpeg\"/>");
                // Images are stored without compression. Each entry stream is closed at the end of
                // its iteration, before the next entry is created.
                var entrada = zip.CreateEntry($"word/media/imagem{i}.jpeg", CompressionLevel.NoCompression);
                await using var destino = entrada.Open();
                await destino.WriteAsync(_imagens[i - 1], cancellationToken).ConfigureAwait(false);
            }

            Escrever(zip, "word/_rels/document.xml.rels", relacoes.Append("</Relationships>").ToString());
            // Only w, r and wp are declared at the root, while a and pic are declared on the
            // elements that use them. The section sets A4 (11906 x 16838 twips) with 1134-twip (2
            // cm) margins.
            Escrever(zip, "word/document.xml",
                "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\""
                + " xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\""
                + " xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\"><w:body>"
                + _corpo
                + "<w:sectPr><w:pgSz w:w=\"11906\" w:h=\"16838\"/><w:pgMar w:top=\"1134\" w:right=\"1134\" w:bottom=\"1134\" w:left=\"1134\" w:header=\"567\" w:footer=\"567\" w:gutter=\"0\"/></w:sectPr>"
                + "</w:body></w:document>");
        }

        // The file is written only after the whole package is built, so a failure while building
        // leaves the target path untouched.
        await File.WriteAllBytesAsync(path, memoria.ToArray(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Each part starts with a UTF-8 declaration and is written without a byte order mark.
    /// Disposing the writer closes the entry, which a zip in Create mode needs before another entry
    /// can be opened.
    /// </summary>
    private static void Escrever(ZipArchive zip, string nome, string xml)
    {
        using var escritor = new StreamWriter(zip.CreateEntry(nome).Open(), new UTF8Encoding(false));
        escritor.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
        escritor.Write(xml);
    }

    // Line breaks inside the text become <w:br/> and tabs <w:tab/>, so a multi-line value stays in
    // one paragraph.
    private static string Run(string? texto, bool negrito = false, bool italico = false, bool sublinhado = false, string? corHex = null, int tamanhoMeioPonto = 0)
    {
        // Children of w:rPr follow the schema order (b, i, color, sz, u), which Word enforces.
        var saida = new StringBuilder("<w:r>");
        // A color is used only when exactly six characters remain after trimming spaces and
        // leading '#'. "#C00000" gives C00000, while "F00" or an empty value sets no color.
        var cor = (corHex ?? string.Empty).Trim().TrimStart('#');
        if (negrito || italico || sublinhado || cor.Length == 6 || tamanhoMeioPonto > 0)
        {
            saida.Append("<w:rPr>")
                .Append(negrito ? "<w:b/>" : string.Empty)
                .Append(italico ? "<w:i/>" : string.Empty)
                .Append(cor.Length == 6 ? "<w:color w:val=\"" + SecurityElement.Escape(cor) + "\"/>" : string.Empty)
                .Append(tamanhoMeioPonto > 0 ? "<w:sz w:val=\"" + tamanhoMeioPonto.ToString(CultureInfo.InvariantCulture) + "\"/>" : string.Empty)
                .Append(sublinhado ? "<w:u w:val=\"single\"/>" : string.Empty)
                .Append("</w:rPr>");
        }

        // For example, "A\tB\r\nC" yields text A, a tab, text B, a line break, then text C, all in
        // this one run. xml:space="preserve" keeps the leading and trailing spaces of each piece.
        var linhas = (texto ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        for (var i = 0; i < linhas.Length; i++)
        {
            if (i > 0)
            {
                saida.Append("<w:br/>");
            }

            var partes = linhas[i].Split('\t');
            for (var j = 0; j < partes.Length; j++)
            {
                saida.Append(j > 0 ? "<w:tab/>" : string.Empty)
                    .Append("<w:t xml:space=\"preserve\">").Append(SecurityElement.Escape(partes[j])).Append("</w:t>");
            }
        }

        return saida.Append("</w:r>").ToString();
    }
}
