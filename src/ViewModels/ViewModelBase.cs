/*
 * Base for view models that raises PropertyChanged for bindings. SetProperty writes a field and
 * raises the event only when the value differs under the type's default equality comparer,
 * returning whether it changed so setters can chain dependent notifications.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace JALVOTRO.Blinker.PC.ViewModels;

/// <summary>
/// Base class for all ViewModels. Implements INotifyPropertyChanged.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
