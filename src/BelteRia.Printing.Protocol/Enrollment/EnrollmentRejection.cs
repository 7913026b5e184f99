namespace BelteRia.Printing.Enrollment;

/// <summary>
/// Why an enrollment code was not redeemed; <see cref="None"/>, the default, means it was.
/// </summary>
public enum EnrollmentRejection
{
    None,
    /// <summary>What was sent cannot be a code at all.</summary>
    Malformed,
    /// <summary>A code of the right form that is not pending: never issued, used or expired.</summary>
    Unknown,
}
