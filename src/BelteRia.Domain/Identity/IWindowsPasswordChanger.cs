namespace BelteRia.Domain.Identity;

/// <summary>
/// Passwords arrive as borrowed spans, so the change can be made without holding them in a managed
/// string.
/// </summary>
public interface IWindowsPasswordChanger
{
    PasswordChangeResult Change(
        string domain,
        string userName,
        ReadOnlySpan<char> currentPassword,
        ReadOnlySpan<char> newPassword);
}

/// <summary>
/// Outcome and message travel to the browser; only Failed carries a native error, and that is for
/// the log.
/// </summary>
public enum PasswordChangeOutcome
{
    Changed = 0,
    WrongCurrentPassword = 1,

    /// <summary>The new password does not meet the machine's policy.</summary>
    PolicyRejected = 2,

    /// <summary>The account may not change its own password (must-change state, disallowed...).</summary>
    NotAllowed = 3,

    AccountNotFound = 4,
    Failed = 5,
}
