using System.Windows.Data;
using System.Windows.Markup;

namespace BelteRia.AdminConsole.Localization;

/// <summary>
/// Markup extension for UI text: Content="{loc:Translate Save}". Returns a binding to the indexed Translator,
/// so the text refreshes when the language changes without per-window code.
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TranslateExtension : MarkupExtension
{
    public TranslateExtension() { }

    /// <summary>
    /// Lets XAML pass the key positionally, as in {loc:Translate Save}.
    /// </summary>
    public TranslateExtension(string key)
    {
        Key = key;
    }

    /// <summary>The resource key whose translation should be displayed.</summary>
    [ConstructorArgument("key")]
    public string Key { get; set; } = string.Empty;

    public override object? ProvideValue(IServiceProvider serviceProvider)
    {
        // The path "[Key]" binds through Translator's indexer; one-way because text only flows to
        // the UI, refreshing whenever Translator.Current raises its change notification.
        Binding binding = new($"[{Key}]") { Source = Translator.Current, Mode = BindingMode.OneWay };
        return binding.ProvideValue(serviceProvider);
    }
}
