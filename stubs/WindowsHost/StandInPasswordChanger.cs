// Stands in for WindowsPasswordChanger (NetUserChangePassword): changes the password in the
// stand-in account database, under a plain password policy.
using BelteRia.Domain.Identity;

namespace BelteRia.Stubs.WindowsHost;

internal sealed class StandInPasswordChanger(StandInAccountDatabase database) : IWindowsPasswordChanger
{
    /// <summary>Windows' default minimum password length.</summary>
    private const int MinimumLength = 7;

    /// <inheritdoc/>
    public PasswordChangeResult Change(
        string domain,
        string userName,
        ReadOnlySpan<char> currentPassword,
        ReadOnlySpan<char> newPassword)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userName);

        var user = database.FindUser(string.IsNullOrWhiteSpace(domain) ? null : domain, userName);
        if (user is null)
        {
            return new PasswordChangeResult(PasswordChangeOutcome.AccountNotFound, "The account was not found.");
        }

        if (!currentPassword.SequenceEqual(user.Password))
        {
            return new PasswordChangeResult(PasswordChangeOutcome.WrongCurrentPassword, "The current password is not correct.");
        }

        // The policy: a minimum length, and the new password may not be the current one (history).
        if (newPassword.Length < MinimumLength || newPassword.SequenceEqual(currentPassword))
        {
            return new PasswordChangeResult(
                PasswordChangeOutcome.PolicyRejected,
                $"The new password does not meet the password policy: at least {MinimumLength} characters, and not the current password.");
        }

        database.Replace(user with { Password = newPassword.ToString() });
        return new PasswordChangeResult(PasswordChangeOutcome.Changed, "The password was changed.");
    }
}
