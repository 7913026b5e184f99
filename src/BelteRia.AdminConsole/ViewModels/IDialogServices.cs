namespace BelteRia.AdminConsole.ViewModels;

/// <summary>Confirmation prompt abstraction so the view models stay testable outside WPF.</summary>
public interface IConfirmation
{
    /// <summary>Asks a yes/no question; true when the admin confirms.</summary>
    bool Confirm(string message);
}

/// <summary>File picker abstraction.</summary>
public interface IFilePicker
{
    /// <summary>Returns a chosen file path, or null when the dialog was cancelled.</summary>
    string? Pick(string title, string filter);
}
