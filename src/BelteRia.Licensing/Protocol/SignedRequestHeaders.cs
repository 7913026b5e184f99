using System.Diagnostics.CodeAnalysis;

namespace BelteRia.Licensing.Protocol;

/// <summary>
/// The HTTP headers that authenticate a renewal POST (<c>contracts/licensing/protocol.md</c>§5):
/// carried in headers so the signature covers the raw body bytes with no framing ambiguity — which
/// is also why the body is JSON rather than CBOR. The nonce and the signature are unpadded base64url,
/// the timestamp is the contract timestamp text, and the installation is the installation id.
/// </summary>
/// <param name="Installation">The <c>X-Qualavo-Installation</c> header value.</param>
/// <param name="Timestamp">The <c>X-Qualavo-Timestamp</c> header value.</param>
/// <param name="Nonce">The <c>X-Qualavo-Nonce</c> header value.</param>
/// <param name="Signature">The <c>X-Qualavo-Signature</c> header value.</param>
[ExcludeFromCodeCoverage(Justification = "data-only record declaration; covered transitively by every roundtrip test")]
public sealed record SignedRequestHeaders(
	string Installation,
	string Timestamp,
	string Nonce,
	string Signature);
