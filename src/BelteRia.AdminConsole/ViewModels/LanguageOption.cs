using BelteRia.AdminConsole.Mvvm;

namespace BelteRia.AdminConsole.ViewModels;

/// <summary>One portal language, ticked while the portal offers it.</summary>
public sealed class LanguageOption : Observable
{
    private bool offered;

    /// <summary>The language code, as the service names it.</summary>
    public required string Code { get; init; }

    /// <summary>Whether the portal offers this language.</summary>
    public bool IsOffered
    {
        get => this.offered;
        set => this.Set(ref this.offered, value);
    }
}
