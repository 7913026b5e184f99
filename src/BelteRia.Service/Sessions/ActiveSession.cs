namespace BelteRia.Service.Sessions;

/// <summary>
/// A connection's attachment to a resource. Minted when the engine accepts
/// the connection and dropped when that attachment ends.
///
/// <para>
/// This is deliberately thin: identity (account + resource), the
/// transport metadata, and the interactive-session tag. It is <b>not</b> where
/// transport identity lives — the returned
/// <see cref="ConnectionId"/> is only an index into the registry; the
/// authoritative handle for reaching the session is the engine's stream.
/// </para>
///
/// <para>
/// Operator-side presence (viewing, handing off) is a separate, mode-agnostic
/// concept and never lives here.
/// </para>
/// </summary>
public sealed record ActiveSession
{
    /// <summary>
    /// The registry id: the engine's own id for the connection.
    /// </summary>
    public required string ConnectionId { get; init; }

    /// <summary>The account side of the access link.</summary>
    public required string AccountSid { get; init; }

    /// <summary>Display name captured at authorize.</summary>
    public required string AccountDisplayName { get; init; }

    /// <summary>The resource side of the access link.</summary>
    public required Guid ResourceId { get; init; }

    /// <summary>Display name captured at authorize.</summary>
    public required string ResourceName { get; init; }

    /// <summary>The SID that granted the access, when known.</summary>
    public string? GrantedBySid { get; init; }

    /// <summary>Transport metadata: remote address (a proxy's, when forwarded).</summary>
    public required string ClientAddress { get; init; }

    /// <summary>Transport metadata: when the attachment began.</summary>
    public required DateTimeOffset StartedAtUtc { get; init; }

    /// <summary>
    /// The tag the engine sends as the RDP client name, by which the Windows
    /// session the connection produces is found.
    /// </summary>
    public string? InteractiveSessionTag { get; init; }

    /// <summary>
    /// The resolved Windows session id the attachment's shell runs in, once
    /// known.
    /// </summary>
    public int? WindowsSessionId { get; init; }
}
