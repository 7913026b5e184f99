/*
 * Parses and validates an activation response from a CBOR map into an ActivationResult. TryRead
 * reads every top-level field, then checks schema version, kind, product, installation id and
 * nonce against the request context, in that order. It then reads the nested installation map
 * through TryReadInstallation and finally hands the lease map, signing key and raw payload text to
 * ManagerLease.TryRead. Any failure returns false with a readable error and a null result, and
 * instances are only built by TryRead once every check passes.
 */
using System.Formats.Cbor;
using BelteRia.Licensing.Cbor;

namespace BelteRia.Licensing.Protocol;

/// <summary>
/// The signed response to an activation request. Its product, installation
/// and nonce are checked against this request, and the embedded lease is
/// verified, before the result is trusted.
/// </summary>
public sealed class ActivationResult
{
    public const ulong SchemaVersion = 1;
    public const string Kind = "activation_result";

    /// <summary>Contract field name of the embedded lease.</summary>
    internal const string LeaseField = "lease";

    private ActivationResult(
        string installationId,
        DateTimeOffset serverTime,
        ActivatedInstallation installation,
        ManagerLease lease)
    {
        InstallationId = installationId;
        ServerTime = serverTime;
        Installation = installation;
        Lease = lease;
    }

    public string InstallationId { get; }
    public DateTimeOffset ServerTime { get; }
    public ActivatedInstallation Installation { get; }
    public ManagerLease Lease { get; }

    /// <summary>
    /// Returns true with a result and a null error only when every check passes. The first failing
    /// check sets the error and returns, so later checks never run. A null map, context or signing
    /// key throws rather than returning false, while payloadBase64Url is passed on to the lease
    /// reader unchecked.
    /// </summary>
    public static bool TryRead(
        CborValue.Map map,
        LeaseAcceptanceContext context,
        ManagerSigningKey signingKey,
        string payloadBase64Url,
        out ActivationResult? result,
        out string? error)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(signingKey);

        result = null;

        var reader = new CborFieldReader(map, Kind);
        ulong schemaVersion = reader.Integer("schema_version");
        string kind = reader.Text("kind");
        string product = reader.Text("product");
        string installationId = reader.Text("installation_id");
        string nonce = reader.Text("nonce");
        var serverTime = reader.Timestamp("server_time");
        var installation = reader.Map("installation");
        var leaseMap = reader.Map(LeaseField);

        // All fields are read before this one Failed check, so a malformed map reports the
        // reader's Error. None of the values read above is used when Failed is set.
        if (reader.Failed)
        {
            error = reader.Error;
            return false;
        }

        if (schemaVersion != SchemaVersion)
        {
            error = $"Activation result declares schema_version {schemaVersion}; this client understands {SchemaVersion}.";
            return false;
        }

        if (!string.Equals(kind, Kind, StringComparison.Ordinal))
        {
            error = $"Activation result declares kind \"{kind}\" instead of \"{Kind}\".";
            return false;
        }

        // The comparison is ordinal, so a product or id that differs only in case, such as
        // "BelteRia" against "belteria", is refused.
        if (!string.Equals(product, context.Environment.Product, StringComparison.Ordinal))
        {
            error = $"Activation result is for product \"{product}\", not \"{context.Environment.Product}\".";
            return false;
        }

        if (!string.Equals(installationId, context.InstallationId, StringComparison.Ordinal))
        {
            error = $"Activation result is for installation \"{installationId}\", not this one.";
            return false;
        }

        if (!string.Equals(nonce, context.ExpectedNonce, StringComparison.Ordinal))
        {
            error = "Activation result carries a nonce that does not match the request.";
            return false;
        }

        if (!TryReadInstallation(installation, out var activated, out error))
            return false;

        // The lease is only parsed and verified once the outer fields match this request. Its
        // failure text is wrapped so the caller sees that it came from the embedded lease.
        if (!ManagerLease.TryRead(leaseMap, context, signingKey, payloadBase64Url, out var lease, out string? leaseFailure))
        {
            error = $"The lease inside the activation result was refused: {leaseFailure}";
            return false;
        }

        // The null-forgiving operators rely on both helpers having returned true, and
        // TryReadInstallation always sets a non-null installation when it does.
        result = new ActivationResult(installationId, serverTime, activated!, lease!);
        error = null;
        return true;
    }

    private static bool TryReadInstallation(
        CborValue.Map map,
        out ActivatedInstallation? installation,
        out string? error)
    {
        installation = null;

        var reader = new CborFieldReader(map, $"{Kind}.installation");
        string status = reader.Text("status");
        ulong allocated = reader.Integer("allocated_concurrent_users");
        var activatedAt = reader.Timestamp("activated_at");
        string? clusterId = reader.OptionalText("cluster_id");

        if (reader.Failed)
        {
            error = reader.Error;
            return false;
        }

        // This is a fixed floor on allocated_concurrent_users: 4 is refused, while 5 or more is
        // accepted. The status and cluster_id are stored without further checks.
        if (allocated < 5)
        {
            error = $"The activation allocates {allocated} concurrent user(s), below the " +
                    $"contractual floor of {5}.";
            return false;
        }

        installation = new ActivatedInstallation(status, allocated, activatedAt, clusterId);
        error = null;
        return true;
    }
}
