using System.ComponentModel;
using BelteRia.Domain.Resources;
using BelteRia.Domain.Sessions;
using BelteRia.Windows.Security;
using Microsoft.Extensions.Logging;

namespace BelteRia.Service.Sessions;

/// <summary>
/// Guarantees a principal's LOGON SHELL is the BelteRia Session Agent
/// before an application session is opened for it, records what the account
/// had before the first adjustment, and puts it back when the last grant for
/// the account is revoked.
/// </summary>
/// <remarks>
/// Editing the account's Winlogon Shell value is fail-closed, not
/// best-effort: when the shell cannot be pinned — including when the account
/// has no profile yet — the application session is REFUSED rather than handed
/// to the desktop, because the whole point of the resource kind is that its
/// program — and nothing else — is what the account sees.
/// </remarks>
public sealed class SessionShellCoordinator
{
    private readonly IUserShell shell;
    private readonly IUserShellAdjustmentStore adjustments;
    private readonly IPublishedResourceStore resources;
    private readonly TimeProvider time;
    private readonly string agentCommandLine;
    private readonly ILogger<SessionShellCoordinator> logger;

    public SessionShellCoordinator(
        IUserShell shell,
        IUserShellAdjustmentStore adjustments,
        IPublishedResourceStore resources,
        TimeProvider time,
        string agentCommandLine,
        ILogger<SessionShellCoordinator> logger)
    {
        this.shell = shell;
        this.adjustments = adjustments;
        this.resources = resources;
        this.time = time;
        this.agentCommandLine = agentCommandLine;
        this.logger = logger;
    }

    /// <summary>
    /// Pins the shell of an account that is about to receive an application
    /// session. Returns false when that cannot be guaranteed; the session must
    /// then NOT start under the desktop fallback (fail-closed).
    /// </summary>
    public async Task<bool> EnsureAsync(string principalSid, string principalDisplayName, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(principalSid);

        UserShellResult result;
        try
        {
            // Runs even if an adjustment is already recorded, so the shell is re-pinned on every
            // application start.
            result = this.shell.SetAgentShell(principalSid, this.agentCommandLine);
        }
        catch (Exception ex) when (ex is Win32Exception or IOException)
        {
            this.logger.LogError(
                ex,
                "Could not set the session-agent shell for {Sid}. The application session will be REFUSED (fail-closed): the desktop must never be opened as a fallback.",
                principalSid);

            return false;
        }

        // ProfileMissing is the only outcome checked; any other outcome continues as success.
        if (result.Outcome == UserShellOutcome.ProfileMissing)
        {
            // No profile has ever been created for the account, so there is no
            // per-user shell to edit; the session is refused rather than shown
            // the desktop.
            this.logger.LogWarning(
                "No profile yet for {Sid}: the session-agent shell cannot be set before the first logon, so the application session will be REFUSED (fail-closed) rather than shown the desktop. Pre-create the profile to allow the first session.",
                principalSid);

            return false;
        }

        var adjustment = await this.adjustments.FindAsync(principalSid, cancellationToken).ConfigureAwait(false);
        // Only the first adjustment is recorded, so later calls never overwrite the shell to be
        // restored with the agent's own command line.
        if (adjustment is null)
        {
            // A previous shell equal to the agent command line (case-insensitive) is stored as
            // null, so a restore never puts the agent back as the original.
            var original = string.Equals(result.PreviousShell, this.agentCommandLine, StringComparison.OrdinalIgnoreCase)
                ? null
                : result.PreviousShell;

            await this.adjustments.RecordAsync(
                    new UserShellAdjustment
                    {
                        PrincipalSid = principalSid,
                        PrincipalDisplayName = principalDisplayName,
                        OriginalShell = original,
                        AppliedAtUtc = this.time.GetUtcNow(),
                    },
                    cancellationToken)
                .ConfigureAwait(false);

            this.logger.LogInformation(
                "The logon shell of {Sid} was set to the session agent so its application resource opens the program instead of the desktop. The previous shell ({Previous}) was recorded and will be restored when the last application grant for this account is revoked.",
                principalSid,
                original ?? "<default>");
        }

        return true;
    }

