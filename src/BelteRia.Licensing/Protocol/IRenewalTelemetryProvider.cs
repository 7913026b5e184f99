namespace BelteRia.Licensing.Protocol;

/// <summary>Supplies the telemetry sent with activation and renewal requests.</summary>
public interface IRenewalTelemetryProvider
{
    /// <summary>Captures the current telemetry.</summary>
    Task<RenewalTelemetry> CaptureAsync(CancellationToken cancellationToken);
}
