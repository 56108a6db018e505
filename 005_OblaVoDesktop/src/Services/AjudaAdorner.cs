namespace OblaVo.Desktop.Services;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

/// <summary>
/// Pequeno ponto de ajuda sobreposto ao canto de um campo. Usa apenas o suporte
/// gráfico e a camada de decoração oficiais do WPF (Adorner + AdornerLayer):
/// a área do campo fica intacta e nenhum alinhamento é alterado no layout.
/// </summary>
internal sealed class AjudaAdorner : Adorner
{
    /// <summary>
    /// Holds the adorner's only visual child, the help label.
    /// </summary>
    private readonly VisualCollection _filhos;

    private readonly TextBlock _rotulo;

    private AjudaAdorner(UIElement alvo, string texto)
        : base(alvo)
    {
        _filhos = new VisualCollection(this);
        _rotulo = new TextBlock
        {
            Text = "?",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(43, 125, 233)),
            ToolTip = texto,
            Cursor = Cursors.Help,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // The name and help text let screen readers announce the marker and the tooltip content.
        AutomationProperties.SetName(_rotulo, "Ajuda deste campo");
        AutomationProperties.SetHelpText(_rotulo, texto);
        _filhos.Add(_rotulo);
    }

    /// <summary>
    /// Aplica um único ponto de ajuda sobre o canto superior direito do campo,
    /// sem alterar seu layout. Idempotente e seguro fora da época de layout.
    /// </summary>
    public static void Aplicar(FrameworkElement? alvo, string texto)
    {
        try
        {
            // The attached flag marks an element that already has its marker, so repeated calls
            // add no second one.
            if (alvo is null || (bool)alvo.GetValue(AplicadoProperty)) return;
            var camada = AdornerLayer.GetAdornerLayer(alvo);
            // An element that is not under an adorner layer yet, for example before loading, is
            // left alone and is not flagged, so a later call can still apply the marker.
            if (camada is null) return;
            // The flag is set before the add; if adding then throws, the element stays flagged and
            // gets no marker.
            alvo.SetValue(AplicadoProperty, true);
            camada.Add(new AjudaAdorner(alvo, texto));
        }
        catch (Exception)
        {
            // A ajuda é só complementar: nunca deve quebrar a janela.
        }
    }

    private static readonly DependencyProperty AplicadoProperty =
        DependencyProperty.RegisterAttached(
            "Aplicado", typeof(bool), typeof(AjudaAdorner), new PropertyMetadata(false));
    protected override int VisualChildrenCount => _filhos.Count;

    protected override Visual GetVisualChild(int index)
        => _filhos[index];

    protected override Size MeasureOverride(Size constraint)
    {
        _rotulo.Measure(constraint);
        // The base result is returned and the label's size is not, so the adorner does not ask for
        // extra space from the layout.
        return base.MeasureOverride(constraint);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        const double diametro = 11d;
        const double alturaLinha = 14d;
        // Pins the 11 by 14 label to the top-right corner of the field, clamped to 0 when the
        // field is narrower than the label.
        _rotulo.Arrange(new Rect(Math.Max(0d, finalSize.Width - diametro), 0d, diametro, alturaLinha));
        return finalSize;
    }
}
