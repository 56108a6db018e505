using System.Windows;
using System.Windows.Input;

namespace OblaVo.Desktop.Views;

/// <summary>
/// Janela em tela cheia do preview da câmera, fechada por duplo-clique,
/// Escape ou F11. O DataContext é recebido de quem abre a janela.
/// </summary>
public partial class CapturePreviewFullscreenWindow
{
    public CapturePreviewFullscreenWindow(object dataContext)
    {
        InitializeComponent();
        DataContext = dataContext;
        // Activating and focusing on load lets Escape and F11 reach KeyDown without a click first.
        Loaded += (_, _) =>
        {
            Activate();
            Focus();
        };
    }

    private void Window_KeyDown(object sender, KeyEventArgs eventArgs)
    {
        if (eventArgs.Key is Key.Escape or Key.F11)
        {
            // Marked handled so the key does not also act on the owner window.
            eventArgs.Handled = true;
            Close();
        }
    }

    private void Window_MouseDoubleClick(object sender, MouseButtonEventArgs eventArgs)
    {
        eventArgs.Handled = true;
        Close();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        Close();
    }
}
