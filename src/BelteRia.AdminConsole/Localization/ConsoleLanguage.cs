namespace BelteRia.AdminConsole.Localization;

/// <summary>Supported console languages. Default is Portuguese.</summary>
public enum ConsoleLanguage
{
    /// <summary>
    /// Listed first so an unset or zero value of this enum means Portuguese.
    /// </summary>
    Portuguese,
    English,
}
