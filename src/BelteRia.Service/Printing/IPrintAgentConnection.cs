using BelteRia.Printing.Protocol;

namespace BelteRia.Service.Printing;

/// <summary>
///   One registered print agent.
/// </summary>
public interface IPrintAgentConnection
{
    /// <summary>
    /// Identifies the agent across messages; the binding lookup is what ties it to a Windows
    /// account.
    /// </summary>
    string AgentId { get; }

    string MachineName { get; }

    /// <summary>Sends a message with no PDF attached.</summary>
    Task SendAsync(GatewayMessage message, CancellationToken cancellationToken = default);

    /// <summary>Sends a message together with its PDF payload.</summary>
    Task SendJobAsync(GatewayMessage header, ReadOnlyMemory<byte> pdf, CancellationToken cancellationToken = default);

    /// <summary>Disconnects the agent, giving the reason.</summary>
    void Disconnect(string reason);
}
