using BelteRia.Application.Printing;

namespace BelteRia.Service.Printing;

/// <summary>Printer-redirection wiring for one connected session: the agent the host actually
/// printed through, plus the printer the consultant redirected each device to (<c>null</c> =
/// the agent's default).</summary>
public sealed record SessionPrintBinding(IPrintAgentConnection Agent, IReadOnlyList<string?> PrintersByDevice);
