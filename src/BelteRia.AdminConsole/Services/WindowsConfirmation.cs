/*
 * Shows a blocking Yes/No warning box titled with the translated application title, and returns
 * true only when Yes is chosen.
 */
using System.Windows;
using BelteRia.AdminConsole.Localization;
using BelteRia.AdminConsole.ViewModels;

namespace BelteRia.AdminConsole.Services;

/// <summary>Prompts with a standard yes/no message box.</summary>
public sealed class WindowsConfirmation : IConfirmation
{
    /// <inheritdoc />
    public bool Confirm(string message)
    {
        // No is the default button, so pressing Enter declines.
        MessageBoxResult result = MessageBox.Show(
            message,
            Strings.Get("app.title"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        return result == MessageBoxResult.Yes;
    }
}
