/*
 * Ties a thumbnail's preview to the MediaPresentationUiModel it shows. Loading the control or
 * giving it a new DataContext acquires the preview, and unloading or a context change releases it.
 * _active makes each acquire pair with exactly one release.
 */
using OblaVo.Desktop.Models;
using System.Windows;
using System.Windows.Controls;

namespace OblaVo.Desktop.Views;

public partial class HistoryThumbnail : UserControl
{
    private MediaPresentationUiModel? _active;

    public HistoryThumbnail()
    {
        InitializeComponent();
    }

    private void OnLoaded(object sender, RoutedEventArgs eventArgs)
    {
        Activate();
    }

    private void OnUnloaded(object sender, RoutedEventArgs eventArgs)
    {
        Deactivate();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs eventArgs)
    {
        Deactivate();
        if (IsLoaded)
        {
            Activate();
        }
    }

    private void Activate()
    {
        if (_active is not null)
        {
            return;
        }

        if (DataContext is MediaPresentationUiModel item)
        {
            _active = item;
            // Started without awaiting, so loading never waits for the preview.
            _ = item.AcquirePreviewAsync();
        }
    }

    private void Deactivate()
    {
        _active?.ReleasePreview();
        _active = null;
    }
}
