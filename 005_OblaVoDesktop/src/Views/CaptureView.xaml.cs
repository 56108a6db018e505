/*
 * Hosts the capture preview and tracks the window that contains it. On load it subscribes to that
 * window's key presses so F11 opens a fullscreen preview, and it passes the window's native handle
 * to the CaptureViewModel for its driver settings. A double-click on the preview host or a button
 * also opens the fullscreen preview, and only one such window exists at a time: a later request
 * just activates it. When the view unloads, the key handler is detached and any open fullscreen
 * window is closed. A separate button opens a modal list of complementary files for the current
 * procedure.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using OblaVo.Desktop.Services;
using OblaVo.Desktop.ViewModels;

namespace OblaVo.Desktop.Views;

public partial class CaptureView : UserControl
{
    /// <summary>
    /// Set while a fullscreen preview is open and cleared by that window's Closed handler, so a
    /// second request reuses the open window instead of creating another.
    /// </summary>
    private CapturePreviewFullscreenWindow? _fullscreenWindow;
    /// <summary>
    /// Window whose PreviewKeyDown is subscribed; it is kept so the same handler can be removed on
    /// unload or when the view moves to another window.
    /// </summary>
    private Window? _ownerWindow;

    public CaptureView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Capture and CaptureAdjustment share this view, so WPF keeps it when switching between them
    /// and Loaded does not run again for the second view model; the handle is handed over here.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs eventArgs)
    {
        // Before the first Loaded there is no owner yet, so in that case the handle is set in
        // OnLoaded instead.
        if (_ownerWindow is not null && eventArgs.NewValue is CaptureViewModel captureViewModel)
        {
            captureViewModel.DriverSettingsOwnerWindowHandle = new WindowInteropHelper(_ownerWindow).Handle.ToInt64();
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs eventArgs)
    {
        var ownerWindow = Window.GetWindow(this);
        // Loaded can fire again while the window is unchanged; returning here keeps the key
        // handler from being subscribed twice.
        if (ReferenceEquals(_ownerWindow, ownerWindow))
        {
            return;
        }

        // The view now sits in a different window, so the handler is removed from the old one
        // first.
        if (_ownerWindow is not null)
        {
            _ownerWindow.PreviewKeyDown -= OwnerWindow_PreviewKeyDown;
        }

        _ownerWindow = ownerWindow;
        if (_ownerWindow is not null)
        {
            _ownerWindow.PreviewKeyDown += OwnerWindow_PreviewKeyDown;

            if (DataContext is CaptureViewModel captureViewModel)
            {
                captureViewModel.DriverSettingsOwnerWindowHandle = new WindowInteropHelper(_ownerWindow).Handle.ToInt64();
            }
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs eventArgs)
    {
        if (_ownerWindow is not null)
        {
            _ownerWindow.PreviewKeyDown -= OwnerWindow_PreviewKeyDown;
            _ownerWindow = null;
        }

        if (_fullscreenWindow is not null)
        {
            // The field is cleared before Close, so the Closed handler and any later
            // OpenFullscreenPreview call find no open window.
            var fullscreenWindow = _fullscreenWindow;
            _fullscreenWindow = null;
            fullscreenWindow.Close();
        }
    }

    private void OwnerWindow_PreviewKeyDown(object sender, KeyEventArgs eventArgs)
    {
        // PreviewKeyDown tunnels, so F11 is caught here before controls inside the window receive
        // it; marking it handled stops further routing.
        if (eventArgs.Key == Key.F11)
        {
            eventArgs.Handled = true;
            OpenFullscreenPreview();
        }
    }

    private void PreviewHost_MouseLeftButtonDown(object sender, MouseButtonEventArgs eventArgs)
    {
        // A ClickCount of 2 or more is a double-click; single clicks are left unhandled and pass
        // through.
        if (eventArgs.ClickCount >= 2)
        {
            eventArgs.Handled = true;
            OpenFullscreenPreview();
        }
    }

    private void OpenFullscreenPreview_Click(object sender, RoutedEventArgs eventArgs)
    {
        eventArgs.Handled = true;
        OpenFullscreenPreview();
    }

    private void AbrirComplementares_Click(object sender, RoutedEventArgs eventArgs)
    {
        eventArgs.Handled = true;
        // A procedure id of zero or less means no procedure is open.
        if (DataContext is not CaptureViewModel vm || vm.CurrentProcedureId <= 0)
        {
            MessageBox.Show(Window.GetWindow(this),
                "Abra um procedimento antes de adicionar arquivos complementares.",
                "OblaVo", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var importador = DesktopComposition.ComplementaryFileImporterAtual;
        var arquivos = DesktopComposition.FilePickerServiceAtual;
        // The dialog needs both services, so it is not opened if either one is null.
        if (importador is null || arquivos is null)
        {
            MessageBox.Show(Window.GetWindow(this),
                "Os arquivos complementares ainda nao estao prontos neste computador.",
                "OblaVo", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var janela = new ComplementaryFilesWindow(importador, arquivos,
            vm.CurrentProcedureId, vm.CurrentPatientName, vm.CurrentProcedureName)
        {
            Owner = Window.GetWindow(this)
        };
        janela.ShowDialog();
    }

    private void OpenFullscreenPreview()
    {
        if (_fullscreenWindow is not null)
        {
            _fullscreenWindow.Activate();
            return;
        }

        // The fullscreen window gets the same DataContext, so it shows the preview of the same
        // view model.
        _fullscreenWindow = new CapturePreviewFullscreenWindow(DataContext)
        {
            Owner = Window.GetWindow(this)
        };
        _fullscreenWindow.Closed += delegate { _fullscreenWindow = null; };
        _fullscreenWindow.Show();
    }
}
