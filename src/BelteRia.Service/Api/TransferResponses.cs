/*
 * Immutable records carry a transfer area's permissions, size limits, usage and file listing, with
 * each file given as a nested TransferFileResponse entry.
 */
namespace BelteRia.Service.Api;

public sealed record TransferFileResponse
{
    public required string Name { get; init; }
    public required long Bytes { get; init; }
    public required DateTimeOffset ModifiedAtUtc { get; init; }
}

/// <summary>
/// Every property is marked required, so an object initializer that leaves any of them out does not
/// compile.
/// </summary>
public sealed record TransferAreaResponse
{
    public required string Path { get; init; }
    public required bool CanUpload { get; init; }
    public required bool CanDownload { get; init; }
    public required long MaxFileBytes { get; init; }
    public required long MaxSessionBytes { get; init; }
    public required long UsedBytes { get; init; }
    public required IReadOnlyList<TransferFileResponse> Files { get; init; }
}
