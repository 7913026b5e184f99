using BelteRia.Domain.Security;
using BelteRia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BelteRia.Infrastructure.Security;

/// <summary>
/// The second factor policy, in SQLite. One row; the absent row is the factory
/// default.
/// </summary>
public sealed class SqliteSecondFactorSettingsStore(
    IDbContextFactory<BelteRiaDbContext> contextFactory,
    TimeProvider time,
    ILogger<SqliteSecondFactorSettingsStore> logger) : ISecondFactorSettingsStore
{
    /// <summary>
    /// Only the row with Id 1 is read. With no row the policy is Disabled: nothing saved means off.
    /// </summary>
    public async Task<SecondFactorMode> LoadAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var record = await context.SecondFactorSettings
            .AsNoTracking()
            .FirstOrDefaultAsync(entity => entity.Id == SecondFactorSettingsRecord.SingletonId, cancellationToken)
            .ConfigureAwait(false);
        if (record is null)
        {
            return SecondFactorMode.Disabled;
        }

        // The mode is stored by name through ToString in SaveAsync, so renaming an enum member
        // makes existing rows fall through to the stricter fallback below.
        if (Enum.TryParse<SecondFactorMode>(record.Mode, out var mode))
        {
            return mode;
        }

        // An unreadable row gets the strictest policy, Required, not the factory default: a value
        // this version does not understand must not widen the policy.
        logger.LogWarning(
            "Unknown second factor mode \"{Mode}\" in the database; treating it as {Fallback} " +
            "until an administrator sets it again.", record.Mode, SecondFactorMode.Required);
        return SecondFactorMode.Required;
    }

    /// <summary>
    /// Creates the row on first save and overwrites its mode afterwards. The change time comes from
    /// the injected TimeProvider, so tests can fix it.
    /// </summary>
    public async Task SaveAsync(SecondFactorMode mode, CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var record = await context.SecondFactorSettings
            .FirstOrDefaultAsync(entity => entity.Id == SecondFactorSettingsRecord.SingletonId, cancellationToken)
            .ConfigureAwait(false);
        if (record is null)
        {
            record = new SecondFactorSettingsRecord();
            context.SecondFactorSettings.Add(record);
        }

        record.Mode = mode.ToString();
        record.UpdatedAtUtc = time.GetUtcNow();
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        logger.LogInformation("The second factor policy is now {Mode}.", mode);
    }
}
