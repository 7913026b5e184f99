using System.Windows.Input;

namespace BelteRia.AdminConsole.Mvvm;

/// <summary>
/// A command running an asynchronous operation; it stays disabled while that operation runs, so a
/// second click cannot start it again.
/// </summary>
public sealed class AsyncCommand : ICommand
{
    private readonly Func<Task> execute;
    private readonly Func<bool>? canExecute;
    private bool running;

    /// <param name="execute">The operation the command runs.</param>
    /// <param name="canExecute">Whether the command is available; always when omitted.</param>
    public AsyncCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        this.execute = execute;
        this.canExecute = canExecute;
    }

    /// <inheritdoc />
    public event EventHandler? CanExecuteChanged;

    /// <inheritdoc />
    public bool CanExecute(object? parameter) => !this.running && (this.canExecute?.Invoke() ?? true);

    /// <inheritdoc />
    public async void Execute(object? parameter)
    {
        if (!this.CanExecute(parameter))
        {
            return;
        }

        this.running = true;
        this.RaiseCanExecuteChanged();
        try
        {
            await this.execute().ConfigureAwait(true);
        }
        finally
        {
            this.running = false;
            this.RaiseCanExecuteChanged();
        }
    }

    /// <summary>Asks the bound controls to query <see cref="CanExecute"/> again.</summary>
    public void RaiseCanExecuteChanged() => this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
