using System.ComponentModel;

using BelteRia.Domain.Authorization;
using BelteRia.Domain.Resources;
using BelteRia.Windows.Security;

namespace BelteRia.Service.Admin;

/// <summary>
///   Keeps an account's Windows logon right in step with its BelteRia grants, and records every change so
///   that the machine can be put back the way it was found.
///
///   This is the close of a gap the product could not otherwise close: access to a resource is granted in the
///   database, but Windows only allows a logon that the *account* is permitted to make, and by default that is
///   members of the Remote Desktop Users group. Without this class an administrator could grant a user a
///   published application, watch it authorize successfully, and have the session refused by the operating
///   system. A feature that stores a permission the system never enforces is worse than one that does not
///   store it at all, so the two now change together.
///
///   Three things are deliberately conservative, because this class changes security-sensitive state on a
///   machine it does not own:
///
///   1. Membership is added and removed, never enforced further. An account that already had the right before
///      the first grant is never touched, on either side.
///
///   2. Every change is journalled with the identity it applies to. Releasing and reconciling remove only a
///      right that this class added.
///
///   3. A *denial* of remote logon is reported and left alone, because it is a statement a group has no
///      business overriding. The refusal is written to the log for the administrator; keeping the two sides
///      consistent matters more than making one button work.
/// </summary>
public sealed class RemoteAccessCoordinator
{
    private readonly IRemoteDesktopRights rights;
    private readonly IRemoteAccessAdjustmentStore adjustments;
    private readonly IPublishedResourceStore resources;
    private readonly TimeProvider time;
    private readonly ILogger<RemoteAccessCoordinator> logger;

    public RemoteAccessCoordinator(
        IRemoteDesktopRights rights,
        IRemoteAccessAdjustmentStore adjustments,
        IPublishedResourceStore resources,
        TimeProvider time,
        ILogger<RemoteAccessCoordinator> logger)
    {
        this.rights = rights;
        this.adjustments = adjustments;
        this.resources = resources;
        this.time = time;
        this.logger = logger;
    }

    /// <summary>
    ///   Ensures the account may log on remotely, and records the change only if this call is what made it.
    ///   The outcome is returned so the console can show what actually happened rather than assume it worked.
    /// </summary>
    public async Task<RemoteDesktopAccessResult> EnsureAsync(
        string principalSid,
        string principalDisplayName,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(principalSid);

        RemoteDesktopAccessResult result = this.rights.Ensure(principalSid);

        // Only the change this call actually made is journalled. If the account was already a member, removing
        // the row later would take away a right the administrator meant to leave in place.
        if (result.AddedToGroup)
        {
            await this.adjustments.RecordAsync(
                new RemoteAccessAdjustment
                {
                    PrincipalSid = principalSid,
                    PrincipalDisplayName = principalDisplayName,
                    GroupName = result.GroupName,
                    AppliedAtUtc = this.time.GetUtcNow(),
                },
                cancellationToken).ConfigureAwait(false);

            this.logger.LogInformation(
                "{Principal} ({Sid}) was added to the local group \"{Group}\" so that the resource just granted can actually open a session. BelteRia will remove it again when the last grant for this account is revoked.",
                principalDisplayName, principalSid, result.GroupName);
        }

        if (result.Outcome == RemoteDesktopAccessOutcome.GroupIneffective)
        {
            this.logger.LogWarning(
                "{Principal} ({Sid}) is a member of \"{Group}\", but this machine's policy does not grant SeRemoteInteractiveLogonRight to that group. {Detail}",
                principalDisplayName, principalSid, result.GroupName, result.Detail);
        }

        if (result.Outcome == RemoteDesktopAccessOutcome.Denied)
        {
            // Deliberately not undone. A denial states, for a group, what it may not do; overriding it would turn
            // an administrative decision into a side effect of granting an unrelated resource.
            this.logger.LogWarning(
                "Remote logon for {Principal} ({Sid}) is denied by policy and BelteRia will not override it. {Detail}",
                principalDisplayName, principalSid, result.Detail);
        }

        return result;
    }

