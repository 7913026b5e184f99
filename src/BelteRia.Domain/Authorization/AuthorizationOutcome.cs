namespace BelteRia.Domain.Authorization;

/// <summary>
/// Why an access decision came out as it did — a closed set, so a refusal
/// is a named, testable reason rather than a stray boolean. Both denial
/// outcomes carry the same user-facing story ("this application isn't
/// available to you"), but they are kept distinct because they are
/// different operational facts: a grantless account may legitimately
/// appear and then disappear as administrators publish and retire
/// applications, while a resource someone switched off is a deliberate
/// act that should not silently come back.
/// </summary>
public enum AuthorizationOutcome
{
    /// <summary>The account holds an enabled grant on an enabled resource.</summary>
    Allowed = 0,

    /// <summary>No grant of the account's covers the resource.</summary>
    DeniedNoGrant = 1,

    /// <summary>The resource is switched off; grants are untouched.</summary>
    DeniedResourceDisabled = 2
}
