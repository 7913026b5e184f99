namespace BelteRia.Service.Sessions;

/// <summary>
///   Why an upload was not accepted. A value rather than a bool so that a reason can be given, and so that
///   the two quota breaches are not folded into one condition.
/// </summary>
public enum TransferRefusal
{
    /// <summary>
    /// None means the upload was accepted; every other value names a refusal.
    /// </summary>
    None,
    UnusableName,
    FileTooLarge,
    /// <summary>
    /// Kept apart from FileTooLarge: this value concerns the session's running total, not one file.
    /// </summary>
    SessionQuotaExceeded,
    TooManyFiles,
    NoProgress,
}

/// <summary>
///   How one relayed session ended, so that the browser closing, the engine closing, cancellation and a
///   misbehaving peer are distinguishable.
/// </summary>
public enum RelayOutcome
{
    BrowserClosed,
    EngineClosed,
    Cancelled,
    ClientMisbehaved,
    EngineMalformed,
}
