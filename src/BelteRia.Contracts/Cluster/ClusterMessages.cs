using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BelteRia.Contracts.Cluster;

/// <summary>
/// The control node's answer to a node's greeting: the protocol version it speaks and its name.
/// </summary>
public sealed record ClusterHelloResponse(
    int ProtocolVersion,
    string ControlNodeName);

/// <summary>
/// One row of a node's session snapshot: who is connected, as which account, to what and from where.
/// </summary>
public sealed record ClusterSessionRow(
    string ConnectionId,
    string AccountSid,
    string AccountDisplayName,
    string ResourceName,
    string ClientAddress,
    DateTimeOffset StartedAtUtc);

/// <summary>
/// A node's request to the control node to seat a candidate account, sent with the node's
/// current sessions.
/// </summary>
public sealed record ClusterSeatRequest(
    string NodeName,
    IReadOnlyList<ClusterSessionRow> Sessions,
    string CandidateSid);

/// <summary>
/// The control node's decision on a seat request: <c>admitted</c>, <c>refused</c> (with an
/// optional reason) or <c>undecided</c>, together with the cluster-wide seat counts.
/// </summary>
public sealed record ClusterSeatResponse(
    string Outcome,
    string? Reason,
    int ClusterSeated,
    long Allocated)
{
    /// <summary>
    /// Outcome is a plain string rather than an enum, so System.Text.Json accepts any text for it,
    /// and only an exact, case-sensitive match against these constants identifies the outcome.
    /// Changing a value changes the JSON text sent, and a side still using the old text will not
    /// match it.
    /// </summary>
    public const string Admitted = "admitted";
    public const string Refused = "refused";
    /// <summary>
    /// Outcome has three values, so a reader cannot treat "not admitted" as "refused".
    /// </summary>
    public const string Undecided = "undecided";
}

/// <summary>
/// A second-factor prompt for an account, carrying the code to show.
/// </summary>
public sealed record ClusterSecondFactorRequest(
    string Sid,
    string DisplayName,
    string Code);

/// <summary>
/// The verdict returned for a second-factor prompt.
/// </summary>
public sealed record ClusterSecondFactorResponse(string Verdict);

/// <summary>
/// The second-factor mode in force and whether the account is enrolled.
/// </summary>
public sealed record ClusterSecondFactorStatus(
    string Mode,
    bool Enrolled);

/// <summary>
/// One second-factor enrolment: the account, its shared secret and when it was enrolled.
/// </summary>
public sealed record ClusterSecondFactorEnrolment(
    string Sid,
    string DisplayName,
    string Secret,
    DateTimeOffset EnrolledAtUtc);
