namespace BelteRia.Domain.Identity;

/// <summary>
/// The answer of <see cref="IWindowsCredentialValidator"/>. <see cref="NativeError"/> is the
/// Win32 code behind a failure and is for the log only.
/// </summary>
public sealed record CredentialValidationResult
{
    public required CredentialOutcome Outcome { get; init; }

    /// <summary>The account the credential belongs to; set only when it is valid.</summary>
    public WindowsAccount? Account { get; init; }

    /// <summary>A loggable explanation; never the password.</summary>
    public string? Detail { get; init; }

    public int NativeError { get; init; }

    public bool IsValid => Outcome == CredentialOutcome.Valid && Account is not null;
}
