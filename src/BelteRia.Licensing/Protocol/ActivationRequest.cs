/*
 * Validates the inputs for a product activation and serializes them as a UTF-8 JSON object,
 * returned as a byte array. Build rejects bad arguments and an installation id that does not
 * derive from the public key before any JSON is written. The fields are then written in a fixed
 * order into a memory stream. WriteNullableString writes every platform-evidence key, using JSON
 * null for any missing value.
 */
using System.Text.Json;

namespace BelteRia.Licensing.Protocol;

/// <summary>
/// Builds the JSON body of an activation request.
/// </summary>
public static class ActivationRequest
{
    /// <param name="publicKey">The raw 32-byte Ed25519 public key.</param>
    /// <param name="integrityMeasurementHex">64 lowercase hex characters.</param>
    /// <param name="hostname">The hostname reported by the product. It is passed through
    /// <see cref="HostName.Normalize"/> and omitted when that yields <see langword="null"/>.</param>
    /// <param name="productVersion">The product version written as its text.</param>
    /// <param name="clusterId">Written as JSON null when not supplied.</param>
    public static byte[] Build(
        string activationCode,
        ReadOnlyMemory<byte> publicKey,
        string installationId,
        PlatformEvidence evidence,
        string integrityMeasurementHex,
        string? hostname,
        SemanticVersion productVersion,
        string? clusterId = null)
    {
        // A whitespace-only activation code is rejected here, but a whitespace installation id
        // passes this check and is then caught by the derivation comparison below.
        ArgumentException.ThrowIfNullOrWhiteSpace(activationCode);
        ArgumentException.ThrowIfNullOrEmpty(installationId);
        ArgumentNullException.ThrowIfNull(evidence);
        ArgumentNullException.ThrowIfNull(productVersion);

        // The length is checked before derivation, so InstallationId.Derive only ever receives
        // exactly 32 bytes.
        if (publicKey.Length != 32)
        {
            throw new ArgumentException(
                $"An activation carries the raw {32}-byte Ed25519 " +
                $"public key, but {publicKey.Length} byte(s) were given.", nameof(publicKey));
        }
        if (!IntegrityMeasurement.IsValid(integrityMeasurementHex))
        {
            throw new ArgumentException(
                "integrity_measurement must be 64 lowercase hexadecimal characters.",
                nameof(integrityMeasurementHex));
        }
        // The comparison is ordinal, so an id that differs from the derived one only in letter
        // case is rejected.
        var expectedId = InstallationId.Derive(publicKey.Span);
        if (!string.Equals(expectedId, installationId, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                $"The installation id does not derive from the public key given: expected \"{expectedId}\". " +
                "Section 4.1 fixes the derivation, and the manager verifies it.", nameof(installationId));
        }

        using var stream = new MemoryStream();
        // The inner using block disposes the writer, which flushes its buffered output into the
        // stream before ToArray runs. Reading the stream inside the block could return truncated
        // JSON.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("activation_code", activationCode);
            writer.WriteString("public_key", StrictBase64Url.Encode(publicKey.Span));
            writer.WriteString("installation_id", installationId);
            // An absent hostname drops the key from the object, whereas a null clusterId keeps the
            // key with a null value.
            var normalizedHostname = HostName.Normalize(hostname);
            if (normalizedHostname is not null)
            {
                writer.WriteString("hostname", normalizedHostname);
            }
            if (clusterId is null)
            {
                writer.WriteNull("cluster_id");
            }
            else
            {
                writer.WriteString("cluster_id", clusterId);
            }
            // All nine evidence keys are written every time, each as either a string or null,
            // whichever fields of the evidence are set.
            writer.WriteStartObject("platform_evidence");
            WriteNullableString(writer, "hypervisor", evidence.Hypervisor);
            WriteNullableString(writer, "tpm_ek_hash", evidence.TpmEkHash);
            WriteNullableString(writer, "cloud_provider", evidence.CloudProvider);
            WriteNullableString(writer, "cloud_instance_id", evidence.CloudInstanceId);
            WriteNullableString(writer, "cloud_attestation", evidence.CloudAttestation);
            WriteNullableString(writer, "smbios_uuid", evidence.SmbiosUuid);
            WriteNullableString(writer, "machine_guid", evidence.MachineGuid);
            WriteNullableString(writer, "first_mac", evidence.FirstMac);
            WriteNullableString(writer, "volume_serial", evidence.VolumeSerial);
            writer.WriteEndObject();
            writer.WriteString("product_version", productVersion.Text);
            // This is a constant written into every request, independent of productVersion.
            writer.WriteString("license_engine_version", "1.1.0");
            writer.WriteString("integrity_measurement", integrityMeasurementHex);
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// The key is kept with a JSON null rather than dropped, so the set of keys stays the same
    /// whichever values are missing.
    /// </summary>
    private static void WriteNullableString(Utf8JsonWriter writer, string name, string? value)
    {
        if (value is null)
        {
            writer.WriteNull(name);
        }
        else
        {
            writer.WriteString(name, value);
        }
    }
}
