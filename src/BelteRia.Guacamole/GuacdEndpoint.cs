namespace BelteRia.Guacamole;

/// <summary>
/// Represents an immutable endpoint where guacd is expected to listen.
/// </summary>
public sealed record GuacdEndpoint
{
    /// <summary>Gets the host name or IP address.</summary>
    public required string Host { get; init; }

    /// <summary>Gets the endpoint port.</summary>
    public required int Port { get; init; }

    /// <summary>
    /// Gets the maximum time to wait when opening a TCP connection.
    /// </summary>
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Gets the maximum time to wait for the guacd TCP handshake reply.
    /// </summary>
    public TimeSpan HandshakeTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Returns the endpoint in host:port form.
    /// </summary>
    public override string ToString() => $"{Host}:{Port}";
}
