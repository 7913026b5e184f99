namespace BelteRia.Infrastructure.Persistence;

/// <summary>
/// Singleton persistence for the agent's licensing state: the
/// currently-installed signed manifest bytes plus the highest accepted
/// manifest epoch, the currently-installed signed lease bytes plus the
/// signing key id it claims, and the persisted trusted-time watermarks.
///
/// <para>The next renewal attempt time is not persisted here; after a service
/// restart renewal resumes immediately.</para>
/// </summary>
public sealed class LicensingStateRecord
{
    public const int SingletonId = 1;

    /// <summary>
    /// Always the singleton id; licensing state has exactly one row.
    /// </summary>
    public int Id { get; set; } = SingletonId;

    /// <summary>Base64url of the currently-installed signed manifest envelope
    /// bytes. Null when no manifest is installed.</summary>
    public string? ManifestPayloadBase64Url { get; set; }

    /// <summary>The highest manifest epoch this installation has ever
    /// successfully installed. 0 means no manifest has ever been
    /// installed.</summary>
    public long ManifestHighestAcceptedEpoch { get; set; }

    /// <summary>Base64url of the currently-installed signed lease envelope
    /// bytes. Null when no lease is installed.</summary>
    public string? LeasePayloadBase64Url { get; set; }

    /// <summary>The signing key id the currently-installed lease claims.
    /// Null whenever <see cref="LeasePayloadBase64Url"/> is null.</summary>
    public string? LeaseSigningKeyId { get; set; }

    /// <summary>The highest authenticated server time the imported lease has
    /// ever reported.</summary>
    public DateTimeOffset HighestAuthenticatedServerTimeUtc { get; set; }

    /// <summary>The highest client-visible licensing time the agent has ever
    /// reported.</summary>
    public DateTimeOffset HighestEffectiveTimeUtc { get; set; }

    /// <summary>The agent's consecutive transient renewal failure
    /// count.</summary>
    public int RenewalConsecutiveTransientFailures { get; set; }

    /// <summary>Restart-safe renewal cooldown floor.</summary>
    public DateTimeOffset? RenewalNotBeforeUtc { get; set; }

    /// <summary>Sticky terminal local deactivation flag; survives
    /// restart.</summary>
    public bool IsDeactivated { get; set; }

    /// <summary>Persisted counter-rollback watermark.</summary>
    public long ReportedCounter { get; set; }

    /// <summary>Null when no sticky terminal state has been recorded.</summary>
    public string? StickyRefusalKind { get; set; }

    /// <summary>Raw license-server reason string for the sticky terminal
    /// state. Null whenever <see cref="StickyRefusalKind"/> is null.</summary>
    public string? StickyRefusalRawReason { get; set; }

    /// <summary>
    /// Not required, so an unset value stays at the default DateTimeOffset.
    /// </summary>
    public DateTimeOffset UpdatedAtUtc { get; set; }
}
