namespace BelteRia.Contracts.Admin;

/// <summary>Asks for the file-transfer settings.</summary>
public sealed record GetTransferSettingsRequest : AdminRequest;

/// <summary>Saves the file-transfer settings.</summary>
public sealed record SetTransferSettingsRequest : AdminRequest
{
    public bool Enabled { get; init; }

    /// <summary><c>ProductData</c> or <c>UserProfile</c>.</summary>
    public required string Location { get; init; }

    public bool AllowUpload { get; init; }

    public bool AllowDownload { get; init; }
}

/// <summary>The file-transfer settings with the configured limits.</summary>
public sealed record TransferSettingsResponse : AdminResponse
{
    public bool Enabled { get; init; }

    /// <summary><c>ProductData</c> or <c>UserProfile</c>.</summary>
    public required string Location { get; init; }

    public bool AllowUpload { get; init; }

    public bool AllowDownload { get; init; }

    /// <summary>The folder created in a user's profile when files go there.</summary>
    public required string UserFolderName { get; init; }

    public long MaxFileBytes { get; init; }

    public long MaxSessionBytes { get; init; }

    public int MaxFilesPerSession { get; init; }
}
