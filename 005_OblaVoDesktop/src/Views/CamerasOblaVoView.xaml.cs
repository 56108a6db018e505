/*
 * Keeps SenhaBox.Password and the view model's Senha in step by hand, in both directions.
 * DataContextChanged moves the PropertyChanged subscription from the old view model to the new one
 * and copies its Senha into the box. On Loaded the view model loads its data, and the password is
 * copied again, since loading may change Senha.
 */
using System.Windows;
using System.Windows.Controls;
using OblaVo.Desktop.ViewModels;
using System.ComponentModel;

namespace OblaVo.Desktop.Views;

public partial class CamerasOblaVoView
{
    private CamerasOblaVoViewModel? _viewModel;

    public CamerasOblaVoView()
    {
        InitializeComponent();

        // Non-matching data contexts become null, which only unsubscribes.
        DataContextChanged += (_, argumentos) =>
            Acompanhar(argumentos.NewValue as CamerasOblaVoViewModel);

        Loaded += async (_, _) =>
        {
            if (DataContext is CamerasOblaVoViewModel viewModel)
            {
                await viewModel.CarregarAsync();
                SincronizarSenha(viewModel);
            }
        };
    }

    private void Acompanhar(CamerasOblaVoViewModel? viewModel)
    {
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }

        _viewModel = viewModel;
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += ViewModel_PropertyChanged;
            SincronizarSenha(_viewModel);
        }
    }

    private void ViewModel_PropertyChanged(
        object? remetente,
        PropertyChangedEventArgs argumentos)
    {
        if (argumentos.PropertyName == nameof(CamerasOblaVoViewModel.Senha) &&
            _viewModel is not null)
        {
            SincronizarSenha(_viewModel);
        }
    }

    private void SincronizarSenha(CamerasOblaVoViewModel viewModel)
    {
        // A null Senha is shown as an empty box.
        var senha = viewModel.Senha ?? string.Empty;
        // Comparing first ends the feedback loop: writing Password raises PasswordChanged, which
        // sets Senha and raises PropertyChanged again, but the values then match, so nothing is
        // written.
        if (!string.Equals(SenhaBox.Password, senha, StringComparison.Ordinal))
        {
            SenhaBox.Password = senha;
        }
    }

    private void SenhaBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is CamerasOblaVoViewModel viewModel)
        {
            // Writes to the current DataContext, not the tracked field, so input while the context
            // is not this view model type is dropped.
            viewModel.Senha = SenhaBox.Password;
        }
    }
}
