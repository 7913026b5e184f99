// Stands in for WindowsCredentialValidator (LogonUser): checks the credential against the
// stand-in account database.
using BelteRia.Domain.Identity;

namespace BelteRia.Stubs.WindowsHost;

internal sealed class StandInCredentialValidator(StandInAccountDatabase database) : IWindowsCredentialValidator
{
    /// <inheritdoc/>
    public CredentialValidationResult Validate(LogonIdentity logon, ReadOnlySpan<char> password)
    {
        ArgumentNullException.ThrowIfNull(logon);

        // As LogonUser does, the state of the account is told only to whoever knows its password.
        var user = database.FindUser(logon.Domain, logon.UserName);
        if (user is null || !password.SequenceEqual(user.Password))
        {
            return Refused(CredentialOutcome.InvalidCredentials, "The user name or password is incorrect.");
        }

        if (user.Disabled)
        {
            return Refused(CredentialOutcome.AccountDisabled, "The account is disabled.");
        }

        if (user.LockedOut)
        {
            return Refused(CredentialOutcome.AccountLockedOut, "The account is locked out.");
        }

        if (user.Expired)
        {
            return Refused(CredentialOutcome.AccountExpired, "The account has expired.");
        }

        return new CredentialValidationResult
        {
            Outcome = CredentialOutcome.Valid,
            Account = new WindowsAccount
            {
                Sid = user.Sid,
                DomainName = user.Domain,
                SamAccountName = user.Name,
                SecurityIdentifiers = new HashSet<string>(user.Groups.Prepend(user.Sid)),
            },
        };
    }

    private static CredentialValidationResult Refused(CredentialOutcome outcome, string detail) =>
        new() { Outcome = outcome, Detail = detail };
}
