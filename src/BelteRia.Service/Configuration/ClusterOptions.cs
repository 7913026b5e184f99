using System.ComponentModel.DataAnnotations;
using BelteRia.Domain.Cluster;

namespace BelteRia.Service.Configuration;

/// <summary>
/// This node's place in a cluster, bound from <c>BelteRia:Cluster</c>, and checked at start by
/// <see cref="ClusterSettingsRule"/>.
/// </summary>
public sealed class ClusterOptions : IValidatableObject
{
    public ClusterRole Role { get; init; } = ClusterRole.Standalone;

    /// <summary>
    /// The control node's HTTPS address; only an access node has one.
    /// </summary>
    public string? ControlNodeAddress { get; init; }

    /// <summary>
    /// The Windows SIDs of the access nodes a control node accepts.
    /// </summary>
    public string[] AllowedNodeSids { get; init; } = [];

    /// <summary>
    /// The thumbprint an access node pins the control node's certificate to.
    /// </summary>
    public string? ControlNodeCertificateThumbprint { get; init; }

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        var rejection = ClusterSettingsRule.Evaluate(new ClusterSettings
        {
            Role = Role,
            ControlNodeAddress = ControlNodeAddress,
            AllowedNodeSids = AllowedNodeSids,
            ControlNodeCertificateThumbprint = ControlNodeCertificateThumbprint,
        });
        if (rejection != ClusterSettingsRejection.None)
        {
            yield return new ValidationResult($"The cluster settings are refused: {rejection}.", [nameof(Role)]);
        }
    }
}
