using System.ComponentModel.DataAnnotations;
using BelteRia.Domain.Resources;

namespace BelteRia.Service.Api;

/// <summary>
/// The portal token is the only thing browsers may hold; it is kept only in
/// a JavaScript variable and never in storage or a cookie.  Owner tickets
/// never appear here.  The transfer token is present only for accounts
/// whose password has an encrypted profile behind it.
/// </summary>
public sealed record LoginResponse
{
    public required string                        Ticket        { get; init; }
    public required DateTimeOffset                ExpiresAtUtc  { get; init; }
    public required string                        DisplayName   { get; init; }
    public required IReadOnlyList<CatalogueEntry> Resources     { get; init; }
    public required string                        PortalToken   { get; init; }
    /// <summary>
    /// This is the only member that is not required, so it stays null when left unset.
    /// </summary>
    public          string?                       TransferToken { get; init; }
}

/// <summary>
/// Same fields as LoginResponse but without DisplayName and PortalToken; TransferToken may again be
/// null.
/// </summary>
public sealed record TicketResponse
{
    public required string                        Ticket        { get; init; }
    public required DateTimeOffset                ExpiresAtUtc  { get; init; }
    public required IReadOnlyList<CatalogueEntry> Resources     { get; init; }
    public          string?                       TransferToken { get; init; }
}

/// <summary>
/// What the session is allowed to see — never a ticket, machine name or any
/// other part of the infrastructure behind the application.
/// </summary>
public sealed record CatalogueEntry
{
    public required Guid   Id   { get; init; }
    public required string Name { get; init; }

    /// <summary>
    /// When built through Of, this is only ever "desktop" or "application".
    /// </summary>
    public required string Kind { get; init; }

    /// <summary>
    /// Throws ArgumentNullException on a null resource. Desktop maps to "desktop"; every other
    /// ResourceKind value becomes "application".
    /// </summary>
    public static CatalogueEntry Of(PublishedResource resource)
    {
        ArgumentNullException.ThrowIfNull(resource);

        return new CatalogueEntry
        {
            Id   = resource.Id,
            Name = resource.Name,
            Kind = resource.Kind == ResourceKind.Desktop ? "desktop" : "application"
        };
    }
}
