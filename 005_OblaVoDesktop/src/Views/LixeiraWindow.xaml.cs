/*
 * Modal trash window that builds its own LixeiraViewModel from the given services and starts
 * loading it once the window is loaded. Abrir shows it as a dialog and returns true only when the
 * dialog result is true.
 */
using System.Windows;
using OblaVo.Desktop.Services;
using OblaVo.Desktop.ViewModels;

namespace OblaVo.Desktop.Views;

/// <summary>Janela modal da lixeira. O carregamento roda ao abrir.</summary>
public partial class LixeiraWindow : Window
{
    private readonly LixeiraViewModel _viewModel;

    private LixeiraWindow(LixeiraService lixeira, IUserDialogService dialogService)
    {
        InitializeComponent();

        _viewModel = new LixeiraViewModel(lixeira, dialogService);
        DataContext = _viewModel;
        Loaded += async (_, _) => await _viewModel.CarregarAsync();
    }

    public static bool Abrir(Window? owner, LixeiraService lixeira, IUserDialogService dialogService)
    {
        var janela = new LixeiraWindow(lixeira, dialogService);
        // An owner is set only when the given window is visible; otherwise the dialog opens
        // without one.
        if (owner is not null && owner.IsVisible)
        {
            janela.Owner = owner;
        }

        return janela.ShowDialog() == true;
    }
}
