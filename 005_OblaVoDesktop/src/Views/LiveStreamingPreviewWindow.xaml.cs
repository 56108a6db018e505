/*
 * A full-screen style preview window that shows whatever data context it is given and closes on
 * Escape, F11, a double-click anywhere or its close button.
 */
using System.Windows;
using System.Windows.Input;

namespace OblaVo.Desktop.Views;

public partial class LiveStreamingPreviewWindow : Window
{
    public LiveStreamingPreviewWindow(object? dataContext)
    {
        InitializeComponent();
        // The caller's data context is used as is, so the preview binds to the same model as the
        // view that opened it.
        DataContext = dataContext;
    }

    private void Window_KeyDown(object sender, KeyEventArgs eventArgs)
    {
        if (eventArgs.Key is Key.Escape or Key.F11)
        {
            Close();
        }
    }

    private void Window_MouseDoubleClick(object? sender, MouseButtonEventArgs eventArgs)
    {
        Close();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        Close();
    }
}
