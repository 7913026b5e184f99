using System.Windows;

namespace BelteRia.AdminConsole.Mvvm;

/// <summary>
/// Lets a binding inside a virtualised item container reach the page DataContext, which the
/// containing tree cannot: ItemsControl items do not sit in the visual parent chain. Declared in a
/// resource and bound as {Binding Data.Member, Source={StaticResource Proxy}}.
/// </summary>
public sealed class BindingProxy : Freezable
{
    /// <summary>Identifies the Data dependency property.</summary>
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(object), typeof(BindingProxy), new UIPropertyMetadata(null));

    /// <summary>Gets or sets the target object, typically the page DataContext.</summary>
    public object? Data
    {
        // Data is a dependency property on a Freezable, so it inherits the DataContext it is bound
        // to even though the proxy lives in resources outside the visual tree.
        get => this.GetValue(DataProperty);
        set => this.SetValue(DataProperty, value);
    }

    /// <inheritdoc />
    protected override Freezable CreateInstanceCore() => new BindingProxy();
}
