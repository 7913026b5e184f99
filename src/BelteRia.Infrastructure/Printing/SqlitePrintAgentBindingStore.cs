/*
 * Keeps a record of which principal SIDs have confirmed a given print agent ID, and answers
 * queries against that record. Each operation opens its own short-lived context from the factory
 * and disposes it before returning. IsConfirmedAsync answers false for blank input, while the
 * other methods throw on it. ConfirmAsync leaves an existing pair untouched, so the first
 * confirmation time is the one kept. ForgetAgentAsync removes every pair for one agent and reports
 * how many it removed.
 */
using BelteRia.Domain.Printing;
using BelteRia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BelteRia.Infrastructure.Printing;

/// <summary>
/// Per-machine authorisation of print agents, in the same database as the rest of the server.
/// </summary>
public sealed class SqlitePrintAgentBindingStore : IPrintAgentBindingStore
{
    /// <summary>
    /// No context is held in a field, so no tracked entities carry over from one call to the next.
    /// </summary>
    private readonly IDbContextFactory<BelteRiaDbContext> contextFactory;
    private readonly TimeProvider time;
    private readonly ILogger<SqlitePrintAgentBindingStore> logger;

    /// <summary>Creates the store.</summary>
    public SqlitePrintAgentBindingStore(
        IDbContextFactory<BelteRiaDbContext> contextFactory,
        TimeProvider time,
        ILogger<SqlitePrintAgentBindingStore> logger)
    {
        this.contextFactory = contextFactory;
        this.time = time;
        this.logger = logger;
    }

    /// <inheritdoc />
    public async Task<bool> IsConfirmedAsync(string agentId, string principalSid, CancellationToken cancellationToken = default)
    {
        // A blank agent ID or SID yields false instead of an exception, so a check for a missing
        // identity simply fails.
        if (string.IsNullOrWhiteSpace(agentId) || string.IsNullOrWhiteSpace(principalSid))
        {
            return false;
        }

        await using BelteRiaDbContext context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // This is a read-only existence query, and both columns must match, so a binding for the
        // same agent under another SID does not count.
        return await context.PrintAgentBindings.AsNoTracking().AnyAsync(
                entity => entity.AgentId == agentId && entity.PrincipalSid == principalSid,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task ConfirmAsync(string agentId, string principalSid, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(agentId);
        ArgumentException.ThrowIfNullOrWhiteSpace(principalSid);

        await using BelteRiaDbContext context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        PrintAgentBindingRecord? alreadyBound = await context.PrintAgentBindings.FirstOrDefaultAsync(
                entity => entity.AgentId == agentId && entity.PrincipalSid == principalSid,
                cancellationToken)
            .ConfigureAwait(false);
        // If the pair is already bound, the method returns before adding anything. Repeating a
        // confirmation therefore neither duplicates the row nor moves ConfirmedAtUtc forward.
        if (alreadyBound is not null)
        {
            return;
        }

        // The timestamp comes from the injected TimeProvider, so a test can fix the clock.
        context.PrintAgentBindings.Add(new PrintAgentBindingRecord
        {
            AgentId = agentId,
            PrincipalSid = principalSid,
            ConfirmedAtUtc = time.GetUtcNow(),
        });
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // This log entry is written only after a new row is saved; repeat confirmations have
        // already returned.
        logger.LogInformation("Print agent {AgentId} was authorised by {Sid} on that machine.",
            agentId, principalSid);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<PrintAgentBinding>> ListForAgentAsync(string agentId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(agentId);

        await using BelteRiaDbContext context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Bindings are ordered by confirmation time, oldest first.
        List<PrintAgentBindingRecord> records = await context.PrintAgentBindings.AsNoTracking()
            .Where(entity => entity.AgentId == agentId)
            .OrderBy(entity => entity.ConfirmedAtUtc)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Records are copied into domain values, so callers never receive EF entities. An agent
        // with no bindings gives an empty list.
        return [.. records.Select(record => new PrintAgentBinding(
            record.AgentId, record.PrincipalSid, record.ConfirmedAtUtc))];
    }

    /// <inheritdoc />
    public async Task<int> ForgetAgentAsync(string agentId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(agentId);

        await using BelteRiaDbContext context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The rows are loaded with tracking on because RemoveRange deletes tracked entities.
        List<PrintAgentBindingRecord> records = await context.PrintAgentBindings
            .Where(entity => entity.AgentId == agentId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // When there is nothing to delete, the method skips both the save and the log entry.
        if (records.Count == 0)
        {
            return 0;
        }

        context.PrintAgentBindings.RemoveRange(records);
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        logger.LogInformation("The {Count} authorisation(s) of print agent {AgentId} were forgotten.",
            records.Count, agentId);
        // The count comes from the rows loaded before the save; for example, an agent confirmed by
        // two SIDs returns 2.
        return records.Count;
    }
}
