namespace BelteRia.Contracts.Admin;

/// <summary>Issues a one-time enrolment code for a print agent.</summary>
public sealed record IssuePrintAgentCodeRequest : AdminRequest;

/// <summary>Lists the enrolled print agents.</summary>
public sealed record ListPrintAgentsRequest : AdminRequest;

/// <summary>Revokes a print agent and cuts its connection.</summary>
public sealed record RevokePrintAgentRequest : AdminRequest
{
    public required string AgentId { get; init; }
}

/// <summary>An enrolment code and how many minutes it stays valid.</summary>
public sealed record PrintAgentCodeResponse : AdminResponse
{
    public required string Code { get; init; }

    public required int MinutesValid { get; init; }
}

/// <summary>The enrolled print agents.</summary>
public sealed record PrintAgentListResponse : AdminResponse
{
    public required IReadOnlyList<PrintAgentResponse> Agents { get; init; }
}

/// <summary>One enrolled print agent and its connection state.</summary>
public sealed record PrintAgentResponse
{
    public required string Id { get; init; }

    public required string MachineName { get; init; }

    public required DateTimeOffset EnrolledAtUtc { get; init; }

    public required string EnrolledBySid { get; init; }

    public DateTimeOffset? LastSeenAtUtc { get; init; }

    public bool Revoked { get; init; }

    public bool IsConnected { get; init; }

    /// <summary>Printers published over the live connection; 0 when not connected.</summary>
    public int PrinterCount { get; init; }
}
