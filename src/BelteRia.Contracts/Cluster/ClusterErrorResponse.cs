namespace BelteRia.Contracts.Cluster;

/// <summary>
/// Why the control node refused a request, as a short fixed token (for example <c>not-authenticated</c>).
/// </summary>
public sealed record ClusterErrorResponse(string Error);
