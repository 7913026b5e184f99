namespace BelteRia.Domain.Identity;

/// <summary>
/// The outcome of a password change attempt.
///
/// <para><paramref name="Outcome"/> and <paramref name="Message"/> travel to the user's browser
/// and are safe to show there. <paramref name="NativeError"/> is the Win32 code behind a
/// <see cref="PasswordChangeOutcome.Failed"/> and is for the log only — it is never echoed, for
/// the same reason a credential outcome's native code is not.</para>
/// </summary>
public sealed record PasswordChangeResult(
    PasswordChangeOutcome Outcome,
    string Message,
    int NativeError = 0);
