namespace BelteRia.Contracts.Admin;

/// <summary>Asks for the licence state, without contacting the manager.</summary>
public sealed record GetLicenseStatusRequest : AdminRequest;

/// <summary>Attempts a licence renewal now.</summary>
public sealed record RenewLicenseNowRequest : AdminRequest;

/// <summary>Redeems an activation code.</summary>
public sealed record ActivateLicenseRequest : AdminRequest
{
    public required string ActivationCode { get; init; }
}

/// <summary>The licence state, with what the last exchange did.</summary>
public sealed record LicenseStatusResponse : AdminResponse
{
    /// <summary>The <c>LicenseState</c> name.</summary>
    public required string State { get; init; }

    public bool AdmitsNewSessions { get; init; }

    public string? ManagerReason { get; init; }

    public required DateTimeOffset EffectiveTimeUtc { get; init; }

    /// <summary>The <c>TimeContinuity</c> name.</summary>
    public required string Continuity { get; init; }

    public ulong? AllocatedConcurrentUsers { get; init; }

    /// <summary>The licensing environment's name.</summary>
    public required string Environment { get; init; }

    /// <summary>Null while no installation signing key can be read.</summary>
    public string? InstallationId { get; init; }

    /// <summary>Whether the manager was contacted for this answer.</summary>
    public bool AttemptedNetworkCall { get; init; }

    public string? Diagnostic { get; init; }
}
