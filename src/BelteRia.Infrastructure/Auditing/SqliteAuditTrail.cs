using BelteRia.Domain.Auditing;
using BelteRia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BelteRia.Infrastructure.Auditing;

/// <summary>
/// The audit trail over the shared SQLite file. Entries are few, tiny, and
/// append-only, so there is no batching - each one is a durable insert with its
/// own short-lived context.
///
/// Retention is a pruning task, not a batching queue, so it runs here rather
/// than as another background service.
/// </summary>
public sealed class SqliteAuditTrail : IAuditTrail
{
    private readonly IDbContextFactory<BelteRiaDbContext> contextFactory;
    private readonly AuditRetention retention;
    private readonly TimeProvider timeProvider;
    private readonly ILogger<SqliteAuditTrail> logger;

    /// <summary>
    /// Pruning runs at most once per retention prune interval rather than on
    /// every insert.
    /// </summary>
    private DateTimeOffset lastPrune = DateTimeOffset.MinValue;

    public SqliteAuditTrail(
        IDbContextFactory<BelteRiaDbContext> contextFactory,
        ILogger<SqliteAuditTrail> logger,
        AuditRetention? retention = null,
        TimeProvider? timeProvider = null)
    {
        this.contextFactory = contextFactory;
        this.logger = logger;
        this.retention = retention ?? new AuditRetention();
        this.timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task RecordAsync(
        AuditEntry entry,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entry);

        await using BelteRiaDbContext context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        // The key is the database's to assign. Whatever was on the entry is
        // ignored quietly, because an entry describes an event rather than
        // owning a place in the log.
        context.AuditEntries.Add(entry with { Id = 0 });
        // The insert is saved before pruning runs, so a pruning failure cannot lose the new entry.
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // Pruning reuses this context; the new entry is never older than the cutoff unless its
        // OccurredAtUtc is set in the past.
        await PruneIfDueAsync(context, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<AuditEntry>> ReadRecentAsync(
        int limit,
        CancellationToken cancellationToken = default)
    {
        // Any requested limit, including zero or negative, is forced into 1..ReadLimit, so at
        // least one row is always asked for.
        int take = Math.Clamp(limit, 1, retention.ReadLimit);

        await using BelteRiaDbContext context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        return await context.AuditEntries
            .AsNoTracking()
            .OrderByDescending(entity => entity.Id)
            .Take(take)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task PruneIfDueAsync(BelteRiaDbContext context, CancellationToken cancellationToken)
    {
        // A retention of zero or fewer days turns pruning off entirely.
        if (retention.Days <= 0)
        {
            return;
        }

        DateTimeOffset now = timeProvider.GetUtcNow();
        // The first call always prunes, because lastPrune starts at MinValue.
        if (now - lastPrune < retention.PruneInterval)
        {
            return;
        }

        // The timestamp is taken before the delete, so a failing prune still waits a full interval
        // before retrying instead of retrying on every insert.
        lastPrune = now;
        // With 30 days of retention at noon on day 40, entries before noon on day 10 are removed.
        DateTimeOffset cutoff = now.AddDays(-retention.Days);

        try
        {
            int removed = await context.AuditEntries
                .Where(entity => entity.OccurredAtUtc < cutoff)
                .ExecuteDeleteAsync(cancellationToken)
                .ConfigureAwait(false);

            if (removed > 0)
            {
                logger.LogInformation(
                    "Audit retention removed {Removed} entr(ies) older than {Cutoff:u} ({Days}-day retention).",
                    removed,
                    cutoff,
                    retention.Days);
            }
        }
        catch (Exception exception)
        {
            // Pruning is housekeeping. A failure must never surface as a
            // failure of the record that triggered it.
            logger.LogWarning(
                exception,
                "Audit retention could not run. The trail keeps growing until it succeeds.");
        }
    }
}
