namespace BelteRia.Domain.Authorization;

/// <summary>
/// The answer of <see cref="ResourceAuthorization.Decide"/>: the outcome and, when allowed, the
/// principal whose grant let the account in.
/// </summary>
public sealed record AuthorizationDecision(AuthorizationOutcome Outcome, string? GrantedBySid)
{
    public bool IsAllowed => Outcome == AuthorizationOutcome.Allowed;

    public static AuthorizationDecision Allow(string grantedBySid) =>
        new(AuthorizationOutcome.Allowed, grantedBySid);

    public static AuthorizationDecision Deny(AuthorizationOutcome outcome) => new(outcome, null);
}
