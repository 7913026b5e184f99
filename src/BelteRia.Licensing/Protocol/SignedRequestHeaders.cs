using System.Diagnostics.CodeAnalysis;

namespace BelteRia.Licensing.Protocol;

/// <summary>
/// The HTTP headers that authenticate a renewal POST (<c>contracts/licensing/protocol.md</c>§5):
/// carried in headers so the signature covers the raw body bytes with no framing ambiguity — which
/// is also why the body is JSON rather than CBOR. Each value is standard Base64 of the raw ASCII
/// string (the nonce is exactly 44 characters), except the installation, which is the 8-byte value
/// as "0x" plus 16 lower-case hex digits.
/// </summary>
/// <param name="Installation">The <c>X-Licensing-Installation</c> header value.</param>
/// <param name="Timestamp">The <c>X-Licensing-Timestamp</c> header value.</param>
/// <param name="Nonce">The <c>X-Licensing-Nonce</c> header value.</param>
/// <param name="Signature">The <c>X-Licensing-Signature</c> header value.</param>
[ExcludeFromCodeCoverage(Justification = "data-only record declaration; covered transitively by every roundtrip test")]
public sealed record SignedRequestHeaders(
	string Installation,
	string Timestamp,
	string Nonce,
	string Signature);
