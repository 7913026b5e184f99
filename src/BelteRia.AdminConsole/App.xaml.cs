using System.Windows;
using BelteRia.AdminConsole.Services;
using BelteRia.AdminConsole.ViewModels;

namespace BelteRia.AdminConsole;

/// <summary>
/// Composition root for the administrative console. Wires the
/// <see cref="AdminGateway"/>, the confirmation prompt
/// (<see cref="WindowsConfirmation"/>) and the file picker
/// (<see cref="WindowsFilePicker"/>) into <see cref="ShellViewModel"/>, shows
/// the main window and starts the shell.
/// </summary>
public partial class App : Application
{
    private ShellViewModel? shell;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var gateway = new AdminGateway(null);
        var confirmation = new WindowsConfirmation();
        var filePicker = new WindowsFilePicker();
        shell = new ShellViewModel(gateway, confirmation, filePicker);

        var window = new MainWindow { DataContext = shell };
        window.Show();
        // Shown before starting so the window is already on screen while the first refresh runs.
        shell.StartAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // shell stays null if startup failed before it was built, hence the null check.
        shell?.Dispose();
        base.OnExit(e);
    }
}
