using BelteRia.Contracts.Cluster;
using BelteRia.Printing.Protocol;
using BelteRia.Service.Printing;

namespace BelteRia.Service.Cluster;

/// <summary>
/// On an access node: the control node owns the print agents, so it decides which agent, if any, a
/// session prints to. No answer, or an empty one, binds nothing; there is no local fallback.
/// </summary>
public sealed class ControlNodePrintBindings(IControlNodeClient controlNode) : ISessionPrintBindings
{
    public async Task<SessionPrintBinding?> ResolveAsync(string? proposedAgentId, string accountSid, string accountDisplayName, CancellationToken cancellationToken = default)
    {
        // With no proposal the session has no printing, and the control node is not asked.
        if (string.IsNullOrWhiteSpace(proposedAgentId))
        {
            return null;
        }

        var answer = await controlNode.ResolvePrintBindingAsync(
            new ClusterPrintBindingRequest(proposedAgentId, accountSid, accountDisplayName), cancellationToken).ConfigureAwait(false);

        return answer is null || string.IsNullOrEmpty(answer.AgentId) || answer.Printers.Count == 0
            ? null
            : new SessionPrintBinding(new ControlNodePrintAgent(controlNode, answer.AgentId, answer.MachineName), answer.Printers);
    }
}

/// <summary>
/// An agent connected to the control node, as a session on an access node prints to it: each job
/// is posted to the control node, and its result comes back through <see cref="ClusterPrintResultPoller"/>.
/// </summary>
public sealed class ControlNodePrintAgent(IControlNodeClient controlNode, string agentId, string machineName) : IPrintAgentConnection
{
    public string AgentId { get; } = agentId;

    public string MachineName { get; } = machineName;

    /// <summary>Only jobs cross the cluster channel; the control node speaks to its agents itself.</summary>
    public Task SendAsync(GatewayMessage message, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("Only print jobs are forwarded to the control node's agents.");

    /// <summary>Throws when the control node did not take the job, so the session gives the document to the browser.</summary>
    public async Task SendJobAsync(GatewayMessage header, ReadOnlyMemory<byte> pdf, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(header);

        var job = new ClusterPrintJob(header.JobId!, AgentId, header.Printer!, Convert.ToBase64String(pdf.Span));
        if (!await controlNode.SendPrintJobAsync(job, cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidOperationException($"The control node did not take print job {header.JobId} for agent {AgentId}.");
        }
    }

    /// <summary>The agent's connection is the control node's; this node has none to close.</summary>
    public void Disconnect(string reason)
    {
    }
}
