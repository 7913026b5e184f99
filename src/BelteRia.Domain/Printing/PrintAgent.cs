namespace BelteRia.Domain.Printing;

/// <summary>An enrolled Print Agent: the machine it runs on, who enrolled it and when it was last seen.</summary>
public sealed record PrintAgent(
    string Id,
    string MachineName,
    DateTimeOffset EnrolledAtUtc,
    string EnrolledBySid,
    DateTimeOffset? LastSeenAtUtc,
    bool Revoked);
