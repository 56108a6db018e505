/*
 * Help dialog for one screen: it shows "Tela: " with the trimmed screen name, or "Aplicativo" when
 * blank, plus that screen's text from AjudaContextual.
 */
using System.Windows;
using System.Windows.Controls;
using OblaVo.Desktop.Services;

namespace OblaVo.Desktop.Views;

public partial class AjudaWindow
{
    internal AjudaWindow(string tela)
    {
        InitializeComponent();
        TextoTela.Text = "Tela: " + (string.IsNullOrWhiteSpace(tela) ? "Aplicativo" : tela.Trim());
        // The untrimmed name is passed here, unlike the header above.
        TextoAjuda.Text = AjudaContextual.ParaTela(tela);
    }

    private void Fechar_Click(object sender, RoutedEventArgs e) => Close();
}
