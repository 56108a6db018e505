/*
 * Shows WPF message boxes for information, errors, yes/no confirmations and the three-way choice
 * when recording stops. All of them go through one helper that moves the call onto the UI thread
 * and blocks until the user answers.
 */
using System.Windows;

namespace OblaVo.Desktop.Services;

/// <summary>Mensagens e confirmações do OblaVo em caixas de mensagem do Windows.</summary>
internal sealed class WindowsUserDialogService : IUserDialogService, IRecordingStopDialogService
{
    public void ShowInformation(string message, string title = "OblaVo")
        => Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);

    public void ShowError(string message, string title = "OblaVo")
        => Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);

    /// <summary>
    /// Only Yes returns true.
    /// </summary>
    public bool Confirm(string message, string title = "OblaVo")
        => Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <summary>Sim finaliza o procedimento, Não só para a gravação, Cancelar continua gravando.</summary>
    public RecordingStopDecision AskRecordingStopDecision(string patientName, string procedureName)
        => Show(
            $"Parar a gravação de {patientName} ({procedureName})?\n\n"
            + "Sim: parar e finalizar o procedimento.\n"
            + "Não: parar e manter o procedimento aberto para novas capturas.\n"
            + "Cancelar: continuar gravando.",
            "Parar gravação",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question) switch
        {
            MessageBoxResult.Yes => RecordingStopDecision.FinishProcedure,
            MessageBoxResult.No => RecordingStopDecision.StopOnly,
            _ => RecordingStopDecision.Cancel
        };

    /// <summary>Owned by the main window when it is visible; called from any thread.</summary>
    private static MessageBoxResult Show(string message, string title, MessageBoxButton buttons, MessageBoxImage image)
    {
        // Without a running Application there is no dispatcher, so the box is shown directly on
        // the calling thread.
        var application = Application.Current;
        if (application is null)
            return MessageBox.Show(message, title, buttons, image);

        // Dispatcher.Invoke waits for the answer, so a caller on a worker thread gets the result
        // synchronously. A visible main window becomes the owner, which keeps the box in front of
        // it; otherwise the box has no owner.
        return application.Dispatcher.Invoke(() =>
            application.MainWindow is { IsVisible: true } owner
                ? MessageBox.Show(owner, message, title, buttons, image)
                : MessageBox.Show(message, title, buttons, image));
    }
}
