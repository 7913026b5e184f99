/*
 * Enrols, looks up, lists, revokes and timestamps print agents, opening a fresh context from the
 * factory for each call. Enrolment stores only the token hash the caller passes in.
 * FindByTokenAsync hashes the presented token with PrintAgentToken.Hash and matches on that, so
 * the hash given to EnrollAsync must come from the same function or lookups will find nothing.
 * Revocation sets a flag instead of deleting: revoked agents still appear in ListAsync, but
 * FindByTokenAsync no longer returns them. Results reach callers through Map as PrintAgent values.
 */
using BelteRia.Domain.Printing;
using BelteRia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BelteRia.Infrastructure.Printing;

/// <summary>
/// Print agents, in the same database as the rest of the server. The database never holds a token
/// that would let an agent back in.
/// </summary>
public sealed class SqlitePrintAgentStore : IPrintAgentStore
{
    private readonly IDbContextFactory<BelteRiaDbContext> contextFactory;
    private readonly TimeProvider time;
    private readonly ILogger<SqlitePrintAgentStore> logger;

    /// <summary>Creates the store.</summary>
    public SqlitePrintAgentStore(
        IDbContextFactory<BelteRiaDbContext> contextFactory,
        TimeProvider time,
        ILogger<SqlitePrintAgentStore> logger)
    {
        this.contextFactory = contextFactory;
        this.time = time;
        this.logger = logger;
    }

    /// <inheritdoc />
    public async Task<PrintAgent> EnrollAsync(string machineName, string tokenHash, string enrolledBySid, CancellationToken cancellationToken = default)
    {
        // All three arguments are required, and blank values throw before any database work is
        // done.
        ArgumentException.ThrowIfNullOrWhiteSpace(machineName);
        ArgumentException.ThrowIfNullOrWhiteSpace(tokenHash);
        ArgumentException.ThrowIfNullOrWhiteSpace(enrolledBySid);

        await using BelteRiaDbContext context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The ID is a new GUID in "n" format, which is 32 hex digits with no hyphens. A new agent
        // starts out not revoked and never seen.
        PrintAgentRecord record = new()
        {
            Id = Guid.NewGuid().ToString("n"),
            TokenHash = tokenHash,
            MachineName = machineName,
            EnrolledAtUtc = time.GetUtcNow(),
            EnrolledBySid = enrolledBySid,
            LastSeenAtUtc = null,
            Revoked = false,
        };
        context.PrintAgents.Add(record);
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // The log entry records the agent ID, machine name and SID, but not the token hash.
        logger.LogInformation("Print agent {AgentId} enrolled for machine \"{MachineName}\" by {Sid}.",
            record.Id, machineName, enrolledBySid);
        return Map(record);
    }

    /// <inheritdoc />
    public async Task<PrintAgent?> FindByTokenAsync(string token, CancellationToken cancellationToken = default)
    {
        // A blank token returns null without hashing or querying.
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        // The raw token is hashed before the query, so the comparison is made only against stored
        // hashes.
        string hash = PrintAgentToken.Hash(token);
        await using BelteRiaDbContext context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        PrintAgentRecord? record = await context.PrintAgents.AsNoTracking()
            .FirstOrDefaultAsync(entity => entity.TokenHash == hash, cancellationToken)
            .ConfigureAwait(false);
        if (record is null)
        {
            return null;
        }

        // A revoked agent's token still matches its row, so it is rejected here with a warning.
        // The caller gets the same null as for an unknown token.
        if (record.Revoked)
        {
            logger.LogWarning("Print agent {AgentId} (\"{MachineName}\") tried to connect after being revoked.",
                record.Id, record.MachineName);
            return null;
        }

        return Map(record);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<PrintAgent>> ListAsync(CancellationToken cancellationToken = default)
    {
        await using BelteRiaDbContext context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        List<PrintAgentRecord> records = await context.PrintAgents.AsNoTracking()
            .OrderBy(entity => entity.EnrolledAtUtc)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // All agents are listed, revoked ones included, ordered by enrolment time with the oldest
        // first.
        return [.. records.Select(Map)];
    }

    /// <inheritdoc />
    public async Task<bool> RevokeAsync(string agentId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(agentId);

        await using BelteRiaDbContext context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        PrintAgentRecord? record = await context.PrintAgents
            .FirstOrDefaultAsync(entity => entity.Id == agentId, cancellationToken)
            .ConfigureAwait(false);
        // An unknown ID returns false, so the result tells the caller whether the agent exists.
        if (record is null)
        {
            return false;
        }

        // An agent that is already revoked returns true without saving or logging, so repeating a
        // revocation gives the same result.
        if (record.Revoked)
        {
            return true;
        }

        // The row is kept with the flag set, so the agent stays listed with its enrolment details.
        record.Revoked = true;
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        logger.LogInformation("Print agent {AgentId} (\"{MachineName}\") was revoked.",
            record.Id, record.MachineName);
        return true;
    }

    /// <inheritdoc />
    public async Task TouchAsync(string agentId, DateTimeOffset seenAtUtc, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(agentId);

        await using BelteRiaDbContext context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        PrintAgentRecord? record = await context.PrintAgents
            .FirstOrDefaultAsync(entity => entity.Id == agentId, cancellationToken)
            .ConfigureAwait(false);
        // An unknown ID is ignored without error. The Revoked flag is not consulted, so any
        // existing agent gets updated.
        if (record is null)
        {
            return;
        }

        // The time is supplied by the caller rather than taken from the injected clock.
        record.LastSeenAtUtc = seenAtUtc;
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Every field except TokenHash is copied, so a PrintAgent value never carries the hash.
    /// </summary>
    private static PrintAgent Map(PrintAgentRecord record) =>
        new(record.Id, record.MachineName, record.EnrolledAtUtc, record.EnrolledBySid,
            record.LastSeenAtUtc, record.Revoked);
}
