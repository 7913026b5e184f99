namespace BelteRia.Service.Printing;

/// <summary>Printer-redirection wiring for one connected session: the agent the host actually
/// printed through, plus the printer each redirected device prints to, by device index (the
/// agent's default first).</summary>
public sealed record SessionPrintBinding(IPrintAgentConnection Agent, IReadOnlyList<string> PrintersByDevice);
