namespace BelteRia.Domain.Identity;

/// <summary>The outcome of validating a Windows credential.</summary>
public enum CredentialOutcome
{
    /// <summary>
    /// Zero is success, so a default value reads as Valid; callers must set the outcome explicitly.
    /// </summary>
    Valid = 0,
    InvalidCredentials = 1,
    AccountDisabled = 2,
    AccountLockedOut = 3,
    AccountExpired = 4,
    PasswordExpired = 5,
    LogonRestricted = 6,
    LogonTypeNotGranted = 7,
    Failed = 8,
}
