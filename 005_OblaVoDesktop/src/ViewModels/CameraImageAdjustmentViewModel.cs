/*
 * Holds one camera image control's range, step and default, plus a bindable value. The Value
 * setter clamps the value into range and snaps it to the step grid. If the stored value changes,
 * it notifies Value and ValueText and then invokes the owner's callback, unless SetValueSilently
 * is running.
 */
using System;
using System.Globalization;
using OblaVo.Capture.Contracts;
using OblaVo.Desktop.Infrastructure;

namespace OblaVo.Desktop.ViewModels;

public sealed class CameraImageAdjustmentViewModel : ObservableObject
{
    private readonly Action<CameraImageAdjustmentViewModel> _valueChanged;
    private int _value;
    private bool _suppressValueChanged;

    public CameraImageAdjustmentViewModel(
        CameraImageControlInfo control,
        int value,
        Action<CameraImageAdjustmentViewModel> valueChanged)
    {
        ArgumentNullException.ThrowIfNull(control);
        _valueChanged = valueChanged ?? throw new ArgumentNullException(nameof(valueChanged));

        Key = control.Key;
        Label = control.Label;
        Minimum = control.Minimum;
        Maximum = control.Maximum;
        // A non-positive step becomes 1, so ClampToStep never divides by zero.
        Step = control.Step <= 0 ? 1 : control.Step;
        DefaultValue = Clamp(control.DefaultValue);
        SupportsAutomatic = control.SupportsAutomatic;
        IsAutomatic = control.IsAutomatic;
        // The initial value is only clamped, not snapped, and does not invoke the callback.
        _value = Clamp(value);
    }

    public string Key { get; }

    public string Label { get; }

    public int Minimum { get; }

    public int Maximum { get; }

    public int Step { get; }

    public int DefaultValue { get; }

    public bool SupportsAutomatic { get; }

    public bool IsAutomatic { get; }

    public int Value
    {
        get => _value;
        set
        {
            var next = ClampToStep(value);
            if (!SetProperty(ref _value, next))
            {
                return;
            }

            OnPropertyChanged(nameof(ValueText));
            if (!_suppressValueChanged)
            {
                _valueChanged(this);
            }
        }
    }

    public string ValueText => Value.ToString(CultureInfo.InvariantCulture);

    public void SetValueSilently(int value)
    {
        // The flag is reset in finally, so a throwing setter cannot leave later changes
        // suppressed.
        _suppressValueChanged = true;
        try
        {
            Value = value;
        }
        finally
        {
            _suppressValueChanged = false;
        }
    }

    private int ClampToStep(int value)
    {
        var clamped = Clamp(value);
        if (Step <= 1)
        {
            return clamped;
        }

        var offset = clamped - Minimum;
        // Math.Round rounds midpoints to even: Minimum 0, Step 2, value 5 gives 2.5, then 2, then
        // 4.
        var stepped = Minimum + ((int)Math.Round(offset / (double)Step) * Step);
        // Rounding up can pass Maximum: with Minimum 0, Maximum 9 and Step 5, value 9 becomes 10,
        // then 9.
        return Clamp(stepped);
    }

    private int Clamp(int value) =>
        Math.Min(Math.Max(value, Minimum), Maximum);
}
