namespace BelteRia.Domain.Transfers;

/// <summary>
/// The administrator's file-transfer policy. The defaults are what applies before anything is
/// saved: transfers off, files under product data, both directions allowed once switched on.
/// </summary>
public sealed record TransferSettings
{
    public bool Enabled { get; init; }

    public TransferLocation Location { get; init; } = TransferLocation.ProductData;

    public bool AllowUpload { get; init; } = true;

    public bool AllowDownload { get; init; } = true;
}
