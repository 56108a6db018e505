/*
 * Volume control whose Volume property binds two-way by default and is coerced into the range 0 to
 * 4. A label shows "Mudo" or a rounded percentage. Step, mute and reset buttons go through
 * SetLevel. SetLevel raises the bubbling EditingStarted event before changing the value, then
 * pushes the value to the binding source at once. Slider mouse presses and navigation keys raise
 * EditingStarted as well.
 */
using System.Windows;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Input;

namespace OblaVo.Desktop.Views;

/// <summary>
/// Controle de volume para painel de audio.
/// </summary>
public partial class AudioVolumeControl
{
    public static readonly DependencyProperty VolumeProperty =
        DependencyProperty.Register(
            nameof(Volume),
            typeof(double),
            typeof(AudioVolumeControl),
            new FrameworkPropertyMetadata(
                1d,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnVolumeChanged,
                CoerceVolume));

    public static readonly RoutedEvent EditingStartedEvent = EventManager.RegisterRoutedEvent(
        nameof(EditingStarted),
        RoutingStrategy.Bubble,
        typeof(RoutedEventHandler),
        typeof(AudioVolumeControl));

    public event RoutedEventHandler EditingStarted
    {
        add => AddHandler(EditingStartedEvent, value);
        remove => RemoveHandler(EditingStartedEvent, value);
    }

    public AudioVolumeControl()
    {
        InitializeComponent();
        UpdateLabel();
    }

    public double Volume
    {
        get => (double)GetValue(VolumeProperty);
        set => SetValue(VolumeProperty, value);
    }

    private static void OnVolumeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        ((AudioVolumeControl)sender).UpdateLabel();
    }

    private void UpdateLabel()
    {
        // Guards against calls made before the named label element exists.
        if (LevelText is null)
        {
            return;
        }

        // Near-zero counts as muted: 0.0004 shows "Mudo", and 1.25 shows "125%".
        LevelText.Text = Volume <= 0.0005
            ? "Mudo"
            : Math.Round(Volume * 100).ToString("0", CultureInfo.GetCultureInfo("pt-BR")) + "%";
    }

    /// <summary>
    /// Non-finite or non-double values become 1; otherwise clamped, so 5 becomes 4 and -1 becomes
    /// 0.
    /// </summary>
    private static object CoerceVolume(DependencyObject _, object value) =>
        value is double current && double.IsFinite(current) ? Math.Clamp(current, 0d, 4d) : 1d;

    private void BeginEdit()
    {
        RaiseEvent(new RoutedEventArgs(EditingStartedEvent, this));
    }

    private void BeginSliderEdit(object sender, MouseButtonEventArgs e) { BeginEdit(); }

    private void BeginKeyboardEdit(object sender, KeyEventArgs e)
    {
        // Only keys that can move a slider start an edit; typing other keys does not.
        if (e.Key is Key.Left or Key.Right or Key.Up or Key.Down or
            Key.PageUp or Key.PageDown or Key.Home or Key.End)
        {
            BeginEdit();
        }
    }

    private void SetLevel(double value)
    {
        BeginEdit();
        // SetCurrentValue changes the value without replacing an existing binding. Rounding to 3
        // decimals stops 0.1 steps from drifting: 0.95 plus 0.1 gives 1.05.
        SetCurrentValue(
            VolumeProperty,
            Math.Clamp(Math.Round(value, 3), 0d, 4d));
        // Writes the new value back to the bound source immediately, not on the binding's default
        // trigger.
        GetBindingExpression(VolumeProperty)?.UpdateSource();
    }

    /// <summary>
    /// From 0.05 this yields -0.05, which is clamped to 0 and shown as "Mudo".
    /// </summary>
    private void Decrease(object sender, RoutedEventArgs e) { SetLevel(Volume - 0.1d); }

    private void Increase(object sender, RoutedEventArgs e) { SetLevel(Volume + 0.1d); }

    private void Mute(object sender, RoutedEventArgs e) { SetLevel(0d); }

    private void Reset(object sender, RoutedEventArgs e) { SetLevel(1d); }
}