    /// <summary>
    ///   Removes the remote logon membership when the account no longer holds any grant and BelteRia was
    ///   responsible for it. Safe to call when neither condition holds: it does nothing.
    /// </summary>
    public async Task<bool> ReleaseAsync(string principalSid, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(principalSid);

        // The common case - an ordinary user with no remote right of our making - returns here without asking
        // the directory or the policy service anything.
        if (!await this.adjustments.ContainsAsync(principalSid, cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        IReadOnlyList<ResourceGrant> grants = await this.resources.AllGrantsAsync(cancellationToken).ConfigureAwait(false);
        // SIDs are compared without regard to case, matching the grouping in ReconcileAsync, so a
        // differently cased row still counts as a grant.
        if (grants.Any(grant => string.Equals(grant.PrincipalSid, principalSid, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // Only Win32Exception is caught; any other failure from Revoke propagates and the journal
        // row stays.
        try
        {
            this.rights.Revoke(principalSid);
        }
        catch (Win32Exception ex)
        {
            // Leave the journal row in place: the membership still exists, so the record must too, and a later
            // reconciliation can finish the job.
            this.logger.LogError(ex,
                "Could not remove {Sid} from the remote logon group after its last grant was revoked. The account keeps Windows-level remote access until this is resolved.",
                principalSid);
            return false;
        }

        // The row is forgotten only after Revoke returns, so a crash between the two leaves a
        // record that a later reconciliation can act on.
        await this.adjustments.ForgetAsync(principalSid, cancellationToken).ConfigureAwait(false);

        this.logger.LogInformation(
            "{Sid} was removed from the remote logon group: its last resource grant was revoked, and BelteRia was what granted it.",
            principalSid);
        return true;
    }

    /// <summary>
    ///   Brings the two sides back into agreement: every account with a grant is ensured its remote logon
    ///   right, and every journalled account without a grant is released.
    /// </summary>
    public async Task ReconcileAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            IReadOnlyList<ResourceGrant> grants = await this.resources.AllGrantsAsync(cancellationToken).ConfigureAwait(false);
            // Grants are grouped per SID, case-insensitively, so an account with several grants is
            // ensured once; the first grant only supplies the display name for the log and
            // journal.
            Dictionary<string, ResourceGrant> granted = grants
                .GroupBy(grant => grant.PrincipalSid, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            // Ensuring runs before releasing, so an account that holds a grant is never released
            // during the same pass.
            foreach ((string sid, ResourceGrant grant) in granted)
            {
                // One account that Windows refuses is logged and passed over, so the rest are still
                // ensured and the orphaned memberships below still released.
                try
                {
                    await this.EnsureAsync(sid, grant.PrincipalDisplayName, cancellationToken).ConfigureAwait(false);
                }
                catch (Win32Exception ex)
                {
                    this.logger.LogError(ex,
                        "Could not ensure remote logon for {Principal} ({Sid}) while reconciling. Its sessions may be refused although the console shows it as authorized.",
                        grant.PrincipalDisplayName, sid);
                }
            }

            IReadOnlyList<RemoteAccessAdjustment> journalled = await this.adjustments.ListAsync(cancellationToken).ConfigureAwait(false);
            // ContainsKey uses the dictionary's ignore-case comparer, so journal rows match grants
            // whatever the SID casing.
            foreach (RemoteAccessAdjustment entry in journalled.Where(entry => !granted.ContainsKey(entry.PrincipalSid)))
            {
                // ReleaseAsync re-reads grants and re-checks the journal, so a grant added since
                // the snapshot still prevents removal.
                await this.ReleaseAsync(entry.PrincipalSid, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            this.logger.LogError(ex,
                "Could not reconcile Windows remote logon rights with the granted resources. Sessions may be refused for accounts that the console shows as authorized.");
        }
    }
}
