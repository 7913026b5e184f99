namespace BelteRia.Windows.Security;

/// <summary>
/// What a Windows security principal is, in the console's terms.
/// </summary>
public enum PrincipalKind {
    /// <summary>A user account.</summary>
    User,

    /// <summary>A domain group or a local group (alias), built-in ones included.</summary>
    Group,

    /// <summary>A group the system itself fills, such as Everyone or Authenticated Users.</summary>
    WellKnownGroup,

    /// <summary>A computer account.</summary>
    Computer,

    /// <summary>A domain, a deleted account, a label or anything else.</summary>
    Other,
}

/// <summary>
/// A security principal as Windows names it.
/// </summary>
/// <param name="Sid">The SID in its string form.</param>
/// <param name="DisplayName"><c>DOMAIN\name</c>, or the bare name when Windows gives no domain.</param>
/// <param name="Kind">What kind of principal it is.</param>
/// <param name="IsUsableForAuthorization">
/// Whether resources may be granted to it: users and groups only.
/// </param>
public sealed record ResolvedPrincipal(
    string Sid,
    string DisplayName,
    PrincipalKind Kind,
    bool IsUsableForAuthorization);
