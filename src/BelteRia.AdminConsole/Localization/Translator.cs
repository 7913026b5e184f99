namespace BelteRia.AdminConsole.Localization;

/// <summary>
/// XAML-bindable indexer bridge to <see cref="Strings"/>.
/// <para>
/// Why a wrapper instead of <see cref="Strings"/> directly: WPF bindings on
/// non-DependencyProperty members require the source object to implement
/// <see cref="System.ComponentModel.INotifyPropertyChanged"/>. Translator publishes a single "Item[]"
/// indexer notification on every <see cref="Strings.LanguageChanged"/>, which
/// makes every binding with key="..." refresh in one go.
/// </para>
/// </summary>
public sealed class Translator : System.ComponentModel.INotifyPropertyChanged
{
    public static Translator Current { get; } = new();

    private Translator()
    {
        // "Item[]" names the indexer to WPF, so one event refreshes every key binding at once.
        Strings.LanguageChanged += (_, _) =>
            PropertyChanged?.Invoke(this,
                new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// No caching here: each read asks Strings, so refreshed bindings get the new language.
    /// </summary>
    public string this[string key] => Strings.Get(key);
}
