using System.Diagnostics.CodeAnalysis;

namespace BelteRia.Licensing.Protocol;

/// <summary>
/// Operational telemetry attached to every renewal request. Renewal traffic is also the heartbeat
/// (INVARIANT 18): the numbers below feed the operator's monitoring and the management-site
/// counters. None of this influences which channel the server serves.
/// </summary>
/// <param name="ReportedConcurrentUsers">The product's own accounting of concurrent users — for BelteRia,
/// the server host's <c>terminaldevices.devicescount</c>.</param>
/// <param name="ReportedActiveSessions">The product's own accounting of active sessions.</param>
/// <param name="IntegrityMeasurementHex">
/// The running host service's image measurement (the OS-dependent mechanism of
/// <c>std/dotnet-integrity.md</c>§Measurement): exactly 64 lower-case hex characters, which
/// activation and renewal requests both require (they throw <see cref="System.ArgumentException"/>
/// otherwise, empty included). The server always derives <c>Evidence.MeasurementMatch</c> from
/// whether it equals the license's
/// <c>integrity_measurement</c>. See <c>contracts/licensing/integrity-measurement.md</c>.
/// </param>
/// <param name="Evidence">What the device could observe about itself — see <see cref="PlatformEvidence"/>.</param>
/// <param name="Hostname">The device's host name (human-readable label for the management site). Empty if unknown.</param>
[ExcludeFromCodeCoverage(Justification = "data-only record declaration; covered transitively by every roundtrip test")]
public sealed record RenewalTelemetry(
	ulong ReportedConcurrentUsers,
	ulong ReportedActiveSessions,
	string IntegrityMeasurementHex,
	PlatformEvidence Evidence,
	string Hostname);
