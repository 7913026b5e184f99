namespace BelteRia.Domain.Identity;

/// <summary>
/// A signed-in Windows account: its SID, its name, and the SIDs it holds (its own and its
/// groups'), which is what grants are matched against.
/// </summary>
public sealed record WindowsAccount
{
    private readonly IReadOnlySet<string> securityIdentifiers =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public required string Sid { get; init; }

    /// <summary>The domain or machine name; empty when only the account name is known.</summary>
    public string DomainName { get; init; } = string.Empty;

    public string SamAccountName { get; init; } = string.Empty;

    /// <summary><c>DOMAIN\name</c>, or the account name alone when there is no domain name.</summary>
    public string DisplayName =>
        string.IsNullOrEmpty(DomainName) ? SamAccountName : $"{DomainName}\\{SamAccountName}";

    /// <summary>
    /// The account's own SID and its groups' SIDs, compared without regard to case.
    /// </summary>
    public IReadOnlySet<string> SecurityIdentifiers
    {
        get => securityIdentifiers;
        init => securityIdentifiers = new HashSet<string>(value, StringComparer.OrdinalIgnoreCase);
    }
}
