/*
 * Draws a square code on a WPF element from a row-major string in which '1' marks a dark cell. The
 * code is scaled to the smaller side of the control and centred. Its three dependency properties
 * all trigger a redraw. OnRender checks the input and the size, paints the light background for
 * the whole code plus the margin, then draws one dark square per set cell.
 */
using System.Windows;
using System.Windows.Media;

namespace OblaVo.Desktop.Views;

// Renderiza a matriz do QR do WhatsApp: um retângulo por módulo escuro, dentro de uma quiet
// zone clara. A matriz vem como texto "ModuleCount*ModuleCount" de '0'/'1'.
public sealed class WhatsAppQrCodeView : FrameworkElement
{
    /// <summary>
    /// AffectsRender makes any change to these properties call OnRender again.
    /// </summary>
    public static readonly DependencyProperty ModulesProperty = DependencyProperty.Register(
        nameof(Modules), typeof(string), typeof(WhatsAppQrCodeView),
        new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ModuleCountProperty = DependencyProperty.Register(
        nameof(ModuleCount), typeof(int), typeof(WhatsAppQrCodeView),
        new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Width of the light margin in modules on each side; the default is 2, and negative values are
    /// treated as 0 in OnRender.
    /// </summary>
    public static readonly DependencyProperty QuietZoneProperty = DependencyProperty.Register(
        nameof(QuietZone), typeof(int), typeof(WhatsAppQrCodeView),
        new FrameworkPropertyMetadata(2, FrameworkPropertyMetadataOptions.AffectsRender));

    public string Modules
    {
        get => (string)GetValue(ModulesProperty);
        set => SetValue(ModulesProperty, value);
    }

    // Lado da matriz em módulos.
    public int ModuleCount
    {
        get => (int)GetValue(ModuleCountProperty);
        set => SetValue(ModuleCountProperty, value);
    }

    public int QuietZone
    {
        get => (int)GetValue(QuietZoneProperty);
        set => SetValue(QuietZoneProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        var matrix = Modules;
        var n = ModuleCount;
        // A string shorter than n*n draws nothing. Characters past n*n are ignored.
        if (string.IsNullOrEmpty(matrix) || n <= 0 || matrix.Length < n * n)
        {
            return;
        }

        var width = ActualWidth;
        var height = ActualHeight;
        if (width <= 1 || height <= 1)
        {
            return;
        }

        var side = Math.Min(width, height);
        var margin = Math.Max(QuietZone, 0);
        var totalModules = n + (margin * 2);
        // Example: in a 200×150 control with n = 21 and a margin of 2, there are 25 modules and
        // side is 150, so each module is 6. The origin is then x = (200 − 150) / 2 = 25 and y = 0.
        var moduleSize = side / totalModules;

        // Centraliza o QR no controle.
        var originX = (width - (moduleSize * totalModules)) / 2d;
        var originY = (height - (moduleSize * totalModules)) / 2d;

        // Fundo claro cobre a área total; os módulos escuros ficam por cima.
        drawingContext.DrawRectangle(
            Brushes.White,
            null,
            new Rect(originX, originY, moduleSize * totalModules, moduleSize * totalModules));

        // A frozen brush is immutable and is reused for every cell in this pass.
        var dark = new SolidColorBrush(Color.FromRgb(17, 17, 17));
        dark.Freeze();

        for (var row = 0; row < n; row++)
        {
            for (var column = 0; column < n; column++)
            {
                // Cell (row, column) sits at row * n + column; any character other than '1' stays
                // light.
                if (matrix[(row * n) + column] != '1')
                {
                    continue;
                }

                var x = originX + ((column + margin) * moduleSize);
                var y = originY + ((row + margin) * moduleSize);

                // Leve sobreposição evita frestas entre módulos contíguos.
                drawingContext.DrawRectangle(
                    dark,
                    null,
                    new Rect(x, y, moduleSize + 0.4, moduleSize + 0.4));
            }
        }
    }
}
