using BelteRia.Printing.Protocol;

using Microsoft.Extensions.Logging;

using System.Collections.Concurrent;

namespace BelteRia.Service.Printing;

/// <summary>
/// The print agents that are currently online, keyed by the id the agent presents again after
/// a reconnect, so a machine keeps its identity across a dropped line.
///
/// A reconnect with a known id replaces the connection and closes the previous one.
/// </summary>
public sealed class ConnectedPrintAgents
{
	private readonly ILogger<ConnectedPrintAgents> logger;
	private readonly ConcurrentDictionary<string, ConnectedPrintAgent> agents = new(StringComparer.Ordinal);

	public ConnectedPrintAgents(ILogger<ConnectedPrintAgents> logger)
	{
		this.logger = logger;
	}

	public int Count => agents.Count;

	public void Register(IPrintAgentConnection connection)
	{
		ArgumentNullException.ThrowIfNull(connection);

		var entry = new ConnectedPrintAgent(connection, Array.Empty<PublishedPrinter>());
		// The update delegate can run more than once under contention, so Disconnect may be called
		// more than once on the replaced connection.
		var stored = agents.AddOrUpdate(connection.AgentId, entry, (_, existing) =>
		{
			// Registering the same connection twice replaces its entry without disconnecting it,
			// and it also resets its published printers to empty.
			if (!ReferenceEquals(existing.Connection, connection))
			{
				logger.LogInformation(
					"Print agent {AgentId} (\"{MachineName}\") reconnected; the previous connection is being closed.",
					connection.AgentId,
					connection.MachineName);
				existing.Connection.Disconnect("Replaced by a newer connection from the same agent.");
			}

			return entry;
		});

		// Stored equals entry on both add and replace, so a reconnect logs both the reconnect and
		// the connect line.
		if (ReferenceEquals(stored, entry))
		{
			logger.LogInformation(
				"Print agent {AgentId} (\"{MachineName}\") connected.",
				connection.AgentId,
				connection.MachineName);
		}
	}

	/// <summary>
	/// Removes the agent only if this exact connection is the one registered under its id.
	/// A close racing a reconnect therefore cannot unregister the live connection.
	/// </summary>
	public void Unregister(IPrintAgentConnection connection)
	{
		ArgumentNullException.ThrowIfNull(connection);

		if (!this.agents.TryGetValue(connection.AgentId, out var existing) ||
			!ReferenceEquals(existing.Connection, connection))
		{
			return;
		}

		// Removed only while the entry is still the one checked above, so a reconnect that lands
		// in between keeps its live connection.
		if (this.agents.TryRemove(KeyValuePair.Create(connection.AgentId, existing)))
		{
			this.logger.LogInformation(
				"Print agent {AgentId} (\"{MachineName}\") disconnected.",
				connection.AgentId,
				connection.MachineName);
		}
	}

	public bool SetPrinters(string agentId, IReadOnlyList<PublishedPrinter> printers)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(agentId);
		ArgumentNullException.ThrowIfNull(printers);

		if (!this.agents.TryGetValue(agentId, out var existing))
			return false;

		// Compare-and-swap against the read value: if the agent reconnected or published
		// meanwhile, this returns false instead of overwriting newer state.
		return this.agents.TryUpdate(agentId, existing with { Printers = printers }, existing);
	}

	public ConnectedPrintAgent? Find(string? agentId)
	{
		if (string.IsNullOrWhiteSpace(agentId))
			return null;

		return this.agents.TryGetValue(agentId, out var agent) ? agent : null;
	}

	public IReadOnlyList<ConnectedPrintAgent> List() =>
		this.agents.Values.OrderBy(a => a.MachineName, StringComparer.OrdinalIgnoreCase).ToArray();
}
