using Microsoft.Extensions.Logging;

using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace BelteRia.Service.Sessions;

/// <summary>
/// Gates the service's file-transfer endpoints.
///
/// A token is issued for an account and a ticket and stays inert until it is activated for a
/// session area of the same account. An unactivated token is swept once its inert window has
/// passed; an activated one lives until its revocation is disposed.
///
/// The store is process-memory only: a service restart drops every token.
/// </summary>
public sealed class SessionTransferTokenStore
{
	private const int TokenEntropyBytes = 32;

	private readonly TimeProvider time;
	private readonly ILogger<SessionTransferTokenStore> logger;
	private readonly ConcurrentDictionary<string, Entry> entries = new(StringComparer.Ordinal);

	/// <summary>
	/// Finds the live token of a ticket. The pairing is kept from the moment the token is issued,
	/// and a newer token issued for the same ticket replaces the older one here.
	/// </summary>
	private readonly ConcurrentDictionary<string, string> byTicket = new(StringComparer.Ordinal);

	public SessionTransferTokenStore(TimeProvider time, ILogger<SessionTransferTokenStore> logger)
	{
		this.time = time;
		this.logger = logger;
	}

    public int Count => this.entries.Count;

	/// <summary>
	/// Issues a token that stays inert until <paramref name="inertUntil"/> unless it is activated
	/// before then.
	/// </summary>
	public string Issue(string accountSid, string ticketId, DateTimeOffset inertUntil)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(accountSid);
		ArgumentException.ThrowIfNullOrWhiteSpace(ticketId);

		// 32 random bytes give a 43-character token: base64 yields 44 with one '=' pad, which is
		// trimmed, and '+' and '/' are swapped so the token is URL-safe.
		string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(TokenEntropyBytes))
			.Replace('+', '-')
			.Replace('/', '_')
			.TrimEnd('=');

		this.entries[token] = new Entry(accountSid, ticketId, inertUntil, Area: null);
		// Reissuing for a ticket repoints this map, but the older token stays in entries until
		// Sweep removes it after its inert window.
		this.byTicket[ticketId] = token;

		return token;
	}

	public IDisposable Activate(string ticketId, SessionTransferArea area)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(ticketId);
		ArgumentNullException.ThrowIfNull(area);

		// TryRemove on the ticket makes activation one-shot per ticket: a second Activate for the
		// same ticket finds nothing and gets the no-op revocation, even while the first binding is
		// live.
		if (!this.byTicket.TryRemove(ticketId, out var token) || !this.entries.TryGetValue(token, out var entry))
			return NullRevocation.Instance;

		// Defense in depth: the token was minted for an account, and it is bound only to a
		// session area of that same account.
		if (!string.Equals(entry.AccountSid, area.AccountSid, StringComparison.OrdinalIgnoreCase))
		{
			this.entries.TryRemove(token, out _);
			this.logger.LogError(
				"Refused to bind a transfer token: the token belongs to {TokenSid} and the session area to {AreaSid}. " +
					"No transfer for session {ConnectionId}.",
				entry.AccountSid,
				area.AccountSid,
				area.ConnectionId);

			return NullRevocation.Instance;
		}

		// MaxValue keeps Sweep from ever reclaiming an activated token; only disposing the
		// returned revocation removes it.
		this.entries[token] = entry with { Area = area, InertUntil = DateTimeOffset.MaxValue };
		this.logger.LogInformation("Transfer authorized for session {ConnectionId}.", area.ConnectionId);

		return new Revocation(this, token, area.ConnectionId);
	}

	/// <summary>
	/// Exact lookup only. Returns null for an unknown token and for one that has not been
	/// activated yet.
	/// </summary>
	public SessionTransferArea? Resolve(string token)
	{
		if (string.IsNullOrEmpty(token))
			return null;

		return this.entries.TryGetValue(token, out var entry) ? entry.Area : null;
	}

	public int Sweep()
	{
		var now = this.time.GetUtcNow();
		int removed = 0;

		foreach (var (token, entry) in this.entries)
		{
			// TryRemove decides the race with a concurrent Activate or Sweep, so each entry is
			// counted once.
			if (entry.Area is null && entry.InertUntil <= now && this.entries.TryRemove(token, out _))
			{
				// The ticket's mapping goes only while it still points at this token, so a newer
				// token issued for the same ticket stays activatable.
				this.byTicket.TryRemove(KeyValuePair.Create(entry.TicketId, token));
				removed++;
			}
		}

		return removed;
	}

	private void Revoke(string token, string connectionId)
	{
		if (this.entries.TryRemove(token, out _))
		{
			this.logger.LogInformation("Transfer token of session {ConnectionId} revoked.", connectionId);
		}
	}

	private sealed record Entry(string AccountSid, string TicketId, DateTimeOffset InertUntil, SessionTransferArea? Area);

	private sealed class Revocation : IDisposable
	{
		private readonly SessionTransferTokenStore store;
		private readonly string token;
		private readonly string connectionId;
		private bool done;

		public Revocation(SessionTransferTokenStore store, string token, string connectionId)
		{
			this.store = store;
			this.token = token;
			this.connectionId = connectionId;
		}

		public void Dispose()
		{
			// Makes Dispose idempotent on a single thread; concurrent calls still end in one
			// removal because Revoke uses TryRemove.
			if (this.done)
				return;

			this.done = true;
			this.store.Revoke(this.token, this.connectionId);
		}
	}

	private sealed class NullRevocation : IDisposable
	{
		public static readonly NullRevocation Instance = new NullRevocation();

		public void Dispose()
		{ }
	}
}
