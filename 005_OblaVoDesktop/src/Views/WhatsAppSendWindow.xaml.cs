/*
 * Hosts a WhatsAppSendViewModel as its DataContext and ties that view model's status polling to
 * the window's lifetime. Polling starts on Loaded; on Closed it stops and the view model is
 * disposed, in that order. ShowFor builds the window and shows it modally.
 */
using System.Windows;
using OblaVo.Desktop.Services;
using OblaVo.Desktop.Services.WhatsApp;
using OblaVo.Desktop.ViewModels;

namespace OblaVo.Desktop.Views;

// Janela para enviar imagens/texto ao WhatsApp de um paciente (por número ou nome).
public partial class WhatsAppSendWindow : Window
{
    private readonly WhatsAppSendViewModel _viewModel;

    public WhatsAppSendWindow(
        IWhatsAppUiService service,
        IUserDialogService dialogService,
        IFilePickerService filePicker,
        IEnumerable<string>? initialFiles = null,
        string? initialCaption = null,
        string? suggestedPhone = null,
        string? suggestedName = null,
        WhatsAppMessageContext? context = null,
        IReadOnlyList<WhatsAppSendAttachmentOption>? attachments = null,
        WhatsAppMessageTemplateStore? templateStore = null)
    {
        InitializeComponent();

        // Every optional argument is passed through unchanged; null means the view model gets no
        // initial files, caption, contact, context, attachments or template store.
        _viewModel = new WhatsAppSendViewModel(service, dialogService, filePicker, initialFiles, initialCaption, suggestedPhone, suggestedName, context, attachments, templateStore);
        DataContext = _viewModel;
        Loaded += (_, _) => _viewModel.Status.StartPolling();
        Closed += (_, _) =>
        {
            // Polling is stopped before Dispose, so no further status query starts on a disposed
            // view model.
            _viewModel.Status.StopPolling();
            _viewModel.Dispose();
        };
    }

    // Abre a janela de forma modal, tendo o chamador como dono quando ele estiver visível.
    public static void ShowFor(
        Window? owner,
        IWhatsAppUiService service,
        IUserDialogService dialogService,
        IFilePickerService filePicker,
        IEnumerable<string>? files = null,
        string? caption = null,
        string? suggestedPhone = null,
        string? suggestedName = null,
        WhatsAppMessageContext? context = null,
        IReadOnlyList<WhatsAppSendAttachmentOption>? attachments = null,
        WhatsAppMessageTemplateStore? templateStore = null)
    {
        var window = new WhatsAppSendWindow(service, dialogService, filePicker, files, caption, suggestedPhone, suggestedName, context, attachments, templateStore);
        // An owner is assigned only when the caller's window is visible; otherwise the dialog
        // opens without an owner.
        if (owner is not null && owner.IsVisible)
        {
            window.Owner = owner;
        }

        // ShowDialog blocks until the window closes, and by then the Closed handler has already
        // stopped polling and disposed the view model.
        window.ShowDialog();
    }

    /// <summary>
    /// Close raises Closed, which runs the same cleanup as closing the window by other means.
    /// </summary>
    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
