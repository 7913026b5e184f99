using BelteRia.Windows.Security;

namespace BelteRia.Service.Authentication;

/// <summary>
/// Determines the authority that a console logon name without an explicit domain prefix should be resolved
/// against, from the machine's own domain-membership state.
/// </summary>
/// <remarks>
/// <para>
/// On an unjoined machine an unprefixed name is resolved against the machine itself; on a joined machine it
/// is resolved against the domain. When the membership cannot be determined, no authority is given and the
/// name is resolved against the local account database.
/// </para>
/// <para>
/// Only the domain name and the join state are read from the membership answer.
/// </para>
/// </remarks>
public sealed class WindowsDefaultLogonAuthority : IDefaultLogonAuthority
{
    /// <param name="logger">
    /// Receives the answer once, at construction. Membership changes only with a reboot, after which the
    /// service is running again and this is answered afresh.
    /// </param>
    public WindowsDefaultLogonAuthority(ILogger<WindowsDefaultLogonAuthority> logger)
    {
        // Only the logger is checked; the membership query is given nothing.
        ArgumentNullException.ThrowIfNull(logger);

        try
        {
            // The query runs once, in the constructor, and Authority never changes for the
            // lifetime of this instance.
            var membership = DomainMembership.Query();

            // Any non-null DomainName counts as joined; the join state is only logged, never used
            // to decide.
            this.Authority = membership.DomainName;

            if (this.Authority is not null)
            {
                logger.LogInformation(
                    "This machine is joined to the domain \"{Domain}\". A logon name typed without a prefix is resolved there; " +
                    "a local account is reachable by typing \".\\name\".",
                    this.Authority);
            }
            else
            {
                logger.LogInformation(
                    "This machine is not domain-joined ({Join}). A logon name typed without a prefix is resolved against the local account database.",
                    membership.Join);
            }
        }
        catch (Exception error)
        {
            // No authority means the local account database, so not knowing changes nothing that was working.
            // Saying so lets an administrator reading the log distinguish this from a machine that answered
            // "not joined".
            logger.LogWarning(
                error,
                "Could not determine whether this machine is domain-joined. Unprefixed logon names are resolved against the " +
                "local account database, which is what the product did before it asked. A domain account can still sign in " +
                "by typing \"DOMAIN\\name\".");

            // The assignment is needed even here, because the getter-only property can be set only
            // in the constructor and the catch runs after the try may have left it unset.
            this.Authority = null;
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// <c>null</c> is read from a machine that is not joined and from one that could not be asked; both send
    /// an unprefixed name to the local account database. A value is the domain name as the membership query
    /// returns it.
    /// </remarks>
    public string? Authority { get; }
}
