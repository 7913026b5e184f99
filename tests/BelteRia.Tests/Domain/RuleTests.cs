/*
 * Checks domain rules that take plain values and return decisions: resource authorization over an
 * account's SIDs and a resource's grants, EnsureValid on grants and resources, the cluster
 * settings rule that names a single rejection, and the outage rule that decides what an
 * unreachable control node means for a caller. The fixture account holds both its own SID and a
 * group SID, so grants can match through membership as well as directly. Each resource gets a new
 * Guid, so a grant built for another id never matches.
 */
using BelteRia.Domain.Authorization;
using BelteRia.Domain.Cluster;
using BelteRia.Domain.Identity;
using BelteRia.Domain.Resources;

namespace BelteRia.Tests.Domain;

public sealed class RuleTests
{
    private const string UserSid = "S-1-5-21-1-2-3-1001";
    private const string GroupSid = "S-1-5-21-1-2-3-2001";

    /// <summary>
    /// SecurityIdentifiers holds the user and group SIDs together, so a grant on either should let
    /// Ana in.
    /// </summary>
    private static readonly WindowsAccount Ana = new()
    {
        Sid = UserSid,
        DomainName = "CORP",
        SamAccountName = "ana",
        SecurityIdentifiers = new HashSet<string> { UserSid, GroupSid },
    };

    private static PublishedResource Resource(bool enabled = true) => new()
    {
        Id = Guid.NewGuid(),
        Name = "Word",
        Kind = ResourceKind.Application,
        IsEnabled = enabled,
        CreatedAtUtc = DateTimeOffset.UnixEpoch,
    };

    private static ResourceGrant Grant(Guid resourceId, string sid) => new()
    {
        ResourceId = resourceId,
        PrincipalSid = sid,
        PrincipalDisplayName = sid,
        CreatedAtUtc = DateTimeOffset.UnixEpoch,
    };

    [Fact]
    public void Decide_allows_through_a_group_grant_whatever_its_case_and_names_the_witness()
    {
        var resource = Resource();

        // The grant's SID is lower-cased while the account holds the upper-case form, so allowing
        // it shows the comparison ignores case; GrantedBySid reports the grant's spelling, not the
        // account's.
        var decision = ResourceAuthorization.Decide(Ana, resource, [Grant(resource.Id, GroupSid.ToLowerInvariant())]);

        Assert.True(decision.IsAllowed);
        Assert.Equal(GroupSid.ToLowerInvariant(), decision.GrantedBySid);
        // DisplayName joins DomainName and SamAccountName with a backslash.
        Assert.Equal(@"CORP\ana", Ana.DisplayName);
    }

    /// <summary>
    /// The first row pairs a matching user grant with a disabled resource and still expects
    /// DeniedResourceDisabled. The rest fail only on the grant: wrong resource, a SID from another
    /// domain, and a blank SID all give DeniedNoGrant.
    /// </summary>
    [Theory]
    [InlineData(false, true, UserSid, AuthorizationOutcome.DeniedResourceDisabled)]
    [InlineData(true, false, UserSid, AuthorizationOutcome.DeniedNoGrant)]   // grant on another resource
    [InlineData(true, true, "S-1-5-21-9-9-9-1001", AuthorizationOutcome.DeniedNoGrant)]
    [InlineData(true, true, " ", AuthorizationOutcome.DeniedNoGrant)]
    public void Decide_denies_with_the_reason(bool enabled, bool sameResource, string grantSid, AuthorizationOutcome expected)
    {
        var resource = Resource(enabled);

        var decision = ResourceAuthorization.Decide(Ana, resource, [Grant(sameResource ? resource.Id : Guid.NewGuid(), grantSid)]);

        Assert.False(decision.IsAllowed);
        Assert.Equal(expected, decision.Outcome);
        // A denial never names a witnessing SID.
        Assert.Null(decision.GrantedBySid);
    }

    [Fact]
    public void Grant_and_resource_validation_throw_invalid_operation()
    {
        // An empty resource id, a blank principal SID and a blank resource name each throw, while
        // the untouched fixture passes, so each throw comes from the one field changed.
        Assert.Throws<InvalidOperationException>(() => Grant(Guid.Empty, UserSid).EnsureValid());
        Assert.Throws<InvalidOperationException>(() => Grant(Guid.NewGuid(), " ").EnsureValid());
        Assert.Throws<InvalidOperationException>(() => (Resource() with { Name = " " }).EnsureValid());
        Resource().EnsureValid();
    }

