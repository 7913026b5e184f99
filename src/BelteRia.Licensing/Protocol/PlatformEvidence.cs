namespace BelteRia.Licensing.Protocol;

/// <summary>Platform binding evidence sent with activation.</summary>
public sealed record PlatformEvidence(
    string? Hypervisor,
    string? TpmEkHash,
    string? CloudProvider,
    string? CloudInstanceId,
    string? CloudAttestation,
    string? SmbiosUuid,
    string? MachineGuid,
    string? FirstMac,
    string? VolumeSerial)
{
    /// <summary>No platform evidence is available.</summary>
    public static PlatformEvidence Unavailable { get; } =
        new(null, null, null, null, null, null, null, null, null);
}
