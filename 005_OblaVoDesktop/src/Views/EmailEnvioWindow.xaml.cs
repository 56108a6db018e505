using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using OblaVo.Desktop.Services;
using OblaVo.Desktop.ViewModels;

namespace OblaVo.Desktop.Views;

/// <summary>
/// Janela de envio de e-mail com os PDFs oficiais do paciente.
/// </summary>
public partial class EmailEnvioWindow : Window
{
    private readonly EmailEnvioViewModel _viewModel;

    private EmailEnvioWindow(
        EmailUiService emailService,
        IUserDialogService dialogService,
        string? para,
        string? assunto,
        string? mensagem,
        IEnumerable<string>? arquivos)
    {
        InitializeComponent();
        _viewModel = new EmailEnvioViewModel(emailService, dialogService, para, assunto, mensagem, arquivos);
        DataContext = _viewModel;
        // PrepararAsync runs only after the window is loaded, so the view model sees a live
        // window; the handler is async void, so its exceptions are not caught here.
        Loaded += async (_, _) => await _viewModel.PrepararAsync();
    }

    /// <summary>
    /// Abre a janela modal de envio de e-mail. <paramref name="para"/> pré-preenche o destinatário;
    /// <paramref name="arquivos"/> são os PDFs oficiais que viram anexos logo de início.
    /// </summary>
    public static void Abrir(
        Window owner,
        EmailUiService emailService,
        IUserDialogService dialogService,
        string? para = null,
        string? assunto = null,
        string? mensagem = null,
        IEnumerable<string>? arquivos = null)
    {
        var janela = new EmailEnvioWindow(emailService, dialogService, para, assunto, mensagem, arquivos);
        // Owner is set only for a visible owner; an invisible owner cannot parent a modal, so the
        // dialog then opens unowned and centred by WPF defaults.
        if (owner is not null && owner.IsVisible)
        {
            janela.Owner = owner;
        }

        // Blocks until the dialog closes, so Abrir returns only after the user is done.
        janela.ShowDialog();
    }

    private void OnFechar(object sender, RoutedEventArgs eventArgs)
    {
        Close();
    }
}
