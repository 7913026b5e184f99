using System;
using BelteRia.Licensing.Cbor;

namespace BelteRia.Licensing.Protocol;

/// <summary>
/// The decoded contents of the <c>error_token</c> envelope a manager-issued
/// problem response may attach.
/// </summary>
/// <param name="Reason">
/// The manager's <c>LicenseErrorReason</c> wire string. It is kept as text
/// rather than mapped onto a client enum, so a reason this client does not
/// know is still understood as a valid envelope.
/// </param>
/// <param name="ServerTime">The manager's clock at generation.</param>
/// <param name="AccountId">
/// The account the incident concerns, or <see langword="null"/> when the
/// payload carries none.
/// </param>
/// <param name="SubscriptionId">
/// The subscription the device was on, or <see langword="null"/> when the
/// payload carries none.
/// </param>
/// <param name="InstallationId">
/// The installation the incident applies to, or <see langword="null"/> when
/// the payload carries none.
/// </param>
/// <param name="RevocationEpoch">
/// The revocation epoch the manager returned, or <see langword="null"/> when
/// the payload carries none.
/// </param>
public sealed record ManagerErrorPayload(
    string Reason,
    DateTimeOffset ServerTime,
    string? AccountId,
    string? SubscriptionId,
    string? InstallationId,
    ulong? RevocationEpoch)
{
    /// <summary>
    /// The schema version this client decodes. Any other version is rejected
    /// rather than guessed at.
    /// </summary>
    public const int SchemaVersion = 1;

    /// <summary>
    /// The closed <c>kind</c> discriminator.
    /// </summary>
    public const string Kind = "error";

    /// <summary>
    /// Decodes and validates one manager error payload out of the decoded
    /// verified bytes of a <c>error_token</c> envelope.
    /// </summary>
    /// <remarks>
    /// Enforces the pinned <c>schema_version</c> and <c>kind</c>, the exact
    /// <c>product</c> binding, a non-empty <c>reason</c>, and the exact echo
    /// of the request's <c>nonce</c>. Time is deliberately not checked here,
    /// so the content nonce is the defense against replaying a copied problem
    /// body as this request's incident.
    /// </remarks>
    public static bool TryRead(
        CborValue.Map map,
        string expectedProduct,
        string expectedNonce,
        out ManagerErrorPayload? payload,
        out string? error)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentException.ThrowIfNullOrEmpty(expectedProduct);
        // Empty expected values throw instead of returning false, so an empty echoed nonce or
        // product can never count as a match.
        ArgumentException.ThrowIfNullOrEmpty(expectedNonce);

        // Payload stays null on every false return.
        payload = null;
        // Every field is read before the single Failed check. A missing or mistyped field is then
        // reported through fields.Error, and no partly read value is used.
        var fields = new CborFieldReader(map, Kind);
        ulong schemaVersion = fields.Integer("schema_version");
        string kind = fields.Text("kind");
        string product = fields.Text("product");
        string reason = fields.Text("reason");
        var serverTime = fields.Timestamp("server_time");
        string nonce = fields.Text("nonce");
        string? accountId = fields.OptionalText("account_id");
        string? subscriptionId = fields.OptionalText("subscription_id");
        string? installationId = fields.OptionalText("installation_id");
        ulong? revocationEpoch = fields.OptionalInteger("revocation_epoch");
        if (fields.Failed)
        {
            error = fields.Error;
            return false;
        }

        // Only version 1 passes. Zero and any later version are both refused.
        if (schemaVersion != (ulong)SchemaVersion)
        {
            error = $"Error payload declares schema_version {schemaVersion}; this client understands {SchemaVersion}.";
            return false;
        }

        if (!string.Equals(kind, Kind, StringComparison.Ordinal))
        {
            error = $"Error payload declares kind \"{kind}\" instead of \"{Kind}\".";
            return false;
        }

        // The comparison is ordinal, so a product differing only in case is refused.
        if (!string.Equals(product, expectedProduct, StringComparison.Ordinal))
        {
            error = $"Error payload is for product \"{product}\", not \"{expectedProduct}\".";
            return false;
        }

        // Reason is kept as unmapped text, so only emptiness is refused here. An unknown reason
        // string still yields a valid payload.
        if (reason.Length == 0)
        {
            error = "Error payload has an empty reason.";
            return false;
        }

        // The nonce must echo this request's nonce exactly. Time is never checked, so this is what
        // stops a copied problem body from an earlier request being accepted as this request's
        // incident.
        if (!string.Equals(nonce, expectedNonce, StringComparison.Ordinal))
        {
            error = "Error payload nonce does not match the nonce of the request that asked for it.";
            return false;
        }

        payload = new ManagerErrorPayload(
            reason, serverTime, accountId, subscriptionId, installationId, revocationEpoch);
        error = null;
        return true;
    }
}
