/*
 * Draws an on-screen preview of a report as WPF bitmaps, one per page. Layout values are in PDF
 * points (72 per inch) with y measured up from the bottom of the page, and each drawing call
 * converts them to WPF units with Fator. Renderizar splits the wrapped text lines into text pages,
 * optionally adds one figure page, and labels each page. Every page starts with DesenharFolhaBase,
 * which draws the header band and title, and ends with DesenharRodape. ConverterParaImagem then
 * rasterizes the page at the requested zoom. GerarFotoDeExemplo writes a sample JPEG to disk and
 * reuses it on later calls.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

/// <summary>Renderiza a prévia visual do laudo com WPF.</summary>
internal static class LaudoPreviaRenderer
{
    /// <summary>
    /// Converts PDF points to WPF device-independent units (96 per inch), so 72 pt becomes 96.
    /// </summary>
    private const double Fator = 96d / 72d;

    /// <summary>
    /// Figure captions are taken from this list in order and repeat after the fourth, so figure 6
    /// (i = 5) gets the second entry.
    /// </summary>
    private static readonly string[] LegendasDeExemplo =
    {
        "Imagem capturada durante o procedimento.",
        "Aspecto do campo cirúrgico ao final do procedimento.",
        "Detalhe da estrutura avaliada no exame.",
        "Comparação dos achados antes e depois."
    };

    public static IReadOnlyList<LaudoPreviaPagina> Renderizar(LaudoEstilo estilo, int imagensPorFolha,
        string titulo, string textoRodape, IReadOnlyList<LaudoLinha> linhas,
        BitmapSource? logo = null, BitmapSource? imagemRodape = null, int figuras = 0, double escala = 1.0,
        int maximoDePaginasDeTexto = 3, string? prefixoDaFigura = null)
    {
        // Only 1, 2, 4, 6, 8 are accepted; a request of 3 falls back to the style's own
        // images-per-page value.
        int capacidade = imagensPorFolha is 1 or 2 or 4 or 6 or 8 ? imagensPorFolha : estilo.ImagensPorPagina;
        var paginas = new List<LaudoPreviaPagina>();
        var linhasPaginadas = BasicReportExporter.SimplePdfDocument.QuebrarLinhas(
            linhas, estilo.TamanhoFonte).ToList();
        // Pages needed are the ceiling of lines per page, with at least one and no more than the
        // cap. For example, 100 lines at 30 per page gives 4, which is capped to 3; the lines
        // beyond that are dropped by the Take below.
        var paginasDeTexto = Math.Min(maximoDePaginasDeTexto,
            Math.Max(1, (int)Math.Ceiling(linhasPaginadas.Count / (double)estilo.LinhasPorPagina)));
        // The total shown in each label counts the single figure page only when there are figures.
        var total = paginasDeTexto + (figuras > 0 ? 1 : 0);
        var numero = 1;

        // Chunk of an empty list yields nothing, so without this branch an empty report would
        // produce no page at all. This branch draws one page with only the header and footer.
        if (linhasPaginadas.Count == 0 && paginasDeTexto > 0)
        {
            paginas.Add(new LaudoPreviaPagina(numero, $"Página {numero} de {total} · texto e dados",
                DesenharPaginaDeTexto(estilo, Array.Empty<LaudoLinha>(), titulo, textoRodape, logo, imagemRodape, numero, total, escala)));
            numero++;
        }

        foreach (var bloco in linhasPaginadas.Chunk(estilo.LinhasPorPagina).Take(paginasDeTexto))
        {
            paginas.Add(new LaudoPreviaPagina(numero, $"Página {numero} de {total} · texto e dados",
                DesenharPaginaDeTexto(estilo, bloco.ToList(), titulo, textoRodape, logo, imagemRodape, numero, total, escala)));
            numero++;
        }

        if (figuras > 0)
        {
            // The label reports at most the capacity, even though every requested figure is drawn
            // on this one page.
            paginas.Add(new LaudoPreviaPagina(numero, $"Página {numero} de {total} · {Math.Min(figuras, capacidade)} imagens por folha",
                DesenharPaginaDeImagens(estilo, figuras, titulo, textoRodape, logo, imagemRodape, numero, total, escala, prefixoDaFigura)));
        }

        return paginas;
    }

    /// <summary>Gera (uma única vez) uma fotografia de cirurgia ilustrativa para a prévia.</summary>
    public static string GerarFotoDeExemplo(string pasta, int indice)
    {
        Directory.CreateDirectory(pasta);
        // A fixed two-digit name caches each sample by index, so index 3 maps to
        // exemplo-imagem-03.jpg, and an existing file is returned without being redrawn.
        var caminho = Path.Combine(pasta, $"exemplo-imagem-{indice.ToString("D2", System.Globalization.CultureInfo.InvariantCulture)}.jpg");
        if (File.Exists(caminho))
        {
            return caminho;
        }

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // Draws a 960×540 scene: a dark background, an inner panel, three ellipses, and a
            // centred caption 18 px above the bottom edge.
            dc.DrawRectangle(new SolidColorBrush(Cor("#0b1b2b")), null, new Rect(0, 0, 960, 540));
            dc.DrawRectangle(new SolidColorBrush(Cor("#123a63")), null, new Rect(57.6, 54, 844.8, 432));
            dc.DrawEllipse(new SolidColorBrush(Cor("#e0b48a")), null, new Point(364.8, 297), 172.8, 140.4);
            dc.DrawEllipse(new SolidColorBrush(Cor("#c98f66")), null, new Point(595.2, 270), 144, 118.8);
            dc.DrawEllipse(new SolidColorBrush(Cor("#9fb7cf")), null, new Point(499.2, 189), 48, 43.2);
            var formata = Texto($"Foto de exemplo {indice.ToString(System.Globalization.CultureInfo.InvariantCulture)}", 22, Brushes.White, negrito: true);
            dc.DrawText(formata, new Point((960 - formata.Width) / 2, 540 - formata.Height - 18));
        }

        // The canvas is rendered at 96 DPI, so one WPF unit equals one pixel and the shapes above
        // map directly to image pixels.
        var bitmap = new RenderTargetBitmap(960, 540, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);

        var codificador = new JpegBitmapEncoder { QualityLevel = 88 };
        codificador.Frames.Add(BitmapFrame.Create(bitmap));
        // FileMode.Create overwrites the file, although the file is only written here when it did
        // not exist yet.
        using var arquivo = new FileStream(caminho, FileMode.Create, FileAccess.Write, FileShare.None);
        codificador.Save(arquivo);

        return caminho;
    }

    private static BitmapSource DesenharPaginaDeTexto(LaudoEstilo estilo, IReadOnlyList<LaudoLinha> linhas,
        string titulo, string textoRodape, BitmapSource? logo, BitmapSource? imagemRodape, int numeroDaPagina, int totalDePaginas, double escala,
        string? prefixoDaFigura = null)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            DesenharFolhaBase(dc, estilo, titulo, logo);

            var cor = Cor(estilo.CorTexto);
            // y starts at the first baseline in PDF coordinates and decreases for each line,
            // because PDF y grows upward.
            var y = LaudoDocumentoLayout.YPrimeiraLinha(estilo);

            foreach (var linha in linhas)
            {
                var x = LaudoDocumentoLayout.MargemTexto;
                if (linha.Tipo != LaudoLinhaTipo.Normal)
                {
                    // List items get a bullet or "N."; a numbered item without a positive number
                    // falls back to "1.". The text is then indented by RecuoLista.
                    var marcador = linha.Tipo == LaudoLinhaTipo.Marcador ? "•"
                        : linha.Numero > 0 ? linha.Numero.ToString(System.Globalization.CultureInfo.InvariantCulture) + "." : "1.";
                    DesenharTexto(dc, marcador, x, y, estilo.TamanhoFonte, false, false, cor);
                    x += LaudoDocumentoLayout.RecuoLista;
                }

                foreach (var run in linha.Runs)
                {
                    // A run with a blank colour inherits the page text colour.
                    var corRun = string.IsNullOrWhiteSpace(run.CorHex) ? cor : Cor(run.CorHex);
                    // Each run advances x by its drawn width in points, so runs with different
                    // styles sit side by side on the same baseline.
                    x += DesenharTexto(dc, run.Texto ?? string.Empty, x, y, estilo.TamanhoFonte,
                        run.Negrito, run.Italico, corRun, run.Sublinhado);
                }

                y -= LaudoDocumentoLayout.AlturaLinha;
            }

            DesenharRodape(dc, estilo, textoRodape, imagemRodape, numeroDaPagina);
        }

        return ConverterParaImagem(visual, escala);
    }

    private static BitmapSource DesenharPaginaDeImagens(LaudoEstilo estilo, int figuras, string titulo,
        string textoRodape, BitmapSource? logo, BitmapSource? imagemRodape, int numeroDaPagina, int totalDePaginas, double escala,
        string? prefixoDaFigura = null)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            DesenharFolhaBase(dc, estilo, titulo, logo);

            var inicio = LaudoDocumentoLayout.YPrimeiraLinha(estilo);
            // The grid is fitted to a 515 pt width and the height between the first line and the
            // lower grid limit. Only the column count, cell width and cell height are used here.
            var (colunas, _, larguraCelula, maximoAltura) = LaudoDocumentoLayout.GradePara(
                figuras, largura: 515, altura: inicio - LaudoDocumentoLayout.LimiteInferiorGrade, espaco: LaudoDocumentoLayout.EspacoGrade, alturaLegenda: LaudoDocumentoLayout.AlturaLegendaGrade, aspecto: LaudoDocumentoLayout.AspectoPadrao);
            var corAcento = Cor(estilo.CorAcento);
            var corTexto = Cor(estilo.CorTexto);
            for (var i = 0; i < figuras; i++)
            {
                // Figures fill the grid row by row: with 2 columns, figure i = 3 goes to column 1,
                // row 1.
                var col = i % colunas;
                var lin = i / colunas;
                var x = LaudoDocumentoLayout.MargemGrade + col * (larguraCelula + LaudoDocumentoLayout.EspacoGrade);
                // Each row's top moves down by one cell height plus the gap, still in PDF
                // coordinates.
                var topo = inicio - lin * (maximoAltura + LaudoDocumentoLayout.EspacoGrade);
                var alturaDoQuadro = maximoAltura - LaudoDocumentoLayout.AlturaLegendaGrade;

                // The frame is flipped to WPF's top-down y, shifted 16 pt below the row top, and
                // made shorter by the caption height.
                var quadro = new Rect(x * Fator, (LaudoDocumentoLayout.AlturaPagina - topo + 16) * Fator, larguraCelula * Fator, alturaDoQuadro * Fator);
                dc.DrawRectangle(new SolidColorBrush(Cor("#e9eff6")), null, quadro);
                DesenharCamera(dc, quadro, corAcento);

                // A blank prefix falls back to "Fig."; any other prefix is trimmed before use.
                var prefixo = string.IsNullOrWhiteSpace(prefixoDaFigura) ? "Fig." : prefixoDaFigura.Trim();
                var legenda = $"{prefixo} {(i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)} - {LegendasDeExemplo[i % LegendasDeExemplo.Length]}";
                // The caption is shortened to the cell width and placed 4 pt above the bottom of
                // the cell.
                DesenharTexto(dc, BasicReportExporter.SimplePdfDocument.Encurtar(legenda, larguraCelula),
                    x, topo - maximoAltura + 4, LaudoDocumentoLayout.TamanhoLegenda, false, false, corTexto);
            }

            DesenharRodape(dc, estilo, textoRodape, imagemRodape, numeroDaPagina);
        }

        return ConverterParaImagem(visual, escala);
    }

    private static void DesenharFolhaBase(DrawingContext dc, LaudoEstilo estilo, string titulo,
        BitmapSource? logo)
    {
        const double larguraPagina = LaudoDocumentoLayout.LarguraPagina * Fator;
        const double alturaPagina = LaudoDocumentoLayout.AlturaPagina * Fator;

        // The border is inset by half a pixel so the 1-unit pen lines up with whole pixels and is
        // not clipped at the bitmap edge.
        dc.DrawRectangle(Brushes.White, new Pen(new SolidColorBrush(Cor("#dce5f1")), 1), new Rect(0.5, 0.5, larguraPagina - 1, alturaPagina - 1));

        var faixa = estilo.AlturaFaixa * Fator;
        dc.DrawRectangle(new SolidColorBrush(Cor(estilo.CorFaixa)), null, new Rect(0, 0, larguraPagina, faixa));

        var acento = new SolidColorBrush(Cor(estilo.CorAcento));
        // Light bands get a 2.5 pt accent strip below them. Other styles get 2 pt, except the
        // style with id "minimalista", which gets none.
        if (estilo.FaixaClara)
        {
            dc.DrawRectangle(acento, null, new Rect(0, faixa, larguraPagina, 2.5 * Fator));
        }
        else if (!string.Equals(estilo.Id, "minimalista", StringComparison.OrdinalIgnoreCase))
        {
            dc.DrawRectangle(acento, null, new Rect(0, faixa, larguraPagina, 2 * Fator));
        }

        var textoInicio = LaudoDocumentoLayout.MargemTexto;
        if (logo is not null && logo.PixelWidth > 0 && logo.PixelHeight > 0)
        {
            // The logo height is the band height minus 14, capped at 30 pt, and the width keeps
            // the aspect ratio up to 140 pt. For example, a 60 pt band and a 400×200 px logo give
            // 30 × 60 pt. The logo is centred vertically in the band.
            var alturaLogo = Math.Min(estilo.AlturaFaixa - 14d, 30d);
            var larguraLogo = Math.Min(140d, logo.PixelWidth * (alturaLogo / logo.PixelHeight));
            dc.DrawImage(logo, new Rect(LaudoDocumentoLayout.MargemTexto * Fator, (estilo.AlturaFaixa - alturaLogo) / 2 * Fator,
                larguraLogo * Fator, alturaLogo * Fator));
            // The title then starts 14 pt to the right of the logo.
            textoInicio = LaudoDocumentoLayout.MargemTexto + larguraLogo + 14;
        }

        // The title baseline sits 18 pt above the lower edge of the band.
        DesenharTexto(dc, titulo, textoInicio, LaudoDocumentoLayout.AlturaPagina - estilo.AlturaFaixa + 18, LaudoDocumentoLayout.TamanhoTitulo, true, false, Cor(estilo.CorTituloFaixa));
    }

    private static void DesenharRodape(DrawingContext dc, LaudoEstilo estilo, string textoRodape,
        BitmapSource? imagemRodape, int numeroDaPagina)
    {
        var corAcento = Cor(estilo.CorAcento);
        var corTexto = Cor(estilo.CorTexto);

        // Unlike the text calls, this y is used without flipping, so it is measured from the top
        // of the page.
        const double yLinha = 794;
        var linha = new Pen(new SolidColorBrush(corAcento), 0.5 * Fator);
        dc.DrawLine(linha, new Point(LaudoDocumentoLayout.MargemTexto * Fator, yLinha * Fator), new Point(545 * Fator, yLinha * Fator));

        if (!string.IsNullOrWhiteSpace(textoRodape))
        {
            DesenharTexto(dc, BasicReportExporter.SimplePdfDocument.Encurtar(textoRodape, 380), LaudoDocumentoLayout.MargemTexto, LaudoDocumentoLayout.BaseDoRodape, LaudoDocumentoLayout.TamanhoRodape, false, false, corTexto);
        }

        // Page numbering is right-aligned at x = 545 by subtracting the measured width of the
        // text.
        var paginacao = $"Pagina {numeroDaPagina.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        var larguraPaginacao = BasicReportExporter.SimplePdfDocument.MedirTexto(paginacao, false, false, LaudoDocumentoLayout.TamanhoRodape);
        DesenharTexto(dc, paginacao, 545 - larguraPaginacao, LaudoDocumentoLayout.BaseDoRodape, LaudoDocumentoLayout.TamanhoRodape, false, false, corTexto);

        if (imagemRodape is not null && imagemRodape.PixelWidth > 0 && imagemRodape.PixelHeight > 0)
        {
            // The footer image is at most 22 pt tall (or a quarter of its pixel height, if
            // smaller), keeps its aspect ratio, is centred horizontally, and ends 812 pt from the
            // top.
            var altura = Math.Min(22, imagemRodape.PixelHeight * 0.25);
            var largura = imagemRodape.PixelWidth * (altura / imagemRodape.PixelHeight);
            dc.DrawImage(imagemRodape, new Rect((LaudoDocumentoLayout.LarguraPagina - largura) / 2 * Fator, (812 - altura) * Fator,
                largura * Fator, altura * Fator));
        }
    }

    /// <summary>Desenha uma câmera simplificada, ocupando a área da imagem.</summary>
    private static void DesenharCamera(DrawingContext dc, Rect quadro, Color cor)
    {
        var pincel = new SolidColorBrush(cor) { Opacity = 0.55 };
        // The icon is sized at 30% of the frame's shorter side: a 200×150 frame gives size 45 and
        // a 45×32.4 body, centred in the frame.
        var tamanho = Math.Min(quadro.Width, quadro.Height) * 0.3;
        var corpo = new Rect(
            quadro.X + (quadro.Width - tamanho) / 2,
            quadro.Y + (quadro.Height - tamanho * 0.72) / 2,
            tamanho, tamanho * 0.72);

        dc.DrawRoundedRectangle(pincel, null, corpo, tamanho * 0.1, tamanho * 0.1);
        dc.DrawRoundedRectangle(pincel, null,
            new Rect(corpo.X + tamanho * 0.16, corpo.Y - tamanho * 0.13, tamanho * 0.3, tamanho * 0.14),
            tamanho * 0.03, tamanho * 0.03);
        dc.DrawEllipse(null, new Pen(pincel, tamanho * 0.08),
            new Point(corpo.X + corpo.Width / 2, corpo.Y + corpo.Height / 2), tamanho * 0.2, tamanho * 0.2);
        dc.DrawEllipse(new SolidColorBrush(Cor("#e9eff6")), null,
            new Point(corpo.X + corpo.Width / 2, corpo.Y + corpo.Height / 2), tamanho * 0.08, tamanho * 0.08);

        // The label size has a 6.5 pt floor and is placed below the body at a distance of 0.2
        // times the icon size.
        var formata = Texto("imagem capturada", Math.Max(6.5, tamanho * 0.17), new SolidColorBrush(Cor("#5b7290")));
        dc.DrawText(formata, new Point(quadro.X + (quadro.Width - formata.Width) / 2, corpo.Bottom + tamanho * 0.2));
    }

    /// <summary>Desenha um texto com baseline alinhada às coordenadas de PDF e devolve sua largura.</summary>
    private static double DesenharTexto(DrawingContext dc, string texto, double x, double yBase,
        double tamanho, bool negrito, bool italico, Color cor, bool sublinhado = false)
    {
        if (string.IsNullOrEmpty(texto))
        {
            return 0;
        }

        var formata = Texto(texto, tamanho, new SolidColorBrush(cor), negrito, italico);
        // Flips the PDF y to top-down coordinates and subtracts the baseline offset, so the text
        // baseline, not the text's top edge, lands on yBase.
        var topo = (LaudoDocumentoLayout.AlturaPagina - yBase) * Fator - formata.Baseline;
        dc.DrawText(formata, new Point(x * Fator, topo));

        // The width includes trailing spaces and is converted back to points, so callers can chain
        // runs without losing the space between words.
        var largura = formata.WidthIncludingTrailingWhitespace / Fator;
        if (sublinhado)
        {
            // The underline is a 0.6 pt bar placed 1.4 pt below the baseline, as long as the
            // measured width.
            dc.DrawRectangle(new SolidColorBrush(cor), null, new Rect(
                x * Fator, topo + formata.Baseline + 1.4 * Fator,
                largura * Fator, 0.6 * Fator));
        }

        return largura;
    }

    private static FormattedText Texto(string texto, double tamanho, Brush pincel, bool negrito = false, bool italico = false)
    {
        var tipo = new Typeface(new FontFamily("Arial"), italico ? FontStyles.Italic : FontStyles.Normal,
            negrito ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
        // The size is given in points and scaled by Fator, and pixelsPerDip is fixed at 1.0.
        return new FormattedText(texto, System.Globalization.CultureInfo.GetCultureInfo("pt-BR"),
            FlowDirection.LeftToRight, tipo, tamanho * Fator, pincel, 1.0);
    }

    private static BitmapSource ConverterParaImagem(DrawingVisual visual, double escala)
    {
        // A zoom of zero or less falls back to 1.0.
        var zoom = escala <= 0 ? 1.0 : escala;
        var largura = (int)Math.Ceiling(LaudoDocumentoLayout.LarguraPagina * Fator * zoom);
        var altura = (int)Math.Ceiling(LaudoDocumentoLayout.AlturaPagina * Fator * zoom);
        // The pixel size and DPI are both multiplied by the zoom, so the same visual fills the
        // larger bitmap. For example, zoom 2 gives 192 DPI and twice the pixels.
        var bitmap = new RenderTargetBitmap(largura, altura, 96 * zoom, 96 * zoom, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Freezing makes the bitmap read-only, so it can be used from other threads.
        bitmap.Freeze();
        return bitmap;
    }

    private static Color Cor(string hex)
    {
        var (r, g, b) = LaudoTextoRico.Componentes(hex);
        // Each component from Componentes is scaled by 255 and rounded to a byte.
        return Color.FromRgb((byte)Math.Round(r * 255), (byte)Math.Round(g * 255), (byte)Math.Round(b * 255));
    }
}
