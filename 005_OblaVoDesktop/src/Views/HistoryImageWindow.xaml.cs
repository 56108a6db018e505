/*
 * Shows an exam image in a window and lets the user draw arrows, circles and text notes on a
 * Canvas layer (Camada) over it. Mouse down, move and up on the layer build one shape in progress.
 * Finished shapes and confirmed notes go into an ordered list that undo and clear work through.
 * Saving a copy and storing on the exam both render the on-screen image area, layer included,
 * through ComporImagem. Printing does the same but falls back to the plain image when nothing can
 * be rendered. Storing on the exam needs a service and a positive exam id: it writes a timestamped
 * JPEG into the exam's media folder and only then registers it.
 */
using System.Globalization;
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using OblaVo.Desktop.Services;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace OblaVo.Desktop.Views;

/// <summary>
/// Visualizador de imagem do exame. Desenha anotações em cima da imagem (seta, círculo,
/// texto), na cor escolhida, e oferece: imprimir o que estiver na tela, salvar uma cópia
/// anotada e, quando ligado a um exame, guardar a imagem anotada no próprio exame.
/// 
/// As anotações vivem numa camada <see cref="Canvas"/> por cima da imagem, e a cópia
/// anotada é um render da área onde a foto aparece; assim o que se salva é exatamente o
/// que está na tela. O arquivo original não é modificado.
/// </summary>
public partial class HistoryImageWindow : Window
{
    private readonly string _nome;
    private readonly BitmapSource _imagem;
    /// <summary>
    /// Committed annotation elements in the order they were added, so undo removes from the end. An
    /// arrow is two entries, its head and then its line, so it takes two undo steps: the line goes
    /// first and the head stays until the next one.
    /// </summary>
    private readonly List<UIElement> _anotacoes = new();
    private readonly long _procedimentoId;
    private readonly IProcedureUiService? _procedimentos;

    // "seta" | "circulo" | "texto" | null
    private string? _modo;
    /// <summary>
    /// Read when each shape or note is created, so changing it does not recolor annotations already
    /// drawn.
    /// </summary>
    private Color _cor = Colors.Red;
    /// <summary>
    /// Mouse-down point in Camada coordinates; the anchor from which the line or ellipse grows
    /// while dragging.
    /// </summary>
    private Point _inicio;
    /// <summary>
    /// Shape being dragged; it is already on the layer for live feedback but joins _anotacoes only
    /// on mouse up.
    /// </summary>
    private Shape? _emCurso;
    private bool _arrastando;
    /// <summary>
    /// The single text box not yet confirmed with Enter; it is never in _anotacoes, so undo and
    /// clear leave it alone.
    /// </summary>
    private TextBox? _textoEmEdicao;

    /// <param name="procedimentoId">Exame do qual a imagem veio. Com ele, o botão "Salvar no
    /// laudo" guarda a imagem anotada no próprio exame. Zero (ou <paramref name="procedimentos"/>
    /// nulo) desativa o botão, que é o caso de quem abre uma imagem avulsa.</param>
    public HistoryImageWindow(string name, BitmapSource image, long procedimentoId = 0,
        IProcedureUiService? procedimentos = null)
    {
        InitializeComponent();
        _nome = name ?? string.Empty;
        _imagem = image;
        _procedimentoId = procedimentoId;
        _procedimentos = procedimentos;
        // The button works only with both a service and an id above zero; OnSalvarNoLaudo checks
        // the same condition again.
        BotaoNoLaudo.IsEnabled = procedimentos is not null && procedimentoId > 0;
        // The XAML binds to Nome and Imagem; Nome gets the raw name, which may be null, while
        // _nome has null replaced by an empty string.
        DataContext = new { Nome = name, Imagem = image };
    }

