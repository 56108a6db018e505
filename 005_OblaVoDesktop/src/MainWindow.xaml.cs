/*
 * Hosts the main view model and keeps per-field help applied to the content area whenever the
 * current page changes. It also opens the help, suggestion and DICOM windows. On load it
 * subscribes to page changes, initializes the view model, and starts an automatic update check
 * unless the run is unattended. Closing runs in two passes: the first close is cancelled, may ask
 * about pending cloud uploads, disposes the view model and awaits composition shutdown, and then
 * queues a second Close that the completed flag lets through. An update shutdown request closes
 * the window on the UI thread.
 */
using System.ComponentModel;
using System.Windows;
using OblaVo.Capture.Contracts;
using OblaVo.Desktop.Services;
using OblaVo.Desktop.ViewModels;
using OblaVo.Desktop.Views;

namespace OblaVo.Desktop;

public partial class MainWindow
{
    private readonly MainWindowViewModel _viewModel;
    /// <summary>
    /// Set once the async shutdown begins, so further close attempts while it runs are cancelled
    /// and ignored.
    /// </summary>
    private bool _shutdownStarted;
    /// <summary>
    /// Set when shutdown has finished, so the queued second Close passes through OnClosing without
    /// being cancelled.
    /// </summary>
    private bool _shutdownCompleted;

    public MainWindow()
    {
        InitializeComponent();
        _viewModel = DesktopComposition.CreateMainWindowViewModel();
        DataContext = _viewModel;
        Loaded += OnLoaded;
        Closing += OnClosing;
        // Static event subscription; the handler removes itself on its first call, so it runs at
        // most once per window.
        ApplicationUpdateShutdownCoordinator.ShutdownRequested += OnUpdateShutdownRequested;
    }

    private async void OnLoaded(object sender, RoutedEventArgs eventArgs)
    {
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        // Applies help to the first page; later pages are handled from the PropertyChanged
        // callback.
        AplicarAjudaNaTelaAtual();
        // ConfigureAwait(true) keeps the continuation on the UI thread, where UnattendedRun and
        // the view model are used next.
        await _viewModel.InitializeAsync().ConfigureAwait(true);

        // Unattended runs never start the automatic update check.
        if (!UnattendedRun.IsActive)
        {
            // Fire-and-forget: the task is discarded, so its failures are not observed here.
            _ = _viewModel.CheckForAutomaticUpdateAsync();
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        // Only CurrentPage changes matter; every other property returns early.
        if (!string.Equals(eventArgs.PropertyName, nameof(MainWindowViewModel.CurrentPage), StringComparison.Ordinal))
        {
            return;
        }

        AplicarAjudaNaTelaAtual();
    }

    private void AplicarAjudaNaTelaAtual()
    {
        // Queued at Loaded priority, after pending layout work, so the newly shown page's controls
        // are in place. Any exception from AjudaCampos is swallowed, so a help failure never
        // breaks navigation.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            try
            {
                AjudaCampos.Aplicar(AreaConteudo);
            }
            catch
            {
            }
        });
    }

    private void AjudaTela_Click(object sender, RoutedEventArgs eventArgs)
    {
        var janela = new AjudaWindow(_viewModel.CurrentPage?.Title ?? "Aplicativo")
        {
            Owner = this
        };

        janela.ShowDialog();
    }

    private void SugerirMelhoria_Click(object sender, RoutedEventArgs eventArgs)
    {
        var servicoSugestoes = DesktopComposition.SuggestionServiceAtual;
        var configuracoes = DesktopComposition.SettingsUiServiceAtual;

        // If either service is null, an information box is shown and no window opens.
        if (servicoSugestoes is null || configuracoes is null)
        {
            MessageBox.Show(
                this,
                "O canal de sugestoes ainda nao esta pronto neste computador.",
                "OblaVo",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var janela = new SuggestionWindow(
            _viewModel.CurrentPage?.Title ?? "Aplicativo",
            servicoSugestoes,
            configuracoes)
        {
            Owner = this
        };

        janela.ShowDialog();
    }

    private void AbrirDicom_Click(object sender, RoutedEventArgs eventArgs)
    {
        var filePicker = DesktopComposition.FilePickerServiceAtual;

        if (filePicker is null)
        {
            MessageBox.Show(
                this,
                "O visualizador DICOM ainda nao esta pronto neste computador.",
                "OblaVo",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        DicomViewerWindow.AbrirCom(this, filePicker);
    }

    private async void OnClosing(object? sender, CancelEventArgs eventArgs)
    {
        // Second pass: shutdown already ran, so the close is allowed to proceed.
        if (_shutdownCompleted)
        {
            return;
        }

        // The handler is async, and Cancel is read when it reaches its first await. Every close
        // before completion must therefore be cancelled up front and re-issued later.
        eventArgs.Cancel = true;
        if (_shutdownStarted)
        {
            return;
        }

        // True means the user chose to keep the window open; the flags stay unset, so a later
        // close asks again.
        if (await ShouldCancelCloseForPendingCloudUploadAsync().ConfigureAwait(true))
        {
            return;
        }

        _shutdownStarted = true;
        // Blocks user input while shutdown is awaited.
        IsEnabled = false;
        _viewModel.Dispose();

        try
        {
            await DesktopComposition.ShutdownAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            // A failed shutdown is only logged; the window still closes.
            App.LogFailure("Shutdown", exception);
        }
        finally
        {
            _shutdownCompleted = true;
            // Detached so the re-issued Close is never intercepted again.
            Closing -= OnClosing;
            // Close is queued only while the dispatcher still runs; once it is shutting down,
            // queuing would do nothing.
            if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
            {
                Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Normal,
                    new Action(Close));
            }
        }
    }

    /// <summary>
    /// Returns true only when an upload is pending and the user does not answer Yes.
    /// </summary>
    private async Task<bool> ShouldCancelCloseForPendingCloudUploadAsync()
    {
        // Durante atualização o encerramento é obrigatório. Sessões
        // sem operador também precisam fechar sem perguntar.
        if (ApplicationUpdateShutdownCoordinator.IsUpdateShutdownRequested ||
            UnattendedRun.IsActive)
        {
            return false;
        }

        try
        {
            // Refreshes the status first, so the decision uses the current upload state rather
            // than a cached one.
            await _viewModel.LatestUploadStatus.RefreshAsync().ConfigureAwait(true);
        }
        catch
        {
            // Uma falha ao consultar o estado não pode impedir o fechamento.
            return false;
        }

        if (!_viewModel.LatestUploadStatus.HasPendingCloudUpload)
        {
            return false;
        }

        var escolha = MessageBox.Show(
            this,
            "Ainda existe vídeo ou imagem aguardando envio para a nuvem.\n\n"
            + "Se fechar agora, o envio será pausado e continuará quando "
            + "você abrir o OblaVo novamente.\n\n"
            + "Quer fechar mesmo assim?",
            "Envio para nuvem em andamento",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        // The default button is No, so anything other than an explicit Yes keeps the window open.
        return escolha != MessageBoxResult.Yes;
    }

    private void OnUpdateShutdownRequested(object? sender, EventArgs eventArgs)
    {
        ApplicationUpdateShutdownCoordinator.ShutdownRequested -= OnUpdateShutdownRequested;

        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            return;
        }

        // Called on the UI thread, it closes directly; otherwise Close is marshalled through the
        // dispatcher.
        if (Dispatcher.CheckAccess())
        {
            Close();
            return;
        }

        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(Close));
    }

}
