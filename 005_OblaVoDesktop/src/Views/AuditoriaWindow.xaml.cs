/*
 * Modal audit window whose view model is built from the given service, dialog service and
 * destination folder. It loads its data once the window is loaded.
 */
using System.Windows;
using OblaVo.Desktop.Services;
using OblaVo.Desktop.ViewModels;

namespace OblaVo.Desktop.Views;

public partial class AuditoriaWindow
{
    private readonly AuditoriaViewModel _viewModel;

    private AuditoriaWindow(AuditoriaService auditoria, IUserDialogService dialogService, string pastaDestino)
    {
        InitializeComponent();
        _viewModel = new AuditoriaViewModel(auditoria, dialogService, pastaDestino);
        DataContext = _viewModel;
        // Async void handler: exceptions from CarregarAsync are not caught here.
        Loaded += async (_, _) => await _viewModel.CarregarAsync();
    }

    public static void Abrir(
        Window? owner,
        AuditoriaService auditoria,
        IUserDialogService dialogService,
        string pastaDestino)
    {
        var janela = new AuditoriaWindow(auditoria, dialogService, pastaDestino);
        // An owner is assigned only when it is given and visible; otherwise the dialog opens
        // without one.
        if (owner is not null && owner.IsVisible)
        {
            janela.Owner = owner;
        }

        janela.ShowDialog();
    }
}
