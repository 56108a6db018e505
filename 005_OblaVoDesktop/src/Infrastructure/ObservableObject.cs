/*
 * Base class for bindable objects. SetProperty writes a backing field and raises PropertyChanged
 * only when the new value differs under the type's default equality. It returns whether the value
 * changed, so callers can also notify dependent properties.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace OblaVo.Desktop.Infrastructure;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
