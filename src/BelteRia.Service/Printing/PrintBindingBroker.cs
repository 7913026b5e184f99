using BelteRia.Printing.Protocol;

using Microsoft.Extensions.Logging;

using System.Collections.Concurrent;

namespace BelteRia.Service.Printing;

/// <summary>
/// Sends binding requests to a print agent and waits for the answer.
///
/// <para>The answer arrives on whatever thread is reading that agent's socket and is recorded
/// at most once. A request that is never answered is given up when the timeout expires, and
/// the session then opens without printers.</para>
/// </summary>
public sealed class PrintBindingBroker
{
	public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(20);

	private readonly TimeSpan timeout;
	private readonly ILogger<PrintBindingBroker> logger;
	private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> pending =
		new(StringComparer.Ordinal);

	public PrintBindingBroker(ILogger<PrintBindingBroker> logger) : this(DefaultTimeout, logger)
	{
	}

	public PrintBindingBroker(TimeSpan timeout, ILogger<PrintBindingBroker> logger)
	{
		ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(timeout, TimeSpan.Zero);

		this.timeout = timeout;
		this.logger = logger;
	}

	public int Pending => pending.Count;

	/// <summary>
	/// Sends a request and waits for its answer or its timeout. Never throws for an
	/// unreachable agent: a failed send is <see cref="BindingOutcome.AgentGone"/>.
	/// </summary>
	public async Task<BindingOutcome> AskAsync(
		IPrintAgentConnection agent,
		string requestedBy,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(agent);

		string bindingId = Guid.NewGuid().ToString("n");
		// Asynchronous continuations keep Answer, which runs on the agent's socket thread, from
		// running the awaiting code inline.
		var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

		// The id is a freshly minted GUID, so a collision here would be a defect, not a race.
		if (!pending.TryAdd(bindingId, answer))
		{
			throw new InvalidOperationException("A binding id collided, which cannot happen.");
		}

		try
		{
			// The request is registered before sending, so an answer arriving before SendAsync
			// returns still finds its waiter.
			await agent.SendAsync(new GatewayMessage
			{
				Kind = "binding-request",
				BindingId = bindingId,
				RequestedBy = requestedBy
			}, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception exception)
		{
			pending.TryRemove(bindingId, out _);
			logger.LogWarning(
				exception,
				"Could not ask print agent {AgentId} for permission. The session opens without printers.",
				agent.AgentId);
			return BindingOutcome.AgentGone;
		}

		logger.LogInformation(
			"Asked print agent {AgentId} (\"{MachineName}\") whether {RequestedBy} may use its printers. Waiting up to {Timeout}.",
			agent.AgentId,
			agent.MachineName,
			requestedBy,
			timeout);

		try
		{
			using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			deadline.CancelAfter(timeout);

			// Both the caller's cancellation and the deadline land in the catch below, so caller
			// cancellation is also reported as TimedOut.
			bool allowed = await answer.Task.WaitAsync(deadline.Token).ConfigureAwait(false);
			logger.LogInformation(
				"Print agent {AgentId} {Answer} {RequestedBy}.",
				agent.AgentId,
				allowed ? "allowed" : "refused",
				requestedBy);

			return allowed ? BindingOutcome.Allowed : BindingOutcome.Denied;
		}
		catch (OperationCanceledException)
		{
			logger.LogWarning(
				"Print agent {AgentId} (\"{MachineName}\") did not answer within {Timeout}. The session opens without printers, and printing falls back to the browser panel.",
				agent.AgentId,
				agent.MachineName,
				timeout);
			return BindingOutcome.TimedOut;
		}
		finally
		{
			// Covers every exit after the send, including answered, timed-out and cancelled waits,
			// so no waiter stays pending.
			pending.TryRemove(bindingId, out _);
		}
	}

	/// <returns>
	/// Whether <paramref name="bindingId"/> was the one awaited and the answer was recorded.
	/// Late, duplicated, or unknown answers resolve to false and are dropped.
	/// </returns>
	public bool Answer(string? bindingId, bool allowed)
	{
		// Removing before setting makes a duplicate answer find nothing; a late answer after the
		// finally above also returns false.
		if (string.IsNullOrWhiteSpace(bindingId) || !this.pending.TryRemove(bindingId, out var waiter))
		{
			return false;
		}

		return waiter.TrySetResult(allowed);
	}
}
