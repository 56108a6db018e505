/*
 * A WPF dashboard control that reflows itself on every size change, moving the preset panel and
 * stacking each two-card grid into one column when narrower than 950 pixels; its click handlers
 * pass the containing window to RelatorioWindow.Abrir and EnvioMassaWindow.Abrir.
 */
using System.Windows;
using System.Windows.Controls;

namespace OblaVo.Desktop.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
        SizeChanged += (_, _) => UpdateLayoutForWidth();
    }

    private void UpdateLayoutForWidth()
    {
        // A width of exactly 950 counts as wide; 949 switches to the compact layout.
        var wide = ActualWidth >= 950;
        Heading.FontSize = wide ? 23 : 18;
        Grid.SetRow(PresetPanel, wide ? 0 : 1);
        Grid.SetColumn(PresetPanel, wide ? 2 : 1);
        PresetPanel.HorizontalAlignment = HorizontalAlignment.Right;
        PresetPanel.Margin = wide ? new Thickness(0) : new Thickness(0, 10, 0, 0);
        Reflow(StorageGrid, LocalCard, !wide, 1);
        Reflow(ActivityGrid, ShortcutsCard, !wide, 1.65);
    }

    private static void Reflow(Grid grid, FrameworkElement second, bool compact, double ratio)
    {
        // Ratio weights the first column against the third's 1 star, so ActivityGrid splits
        // 1.65:1.
        grid.ColumnDefinitions[0].Width = new GridLength(ratio, GridUnitType.Star);
        // In compact mode the gap and third column collapse to zero, so the second card moves
        // below the first.
        grid.ColumnDefinitions[1].Width = new GridLength(compact ? 0 : 16);
        grid.ColumnDefinitions[2].Width = compact ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        Grid.SetColumn(second, compact ? 0 : 2);
        Grid.SetRow(second, compact ? 1 : 0);
        second.Margin = compact ? new Thickness(0, 12, 0, 0) : new Thickness(0);
    }

    private void OnAbrirRelatorio(object sender, RoutedEventArgs eventArgs)
    {
        RelatorioWindow.Abrir(Window.GetWindow(this));
    }

    private void OnAbrirEnvioEmMassa(object sender, RoutedEventArgs eventArgs)
    {
        EnvioMassaWindow.Abrir(Window.GetWindow(this));
    }
}
