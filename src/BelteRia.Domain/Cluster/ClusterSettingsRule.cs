using System.Collections.Generic;
using System.Linq;

namespace BelteRia.Domain.Cluster;

/// <summary>
/// Validates the settings that fix a machine's cluster role and reports the first reason they are
/// refused.
/// </summary>
public static class ClusterSettingsRule
{
    /// <summary>
    /// Well-known SIDs whose membership is too broad to be allowed on the cluster channel.
    /// </summary>
    public static readonly IReadOnlySet<string> TooBroadForTheClusterChannel =
        new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "S-1-1-0",      // Everyone
            "S-1-2-0",      // Local
            "S-1-5-2",      // Network
            "S-1-5-4",      // Interactive
            "S-1-5-6",      // Service
            "S-1-5-7",      // Anonymous
            "S-1-5-11",     // Authenticated Users
            "S-1-5-32-545", // BUILTIN\Users
            "S-1-5-32-546", // BUILTIN\Guests
            "S-1-5-32-547", // BUILTIN\Power Users
            "S-1-5-32-554"  // Pre-Windows 2000 Compatible Access
        };

    /// <summary>
    /// Domain relative identifiers that are too broad: "Domain Users", "Domain Guests" and
    /// "Domain Computers". The domain part of an account SID has no fixed value, the rest does.
    /// </summary>
    private static readonly IReadOnlySet<string> TooBroadDomainRids =
        new HashSet<string>(System.StringComparer.Ordinal) { "513", "514", "515" };

    /// <summary>
    /// True when the value parses as a Windows security identifier (SID).
    /// </summary>
    public static bool LooksLikeSid(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var parts = value.Trim().Split('-');

        // S-R-I then at least one sub-authority: fewer than four parts has no valid shape.
        if (parts.Length < 4 || !string.Equals(parts[0], "S", System.StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return parts.Skip(1).All(part => part.Length > 0 && part.All(System.Char.IsAsciiDigit));
    }

    /// <summary>
    /// True for a thumbprint of the chosen algorithm: SHA-256, 64 hexadecimal digits, or
    /// SHA-1, 40.
    /// </summary>
    public static bool LooksLikeThumbprint(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var digits = value.Replace(" ", string.Empty).Trim();
        if (digits.Length is not (40 or 64))
        {
            return false;
        }

        return digits.All(System.Char.IsAsciiHexDigit);
    }

    /// <summary>
    /// True for a SID that is too broad to allow. The well-known umbrella groups and the three
    /// domain-wide groups are refused; everything else, among them "Domain Admins"
    /// (S-1-5-21-...-512), passes.
    /// </summary>
    public static bool IsTooBroad(string sid)
    {
        if (string.IsNullOrWhiteSpace(sid))
        {
            return false;
        }

        var trimmed = sid.Trim();

        // Exact match after trimming; comparison ignores case, so "s-1-1-0" is refused too.
        if (TooBroadForTheClusterChannel.Contains(trimmed))
        {
            return true;
        }

        // Only domain account SIDs carry a variable domain part, so only these get the RID check.
        if (!trimmed.StartsWith("S-1-5-21-", System.StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The RID is the last dash-separated part: "S-1-5-21-1-2-3-513" yields "513" and is
        // refused, "-512" passes.
        var lastDash = trimmed.LastIndexOf('-');
        return lastDash >= 0 && TooBroadDomainRids.Contains(trimmed[(lastDash + 1)..]);
    }

    /// <summary>
    /// Decides why the settings are refused, or <see cref="ClusterSettingsRejection.None"/>
    /// when they are acceptable.
    /// </summary>
    /// <seealso cref="ClusterSettingsRejection"/>
    public static ClusterSettingsRejection Evaluate(ClusterSettings settings)
    {
        System.ArgumentNullException.ThrowIfNull(settings);

        // Whitespace-only values count as absent, so "   " is the same as no address.
        var hasControlNodeAddress = !string.IsNullOrWhiteSpace(settings.ControlNodeAddress);
        // A null list is treated as empty, and blank entries are dropped before any role check
        // counts them.
        var allowed = (settings.AllowedNodeSids ?? System.Array.Empty<string>())
            .Where(sid => !string.IsNullOrWhiteSpace(sid))
            .ToArray();

        var hasThumbprint = !string.IsNullOrWhiteSpace(settings.ControlNodeCertificateThumbprint);

        // A certificate thumbprint only belongs to an Access Node.
        if (settings.Role is not ClusterRole.AccessNode && hasThumbprint)
        {
            return ClusterSettingsRejection.CertificateThumbprintOutsideAccessNode;
        }

        // Guards are tried in order, so only the first failing rule for a role is reported.
        return settings.Role switch
        {
            ClusterRole.Standalone => hasControlNodeAddress
                ? ClusterSettingsRejection.StandaloneWithControlNodeAddress
                : allowed.Length > 0
                    ? ClusterSettingsRejection.AllowedNodesOutsideControlNode
                    : ClusterSettingsRejection.None,

            ClusterRole.AccessNode when !hasControlNodeAddress =>
                ClusterSettingsRejection.AccessNodeWithoutControlNode,
            ClusterRole.AccessNode when allowed.Length > 0 =>
                ClusterSettingsRejection.AllowedNodesOutsideControlNode,
            // A thumbprint is SHA-1 or SHA-256, as hexadecimal digits.
            ClusterRole.AccessNode when hasThumbprint && !LooksLikeThumbprint(settings.ControlNodeCertificateThumbprint) =>
                ClusterSettingsRejection.CertificateThumbprintMalformed,
            ClusterRole.AccessNode => EvaluateAddress(settings.ControlNodeAddress!),

            ClusterRole.ControlNode when hasControlNodeAddress =>
                ClusterSettingsRejection.ControlNodeWithControlNodeAddress,
            ClusterRole.ControlNode => EvaluateAllowedNodes(allowed),

            // Any other role is refused.
            _ => ClusterSettingsRejection.AccessNodeWithoutControlNode
        };
    }

    /// <summary>
    /// True when <see cref="Evaluate"/> returns <see cref="ClusterSettingsRejection.None"/>.
    /// </summary>
    public static bool IsAcceptable(ClusterSettings settings) =>
        Evaluate(settings) == ClusterSettingsRejection.None;

    private static ClusterSettingsRejection EvaluateAllowedNodes(IReadOnlyList<string> allowed)
    {
        // The caller has already dropped blank entries; this filter keeps the method correct for
        // any other caller.
        var present = allowed
            .Where(sid => !string.IsNullOrWhiteSpace(sid))
            .ToArray();

        if (present.Length == 0)
        {
            return ClusterSettingsRejection.ControlNodeWithoutAllowedNodes;
        }

        // Stops at the first bad SID, so a list with both malformed and too-broad entries reports
        // whichever comes first.
        foreach (var sid in present)
        {
            if (!LooksLikeSid(sid))
            {
                return ClusterSettingsRejection.AllowedNodeSidMalformed;
            }

            if (IsTooBroad(sid))
            {
                return ClusterSettingsRejection.AllowedNodeSidTooBroad;
            }
        }

        return ClusterSettingsRejection.None;
    }

    private static ClusterSettingsRejection EvaluateAddress(string address)
    {
        // An unparsable address is reported as not HTTPS, since it cannot be shown to be one.
        if (!System.Uri.TryCreate(address.Trim(), System.UriKind.Absolute, out var parsed))
        {
            return ClusterSettingsRejection.ControlNodeAddressNotHttps;
        }

        if (!string.Equals(parsed.Scheme, System.Uri.UriSchemeHttps, System.StringComparison.Ordinal))
        {
            return ClusterSettingsRejection.ControlNodeAddressNotHttps;
        }

        var pathAndQueryAbsent =
            parsed.AbsolutePath is "" or "/"
            && string.IsNullOrEmpty(parsed.Query)
            && string.IsNullOrEmpty(parsed.Fragment);

        return pathAndQueryAbsent
            ? ClusterSettingsRejection.None
            : ClusterSettingsRejection.ControlNodeAddressHasPath;
    }
}
