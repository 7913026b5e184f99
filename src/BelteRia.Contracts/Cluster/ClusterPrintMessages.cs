using System.Collections.Generic;

namespace BelteRia.Contracts.Cluster;

/// <summary>
/// A node's request for the print agent a session may use, on behalf of the signed-in account.
/// </summary>
public sealed record ClusterPrintBindingRequest(
    string? ProposedAgentId,
    string AccountSid,
    string AccountDisplayName);

/// <summary>
/// The agent a session is bound to and its printers by device index; empty strings and no
/// printers when the session prints nowhere.
/// </summary>
public sealed record ClusterPrintBindingResponse(
    string AgentId,
    string MachineName,
    IReadOnlyList<string> Printers);

/// <summary>
/// A print job a node forwards to an agent connected to the control node; <see cref="Pdf"/> is
/// the document in base64.
/// </summary>
public sealed record ClusterPrintJob(
    string JobId,
    string AgentId,
    string Printer,
    string Pdf);

/// <summary>
/// What an agent answered for one forwarded job.
/// </summary>
public sealed record ClusterPrintResult(
    string JobId,
    bool Printed,
    string? Reason);

/// <summary>
/// The results waiting for the polling node; empty when none came in before the poll timed out.
/// </summary>
public sealed record ClusterPrintResults(IReadOnlyList<ClusterPrintResult> Results);
