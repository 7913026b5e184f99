using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BelteRia.AdminConsole.Mvvm;

/// <summary>
/// Base of the bindable view models: raises <see cref="PropertyChanged"/> for the properties it sets.
/// </summary>
public abstract class Observable : INotifyPropertyChanged
{
    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Stores <paramref name="value"/> and raises the change, unless the field already holds an equal value.
    /// </summary>
    /// <returns><see langword="true"/> when the value changed.</returns>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        this.Raise(name!);
        return true;
    }

    /// <summary>Tells the bindings that <paramref name="propertyName"/> has a new value.</summary>
    protected void Raise(string propertyName) =>
        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
