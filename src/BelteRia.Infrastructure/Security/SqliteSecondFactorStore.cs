using BelteRia.Domain.Security;
using BelteRia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BelteRia.Infrastructure.Security;

/// <summary>
/// The second factor enrolments in SQLite. One factor per account: <c>Sid</c> is its key.
/// </summary>
/// <remarks>
/// The secret is stored protected and unprotected as it is read out here. A secret this
/// machine cannot read is logged before the fault reaches the caller.
/// </remarks>
public sealed class SqliteSecondFactorStore(
    IDbContextFactory<BelteRiaDbContext> contextFactory,
    ISecretProtector protector,
    ILogger<SqliteSecondFactorStore> logger) : ISecondFactorStore
{
    /// <summary>
    /// Returns null when no row has this Sid. The row is read untracked because the unprotected
    /// secret is handed out and nothing here writes it back.
    /// </summary>
    public async Task<SecondFactorRegistration?> FindAsync(string sid, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sid);
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        var record = await context.SecondFactors
            .AsNoTracking()
            .FirstOrDefaultAsync(entity => entity.Sid == sid, cancellationToken)
            .ConfigureAwait(false);
        if (record is null)
        {
            return null;
        }

        byte[] secret;
        try
        {
            secret = protector.Unprotect(record.ProtectedSecret);
        }
        catch (SecretProtectionException exception)
        {
            // A secret this machine cannot read is a factor that cannot verify. Say so
            // before the caller sees it.
            logger.LogError(exception,
                "The second factor secret of {Sid} cannot be unprotected on this machine. " +
                "The enrolment must be removed from the console and made again.", sid);
            // The fault is rethrown rather than turned into null, so a caller can tell an account
            // with no factor from one whose factor cannot be read.
            throw;
        }

        return new SecondFactorRegistration
        {
            Sid = record.Sid,
            AccountDisplayName = record.AccountDisplayName,
            Secret = secret,
            EnrolledAtUtc = record.EnrolledAtUtc,
            LastAcceptedStep = record.LastAcceptedStep,
            LastUsedAtUtc = record.LastUsedAtUtc,
        };
    }

    /// <summary>
    /// Inserts or overwrites the single row for this Sid. The secret is protected again on every
    /// save, so the stored bytes change even when the secret does not.
    /// </summary>
    public async Task SaveAsync(SecondFactorRegistration registration, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(registration);
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        var record = await context.SecondFactors
            .FirstOrDefaultAsync(entity => entity.Sid == registration.Sid, cancellationToken)
            .ConfigureAwait(false);
        if (record is null)
        {
            record = new SecondFactorRecord
            {
                Sid = registration.Sid,
                AccountDisplayName = registration.AccountDisplayName,
                ProtectedSecret = protector.Protect(registration.Secret),
                EnrolledAtUtc = registration.EnrolledAtUtc,
            };
            context.SecondFactors.Add(record);
        }
        else
        {
            // An existing enrolment takes the display name, secret and enrolment time from the
            // registration, so saving a fresh enrolment replaces the old one entirely.
            record.AccountDisplayName = registration.AccountDisplayName;
            record.ProtectedSecret = protector.Protect(registration.Secret);
            record.EnrolledAtUtc = registration.EnrolledAtUtc;
        }

        // The last accepted step and last use are set on both the insert and the update path,
        // taken as the caller passes them.
        record.LastAcceptedStep = registration.LastAcceptedStep;
        record.LastUsedAtUtc = registration.LastUsedAtUtc;
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        logger.LogInformation("{Account} ({Sid}) is now enrolled in the second factor.",
            registration.AccountDisplayName, registration.Sid);
    }

    /// <summary>
    /// Returns true only when a row for this Sid exists and its last accepted step is strictly
    /// lower than the step presented. For example, with 100 recorded, step 100 is refused and step
    /// 101 is accepted and recorded as 101.
    /// </summary>
    public async Task<bool> TryAcceptStepAsync(string sid, long step, DateTimeOffset usedAtUtc,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sid);
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        // A code is presented once. Recording the step is what turns capturing one
        // into capturing nothing, and two sign-ins racing it must not both get in.
        // A conditional update does whichever is accepted; the database serialises it,
        // and neither process sits holding a lock across a network reply.
        var accepted = await context.SecondFactors
            .Where(entity => entity.Sid == sid && entity.LastAcceptedStep < step)
            .ExecuteUpdateAsync(update => update
                .SetProperty(entity => entity.LastAcceptedStep, step)
                .SetProperty(entity => entity.LastUsedAtUtc, usedAtUtc), cancellationToken)
            .ConfigureAwait(false);

        if (accepted == 0)
        {
            // Nothing to record: either the account has no factor, or the code was
            // already used.
            logger.LogWarning(
                "A second factor code for {Sid} was presented again after being used. The sign-in was refused.", sid);
        }

        return accepted > 0;
    }

    /// <summary>
    /// Returns false, and logs nothing, when the account had no enrolment.
    /// </summary>
    public async Task<bool> RemoveAsync(string sid, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sid);
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        var removed = await context.SecondFactors
            .Where(entity => entity.Sid == sid)
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);

        if (removed > 0)
        {
            logger.LogWarning(
                "The second factor enrolment of {Sid} was removed. That account signs in with the password alone until it enrols again.", sid);
        }

        return removed > 0;
    }

    /// <summary>
    /// Sorted by display name. The projection leaves the secret out, so listing never unprotects
    /// anything.
    /// </summary>
    public async Task<IReadOnlyList<SecondFactorEnrollment>> ListAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        var records = await context.SecondFactors
            .AsNoTracking()
            .OrderBy(entity => entity.AccountDisplayName)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return [.. records.Select(record => new SecondFactorEnrollment
        {
            Sid = record.Sid,
            AccountDisplayName = record.AccountDisplayName,
            EnrolledAtUtc = record.EnrolledAtUtc,
            LastUsedAtUtc = record.LastUsedAtUtc,
        })];
    }
}
