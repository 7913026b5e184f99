using Microsoft.Win32;
using BelteRia.AdminConsole.ViewModels;

namespace BelteRia.AdminConsole.Services;

/// <summary>Picks a single file; the native dialog runs in this local interactive process.</summary>
public sealed class WindowsFilePicker : IFilePicker
{
    /// <inheritdoc />
    public string? Pick(string title, string filter)
    {
        // CheckFileExists makes the dialog itself refuse a typed name that does not exist, so a
        // returned path named an existing file when it was picked.
        OpenFileDialog dialog = new()
        {
            Title = title,
            Filter = filter,
            CheckFileExists = true,
            Multiselect = false,
        };

        // ShowDialog returns bool?. Both cancel (false) and null map to no selection.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
