namespace BelteRia.Service.Cluster;

/// <summary>
/// Whether a request may use the cluster channel, and if not, the status and error token it is
/// refused with.
/// </summary>
public sealed record ClusterChannelOutcome(bool Allows, int StatusCode, string Error);
