namespace BelteRia.Domain.Transfers;

/// <summary>Where transferred files land.</summary>
public enum TransferLocation
{
    /// <summary>
    /// Zero is the default, so settings never saved place files under product data rather than the
    /// user profile.
    /// </summary>
    ProductData = 0,
    UserProfile = 1,
}
