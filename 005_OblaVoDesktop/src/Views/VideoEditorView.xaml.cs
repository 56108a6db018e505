/*
 * Connects a WPF MediaElement named Player, and mouse input on the preview overlay and the
 * timeline, to the VideoEditorViewModel found in DataContext. The view model never touches the
 * player itself: it raises PlayRequested, PauseRequested and StopRequested, the view acts on the
 * player and keeps the outcome in _playing, and while paused each change of
 * PreviewSourcePositionSeconds seeks the player. A 100 ms timer, started on Loaded and stopped on
 * Unloaded, reports the playback position back and either moves on to the next clip or stops at
 * the end of the selected clip. Timeline and overlay drags share _dragged and _dragOffset, which a
 * press sets and a release clears. In pen mode, points gather in _penPoints and are handed over on
 * release.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.ViewModels;

namespace OblaVo.Desktop.Views;

/// <summary>
/// Plain editor page: the MediaElement is driven from here (play, pause, seek, position), the
/// overlay canvas and the timeline hand mouse moves to the view model.
/// </summary>
public partial class VideoEditorView : UserControl
{
    /// <summary>
    /// At this interval, position updates reach the view model at most ten times a second, and a
    /// clip end can be noticed up to about 100 ms late.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private VideoEditorViewModel? _viewModel;
    /// <summary>
    /// Only the three request handlers and the end branch of OnTick change this flag. It gates both
    /// the timer updates and the seek on property change, so position changes made during playback
    /// never seek the player.
    /// </summary>
    private bool _playing;
    /// <summary>
    /// This holds the DataContext of the item under a drag, or null when no drag is running. One
    /// field serves both timeline and overlay drags, so at most one drag runs at a time.
    /// </summary>
    private object? _dragged;
    /// <summary>
    /// This is the pointer position inside the pressed element at mouse down. Subtracting it keeps
    /// the grab point under the pointer: a clip grabbed 30 px in from its left edge, with the
    /// pointer at canvas X 230, is moved to 200.
    /// </summary>
    private Point _dragOffset;
    /// <summary>
    /// This is null except between a pen-mode press on the overlay canvas and the release.
    /// </summary>
    private List<Point>? _penPoints;

    public VideoEditorView()
    {
        InitializeComponent();
        _timer.Tick += OnTick;
        // Each DataContext change re-attaches, and a context that is not a VideoEditorViewModel
        // leaves the view detached. Every handler then does nothing through its null check.
        DataContextChanged += (_, _) => Attach(DataContext as VideoEditorViewModel);
    }

    private void Attach(VideoEditorViewModel? viewModel)
    {
        // Handlers are removed from the old view model first, so a replaced view model can no
        // longer play, pause or seek this player.
        if (_viewModel is not null)
        {
            _viewModel.PlayRequested -= OnPlayRequested;
            _viewModel.PauseRequested -= OnPauseRequested;
            _viewModel.StopRequested -= OnStopRequested;
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _viewModel = viewModel;
        if (viewModel is null) return;
        viewModel.PlayRequested += OnPlayRequested;
        viewModel.PauseRequested += OnPauseRequested;
        viewModel.StopRequested += OnStopRequested;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnLoaded(object sender, RoutedEventArgs e) => _timer.Start();

    /// <summary>
    /// Stopping the timer and pausing the player before saving means no further position updates
    /// reach the view model after the page is unloaded.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _timer.Stop();
        Player.Pause();
        _viewModel?.SaveProjectNow();
    }

    private void OnPlayRequested(object? sender, EventArgs e) { Player.Play(); _playing = true; }
    private void OnPauseRequested(object? sender, EventArgs e) { Player.Pause(); _playing = false; }
    private void OnStopRequested(object? sender, EventArgs e) { Player.Stop(); _playing = false; }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The seek is skipped while playing, because the player then moves on its own. For
        // example, while paused, a position of 12.5 s makes the player show source time
        // 00:00:12.5.
        if (!_playing && e.PropertyName == nameof(VideoEditorViewModel.PreviewSourcePositionSeconds) && _viewModel is not null)
            Player.Position = TimeSpan.FromSeconds(_viewModel.PreviewSourcePositionSeconds);
    }

    private void OnTick(object? sender, EventArgs e)
    {
        if (_viewModel is null || !_playing) return;
        // NaturalDuration has no TimeSpan until the media has a known length, so null is passed in
        // that case.
        var duration = Player.NaturalDuration.HasTimeSpan ? Player.NaturalDuration.TimeSpan : (TimeSpan?)null;
        _viewModel.UpdatePlaybackFromView(Player.Position, duration);
        if (!_viewModel.HasReachedSelectedClipEnd(Player.Position.TotalSeconds)) return;
        // When there is a next clip, the view model has already moved PreviewSourcePositionSeconds
        // to it, so the player seeks there and keeps playing. Otherwise playback stops and the
        // view model is told the clip ended.
        if (_viewModel.TryAdvanceToNextClipForPlayback())
        {
            Player.Position = TimeSpan.FromSeconds(_viewModel.PreviewSourcePositionSeconds);
            Player.Play();
        }
        else
        {
            Player.Pause();
            _playing = false;
            _viewModel.MarkSelectedClipPlaybackEnded();
        }
    }

    /// <summary>
    /// Both the host size and the natural video size feed this call, so it runs again on
    /// MediaOpened and on every host resize.
    /// </summary>
    private void UpdateGeometry() =>
        _viewModel?.SetPreviewGeometry(PreviewHost.ActualWidth, PreviewHost.ActualHeight, Player.NaturalVideoWidth, Player.NaturalVideoHeight);

    private void Player_MediaOpened(object sender, RoutedEventArgs e)
    {
        UpdateGeometry();
        // Once the media has opened, the player jumps to the view model's current preview
        // position, so the first frame shown matches it.
        if (_viewModel is not null) Player.Position = TimeSpan.FromSeconds(_viewModel.PreviewSourcePositionSeconds);
    }

    /// <summary>
    /// The end of the file goes through the same clip-end check as the timer. It does nothing
    /// unless _playing is still true.
    /// </summary>
    private void Player_MediaEnded(object sender, RoutedEventArgs e) => OnTick(sender, e);
    private void PreviewHost_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateGeometry();
    private void TimelineScroll_SizeChanged(object sender, SizeChangedEventArgs e) => _viewModel?.SetTimelineViewportWidth(e.NewSize.Width);

    private void TimelineCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) =>
        _viewModel?.SeekTimelineFromView(e.GetPosition(TimelineCanvas).X);

    private void TimelineItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The pressed element's DataContext is the timeline item. Its type picks the select
        // command, and an item of another type still gets a drag without one.
        if (_viewModel is null || sender is not FrameworkElement { DataContext: { } item } element) return;
        switch (item)
        {
            case VideoEditorAudioClipUiModel: _viewModel.SelectAudioClipCommand.Execute(item); break;
            case VideoEditorLayerUiModel: _viewModel.SelectTextLayerCommand.Execute(item); break;
            case VideoEditorAnnotationUiModel: _viewModel.SelectAnnotationCommand.Execute(item); break;
            case VideoEditorReactionClipUiModel: _viewModel.SelectReactionClipCommand.Execute(item); break;
            case VideoEditorWatermarkUiModel: _viewModel.SelectWatermarkCommand.Execute(item); break;
            case VideoEditorPenStrokeUiModel: _viewModel.SelectPenStrokeCommand.Execute(item); break;
        }

        _viewModel.SelectTimelineClipForDrag(item);
        _viewModel.BeginTimelineClipDrag(item);
        _dragged = item;
        _dragOffset = e.GetPosition(element);
        // Capturing the mouse keeps move and release events coming to this element even when the
        // pointer leaves it mid-drag.
        element.CaptureMouse();
        // Marking the press handled stops handlers further up the route, which ignore handled
        // events, from reacting to it as well.
        e.Handled = true;
    }

    private void TimelineItem_MouseMove(object sender, MouseEventArgs e)
    {
        // A move with the left button up is ignored, so a drag whose release was missed does not
        // keep moving the item.
        if (_dragged is null || _viewModel is null || e.LeftButton != MouseButtonState.Pressed) return;
        var position = e.GetPosition(TimelineCanvas);
        // X is the item's new left edge after the offset. Y is the raw pointer height on the
        // canvas.
        _viewModel.MoveTimelineClipFromView(_dragged, position.X - _dragOffset.X, position.Y);
    }

    private void TimelineItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Overlays release the same way. This clears the one shared drag and frees the capture
        // taken at mouse down.
        _dragged = null;
        (sender as UIElement)?.ReleaseMouseCapture();
    }

    private void Overlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // In pen mode the press is left unhandled and starts no overlay drag, so the press is free
        // to start a pen stroke on the overlay canvas.
        if (_viewModel is null || _viewModel.IsPenMode || sender is not FrameworkElement { DataContext: { } item } element) return;
        _viewModel.SelectOverlay(item);
        _viewModel.BeginOverlayEdit(item);
        _dragged = item;
        _dragOffset = e.GetPosition(element);
        element.CaptureMouse();
        e.Handled = true;
    }

    private void Overlay_MouseMove(object sender, MouseEventArgs e)
    {
        if (_dragged is null || _viewModel is null || e.LeftButton != MouseButtonState.Pressed) return;
        var position = e.GetPosition(OverlayCanvas);
        // Overlays move on both axes, so the grab offset is subtracted from X and from Y.
        _viewModel.MoveOverlay(_dragged, position.X - _dragOffset.X, position.Y - _dragOffset.Y);
    }

    private void Overlay_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => TimelineItem_MouseLeftButtonUp(sender, e);

    // The wheel scales the overlay under the pointer; with Shift held it rotates it. The live preview image's DataContext is the view model.
    private void Overlay_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (_viewModel is null || sender is not FrameworkElement { DataContext: { } item }) return;
        _viewModel.AdjustOverlayWithMouseWheel(item is VideoEditorViewModel ? _viewModel.LiveReactionPreview : item, e.Delta, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
        e.Handled = true;
    }

    private void OverlayGrip_DragStarted(object sender, DragStartedEventArgs e)
    {
        // The edit begins before any DragDelta, so the grip's size or angle changes all belong to
        // one edit.
        if (sender is FrameworkElement { DataContext: { } item }) _viewModel?.BeginOverlayEdit(item);
    }

    // Texts and annotations scale with the grip's horizontal drag; logos and webcam clips take the new size.
    private void OverlayResize_DragDelta(object sender, DragDeltaEventArgs e)
    {
        if (_viewModel is null || sender is not Thumb { DataContext: { } item, Parent: FrameworkElement box } thumb) return;
        // Text layers and annotations get a new scale: the current one, taken from thumb.Tag (1 if
        // it is not a double), times the new width over the old. A Tag of 1.5, a box 200 wide and
        // a change of +50 give 1.5 × 250 / 200 = 1.875. Math.Max keeps an unmeasured box from
        // dividing by zero.
        if (item is VideoEditorLayerUiModel or VideoEditorAnnotationUiModel)
            _viewModel.ScaleOverlay(item, (thumb.Tag as double? ?? 1) * (box.ActualWidth + e.HorizontalChange) / Math.Max(1, box.ActualWidth));
        else _viewModel.ResizeOverlay(item, box.ActualWidth + e.HorizontalChange, box.ActualHeight + e.VerticalChange);
    }

    // One degree per pixel dragged sideways.
    private void OverlayRotate_DragDelta(object sender, DragDeltaEventArgs e)
    {
        // thumb.Tag carries the current angle, or 0 if it is not a double. A Tag of 30 and a
        // change of 15 send 45.
        if (sender is Thumb { DataContext: { } item } thumb) _viewModel?.RotateOverlay(item, (thumb.Tag as double? ?? 0) + e.HorizontalChange);
    }

    private void PenDuration_DragDelta(object sender, DragDeltaEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: { } stroke }) _viewModel?.AdjustPenStrokeDurationFromView(stroke, e.HorizontalChange);
    }

    private void PenDuration_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag is a signed step in seconds, read with the invariant culture, and it
        // only applies to SelectedPenStroke. A Tag of "-0.5" on a 3 s stroke sets 2.5 s.
        if (_viewModel?.SelectedPenStroke is { } stroke && sender is FrameworkElement { Tag: string step })
            _viewModel.SetPenStrokeDurationFromView(stroke, stroke.DurationSeconds + double.Parse(step, CultureInfo.InvariantCulture));
    }

    private void OverlayCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_viewModel?.IsPenMode != true) return;
        // A new stroke starts with the press point, and capturing the canvas keeps points coming
        // when the pointer leaves it.
        _penPoints = [e.GetPosition(OverlayCanvas)];
        OverlayCanvas.CaptureMouse();
    }

    private void OverlayCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (_penPoints is not null && e.LeftButton == MouseButtonState.Pressed) _penPoints.Add(e.GetPosition(OverlayCanvas));
    }

    private void OverlayCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        OverlayCanvas.ReleaseMouseCapture();
        // A press with no move gives one point and is dropped. Capture is released and the list is
        // cleared in every case.
        if (_penPoints is { Count: > 1 } points) _viewModel?.AddPenStrokeFromPreview(points);
        _penPoints = null;
    }

    private void PresetBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a VideoEditorExportPreset is applied. A cleared selection does nothing.
        if (PresetBox.SelectedItem is VideoEditorExportPreset preset) _viewModel?.ApplyExportPreset(preset);
    }

    /// <summary>
    /// These async void handlers await the view model's task. Any exception it throws is not caught
    /// here and goes on to the dispatcher.
    /// </summary>
    private async void FindDeadTime_Click(object sender, RoutedEventArgs e) { if (_viewModel is not null) await _viewModel.FindDeadTimeAsync(); }
    private void StartDeadTimeReview_Click(object sender, RoutedEventArgs e) => _viewModel?.StartDeadTimeReview();
    private void AcceptDeadTime_Click(object sender, RoutedEventArgs e) => _viewModel?.AcceptCurrentDeadTimeSuggestion();
    private void RejectDeadTime_Click(object sender, RoutedEventArgs e) => _viewModel?.RejectCurrentDeadTimeSuggestion();
    private void NextDeadTime_Click(object sender, RoutedEventArgs e) => _viewModel?.GoToNextDeadTimeSuggestion();
    private void RemoveDeadTime_Click(object sender, RoutedEventArgs e) => _viewModel?.RemoveSuggestedDeadTime();
    private void StopDeadTimeReview_Click(object sender, RoutedEventArgs e) => _viewModel?.StopDeadTimeReview();
    private async void ImproveNarration_Click(object sender, RoutedEventArgs e) { if (_viewModel is not null) await _viewModel.ImproveNarrationAudioAsync(); }
    private async void GenerateSubtitles_Click(object sender, RoutedEventArgs e) { if (_viewModel is not null) await _viewModel.GenerateSubtitlesFromNarrationAsync(); }
    private async void PrepareReady_Click(object sender, RoutedEventArgs e) { if (_viewModel is not null) await _viewModel.PrepareReadyToUseAsync(); }
    private async void CloudAi_Click(object sender, RoutedEventArgs e) { if (_viewModel is not null) await _viewModel.ImproveCaptionWithCloudAiAsync(); }
    private void MedicalTerms_Click(object sender, RoutedEventArgs e) => _viewModel?.ImproveCaptionWithMedicalTerms();
    private void AudioVolume_EditingStarted(object sender, RoutedEventArgs e) => _viewModel?.BeginAudioVolumeEdit();
    private void TogglePen_Click(object sender, RoutedEventArgs e) => _viewModel?.TogglePenMode();
    private void RemovePenStroke_Click(object sender, RoutedEventArgs e) => _viewModel?.RemoveSelectedPenStroke();
    private void ClearPen_Click(object sender, RoutedEventArgs e) => _viewModel?.ClearPenStrokes();
}
