using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32;

namespace BelteRia.Windows.Security;

/// <summary>
/// Finds the local profiles of accounts: the folder Windows created at their first logon and the
/// registry hive (NTUSER.DAT) in it.
/// </summary>
[SupportedOSPlatform("windows")]
public static class UserProfiles {
    private const string ProfileList = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";

    /// <summary>Whether the account has a profile on this machine with its registry hive.</summary>
    /// <exception cref="ArgumentException">The string is not a SID.</exception>
    public static bool HasHive(string sid) => HivePath(sid) is { } path && File.Exists(path);

    /// <summary>
    /// The path of the account's NTUSER.DAT as its profile entry names it, or null when the
    /// account has no profile entry.
    /// </summary>
    internal static string? HivePath(string sid) =>
        ProfileFolder(sid) is { } folder ? Path.Combine(folder, "NTUSER.DAT") : null;

    /// <summary>The account's profile folder, or null when the account has no profile entry.</summary>
    /// <exception cref="ArgumentException">The string is not a SID.</exception>
    public static string? ProfileFolder(string sid) {
        ArgumentException.ThrowIfNullOrWhiteSpace(sid);

        // Parsing first keeps anything but a SID out of the registry path.
        string normalized = new SecurityIdentifier(sid).Value;
        using RegistryKey? profile = Registry.LocalMachine.OpenSubKey($@"{ProfileList}\{normalized}");

        // ProfileImagePath is REG_EXPAND_SZ; reading it expands %SystemDrive% and the like.
        return profile?.GetValue("ProfileImagePath") is string folder && !string.IsNullOrWhiteSpace(folder)
            ? folder
            : null;
    }
}
