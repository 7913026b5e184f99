namespace BelteRia.Domain.Printing;

/// <summary>A user's confirmation that an Agent prints for them.</summary>
public sealed record PrintAgentBinding(string AgentId, string PrincipalSid, DateTimeOffset ConfirmedAtUtc);