    /// <summary>
    /// Grava a imagem já anotada na pasta do exame, como <c>nome-anotada-HHmmss.jpg</c>, e a
    /// registra como mídia de imagem do exame.
    /// </summary>
    private async void OnSalvarNoLaudo(object sender, RoutedEventArgs eventArgs)
    {
        // Same condition that disables the button; it also keeps every later use of _procedimentos
        // non-null.
        if (_procedimentos is null || _procedimentoId <= 0)
        {
            MessageBox.Show(this, "Esta imagem não está ligada a um exame desta tela.",
                "Anotação OblaVo", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Rendered before the first await, from the layout as it is now; null means the image area
        // has no measurable size.
        var composta = ComporImagem();
        if (composta is null)
        {
            MessageBox.Show(this, "Não há imagem para salvar.", "Anotação OblaVo",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the later MessageBox and
            // TextoStatus calls require.
            var pasta = await _procedimentos.GetMediaFolderAsync(_procedimentoId).ConfigureAwait(true);
            if (string.IsNullOrWhiteSpace(pasta))
            {
                MessageBox.Show(this, "Não foi possível localizar a pasta deste exame.",
                    "Anotação OblaVo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Does nothing if the folder already exists.
            Directory.CreateDirectory(pasta);
            var baseNome = Path.GetFileNameWithoutExtension(string.IsNullOrWhiteSpace(_nome)
                ? "imagem" : _nome);
            // Marcada e com horário: duas anotadas da mesma imagem não disputam o mesmo arquivo.
            var destino = Path.Combine(pasta,
                baseNome + "-anotada-" + DateTime.Now.ToString("HHmmss", CultureInfo.InvariantCulture)
                + ".jpg");
            var codificador = new JpegBitmapEncoder { QualityLevel = 92 };
            codificador.Frames.Add(BitmapFrame.Create(composta));
            // FileMode.Create replaces any file already at that path.
            using (var arquivo = new FileStream(destino, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                codificador.Save(arquivo);
            }

            // Registered only after the file is fully written and closed; if registration throws,
            // the JPEG stays in the folder.
            var mediaId = await _procedimentos.AddMediaAsync(_procedimentoId, destino, "I",
                "Imagem anotada").ConfigureAwait(true);
            TextoStatus.Text = "Imagem anotada salva no exame (mídia " + mediaId
                + ") e já marcada para o laudo. Ela também sobe para a nuvem junto com o exame.";
        }
        catch (NotSupportedException ex)
        {
            // Raised by a service mode that cannot write media to an exam.
            MessageBox.Show(this, "Este modo do aplicativo não grava mídia no exame: " + ex.Message,
                "Anotação OblaVo", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Não foi possível gravar a imagem no exame: " + ex.Message,
                "Anotação OblaVo", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(this, "O exame não aceitou a imagem anotada: " + ex.Message,
                "Anotação OblaVo", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // ── Ferramentas de anotação ────────────────────────────────────────────────

    private void OnModoSeta(object sender, RoutedEventArgs eventArgs) => DefinirModo("seta");
    private void OnModoCirculo(object sender, RoutedEventArgs eventArgs) => DefinirModo("circulo");
    private void OnModoTexto(object sender, RoutedEventArgs eventArgs) => DefinirModo("texto");

    private void OnCor(object sender, RoutedEventArgs eventArgs)
    {
        // The button's Tag holds a color string that ColorConverter parses, e.g. "Red" gives
        // Colors.Red; a string it cannot parse throws here.
        if (sender is FrameworkElement { Tag: string cor })
        {
            _cor = (Color)ColorConverter.ConvertFromString(cor)!;
        }
    }

    private void DefinirModo(string modo)
    {
        // Picking the active tool again switches annotation off: seta then seta gives null, seta
        // then circulo gives circulo.
        _modo = string.Equals(_modo, modo, StringComparison.Ordinal) ? null : modo;
        // Any non-null mode other than seta or circulo gets the text hint.
        TextoStatus.Text = _modo switch
        {
            null => "Anotação desligada. O arquivo original não é modificado.",
            "seta" => "Seta: arraste sobre a imagem para apontar o achado.",
            "circulo" => "Círculo: arraste para circular o achado.",
            _ => "Texto: clique no ponto desejado e digite (Enter confirma).",
        };
    }

    private void OnCamadaMouseDown(object sender, MouseButtonEventArgs eventArgs)
    {
        if (_modo is null)
        {
            return;
        }

        // Taken relative to Camada so it matches the Canvas.SetLeft/SetTop coordinates used for
        // the shapes.
        _inicio = eventArgs.GetPosition(Camada);
        if (_modo == "texto")
        {
            AbrirTexto(_inicio);
            return;
        }

        // The line starts with zero length at the click point; the ellipse is only placed here and
        // gets its size during the drag.
        _emCurso = _modo == "seta"
            ? new Line { Stroke = new SolidColorBrush(_cor), StrokeThickness = 3, X1 = _inicio.X, Y1 = _inicio.Y, X2 = _inicio.X, Y2 = _inicio.Y }
            : new Ellipse { Stroke = new SolidColorBrush(_cor), StrokeThickness = 3 };
        if (_emCurso is Ellipse elipse)
        {
            Canvas.SetLeft(elipse, _inicio.X);
            Canvas.SetTop(elipse, _inicio.Y);
        }

        Camada.Children.Add(_emCurso);
        _arrastando = true;
        // Capturing the mouse keeps move and up events coming even when the pointer leaves the
        // layer mid-drag.
        Camada.CaptureMouse();
    }

    private void OnCamadaMouseMove(object sender, MouseEventArgs eventArgs)
    {
        if (!_arrastando || _emCurso is null)
        {
            return;
        }

        var ponto = eventArgs.GetPosition(Camada);
        if (_emCurso is Line linha)
        {
            linha.X2 = ponto.X;
            linha.Y2 = ponto.Y;
        }
        else if (_emCurso is Ellipse elipse)
        {
            // Min and Abs let the drag go in any direction. Start (100,80) to (60,120) gives Left
            // 60, Top 80, Width 40 and Height 40.
            Canvas.SetLeft(elipse, Math.Min(_inicio.X, ponto.X));
            Canvas.SetTop(elipse, Math.Min(_inicio.Y, ponto.Y));
            elipse.Width = Math.Abs(ponto.X - _inicio.X);
            elipse.Height = Math.Abs(ponto.Y - _inicio.Y);
        }
    }

    private void OnCamadaMouseUp(object sender, MouseButtonEventArgs eventArgs)
    {
        if (!_arrastando || _emCurso is null)
        {
            return;
        }

        _arrastando = false;
        // Frees the mouse captured on mouse down.
        Camada.ReleaseMouseCapture();
        if (_emCurso is Line linha)
        {
            // A ponta da seta vira um triângulo apontando o sentido do gesto.
            var angulo = Math.Atan2(linha.Y2 - linha.Y1, linha.X2 - linha.X1);
            // Each edge of the head is 14 units long, spread ±0.4 rad around the direction back
            // along the line. For a drag straight right the angle is 0, so the corners are about
            // (X2−12.9, Y2±5.5).
            const double tamanho = 14;
            var ponta = new System.Windows.Shapes.Polygon
            {
                Fill = new SolidColorBrush(_cor),
                Points = new PointCollection
                {
                    new Point(linha.X2, linha.Y2),
                    new Point(linha.X2 - (tamanho * Math.Cos(angulo - 0.4)), linha.Y2 - (tamanho * Math.Sin(angulo - 0.4))),
                    new Point(linha.X2 - (tamanho * Math.Cos(angulo + 0.4)), linha.Y2 - (tamanho * Math.Sin(angulo + 0.4))),
                },
            };
            Camada.Children.Add(ponta);
            // The head is added to the list before its line, which sets the order in which undo
            // removes them.
            _anotacoes.Add(ponta);
        }

        // Ellipses under 6 units in either dimension are dropped as stray clicks. Lines are always
        // kept, even at zero length, and then get a head pointing right, since Atan2(0,0) is 0.
        if (_emCurso is Ellipse elipse && (elipse.Width < 6 || elipse.Height < 6))
        {
            Camada.Children.Remove(elipse);
        }
        else
        {
            _anotacoes.Add(_emCurso);
        }

        // Ends the drag so further mouse moves are ignored.
        _emCurso = null;
    }

    private void AbrirTexto(Point ponto)
    {
        // Uma nota por vez: um segundo clique descarta a caixa ainda não confirmada.
        if (_textoEmEdicao is not null)
        {
            // The earlier box's text is lost without becoming a note.
            Camada.Children.Remove(_textoEmEdicao);
        }

        _textoEmEdicao = new TextBox
        {
            Width = 220,
            FontSize = 15,
            Foreground = new SolidColorBrush(_cor),
            Background = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)),
            BorderBrush = new SolidColorBrush(_cor),
            BorderThickness = new Thickness(1),
        };
        Canvas.SetLeft(_textoEmEdicao, ponto.X);
        Canvas.SetTop(_textoEmEdicao, ponto.Y);
        // Only Enter commits; other keys reach the box as normal typing. The handler reads the
        // field, so it acts on whichever box is current.
        _textoEmEdicao.KeyDown += (_, tecla) =>
        {
            if (tecla.Key != Key.Enter || _textoEmEdicao is null)
            {
                return;
            }

            // Position is read before the box is removed, so the note appears exactly where the
            // box was.
            var texto = _textoEmEdicao.Text.Trim();
            var esquerda = Canvas.GetLeft(_textoEmEdicao);
            var topo = Canvas.GetTop(_textoEmEdicao);
            Camada.Children.Remove(_textoEmEdicao);
            _textoEmEdicao = null;
            // Enter on an empty or blank box just closes it, adding nothing.
            if (string.IsNullOrEmpty(texto))
            {
                return;
            }

            var confirmado = new TextBlock
            {
                Text = texto,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(_cor),
                Background = new SolidColorBrush(Color.FromArgb(160, 255, 255, 255)),
            };
            Canvas.SetLeft(confirmado, esquerda);
            Canvas.SetTop(confirmado, topo);
            Camada.Children.Add(confirmado);
            _anotacoes.Add(confirmado);
        };
        Camada.Children.Add(_textoEmEdicao);
        // Focus lets typing start without another click.
        _textoEmEdicao.Focus();
    }

    private void OnDesfazer(object sender, RoutedEventArgs eventArgs)
    {
        // Nothing to undo; the call does nothing.
        if (_anotacoes.Count == 0)
        {
            return;
        }

        var ultima = _anotacoes[^1];
        _anotacoes.RemoveAt(_anotacoes.Count - 1);
        Camada.Children.Remove(ultima);
    }

    private void OnLimparAnotacoes(object sender, RoutedEventArgs eventArgs)
    {
        // Only tracked annotations are removed; an open text box stays on the layer.
        foreach (var anotacao in _anotacoes)
        {
            Camada.Children.Remove(anotacao);
        }

        _anotacoes.Clear();
    }

    // ── Impressão e salvamento ─────────────────────────────────────────────────

    /// <summary>
    /// Imagem da janela com as anotações sobre ela: um render da área da imagem, com a
    /// camada de anotações, no tamanho em que aparece na tela.
    /// </summary>
    private BitmapSource? ComporImagem()
    {
        // Sizes are near zero before layout or when the area is hidden; null tells callers there
        // is nothing to render.
        if (AreaImagem.ActualWidth < 2 || AreaImagem.ActualHeight < 2)
        {
            return null;
        }

        // Rendered at 96 DPI, one pixel per device-independent unit, rounded: an area of
        // 812.4×600.6 gives an 812×601 bitmap whatever the screen's scaling.
        var alvo = new RenderTargetBitmap(
            (int)Math.Round(AreaImagem.ActualWidth), (int)Math.Round(AreaImagem.ActualHeight),
            96, 96, PixelFormats.Pbgra32);
        alvo.Render(AreaImagem);
        // Frozen so the bitmap can no longer change once handed to an encoder or the print page.
        alvo.Freeze();
        return alvo;
    }

    private void OnSalvarAnotada(object sender, RoutedEventArgs eventArgs)
    {
        var imagem = ComporImagem();
        if (imagem is null)
        {
            MessageBox.Show(this, "Não há imagem para salvar.", "Anotação OblaVo",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var baseNome = Path.GetFileNameWithoutExtension(string.IsNullOrWhiteSpace(_nome) ? "imagem" : _nome);
        var dialogo = new SaveFileDialog
        {
            Title = "Salvar a cópia anotada",
            FileName = baseNome + "-anotada.jpg",
            Filter = "Imagem JPEG|*.jpg",
            DefaultExt = ".jpg",
        };
        // ShowDialog returns bool?; cancelling or closing the dialog gives false or null and
        // nothing is written.
        if (dialogo.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            var codificador = new JpegBitmapEncoder { QualityLevel = 92 };
            codificador.Frames.Add(BitmapFrame.Create(imagem));
            // using var keeps the stream open until the end of the try block, after the status
            // text is set.
            using var arquivo = new FileStream(dialogo.FileName, FileMode.Create, FileAccess.Write, FileShare.None);
            codificador.Save(arquivo);
            TextoStatus.Text = "Cópia anotada salva em " + dialogo.FileName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Não foi possível salvar a cópia: " + ex.Message,
                "Anotação OblaVo", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnImprimir(object sender, RoutedEventArgs eventArgs)
    {
        // When the area cannot be rendered, the plain image is printed without annotations.
        var imagem = ComporImagem() ?? _imagem;
        if (imagem is null || imagem.PixelWidth <= 0 || imagem.PixelHeight <= 0)
        {
            MessageBox.Show(this, "Não há imagem carregada para imprimir.", "Impressão OblaVo",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // O diálogo normal do Windows escolhe a impressora. A página sai com margem e uma
        // legenda com o nome da imagem, ajustada à área imprimível da impressora escolhida.
        var dialogo = new PrintDialog();
        if (dialogo.ShowDialog() != true)
        {
            return;
        }

        // Printable area in device-independent units (1/96 inch), taken from the printer the user
        // chose.
        var larguraImprimivel = dialogo.PrintableAreaWidth;
        var altura = dialogo.PrintableAreaHeight;
        const double margem = 40;
        const double rodape = 40;
        // A margin on every side, plus a caption band under the image; each usable dimension has a
        // floor of 50.
        var larguraUtil = Math.Max(50, larguraImprimivel - (margem * 2));
        var alturaUtil = Math.Max(50, altura - (margem * 2) - rodape);
        // One uniform scale fits the image, shrinking or enlarging it. A Letter page gives
        // 816×1056, so the usable area is 736×936. An 800×600 image scales by min(0.92, 1.56) =
        // 0.92 to about 736×552.
        var fator = Math.Min(larguraUtil / imagem.PixelWidth, alturaUtil / imagem.PixelHeight);
        var imagemLargura = imagem.PixelWidth * fator;
        var imagemAltura = imagem.PixelHeight * fator;

        var pagina = new DrawingVisual();
        using (var desenho = pagina.RenderOpen())
        {
            desenho.DrawRectangle(Brushes.White, null, new Rect(0, 0, larguraImprimivel, altura));
            // Centered across the page and vertically within the usable band below the top margin.
            desenho.DrawImage(imagem, new Rect(
                (larguraImprimivel - imagemLargura) / 2,
                margem + ((alturaUtil - imagemAltura) / 2),
                imagemLargura, imagemAltura));
            // The count is of list entries, so each arrow adds two, head and line.
            var legenda = new FormattedText(_nome + (_anotacoes.Count > 0 ? "  ·  " + _anotacoes.Count + " anotação(ões)" : string.Empty),
                CultureInfo.GetCultureInfo("pt-BR"), FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 11, Brushes.Black, 1);
            // Centered, but never starting left of the margin; the caption sits 6 units below
            // where the bottom margin begins.
            desenho.DrawText(legenda, new Point(Math.Max(margem, (larguraImprimivel - legenda.Width) / 2),
                altura - margem + 6));
        }

        try
        {
            dialogo.PrintVisual(pagina, "OblaVo - imagem do exame");
        }
        catch (Exception ex) when (ex is InvalidOperationException or PrintQueueException)
        {
            MessageBox.Show(this, "A impressora não aceitou o trabalho: " + ex.Message,
                "Impressão OblaVo", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnClose(object sender, RoutedEventArgs eventArgs) => Close();

    private void OnKeyDown(object sender, KeyEventArgs eventArgs)
    {
        // ESC fecha o visualizador.
        if (eventArgs.Key == Key.Escape)
        {
            Close();
        }
    }
}
