namespace BelteRia.Service.Sessions;

/// <summary>One file moved in a direction of a file transfer: its name, size and
/// modification time.</summary>
public sealed record TransferredFile
{
    public required string Name { get; init; }
    /// <summary>
    /// Size in bytes; a long, so files over 2 GiB fit.
    /// </summary>
    public required long Bytes { get; init; }
    public required DateTimeOffset ModifiedAtUtc { get; init; }
}
