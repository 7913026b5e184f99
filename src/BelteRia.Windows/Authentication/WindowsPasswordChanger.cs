using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using BelteRia.Domain.Identity;

namespace BelteRia.Windows.Authentication;

/// <summary>
/// Changes an account's password with NetUserChangePassword, which checks the current password
/// and applies the domain's or the machine's password policy.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsPasswordChanger : IWindowsPasswordChanger {
    [DllImport("netapi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int NetUserChangePassword(string? domainName, string userName, IntPtr oldPassword, IntPtr newPassword);

    /// <inheritdoc/>
    public PasswordChangeResult Change(
        string domain,
        string userName,
        ReadOnlySpan<char> currentPassword,
        ReadOnlySpan<char> newPassword) {
        ArgumentException.ThrowIfNullOrWhiteSpace(userName);
        if (!OperatingSystem.IsWindows()) {
            throw new PlatformNotSupportedException("NetUserChangePassword is not available on this platform.");
        }

        int status;
        using (var current = new PinnedSecret(currentPassword))
        using (var replacement = new PinnedSecret(newPassword)) {
            // The domain (or, for a local account, the machine) the account belongs to runs the
            // change; null would mean the caller's own logon domain.
            status = NetUserChangePassword(string.IsNullOrWhiteSpace(domain) ? null : domain, userName, current.Pointer, replacement.Pointer);
        }

        return status switch {
            0 => new PasswordChangeResult(PasswordChangeOutcome.Changed, "The password was changed."),
            86 => new PasswordChangeResult(PasswordChangeOutcome.WrongCurrentPassword, "The current password is not correct."),
            2245 => new PasswordChangeResult(PasswordChangeOutcome.PolicyRejected, "The new password does not meet the password policy: length, complexity, history or minimum age."),
            5 => new PasswordChangeResult(PasswordChangeOutcome.NotAllowed, "This account may not change its password."),
            2221 => new PasswordChangeResult(PasswordChangeOutcome.AccountNotFound, "The account was not found."),
            _ => new PasswordChangeResult(PasswordChangeOutcome.Failed, $"The password could not be changed: {new Win32Exception(status).Message}", status),
        };
    }
}
