using System.Text.Json;

namespace BelteRia.Licensing.Protocol;

/// <summary>
/// Builder for the outbound renewal request body this client posts: usage
/// telemetry, the locally persisted counter and server time, platform
/// evidence, the integrity measurement and the product version.
/// </summary>
/// <remarks>
/// The body carries <c>reported_counter</c>, the unsigned counter this
/// instance has most recently persisted for this subscription, and
/// <c>reported_last_server_time</c>, the time of the most recent lease
/// the instance has accepted (or restored). The caller is responsible for
/// reading both from the instance's own authoritative state at the moment it
/// builds the request, not from stale or approximate values.
/// </remarks>
public static class RenewalRequest
{
    /// <summary>
    /// Builds the renewal request body from the current observed telemetry,
    /// the locally persisted last counter value, the server time of the most
    /// recent lease known to this instance, and this product's own version.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="telemetry"/> or
    /// <paramref name="productVersion"/> is <c>null</c>.</exception>
    /// <exception cref="ArgumentException">The telemetry's integrity measurement is not valid.</exception>
    public static byte[] Build(RenewalTelemetry telemetry, ulong reportedCounter, DateTimeOffset reportedLastServerTime, SemanticVersion productVersion)
    {
        ArgumentNullException.ThrowIfNull(telemetry);
        ArgumentNullException.ThrowIfNull(productVersion);

        // Validation happens before anything is written, so an invalid measurement throws and no
        // partial body is produced.
        if (!IntegrityMeasurement.IsValid(telemetry.IntegrityMeasurementHex))
        {
            throw new ArgumentException("integrity_measurement must be 64 lowercase hexadecimal characters.", nameof(telemetry));
        }

        using var buffer = new MemoryStream();
        // The writer sits in an inner using block so it is disposed, and therefore flushed, before
        // the buffer is copied out.
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteNumber("reported_concurrent_users", telemetry.ReportedConcurrentUsers);
            writer.WriteNumber("reported_active_sessions", telemetry.ReportedActiveSessions);
            // Written as a JSON number from the unsigned counter, not as a string.
            writer.WriteNumber("reported_counter", reportedCounter);
            // The timestamp goes through the contract formatter so its textual form matches what
            // the server parses.
            writer.WriteString("reported_last_server_time", ContractTimestamp.ToContractString(reportedLastServerTime));

            // The host name is sent only when it normalises to a value.
            string? normalizedHostname = HostName.Normalize(telemetry.Hostname);
            // When normalisation yields null, the hostname key is omitted entirely, unlike the
            // evidence fields, which are written as explicit nulls.
            if (normalizedHostname is not null)
            {
                writer.WriteString("hostname", normalizedHostname);
            }

            // All nine evidence keys are always present. An unknown value appears as JSON null, so
            // the object's shape never varies.
            writer.WriteStartObject("platform_evidence");
            WriteNullableString(writer, "hypervisor", telemetry.Evidence.Hypervisor);
            WriteNullableString(writer, "tpm_ek_hash", telemetry.Evidence.TpmEkHash);
            WriteNullableString(writer, "cloud_provider", telemetry.Evidence.CloudProvider);
            WriteNullableString(writer, "cloud_instance_id", telemetry.Evidence.CloudInstanceId);
            WriteNullableString(writer, "cloud_attestation", telemetry.Evidence.CloudAttestation);
            WriteNullableString(writer, "smbios_uuid", telemetry.Evidence.SmbiosUuid);
            WriteNullableString(writer, "machine_guid", telemetry.Evidence.MachineGuid);
            WriteNullableString(writer, "first_mac", telemetry.Evidence.FirstMac);
            WriteNullableString(writer, "volume_serial", telemetry.Evidence.VolumeSerial);
            writer.WriteEndObject();

            writer.WriteString("integrity_measurement", telemetry.IntegrityMeasurementHex);
            writer.WriteString("product_version", productVersion.Text);
            writer.WriteEndObject();
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// Writes an explicit JSON null for a missing value, so the key is always emitted rather than
    /// dropped.
    /// </summary>
    private static void WriteNullableString(Utf8JsonWriter writer, string name, string? value)
    {
        if (value is null)
        {
            writer.WriteNull(name);
            return;
        }

        writer.WriteString(name, value);
    }
}
