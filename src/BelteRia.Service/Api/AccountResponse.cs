using BelteRia.Domain.Identity;

namespace BelteRia.Service.Api;

/// <summary>
/// Every member is required, so each construction must set all four; leaving one out fails to
/// compile.
/// </summary>
public sealed record AccountResponse
{
    public          required string DisplayName                   { get; init; }
    public required string SecondFactorMode                       { get; init; }
    public          required bool   SecondFactorEnrolled          { get; init; }
    public required bool   SecondFactorEnrolmentRequired          { get; init; }
}

/// <summary>
/// The shared secret and the key-URI it is encoded in.
/// </summary>
public sealed record SecondFactorEnrolmentResponse
{
    /// <summary>
    /// Secret and Uri are set separately; nothing here derives one from the other.
    /// </summary>
    public required string           Secret { get; init; }
    public required string           Uri    { get; init; }
    public required int              QrSize { get; init; }
    /// <summary>
    /// Nothing here ties the number of rows in QrRows to QrSize.
    /// </summary>
    public required IReadOnlyList<string> QrRows { get;  init; }
}

/// <summary>
/// Returned when enrolment is outstanding: the password was right but no
/// ticket is established.
/// </summary>
public sealed record EnrolmentRequiredResponse
{
    /// <summary>Always true.</summary>
    public bool   SecondFactorEnrolmentRequired { get; } = true;
    public required string PortalToken           { get; init; }
    public required string DisplayName           { get; init; }
}
