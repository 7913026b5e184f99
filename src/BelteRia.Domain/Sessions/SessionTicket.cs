namespace BelteRia.Domain.Sessions;

/// <summary>The handle of a single-use credential ticket, and when it stops being redeemable.</summary>
public sealed record SessionTicket(string Id, DateTimeOffset ExpiresAtUtc);
