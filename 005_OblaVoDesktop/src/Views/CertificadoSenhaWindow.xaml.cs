/*
 * Modal prompt for a certificate password. Pedir builds the window and attaches the owner only
 * when that owner is visible. It returns the typed password when the dialog is confirmed, and null
 * when it is cancelled or closed.
 */
using System.Windows;
using System.Windows.Input;

namespace OblaVo.Desktop.Views;

public partial class CertificadoSenhaWindow : Window
{
    public string Senha { get; private set; } = string.Empty;

    private CertificadoSenhaWindow(string mensagem)
    {
        InitializeComponent();
        // The anonymous object gives the XAML a Mensagem property to bind to.
        DataContext = new { Mensagem = mensagem };
        Loaded += (_, _) => CampoSenha.Focus();
    }

    /// <summary>Pede a senha do certificado; retorna null se o usuario cancelou.</summary>
    public static string? Pedir(Window? owner, string mensagem)
    {
        var janela = new CertificadoSenhaWindow(mensagem);
        if (owner is not null && owner.IsVisible)
        {
            janela.Owner = owner;
        }
        return janela.ShowDialog() == true ? janela.Senha : null;
    }

    private void OnConfirmar(object sender, RoutedEventArgs eventArgs)
    {
        // The password is stored before DialogResult is set, because Pedir reads Senha once
        // ShowDialog returns true.
        Senha = CampoSenha.Password ?? string.Empty;
        DialogResult = true;
        Close();
    }

    private void OnCancelar(object sender, RoutedEventArgs eventArgs)
    {
        DialogResult = false;
        Close();
    }

    private void OnPasswordKeyDown(object sender, KeyEventArgs eventArgs)
    {
        // Pressing Enter in the password box confirms in the same way as the button.
        if (eventArgs.Key == Key.Enter)
        {
            OnConfirmar(sender, new RoutedEventArgs());
        }
    }
}
