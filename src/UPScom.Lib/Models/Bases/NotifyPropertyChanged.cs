using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace UPScom.Lib.Models.Bases;

/// <summary>
/// Base class that raises PropertyChanged when a property gets a new value.
/// </summary>
public abstract class NotifyPropertyChanged : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises PropertyChanged for the given property.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // The ?. operator reads the delegate once, so raising the event with no subscribers does
        // nothing.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Sets the field and raises PropertyChanged only when the value changes.
    /// </summary>
    /// <returns>true if the value has changed</returns>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // An equal value returns early without an event, so bindings do not refresh when the same
        // value is written again.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        // The field is assigned before the event is raised, so handlers that read the property see
        // the new value.
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