    /// <summary>
    /// Each row varies one setting from a valid shape of its role. The thumbprint rows show the
    /// check depends on role: with an access node "XYZ" is reported malformed, but on a control
    /// node any thumbprint is reported as outside an access node. The lower-case "s-1-1-0" is still
    /// judged too broad, and "NODE01$" is refused as malformed because it has no SID form.
    /// </summary>
    [Theory]
    [InlineData(ClusterRole.Standalone, null, null, null, ClusterSettingsRejection.None)]
    [InlineData(ClusterRole.Standalone, "https://control", null, null, ClusterSettingsRejection.StandaloneWithControlNodeAddress)]
    [InlineData(ClusterRole.AccessNode, "https://control.corp", null, null, ClusterSettingsRejection.None)]
    [InlineData(ClusterRole.AccessNode, " ", null, null, ClusterSettingsRejection.AccessNodeWithoutControlNode)]
    [InlineData(ClusterRole.AccessNode, "http://control", null, null, ClusterSettingsRejection.ControlNodeAddressNotHttps)]
    [InlineData(ClusterRole.AccessNode, "https://control/portal", null, null, ClusterSettingsRejection.ControlNodeAddressHasPath)]
    [InlineData(ClusterRole.AccessNode, "https://control", null, "XYZ", ClusterSettingsRejection.CertificateThumbprintMalformed)]
    [InlineData(ClusterRole.ControlNode, null, "S-1-5-21-1-2-3-1105", null, ClusterSettingsRejection.None)]
    [InlineData(ClusterRole.ControlNode, null, null, null, ClusterSettingsRejection.ControlNodeWithoutAllowedNodes)]
    [InlineData(ClusterRole.ControlNode, null, "S-1-5-21-1-2-3-513", null, ClusterSettingsRejection.AllowedNodeSidTooBroad)]
    [InlineData(ClusterRole.ControlNode, null, "s-1-1-0", null, ClusterSettingsRejection.AllowedNodeSidTooBroad)]
    [InlineData(ClusterRole.ControlNode, null, "NODE01$", null, ClusterSettingsRejection.AllowedNodeSidMalformed)]
    [InlineData(ClusterRole.ControlNode, null, "S-1-5-21-1-2-3-1105", "AB", ClusterSettingsRejection.CertificateThumbprintOutsideAccessNode)]
    public void Cluster_settings_rule_reports_the_first_rejection(
        ClusterRole role, string? address, string? allowedSid, string? thumbprint, ClusterSettingsRejection expected)
    {
        // A null allowedSid leaves AllowedNodeSids null rather than an empty list, and the
        // control-node row expects that to read as no allowed nodes.
        var settings = new ClusterSettings
        {
            Role = role,
            ControlNodeAddress = address,
            AllowedNodeSids = allowedSid is null ? null : [allowedSid],
            ControlNodeCertificateThumbprint = thumbprint,
        };

        Assert.Equal(expected, ClusterSettingsRule.Evaluate(settings));
    }

    /// <summary>
    /// Only an unreachable control node with an administrator opens the service door and skips the
    /// second factor. An admitted answer is never an outage, and a refusal stays a refusal even for
    /// an administrator.
    /// </summary>
    [Theory]
    [InlineData(ControlNodeAnswer.Admitted, false, ControlNodeOutageOutcome.NotAnOutage, false)]
    [InlineData(ControlNodeAnswer.Refused, true, ControlNodeOutageOutcome.RefusedByControlNode, false)]
    [InlineData(ControlNodeAnswer.Unreachable, true, ControlNodeOutageOutcome.ServiceDoor, true)]
    [InlineData(ControlNodeAnswer.Unreachable, false, ControlNodeOutageOutcome.RefusedNotAnAdministrator, false)]
    public void Outage_rule_opens_the_service_door_only_to_administrators(
        ControlNodeAnswer answer, bool administrator, ControlNodeOutageOutcome expected, bool skipped)
    {
        var decision = ControlNodeOutageRule.Decide(answer, administrator);

        Assert.Equal(expected, decision.Outcome);
        Assert.Equal(skipped, decision.SecondFactorSkipped);
    }
}
