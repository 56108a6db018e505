/*
 * Provides the DICOM viewer window, which turns mouse, toolbar and timer input into calls on
 * DicomViewerViewModel and into changes to the XAML transforms Escala, EspelhoEscala, Rotacao and
 * Translacao. Files, folders and slice changes go through the view model, which reports each new
 * bitmap through ImagemAtualizada. The window then resizes the overlay canvases, fits the image
 * once per open, syncs the slice slider and redraws the overlays. Zoom, rotation and mirroring are
 * held in fields and pushed to the transforms by AplicarTransformacao. Measurements live in the
 * view model's Measurements list and are redrawn from scratch after every change to the view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;
using OblaVo.Desktop.ViewModels;
using Microsoft.Win32;

namespace OblaVo.Desktop.Views;

/// <summary>
/// Visualizador DICOM: abre arquivos ou pastas, ajusta janela e nivel, zoom, rotacao e espelho,
/// mede distancias, angulos e regioes, anota, reproduz em cine, exporta e imprime.
/// </summary>
public partial class DicomViewerWindow : Window
{
    /// <summary>
    /// Static brushes are shared by all viewer windows; CorMarca draws ordinary marks and drafts,
    /// and CorMarcaSelecionada draws the measurement that equals SelectedMeasurement.
    /// </summary>
    private static readonly Brush CorMarca = new SolidColorBrush(Color.FromRgb(90, 209, 232));
    private static readonly Brush CorMarcaSelecionada = new SolidColorBrush(Color.FromRgb(255, 193, 7));
    private readonly DicomViewerViewModel _viewModel;
    private readonly IFilePickerService _picker;
    /// <summary>
    /// Points clicked so far for an angle still being built; they are cleared once three are
    /// collected or when the tool changes.
    /// </summary>
    private readonly List<DicomPoint> _pontos = new();
    private readonly DispatcherTimer _cine;
    private readonly IReadOnlyList<string> _caminhosIniciais;
    /// <summary>
    /// Set on left press for WindowLevel and for the drag tools (Measure, Region); it is cleared on
    /// left release.
    /// </summary>
    private bool _arrastando;
    private bool _movendo;
    private bool _zoomArrastando;
    private Point _ultimoMouse;
    private DicomPoint _pontoInicial;
    private DicomPoint _pontoAtual;
    private bool _sincronizandoSlider;
    /// <summary>
    /// Becomes true after the first fit-to-screen following an open, so later image updates such as
    /// slice changes or contrast drags keep the user's zoom and pan.
    /// </summary>
    private bool _ajustadoAoAbrir;
    private double _zoom = 1;
    /// <summary>
    /// Rotation in degrees; Girar_Click keeps it to 0, 90, 180 or 270.
    /// </summary>
    private int _rotacao;
    /// <summary>
    /// Mirror factors are either 1 or -1 and are fed straight into EspelhoEscala.
    /// </summary>
    private double _espelhoX = 1;
    private double _espelhoY = 1;
    /// <summary>
    /// Tool names match the Tag strings of the toolbar buttons and are compared as exact,
    /// case-sensitive strings.
    /// </summary>
    private string FerramentaAtual { get; set; } = "WindowLevel";

    public DicomViewerWindow(DicomViewerViewModel viewModel, IFilePickerService picker, IReadOnlyList<string> caminhosIniciais = null)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(picker);
        _viewModel = viewModel;
        _picker = picker;
        // A null list becomes empty, so OnLoaded can test Count without a null check.
        _caminhosIniciais = caminhosIniciais ?? Array.Empty<string>();
        InitializeComponent();
        DataContext = _viewModel;
        // This handler is removed again in OnClosed.
        _viewModel.ImagemAtualizada += OnImagemAtualizada;
        // 100 ms matches the default of 10 frames per second; Cine_Checked replaces the interval
        // from the combo box.
        _cine = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _cine.Tick += Cine_Tick;
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    /// <summary>
    /// Abre o visualizador e, se vierem caminhos, ja os carrega.
    /// </summary>
    public static void AbrirCom(Window dono, IFilePickerService picker, IReadOnlyList<string>? caminhos = null)
    {
        ArgumentNullException.ThrowIfNull(picker);
        // Each window gets its own new view model, so series, measurements and view state are
        // never shared between windows.
        var janela = new DicomViewerWindow(new DicomViewerViewModel(), picker, caminhos) { Owner = dono };
        janela.Show();
    }

    /// <summary>
    /// Runs once the window is in the visual tree; with no initial paths and no series loaded yet,
    /// it asks for a folder right away.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs eventArgs)
    {
        // Applies the smoothing checkbox's starting state to ImagemDicom before any image is
        // shown.
        AtualizarModoInterpolacao();
        if (_caminhosIniciais.Count > 0)
        {
            // O ajuste de vista vem pelo evento ImagemAtualizada; aqui so carrega.
            await _viewModel.AbrirAsync(_caminhosIniciais).ConfigureAwait(true);
            return;
        }
        // The folder prompt only appears when nothing is loaded; a cancelled or blank choice
        // leaves the window empty.
        if (_viewModel.Series.Count == 0)
        {
            var pasta = _picker.SelectFolder("Escolha a pasta com as imagens DICOM");
            if (!string.IsNullOrWhiteSpace(pasta))
            {
                await _viewModel.AbrirAsync(new[] { pasta }).ConfigureAwait(true);
            }
        }
    }

    private void OnClosed(object sender, EventArgs eventArgs)
    {
        _cine.Stop();
        _viewModel.ImagemAtualizada -= OnImagemAtualizada;
    }

    /// <summary>
    /// Runs after every image change, whether from opening, a slice change or a contrast
    /// adjustment.
    /// </summary>
    private void OnImagemAtualizada(object sender, EventArgs eventArgs)
    {
        // The empty-state notice is shown only while there is no bitmap.
        AvisoVazio.Visibility = _viewModel.Imagem == null ? Visibility.Visible : Visibility.Collapsed;
        if (_viewModel.Imagem != null)
        {
            // Both overlay canvases take the bitmap's pixel width and height, so they cover the
            // same extent as the image.
            var w = _viewModel.Imagem.PixelWidth;
            var h = _viewModel.Imagem.PixelHeight;
            CamadaMedidas.Width = w;
            CamadaMedidas.Height = h;
            CamadaRascunho.Width = w;
            CamadaRascunho.Height = h;
        }
        // Fits only the first image after an open; AbrirArquivos_Click and AbrirPasta_Click reset
        // the flag so a new study fits again.
        if (!_ajustadoAoAbrir && _viewModel.Imagem != null)
        {
            _ajustadoAoAbrir = true;
            AjustarParaTela();
        }
        // The slider is synced before redrawing, because the redraw shows only measurements whose
        // SliceIndex matches the current frame.
        SincronizarSlider();
        RedesenharMedidas();
    }

    private async void AbrirArquivos_Click(object sender, RoutedEventArgs eventArgs)
    {
        var caminhos = _picker.SelectSendableFiles("Escolha os arquivos DICOM (um ou varios)");
        if (caminhos.Count == 0)
        {
            return;
        }
        // The flag is reset only after a non-empty selection, so a cancelled dialog keeps the
        // current view.
        _ajustadoAoAbrir = false;
        await _viewModel.AbrirAsync(caminhos).ConfigureAwait(true);
    }

    private async void AbrirPasta_Click(object sender, RoutedEventArgs eventArgs)
    {
        var pasta = _picker.SelectFolder("Escolha a pasta com as imagens DICOM");
        if (string.IsNullOrWhiteSpace(pasta))
        {
            return;
        }
        _ajustadoAoAbrir = false;
        await _viewModel.AbrirAsync(new[] { pasta }).ConfigureAwait(true);
    }

    private void Ferramenta_Click(object sender, RoutedEventArgs eventArgs)
    {
        // A sender without a string Tag falls back to WindowLevel.
        var ferramenta = (sender as FrameworkElement)?.Tag as string ?? "WindowLevel";
        FerramentaAtual = ferramenta;
        // Switching tools drops any angle that was only partly clicked.
        _pontos.Clear();
        var selecionadas = new[] {
            (FerramentaJanela, "WindowLevel"),
            (FerramentaMover, "Pan"),
            (FerramentaZoom, "Zoom"),
            (FerramentaMedir, "Measure"),
            (FerramentaAngulo, "Angle"),
            (FerramentaRegiao, "Region"),
            (FerramentaTexto, "Annotation")
        };
        // The toggle buttons behave like a radio group: only the button whose name equals the
        // chosen tool stays checked.
        foreach (var (botao, nome) in selecionadas)
        {
            botao.IsChecked = string.Equals(nome, ferramenta, StringComparison.Ordinal);
        }
        // Annotation and any unknown tag share the last, default message.
        _viewModel.Status = ferramenta switch
        {
            "WindowLevel" => "Arraste sobre a imagem para ajustar o contraste (janela) e o brilho (nivel).",
            "Zoom" => "Arraste na vertical para ampliar ou reduzir.",
            "Pan" => "Arraste para mover a imagem.",
            "Measure" => "Arraste de um ponto ao outro para medir a distancia.",
            "Angle" => "Clique no primeiro ponto do angulo.",
            "Region" => "Arraste para marcar a regiao de interesse (media, desvio e area).",
            _ => "Escreva o texto na caixa da barra e clique na imagem."
        };
        // Redraws so that the dropped angle points disappear from the overlay.
        RedesenharMedidas();
    }

    private void Ajustar_Click(object sender, RoutedEventArgs eventArgs) => AjustarParaTela();

    private void TamanhoReal_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Goes back to one-to-one scale with no pan; rotation and mirroring are kept.
        _zoom = 1;
        Translacao.X = 0;
        Translacao.Y = 0;
        AplicarTransformacao();
    }

    private void Girar_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Steps through 0, 90, 180, 270 and wraps back to 0.
        _rotacao = (_rotacao + 90) % 360;
        AplicarTransformacao();
    }

    private void EspelharH_Click(object sender, RoutedEventArgs eventArgs)
    {
        _espelhoX = -_espelhoX;
        AplicarTransformacao();
    }

    private void EspelharV_Click(object sender, RoutedEventArgs eventArgs)
    {
        _espelhoY = -_espelhoY;
        AplicarTransformacao();
    }

    private void Inverter_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Copies the toggle's current state, treating an indeterminate or null state as not
        // inverted.
        _viewModel.Inverter = InverterToggle.IsChecked == true;
    }

    private void Suave_Click(object sender, RoutedEventArgs eventArgs) => AtualizarModoInterpolacao();

    private void AtualizarModoInterpolacao()
    {
        // HighQuality smooths the enlarged pixels; NearestNeighbor keeps them as sharp blocks.
        RenderOptions.SetBitmapScalingMode(ImagemDicom, SuaveCheck.IsChecked == true
            ? BitmapScalingMode.HighQuality
            : BitmapScalingMode.NearestNeighbor);
    }

    private void ExportarPng_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (_viewModel.Imagem == null)
        {
            return;
        }
        // The timestamp uses a fixed numeric format with the invariant culture, so the default
        // file name does not depend on regional settings.
        var nome = "dicom-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".png";
        var caminho = _picker.SelectSaveFile("Salvar imagem", nome, "Imagem PNG (*.png)|*.png", ".png");
        if (string.IsNullOrWhiteSpace(caminho))
        {
            return;
        }
        // Only I/O and permission errors become a status message; any other exception from
        // SalvarPng is not caught here.
        try
        {
            DicomViewerViewModel.SalvarPng(_viewModel.Imagem, caminho);
            _viewModel.Status = "Imagem salva em " + caminho;
        }
        catch (Exception erro) when (erro is IOException || erro is UnauthorizedAccessException)
        {
            _viewModel.Status = "Nao foi possivel salvar a imagem: " + erro.Message;
        }
    }

    private void ExportarMedidas_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Without measurements there is nothing to export, so no dialog is opened.
        if (_viewModel.Measurements.Count == 0)
        {
            return;
        }
        var nome = "medidas-dicom-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".csv";
        var caminho = _picker.SelectSaveFile("Salvar medidas", nome, "Planilha CSV (*.csv)|*.csv", ".csv");
        if (string.IsNullOrWhiteSpace(caminho))
        {
            return;
        }
        try
        {
            // The whole text comes from MedidasComoTexto and is written in one call, replacing any
            // existing file at that path.
            File.WriteAllText(caminho, _viewModel.MedidasComoTexto());
            _viewModel.Status = "Medidas salvas em " + caminho;
        }
        catch (Exception erro) when (erro is IOException || erro is UnauthorizedAccessException)
        {
            _viewModel.Status = "Nao foi possivel salvar as medidas: " + erro.Message;
        }
    }

    private void Imprimir_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (_viewModel.Imagem == null)
        {
            return;
        }
        var imprimir = new System.Windows.Controls.PrintDialog();
        if (imprimir.ShowDialog() != true)
        {
            return;
        }
        // Margin on each side of the printable area; the Math.Max floors keep the usable area at
        // least 50 by 50 even on a very small page.
        const double margem = 37;
        var larguraUtil = Math.Max(50, imprimir.PrintableAreaWidth - margem * 2);
        var alturaUtil = Math.Max(50, imprimir.PrintableAreaHeight - margem * 2);
        // Uniform scale that fits the image inside the usable area; for example, an 816 by 1056
        // printable area gives 742 by 982 usable, and a 512 by 512 image gets min(1.449, 1.918) =
        // 1.449, so it prints at 742 by 742.
        var escala = Math.Min(larguraUtil / _viewModel.Imagem.PixelWidth, alturaUtil / _viewModel.Imagem.PixelHeight);
        var largura = _viewModel.Imagem.PixelWidth * escala;
        var altura = _viewModel.Imagem.PixelHeight * escala;
        var pagina = new Grid { Width = imprimir.PrintableAreaWidth, Height = imprimir.PrintableAreaHeight };
        // The header joins patient, slice and info text with wide spaces; null patient or info
        // become empty strings.
        var linhaTopo = new TextBlock
        {
            Text = (_viewModel.Paciente ?? "") + "   " + _viewModel.FatiaAtualTexto + "   " + (_viewModel.Informacoes ?? ""),
            Margin = new Thickness(margem, 18, margem, 0),
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Left,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
        };
        pagina.Children.Add(linhaTopo);
        // The bitmap is printed as it is, without the on-screen zoom, rotation, mirroring or
        // measurement overlays.
        var imagem = new Image
        {
            Source = _viewModel.Imagem,
            Width = largura,
            Height = altura,
            Stretch = Stretch.Fill,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        pagina.Children.Add(imagem);
        // A grid built in code has no layout until it is measured and arranged on the page size.
        var tamanhoPagina = new Size(imprimir.PrintableAreaWidth, imprimir.PrintableAreaHeight);
        pagina.Measure(tamanhoPagina);
        pagina.Arrange(new Rect(tamanhoPagina));
        imprimir.PrintVisual(pagina, "OblaVo - imagem DICOM");
        _viewModel.Status = "Imagem enviada para a impressora.";
    }

    private async void ExportarSerie_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Export needs at least one loaded series; the folder choice and the writing are left to
        // ExportarSerieAsync.
        if (_viewModel.Series.Count == 0)
        {
            return;
        }
        var pasta = _picker.SelectFolder("Escolha a pasta para salvar as imagens da serie");
        if (string.IsNullOrWhiteSpace(pasta))
        {
            return;
        }
        await _viewModel.ExportarSerieAsync(pasta).ConfigureAwait(true);
    }

    /// <summary>Liga o cine (reproducao em loop), por padrao a 10 quadros/s.</summary>
    private void Cine_Checked(object sender, RoutedEventArgs eventArgs)
    {
        // Quadros por segundo escolhidos no combo, entre 1 e 60.
        var fps = 10;
        // The selected item's content is read as an invariant-culture integer; an empty selection
        // or non-numeric content keeps the default of 10.
        if (ComboFps.SelectedItem is ComboBoxItem item && int.TryParse(Convert.ToString(item.Content, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var f))
        {
            fps = Math.Clamp(f, 1, 60);
        }
        // For example, 25 frames per second gives a 40 ms interval, and the clamp limits the
        // interval to between about 16.7 ms and 1000 ms.
        _cine.Interval = TimeSpan.FromMilliseconds(1000.0 / fps);
        _cine.Start();
        _viewModel.Status = "Cine ligado a " + fps.ToString(CultureInfo.CurrentCulture) + " quadros por segundo.";
    }

    private void Cine_Unchecked(object sender, RoutedEventArgs eventArgs)
    {
        _cine.Stop();
        _viewModel.Status = "Cine desligado.";
    }

    /// <summary>
    /// Each tick asks for the next frame; the modulo turns index Count - 1 into 0, so with 20
    /// slices frame 19 is followed by frame 0.
    /// </summary>
    private async void Cine_Tick(object sender, EventArgs eventArgs)
    {
        // Sem fatias (so uma imagem) o cine nao avanca.
        if (_viewModel.Slices.Count <= 1)
        {
            return;
        }
        // Past the last slice the cine starts again at the first.
        await _viewModel.IrParaQuadroAsync((_viewModel.QuadroAtual + 1) % _viewModel.Slices.Count).ConfigureAwait(true);
    }

    /// <summary>
    /// Moves only on user changes; updates made by SincronizarSlider are ignored through the flag,
    /// so they do not ask for the frame again.
    /// </summary>
    private async void SliderFatias_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> eventArgs)
    {
        if (_sincronizandoSlider)
        {
            return;
        }
        // The slider value is a double and is rounded to the nearest frame index, so 4.6 goes to
        // frame 5.
        await _viewModel.IrParaQuadroAsync((int)Math.Round(eventArgs.NewValue)).ConfigureAwait(true);
    }

    private async void PrimeiraFatia_Click(object sender, RoutedEventArgs eventArgs)
    {
        await _viewModel.IrParaQuadroAsync(0).ConfigureAwait(true);
    }

    private async void UltimaFatia_Click(object sender, RoutedEventArgs eventArgs)
    {
        await _viewModel.IrParaQuadroAsync(_viewModel.Slices.Count - 1).ConfigureAwait(true);
    }

    /// <summary>
    /// Mantem o cursor da fatia alinhado com o estado da vista (cine e trocas o movem).
    /// </summary>
    private void SincronizarSlider()
    {
        // The flag is raised before touching Maximum or Value, because both can raise
        // ValueChanged; the finally block lowers it even if an assignment throws.
        _sincronizandoSlider = true;
        try
        {
            // With no slices the maximum stays at 0 instead of -1.
            SliderFatias.Maximum = Math.Max(0, _viewModel.Slices.Count - 1);
            // Value is clamped against the Maximum just set, so it always lies inside the slider's
            // range.
            SliderFatias.Value = Math.Clamp(_viewModel.QuadroAtual, 0, SliderFatias.Maximum);
        }
        finally
        {
            _sincronizandoSlider = false;
        }
    }

    /// <summary>
    /// Copies the zoom, mirror and rotation fields into the render transforms, reports the zoom to
    /// the view model and redraws, because overlay stroke widths depend on zoom.
    /// </summary>
    private void AplicarTransformacao()
    {
        Escala.ScaleX = _zoom;
        Escala.ScaleY = _zoom;
        EspelhoEscala.ScaleX = _espelhoX;
        EspelhoEscala.ScaleY = _espelhoY;
        Rotacao.Angle = _rotacao;
        _viewModel.Zoom = _zoom;
        RedesenharMedidas();
    }

    /// <summary>Ajusta a imagem a area: em 90 e 270 troca largura e altura.</summary>
    private void AjustarParaTela()
    {
        // Does nothing until there is an image and the area has been laid out;
        // AreaImagem_SizeChanged retries once the area has a real size.
        if (_viewModel.Imagem == null || AreaImagem.ActualWidth <= 1 || AreaImagem.ActualHeight <= 1)
        {
            return;
        }
        var larguraImagem = _viewModel.Imagem.PixelWidth;
        var alturaImagem = _viewModel.Imagem.PixelHeight;
        // At 90 or 270 degrees the image appears on its side, so its width and height swap roles
        // in the fit.
        var troca = _rotacao is 90 or 270;
        var larguraTotal = troca ? alturaImagem : larguraImagem;
        var alturaTotal = troca ? larguraImagem : alturaImagem;
        if (larguraTotal <= 0 || alturaTotal <= 0)
        {
            return;
        }
        // Keeps a 12-unit border; for example, a 1012 by 812 area and a 512 by 256 image give
        // min(1000/512, 800/256) = 1.953 at 0 degrees, but at 90 degrees min(1000/256, 800/512) =
        // 1.5625.
        _zoom = Math.Min((AreaImagem.ActualWidth - 12) / larguraTotal, (AreaImagem.ActualHeight - 12) / alturaTotal);
        // The fit is clamped to 0.02 through 20, a different range from the 0.05 through 40 used
        // by wheel and drag zoom.
        _zoom = Math.Clamp(_zoom, 0.02, 20);
        // Fitting also recentres by clearing any pan.
        Translacao.X = 0;
        Translacao.Y = 0;
        AplicarTransformacao();
    }

    private void AreaImagem_SizeChanged(object sender, SizeChangedEventArgs eventArgs)
    {
        // O ajuste inicial pode acontecer antes de a area ter tamanho real. E reajustado
        // assim que a area ganha largura — so uma vez, para nao brigar com o zoom do usuario.
        if (_ajustadoAoAbrir || _viewModel.Imagem == null)
        {
            return;
        }
        // Widths of 10 or less are still treated as not yet laid out.
        if (eventArgs.NewSize.Width > 10)
        {
            _ajustadoAoAbrir = true;
            AjustarParaTela();
        }
    }

    private void AreaImagem_MouseWheel(object sender, MouseWheelEventArgs eventArgs)
    {
        if (_viewModel.Imagem == null)
        {
            return;
        }
        var posicao = eventArgs.GetPosition(AreaImagem);
        // The image point under the cursor, read under the old zoom, before Escala changes.
        var pontoImagem = ParaContainer(posicao);
        // Each wheel event scales by 1.15 in or out whatever the size of Delta, so two notches in
        // take zoom 1 to 1.3225.
        var fator = eventArgs.Delta > 0 ? 1.15 : 1 / 1.15;
        _zoom = Math.Clamp(_zoom * fator, 0.05, 40);
        Escala.ScaleX = _zoom;
        Escala.ScaleY = _zoom;
        // Mantem o ponto sob o cursor parado.
        var agora = ContainerImagem.TranslatePoint(pontoImagem, AreaImagem);
        // The difference between the cursor and where that image point now lands is added to the
        // pan, which cancels the shift caused by the new scale.
        Translacao.X += posicao.X - agora.X;
        Translacao.Y += posicao.Y - agora.Y;
        _viewModel.Zoom = _zoom;
        // Marking the event handled stops it from also reaching parent controls.
        eventArgs.Handled = true;
        RedesenharMedidas();
    }

    /// <summary>
    /// Maps a point from the viewing area into the transformed container's own coordinates, undoing
    /// zoom, pan, rotation and mirroring.
    /// </summary>
    private Point ParaContainer(Point pontoNaArea) => AreaImagem.TranslatePoint(pontoNaArea, ContainerImagem);

    /// <summary>
    /// Gives image-space points; these are the coordinates stored in measurements and used for the
    /// pixel readout.
    /// </summary>
    private DicomPoint ParaImagem(Point pontoNaArea)
    {
        var p = ParaContainer(pontoNaArea);
        return new DicomPoint(p.X, p.Y);
    }

    private void AreaImagem_MouseLeftButtonDown(object sender, MouseButtonEventArgs eventArgs)
    {
        if (_viewModel.Imagem == null)
        {
            return;
        }
        // Capturing the mouse keeps move and release events coming even when the pointer leaves
        // the area during a drag.
        AreaImagem.CaptureMouse();
        _ultimoMouse = eventArgs.GetPosition(AreaImagem);
        switch (FerramentaAtual)
        {
            case "WindowLevel":
                _arrastando = true;
                break;
            case "Pan":
                _movendo = true;
                break;
            case "Zoom":
                _zoomArrastando = true;
                break;
            case "Annotation":
                var pontoAnotacao = ParaImagem(_ultimoMouse);
                var anotacao = string.IsNullOrWhiteSpace(TextoAnotacao.Text) ? "anotacao" : TextoAnotacao.Text.Trim();
                // The annotation text is set on the last item of Measurements, which is taken to
                // be the one just added; empty text falls back to the word anotacao.
                _viewModel.AdicionarMedida(DicomMeasurementKind.Annotation, pontoAnotacao);
                _viewModel.Measurements[_viewModel.Measurements.Count - 1].Text = anotacao;
                RedesenharMedidas();
                break;
            // An angle takes three clicks: the first point, the vertex, then the end point;
            // RedesenharMedidas draws both arms from the second point.
            case "Angle":
                var ponto = ParaImagem(_ultimoMouse);
                _pontos.Add(ponto);
                if (_pontos.Count < 3)
                {
                    _viewModel.Status = _pontos.Count == 1 ? "Agora clique no vertice do angulo." : "Agora clique no ponto final do angulo.";
                }
                else
                {
                    _viewModel.AdicionarMedida(DicomMeasurementKind.Angle, _pontos.ToArray());
                    _pontos.Clear();
                    _viewModel.Status = "Angulo medido. Clique em tres pontos para medir outro.";
                }
                RedesenharMedidas();
                break;
            // Measure, Region and any other tag start a two-point drag whose start and end are
            // kept in image coordinates.
            default:
                _arrastando = true;
                _pontoInicial = ParaImagem(_ultimoMouse);
                _pontoAtual = _pontoInicial;
                break;
        }
    }

    private void AreaImagem_MouseMove(object sender, MouseEventArgs eventArgs)
    {
        var atual = eventArgs.GetPosition(AreaImagem);
        var naImagem = ParaImagem(atual);
        // The pixel readout is updated on every move, even without a button down, using image
        // coordinates rounded to whole pixels.
        _viewModel.Pixel = _viewModel.DescreverPixel((int)Math.Round(naImagem.X), (int)Math.Round(naImagem.Y));
        if (_movendo)
        {
            // Panning adds the movement in area coordinates straight to the translation, so the
            // image follows the pointer one to one.
            var delta = atual - _ultimoMouse;
            Translacao.X += delta.X;
            Translacao.Y += delta.Y;
            _ultimoMouse = atual;
            return;
        }
        if (_zoomArrastando)
        {
            var deltaY = atual.Y - _ultimoMouse.Y;
            _ultimoMouse = atual;
            // Vertical drag zoom: moving up 25 units gives a factor of 1.1 and moving down 25
            // gives 0.9, then the result is clamped to 0.05 through 40.
            _zoom = Math.Clamp(_zoom * (1 - deltaY / 250), 0.05, 40);
            Escala.ScaleX = _zoom;
            Escala.ScaleY = _zoom;
            _viewModel.Zoom = _zoom;
            RedesenharMedidas();
            return;
        }
        // The drag only continues while the left button is still pressed.
        if (_arrastando && eventArgs.LeftButton == MouseButtonState.Pressed)
        {
            if (FerramentaAtual == "WindowLevel")
            {
                var delta = atual - _ultimoMouse;
                _ultimoMouse = atual;
                // The horizontal movement is passed as is and the vertical movement with its sign
                // flipped, so dragging upward gives a positive second value.
                _viewModel.AjustarJanela(delta.X, -delta.Y);
                _viewModel.AtualizarImagemAsync(false);
            }
            else
            {
                // Measure and Region only update the dashed draft while dragging; the measurement
                // itself is created on release.
                _pontoAtual = naImagem;
                DesenharRascunho();
            }
        }
    }

    private void AreaImagem_MouseLeftButtonUp(object sender, MouseButtonEventArgs eventArgs)
    {
        AreaImagem.ReleaseMouseCapture();
        // Medida e regiao ao soltar; W/L e zoom terminam sem medir.
        if (_arrastando && (FerramentaAtual == "Measure" || FerramentaAtual == "Region"))
        {
            var kind = FerramentaAtual == "Measure" ? DicomMeasurementKind.Length : DicomMeasurementKind.Region;
            // Drags whose horizontal plus vertical movement is under 2 image units are dropped, so
            // a plain click from (10,10) to (11,10) creates nothing.
            if (Math.Abs(_pontoAtual.X - _pontoInicial.X) + Math.Abs(_pontoAtual.Y - _pontoInicial.Y) >= 2)
            {
                _viewModel.AdicionarMedida(kind, _pontoInicial, _pontoAtual);
            }
        }
        // Every drag flag is cleared whichever tool was active, and the draft layer is emptied
        // before the final redraw.
        _arrastando = false;
        _movendo = false;
        _zoomArrastando = false;
        CamadaRascunho.Children.Clear();
        RedesenharMedidas();
    }

    /// <summary>
    /// Right-button panning works with any tool and does not check whether an image is loaded.
    /// </summary>
    private void AreaImagem_MouseRightButtonDown(object sender, MouseButtonEventArgs eventArgs)
    {
        // Botao direito: mover, em qualquer ferramenta.
        _movendo = true;
        _ultimoMouse = eventArgs.GetPosition(AreaImagem);
        AreaImagem.CaptureMouse();
        eventArgs.Handled = true;
    }

    private void AreaImagem_MouseRightButtonUp(object sender, MouseButtonEventArgs eventArgs)
    {
        // Clearing the flag here also ends a left-button pan if both buttons were in use.
        _movendo = false;
        AreaImagem.ReleaseMouseCapture();
        eventArgs.Handled = true;
    }

    /// <summary>Desenha o rascunho sobre a imagem enquanto o mouse arrasta.</summary>
    private void DesenharRascunho()
    {
        // The draft layer holds one shape at a time, so it is emptied before each redraw.
        CamadaRascunho.Children.Clear();
        if (FerramentaAtual == "Region")
        {
            // Width, height and the Min-based corner normalise the rectangle, so dragging in any
            // direction gives the same box.
            var retangulo = new Rectangle
            {
                Stroke = CorMarca,
                StrokeThickness = 1.5 / _zoom,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                Width = Math.Abs(_pontoAtual.X - _pontoInicial.X),
                Height = Math.Abs(_pontoAtual.Y - _pontoInicial.Y)
            };
            Canvas.SetLeft(retangulo, Math.Min(_pontoInicial.X, _pontoAtual.X));
            Canvas.SetTop(retangulo, Math.Min(_pontoInicial.Y, _pontoAtual.Y));
            CamadaRascunho.Children.Add(retangulo);
        }
        else
        {
            // Any tool other than Region, that is Measure, gets a dashed line from the start point
            // to the current point.
            CamadaRascunho.Children.Add(new Line
            {
                X1 = _pontoInicial.X, Y1 = _pontoInicial.Y,
                X2 = _pontoAtual.X, Y2 = _pontoAtual.Y,
                Stroke = CorMarca, StrokeThickness = 1.5 / _zoom,
                StrokeDashArray = new DoubleCollection { 4, 3 }
            });
        }
    }

    /// <summary>Redesenha todas as medidas, anotacoes, regioes e angulos como elementos da camada.</summary>
    private void RedesenharMedidas()
    {
        // Rebuilt from scratch every time, so the layer always matches the current list,
        // selection, slice and zoom.
        CamadaMedidas.Children.Clear();
        // The floors cap overlay sizes at low zoom; at zoom 0.1 the font is 12 / 0.2 = 60 instead
        // of 120.
        var espessura = 1.5 / Math.Max(0.05, _zoom);
        var fonte = 12 / Math.Max(0.2, _zoom);
        foreach (var medida in _viewModel.Measurements)
        {
            // A measurement is drawn only on the slice it was taken on.
            if (medida.SliceIndex != _viewModel.QuadroAtual)
            {
                continue;
            }
            var pincel = ReferenceEquals(medida, _viewModel.SelectedMeasurement) ? CorMarcaSelecionada : CorMarca;
            switch (medida.Kind)
            {
                case DicomMeasurementKind.Length:
                    // Each kind checks it has enough points before indexing, so a measurement with
                    // too few points is skipped without error.
                    if (medida.Points.Count >= 2)
                    {
                        CamadaMedidas.Children.Add(new Line { X1 = medida.Points[0].X, Y1 = medida.Points[0].Y, X2 = medida.Points[1].X, Y2 = medida.Points[1].Y, Stroke = pincel, StrokeThickness = espessura });
                        // A length label sits at the midpoint of its line.
                        AdicionarTexto(medida.Text, (medida.Points[0].X + medida.Points[1].X) / 2, (medida.Points[0].Y + medida.Points[1].Y) / 2, pincel, fonte);
                    }
                    break;
                case DicomMeasurementKind.Angle:
                    if (medida.Points.Count >= 3)
                    {
                        CamadaMedidas.Children.Add(new Line { X1 = medida.Points[0].X, Y1 = medida.Points[0].Y, X2 = medida.Points[1].X, Y2 = medida.Points[1].Y, Stroke = pincel, StrokeThickness = espessura });
                        CamadaMedidas.Children.Add(new Line { X1 = medida.Points[1].X, Y1 = medida.Points[1].Y, X2 = medida.Points[2].X, Y2 = medida.Points[2].Y, Stroke = pincel, StrokeThickness = espessura });
                        AdicionarTexto(medida.Text, medida.Points[1].X, medida.Points[1].Y, pincel, fonte);
                    }
                    break;
                case DicomMeasurementKind.Region:
                    if (medida.Points.Count >= 2)
                    {
                        var retangulo = new Rectangle
                        {
                            Stroke = pincel,
                            StrokeThickness = espessura,
                            Width = Math.Abs(medida.Points[1].X - medida.Points[0].X),
                            Height = Math.Abs(medida.Points[1].Y - medida.Points[0].Y)
                        };
                        Canvas.SetLeft(retangulo, Math.Min(medida.Points[0].X, medida.Points[1].X));
                        Canvas.SetTop(retangulo, Math.Min(medida.Points[0].Y, medida.Points[1].Y));
                        CamadaMedidas.Children.Add(retangulo);
                        // A region label is anchored at the rectangle's top-left corner.
                        AdicionarTexto(medida.Text, Math.Min(medida.Points[0].X, medida.Points[1].X), Math.Min(medida.Points[0].Y, medida.Points[1].Y), pincel, fonte);
                    }
                    break;
                case DicomMeasurementKind.Annotation:
                    if (medida.Points.Count >= 1)
                    {
                        AdicionarTexto(medida.Text, medida.Points[0].X, medida.Points[0].Y, pincel, fonte);
                    }
                    break;
            }
        }
        // Rascunho: pontos em construcao do angulo.
        foreach (var p in _pontos)
        {
            // Each pending angle click is drawn as a 6-unit dot centred on the point, scaled down
            // with zoom.
            var marca = new Ellipse { Width = 6 / Math.Max(0.2, _zoom), Height = 6 / Math.Max(0.2, _zoom), Fill = CorMarca };
            Canvas.SetLeft(marca, p.X - 3 / Math.Max(0.2, _zoom));
            Canvas.SetTop(marca, p.Y - 3 / Math.Max(0.2, _zoom));
            CamadaMedidas.Children.Add(marca);
        }
    }

    private void AdicionarTexto(string texto, double x, double y, Brush pincel, double fonte)
    {
        // Blank labels are not drawn.
        if (string.IsNullOrWhiteSpace(texto))
        {
            return;
        }
        var etiqueta = new TextBlock
        {
            Text = texto,
            Foreground = pincel,
            FontSize = Math.Max(8, fonte),
            FontWeight = FontWeights.SemiBold
        };
        // The label is offset 4 units right and 14 units up from its anchor, scaled with zoom like
        // the font.
        Canvas.SetLeft(etiqueta, x + 4 / Math.Max(0.2, _zoom));
        Canvas.SetTop(etiqueta, y - 14 / Math.Max(0.2, _zoom));
        CamadaMedidas.Children.Add(etiqueta);
    }
}