    /// <summary>
    /// True when this host has recorded a shell adjustment for the account,
    /// that is, its logon shell is the session agent.
    /// </summary>
    public async Task<bool> HasAgentShellAsync(string principalSid, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(principalSid);

        var adjustment = await this.adjustments.FindAsync(principalSid, cancellationToken).ConfigureAwait(false);
        return adjustment is not null;
    }

    /// <summary>True when the account already has a local profile.</summary>
    public bool ProfileExists(string principalSid)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(principalSid);

        return this.shell.ProfileExists(principalSid);
    }

    /// <summary>
    /// Restores the recorded shell of an account whose last application grant
    /// is gone. Also called from the startup reconciliation below, so a
    /// removal made while the service was down is not permanent.
    /// </summary>
    /// <returns>True when this call restored the shell.</returns>
    public async Task<bool> ReleaseAsync(string principalSid, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(principalSid);

        var adjustment = await this.adjustments.FindAsync(principalSid, cancellationToken).ConfigureAwait(false);
        if (adjustment is null)
        {
            return false;
        }

        var entitled = await this.SidsWithDirectApplicationGrantAsync(cancellationToken).ConfigureAwait(false);
        // Checked again here even though ReconcileAsync already filtered, because ReleaseAsync is
        // also called on its own after a grant is revoked.
        if (entitled.Contains(principalSid))
        {
            // Another application is still published to the account: it keeps
            // the agent shell and must not fall back to the desktop shell.
            return false;
        }

        try
        {
            this.shell.Restore(principalSid, adjustment.OriginalShell);
        }
        catch (Exception ex) when (ex is Win32Exception or IOException)
        {
            // The record is kept so a later reconciliation can retry: forgetting
            // it now would strand the account on the agent shell permanently.
            this.logger.LogError(
                ex,
                "Could not restore the original logon shell of {Sid}. The account stays on the session-agent shell until this is resolved, which traps it in application mode. Reconciliation will retry on the next start.",
                principalSid);

            return false;
        }

        // The record is forgotten only after a successful restore, keeping it retryable on
        // failure.
        await this.adjustments.ForgetAsync(principalSid, cancellationToken).ConfigureAwait(false);

        this.logger.LogInformation(
            "The logon shell of {Sid} was restored to {Original}: its last application grant was revoked, and BelteRia was what changed it.",
            principalSid,
            adjustment.OriginalShell ?? "<default>");

        return true;
    }

    /// <summary>
    /// Startup reconciliation: restores the shell of every recorded account
    /// that no longer holds an enabled application grant. A removal made
    /// while the service was stopped would otherwise leave the shell pinned
    /// forever.
    /// </summary>
    public async Task ReconcileAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var recorded = await this.adjustments.ListAsync(cancellationToken).ConfigureAwait(false);
            var entitled = await this.SidsWithDirectApplicationGrantAsync(cancellationToken).ConfigureAwait(false);

            // The entitlement set is computed once for the whole pass; ReleaseAsync recomputes it
            // for each account.
            foreach (var adjustment in recorded.Where(entry => !entitled.Contains(entry.PrincipalSid)))
            {
                await this.ReleaseAsync(adjustment.PrincipalSid, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            this.logger.LogError(
                ex,
                "Could not reconcile logon shells with the published applications. Some accounts may keep the session-agent shell, or miss it, until the next start.");
        }
    }

    /// <summary>
    /// SIDs holding at least one grant on an ENABLED application: an account
    /// whose only application grants point at a disabled resource is entitled
    /// to NO application and must not keep the agent shell.
    /// </summary>
    private async Task<IReadOnlySet<string>> SidsWithDirectApplicationGrantAsync(CancellationToken cancellationToken)
    {
        var published = await this.resources.ListAsync(cancellationToken).ConfigureAwait(false);
        // Null entries, non-application kinds and disabled resources are all excluded.
        var applicationResourceIds = published
            .Where(resource => resource is not null && resource.Kind == ResourceKind.Application && resource.IsEnabled)
            .Select(resource => resource.Id)
            .ToHashSet();

        // With no enabled applications, no account is entitled, so grants are not loaded.
        if (applicationResourceIds.Count == 0)
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        var grants = await this.resources.AllGrantsAsync(cancellationToken).ConfigureAwait(false);
        // SIDs compare case-insensitively, matching the string comparison used when the shell was
        // recorded.
        return grants
            .Where(grant => applicationResourceIds.Contains(grant.ResourceId))
            .Select(grant => grant.PrincipalSid)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
}
