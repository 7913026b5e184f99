namespace BelteRia.Guacamole;

/// <summary>
/// Classification of the most recent guacd health-check result, for the diagnostics report.
/// Ordered by severity.
/// </summary>
public enum GuacdHealthState
{
    /// <summary>
    /// Declaration order is the severity order, so adding or reordering members changes how states
    /// compare.
    /// </summary>
    Healthy,
    Unreachable,
    TimedOut,
    ProtocolError,
    ProtocolUnsupported,
}
