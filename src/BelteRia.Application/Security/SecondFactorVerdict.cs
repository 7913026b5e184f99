namespace BelteRia.Application.Security;

/// <summary>
/// What the second-factor check made of a sign-in. The names travel between cluster nodes, so
/// they are never renamed. No member is zero, so an unset verdict never reads as Allowed.
/// </summary>
public enum SecondFactorVerdict
{
    /// <summary>The code was right, or no code is asked of this account.</summary>
    Allowed = 1,

    /// <summary>A code is asked for and none was given.</summary>
    Missing,

    /// <summary>The code was wrong, or it was already used.</summary>
    Incorrect,

    /// <summary>Too many wrong codes lately; no code is checked until the window has passed.</summary>
    LockedOut,

    /// <summary>A factor is required and the account has none: it signs in to enrol and nothing else.</summary>
    MustEnrol,

    /// <summary>The factor exists but could not be checked (unreadable secret, unreachable control node).</summary>
    CouldNotVerify,
}
