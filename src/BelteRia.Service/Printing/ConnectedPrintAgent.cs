using BelteRia.Printing.Protocol;

namespace BelteRia.Service.Printing;

/// <summary>
/// A connected print agent together with the list of printers it has advertised.
/// AgentId and MachineName are sourced from <see cref="Connection"/>.
/// </summary>
public sealed record ConnectedPrintAgent(
    IPrintAgentConnection Connection,
    IReadOnlyList<PublishedPrinter> Printers)
{
    /// <summary>Agent identifier, sourced from <see cref="Connection"/>.</summary>
    public string AgentId => Connection.AgentId;

    /// <summary>Machine name, sourced from <see cref="Connection"/>.</summary>
    public string MachineName => Connection.MachineName;
}
