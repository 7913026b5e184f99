namespace BelteRia.Guacamole;

/// <summary>
/// Represents a guacd reachability and handshake result.
/// </summary>
public sealed record GuacdHealth
{
    /// <summary>Gets the outcome of the probe.</summary>
    public required GuacdHealthState State { get; init; }

    /// <summary>Gets the probed endpoint in host:port form.</summary>
    public required string Endpoint { get; init; }

    /// <summary>Gets the wall-clock time spent probing.</summary>
    public required TimeSpan Elapsed { get; init; }

    /// <summary>Gets the UTC timestamp when the probe completed.</summary>
    public required DateTimeOffset CheckedAtUtc { get; init; }

    /// <summary>
    /// When present, contains the protocol version guacd returned in its
    /// <c>args</c> instruction. This value intentionally does not influence
    /// <see cref="IsHealthy"/> because protocol-version compatibility is a
    /// SupportMatrix concern, not a TCP reachability concern.
    /// </summary>
    public string? ProtocolVersion { get; init; }

    /// <summary>
    /// When present, contains the number of parameter names guacd returned in
    /// its <c>args</c> instruction. This value is diagnostic and does not
    /// influence <see cref="IsHealthy"/>.
    /// </summary>
    public int? ParameterCount { get; init; }

    /// <summary>
    /// Gets a diagnostic detail for failures or unexpected replies.
    /// </summary>
    public string? Detail { get; init; }

    /// <summary>Gets whether the probe completed successfully.</summary>
    public bool IsHealthy => State == GuacdHealthState.Healthy;
}
