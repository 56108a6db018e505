/*
 * Code-behind for the live streaming page that keeps two subscriptions in step with the control's
 * life: PropertyChanged on the current LiveStreamingViewModel and PreviewKeyDown on the hosting
 * window. Loaded and DataContextChanged attach them, and Unloaded detaches both and closes any
 * open preview. F11, a double-click on the preview host or the preview button all go through
 * OpenCleanPreview, which keeps a single preview window and only brings it forward if one is
 * already open. While the connection guide is open, Escape closes the guide, F11 is ignored, and
 * focus is moved to the guide's close button.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Button = System.Windows.Controls.Button;
using Border = System.Windows.Controls.Border;
using OblaVo.Desktop.ViewModels;

namespace OblaVo.Desktop.Views;

public partial class LiveStreamingView
{
    /// <summary>
    /// The one preview window opened from this view, or null when none is open; its Closed handler
    /// resets it.
    /// </summary>
    private LiveStreamingPreviewWindow? _previewWindow;
    /// <summary>
    /// Kept so the key handler can be removed from the same window it was added to.
    /// </summary>
    private Window? _ownerWindow;
    /// <summary>
    /// Null whenever DataContext is not a LiveStreamingViewModel.
    /// </summary>
    private LiveStreamingViewModel? _model;

    public LiveStreamingView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Re-run on every DataContext change so the PropertyChanged subscription follows the
        // current model.
        DataContextChanged += (_, _) => AttachModel();
    }

    private void OnLoaded(object sender, RoutedEventArgs eventArgs)
    {
        AttachModel();
        var owner = Window.GetWindow(this);
        // Loaded can fire more than once; if the host window has not changed, the existing handler
        // stays and no duplicate is added.
        if (ReferenceEquals(_ownerWindow, owner))
        {
            return;
        }

        // Detach from the previous window before hooking the new one, so a key press is never
        // handled twice.
        if (_ownerWindow is not null)
        {
            _ownerWindow.PreviewKeyDown -= OwnerWindow_PreviewKeyDown;
        }

        _ownerWindow = owner;
        if (_ownerWindow is not null)
        {
            _ownerWindow.PreviewKeyDown += OwnerWindow_PreviewKeyDown;
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs eventArgs)
    {
        if (_model is not null)
        {
            _model.PropertyChanged -= OnModelChanged;
        }

        _model = null;

        if (_ownerWindow is not null)
        {
            _ownerWindow.PreviewKeyDown -= OwnerWindow_PreviewKeyDown;
            _ownerWindow = null;
        }

        if (_previewWindow is not null)
        {
            // The field is cleared before Close, so the view holds no reference to the window
            // being closed.
            var toClose = _previewWindow;
            _previewWindow = null;
            toClose.Close();
        }
    }

    /// <summary>
    /// PreviewKeyDown on the window tunnels before child controls see the key, so F11 works
    /// wherever focus is on the page.
    /// </summary>
    private void OwnerWindow_PreviewKeyDown(object sender, KeyEventArgs eventArgs)
    {
        // Com o guia de conexão aberto, Esc fecha o guia e os atalhos da página ficam inativos.
        if (_model?.IsConnectionGuideOpen == true)
        {
            if (eventArgs.Key == Key.Escape)
            {
                _model.CloseConnectionGuideCommand.Execute(null);
                eventArgs.Handled = true;
            }

            return;
        }

        if (eventArgs.Key != Key.F11)
        {
            return;
        }

        // Handled stops the key from also reaching other handlers once the preview is opened.
        eventArgs.Handled = true;
        OpenCleanPreview();
    }

    private void AttachModel()
    {
        // Unsubscribing first keeps repeated calls from Loaded and DataContextChanged from
        // stacking handlers on the same or an old model.
        if (_model is not null)
        {
            _model.PropertyChanged -= OnModelChanged;
        }

        _model = DataContext as LiveStreamingViewModel;
        if (_model is not null)
        {
            _model.PropertyChanged += OnModelChanged;
        }
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(LiveStreamingViewModel.IsConnectionGuideOpen))
        {
            return;
        }

        // Assim que o guia de conexão aparece, o foco vai para o botão Fechar.
        if (_model?.IsConnectionGuideOpen == true)
        {
            // Focus is deferred to a later dispatcher pass; the condition is checked again inside
            // because the guide may have closed or the view unloaded in between.
            Dispatcher.BeginInvoke(() =>
            {
                if (IsLoaded && _model?.IsConnectionGuideOpen == true)
                {
                    ConnectionGuideCloseButton.Focus();
                }
            });
        }
    }

    private void LivePreviewHost_MouseLeftButtonDown(object sender, MouseButtonEventArgs eventArgs)
    {
        // A ClickCount of 2 or more marks a double-click; single clicks are left for other
        // handlers.
        if (eventArgs.ClickCount < 2)
        {
            return;
        }

        eventArgs.Handled = true;
        OpenCleanPreview();
    }

    private void OpenCleanPreview_Click(object sender, RoutedEventArgs eventArgs)
    {
        eventArgs.Handled = true;
        OpenCleanPreview();
    }

    private void OpenCleanPreview()
    {
        // A second request activates the existing preview instead of opening another.
        if (_previewWindow is not null)
        {
            _previewWindow.Activate();
            return;
        }

        _previewWindow = new LiveStreamingPreviewWindow(DataContext)
        {
            Owner = Window.GetWindow(this),
        };

        // Resetting the field on close lets the next request create a fresh window.
        _previewWindow.Closed += (_, _) => _previewWindow = null;

        _previewWindow.Show();
    }
}
