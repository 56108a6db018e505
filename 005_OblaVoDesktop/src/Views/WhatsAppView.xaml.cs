using System.Windows;
using System.Windows.Controls;
using OblaVo.Desktop.ViewModels;

namespace OblaVo.Desktop.Views;

public partial class WhatsAppView
{
    public WhatsAppView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    // Liga o polling enquanto a aba estiver visível, e o desliga ao sair — mudar de aba não deve
    // continuar consultando o serviço.
    private void OnLoaded(object sender, RoutedEventArgs eventArgs)
    {
        // The view model arrives through DataContext; if it is not a WhatsAppPageViewModel,
        // neither handler does anything.
        if (DataContext is WhatsAppPageViewModel viewModel)
        {
            viewModel.StartPolling();
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is WhatsAppPageViewModel viewModel)
        {
            viewModel.StopPolling();
        }
    }
}
