namespace BelteRia.Contracts.Admin;

/// <summary>Asks for the second-factor mode and the enrolments.</summary>
public sealed record GetSecondFactorRequest : AdminRequest;

/// <summary>Sets how a second factor is demanded.</summary>
public sealed record SetSecondFactorModeRequest : AdminRequest
{
    /// <summary><c>Disabled</c>, <c>Optional</c> or <c>Required</c>.</summary>
    public required string Mode { get; init; }
}

/// <summary>Removes one account's second-factor enrolment, by SID.</summary>
public sealed record ResetSecondFactorRequest : AdminRequest
{
    public required string Sid { get; init; }
}

/// <summary>The second-factor mode in force and everyone enrolled.</summary>
public sealed record SecondFactorResponse : AdminResponse
{
    /// <summary><c>Disabled</c>, <c>Optional</c> or <c>Required</c>.</summary>
    public required string Mode { get; init; }

    public required IReadOnlyList<SecondFactorEnrollmentEntry> Enrollments { get; init; }
}
