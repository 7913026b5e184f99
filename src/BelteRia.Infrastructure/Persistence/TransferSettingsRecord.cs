namespace BelteRia.Infrastructure.Persistence;

/// <summary>
/// The admin's transfer-area policy: whether transfers are
/// enabled, the storage location and the upload/download toggles.
/// Id is always 1.
/// </summary>
public sealed class TransferSettingsRecord
{
    public const int SingletonId = 1;

    public int Id { get; set; } = SingletonId;

    /// <summary>
    /// Defaults to false, so transfers stay off until an admin enables them, even though upload and
    /// download default to allowed.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Defaults to the "ProductData" location token.
    /// </summary>
    public string Location { get; set; } = "ProductData";

    public bool AllowUpload { get; set; } = true;

    public bool AllowDownload { get; set; } = true;

    public DateTimeOffset UpdatedAtUtc { get; set; }
}
