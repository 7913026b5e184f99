using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using BelteRia.Domain.Identity;
using Microsoft.Win32.SafeHandles;

namespace BelteRia.Windows.Authentication;

/// <summary>
/// Checks a credential with LogonUser (a network logon), and describes the account from the token
/// Windows returns.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsCredentialValidator : IWindowsCredentialValidator {
    /// <summary>
    /// A network logon is type 3. An account denied network logon fails with 1385
    /// (LogonTypeNotGranted) even when the password is right.
    /// </summary>
    private const int Logon32LogonNetwork = 3;
    private const int Logon32ProviderDefault = 0;

    [DllImport("advapi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool LogonUserW(
        string userName,
        string domain,
        IntPtr password,
        int logonType,
        int logonProvider,
        out SafeAccessTokenHandle token);

    /// <inheritdoc/>
    public CredentialValidationResult Validate(LogonIdentity logon, ReadOnlySpan<char> password) {
        ArgumentNullException.ThrowIfNull(logon);
        if (!OperatingSystem.IsWindows()) {
            throw new PlatformNotSupportedException("LogonUser is not available on this platform.");
        }

        // Declared outside the using block so the token outlives the pinned password.
        SafeAccessTokenHandle token;
        bool accepted;
        int error;
        // The password reaches LogonUserW only as a pointer from PinnedSecret, which is disposed
        // right after the call.
        using (var pinned = new PinnedSecret(password)) {
            // "." as the domain asks the local account database only.
            accepted = LogonUserW(logon.UserName, logon.Domain, pinned.Pointer, Logon32LogonNetwork, Logon32ProviderDefault, out token);
            // Read straight after the call, before another P/Invoke can overwrite it. SetLastError
            // = true is what preserves it.
            error = Marshal.GetLastWin32Error();
        }

        // The token is disposed on every path, including a failed logon.
        using (token) {
            if (!accepted) {
                return new CredentialValidationResult {
                    Outcome = OutcomeOf(error),
                    Detail = $"{new Win32Exception(error).Message} (error {error})",
                    NativeError = error,
                };
            }

            // WindowsIdentity duplicates the token handle, so disposing token afterwards is fine.
            using var identity = new WindowsIdentity(token.DangerousGetHandle());
            WindowsAccount? account = WindowsAccountDescription.Describe(identity);
            // An accepted logon with no describable account counts as Failed, never Valid.
            return account is null
                ? new CredentialValidationResult { Outcome = CredentialOutcome.Failed, Detail = "Windows accepted the logon but returned no user." }
                : new CredentialValidationResult { Outcome = CredentialOutcome.Valid, Account = account };
        }
    }

    /// <summary>
    /// Any code not listed maps to Failed; Detail still carries the Windows message and number.
    /// </summary>
    private static CredentialOutcome OutcomeOf(int error) => error switch {
        1326 => CredentialOutcome.InvalidCredentials,   // ERROR_LOGON_FAILURE
        1331 => CredentialOutcome.AccountDisabled,      // ERROR_ACCOUNT_DISABLED
        1909 => CredentialOutcome.AccountLockedOut,     // ERROR_ACCOUNT_LOCKED_OUT
        1793 => CredentialOutcome.AccountExpired,       // ERROR_ACCOUNT_EXPIRED
        1330 or 1907 => CredentialOutcome.PasswordExpired,  // ERROR_PASSWORD_EXPIRED, ERROR_PASSWORD_MUST_CHANGE
        1327 or 1328 or 1329 => CredentialOutcome.LogonRestricted,  // account restriction, logon hours, workstation
        1385 => CredentialOutcome.LogonTypeNotGranted,  // ERROR_LOGON_TYPE_NOT_GRANTED
        _ => CredentialOutcome.Failed,
    };
}
