namespace BelteRia.Domain.Cluster;

/// <summary>The settings that fix a machine's place in a cluster, as <see cref="ClusterSettingsRule"/> judges them.</summary>
public sealed record ClusterSettings
{
    public ClusterRole Role { get; init; }

    /// <summary>An Access Node's HTTPS address of its Control Node.</summary>
    public string? ControlNodeAddress { get; init; }

    /// <summary>A Control Node's list of the node account SIDs it admits.</summary>
    public IReadOnlyList<string>? AllowedNodeSids { get; init; }

    /// <summary>An Access Node's pin of the Control Node's certificate.</summary>
    public string? ControlNodeCertificateThumbprint { get; init; }
}
