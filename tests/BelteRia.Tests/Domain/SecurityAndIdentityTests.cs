/*
 * Checks the time-based one-time password verifier against the RFC 6238 secret, the provisioning
 * URI and its Base32 secret, the parsing of a typed logon name into domain and user, and the
 * branding colour and product-default rules. TryVerify takes the current step number rather than a
 * time, so the window cases are written in whole 30-second steps, and StepAt converts a time into
 * its step.
 */
using System.Text;
using BelteRia.Domain.Branding;
using BelteRia.Domain.Identity;
using BelteRia.Domain.Security;

namespace BelteRia.Tests.Domain;

public sealed class SecurityAndIdentityTests
{
    // RFC 6238 appendix B, SHA-1: at T = 59 s (step 1) the 8-digit code is 94287082.
    private static readonly byte[] RfcSecret = Encoding.ASCII.GetBytes("12345678901234567890");

    /// <summary>
    /// "287082" is the last six digits of the eight-digit code at step 1. With the default
    /// tolerance it matches at steps 0, 1 and 2, and the reported step is always the code's own
    /// step 1, not now.
    /// </summary>
    [Theory]
    [InlineData(1, 1L)] // the code's own step
    [InlineData(2, 1L)] // one step late, inside the tolerance
    [InlineData(0, 1L)] // one step early
    public void Totp_accepts_a_code_within_the_window_and_reports_its_step(long now, long expectedStep)
    {
        Assert.True(TimeBasedOneTimePassword.TryVerify(RfcSecret, "287082", now, out var accepted));
        Assert.Equal(expectedStep, accepted);
    }

    /// <summary>
    /// Now 3 is two steps past the code's step. "2870８2" holds a full-width digit, which
    /// char.IsDigit would accept but which the verifier must refuse.
    /// </summary>
    [Theory]
    [InlineData("287082", 3L)]   // two steps late: outside the window
    [InlineData("287083", 1L)]   // wrong code
    [InlineData("28708", 1L)]    // too short
    [InlineData("2870８2", 1L)]  // not ASCII digits
    [InlineData(null, 1L)]
    public void Totp_refuses_codes_outside_the_window_or_malformed(string? code, long now) =>
        Assert.False(TimeBasedOneTimePassword.TryVerify(RfcSecret, code, now, out _));

    [Theory]
    [InlineData(1111111109L, "081804")]
    [InlineData(2000000000L, "279037")]
    public void Totp_matches_the_rfc_vectors_at_zero_tolerance(long unixSeconds, string code)
    {
        var step = TimeBasedOneTimePassword.StepAt(DateTimeOffset.FromUnixTimeSeconds(unixSeconds));
        // With tolerance 0 only the exact step is tried, so the code must be the one for that
        // step.
        Assert.True(TimeBasedOneTimePassword.TryVerify(RfcSecret, code, step, out var accepted, tolerance: 0));
        Assert.Equal(step, accepted);
    }

    [Fact]
    public void Provisioning_uri_carries_the_base32_secret_and_escaped_names()
    {
        // The space in the issuer and the backslash in the account are percent-escaped as %20 and
        // %5C, and the issuer appears both before the colon and as the issuer parameter.
        var uri = OtpAuthUri.For("Acme Ltd", @"CORP\ana", RfcSecret);

        Assert.Equal("GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ", Base32.Encode(RfcSecret));
        Assert.Equal(
            "otpauth://totp/Acme%20Ltd:CORP%5Cana?secret=GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ&issuer=Acme%20Ltd&algorithm=SHA1&digits=6&period=30",
            uri);
    }

    /// <summary>
    /// A domain typed before the backslash wins over the domain field, including "."; a bare name
    /// takes the domain field, then the authority when that field is null or blank; with neither it
    /// falls back to "."; surrounding spaces are trimmed.
    /// </summary>
    [Theory]
    [InlineData(@".\alice", null, "CORP", ".", "alice")]
    [InlineData(@"SALES\bob", "OTHER", "CORP", "SALES", "bob")]
    [InlineData("bob", "OTHER", "CORP", "OTHER", "bob")]
    [InlineData(" bob ", null, "CORP", "CORP", "bob")]
    [InlineData("bob", " ", null, ".", "bob")]
    public void Logon_identity_resolves_each_form(string typed, string? domain, string? authority, string expectedDomain, string expectedUser)
    {
        var logon = LogonIdentity.From(typed, domain, authority);

        Assert.NotNull(logon);
        Assert.Equal(expectedDomain, logon.Domain);
        Assert.Equal(expectedUser, logon.UserName);
        Assert.Equal($@"{expectedDomain}\{expectedUser}", logon.Display);
    }

    /// <summary>
    /// Refused: empty or blank input, an empty side of the backslash, two backslashes, a control
    /// character and a wildcard.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData(@"\bob")]
    [InlineData(@"CORP\")]
    [InlineData(@"A\B\c")]
    [InlineData("bob\nadmin")]
    [InlineData("bo*b")]
    public void Logon_identity_refuses_unusable_names(string typed) =>
        Assert.Null(LogonIdentity.From(typed, null, "CORP"));

    /// <summary>
    /// Valid input comes back trimmed and upper-cased.
    /// </summary>
    [Theory]
    [InlineData("#1a2B3c", "#1A2B3C")]
    [InlineData(" #FFFFFF ", "#FFFFFF")]
    public void Branding_colour_parses_six_hex_digits(string text, string expected)
    {
        Assert.True(BrandingColor.TryParse(text, out var color));
        Assert.Equal(expected, color.Value);
    }

    /// <summary>
    /// Only "#" followed by exactly six hex digits passes, so the three-digit short form and seven
    /// digits both fail.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("red")]
    [InlineData("#fff")]
    [InlineData("#12345G")]
    [InlineData("#1234567")]
    [InlineData("rgb(1,2,3)")]
    public void Branding_colour_refuses_anything_else(string? text) =>
        Assert.False(BrandingColor.TryParse(text, out _));

    [Fact]
    public void Branding_is_product_default_only_without_changes()
    {
        // A new empty language list still counts as the default, so the check does not hinge on
        // which list instance is held; any listed language or ShowDomainField set makes the
        // branding custom.
        Assert.True(PortalBranding.Product.IsProductDefault);
        Assert.True((PortalBranding.Product with { Texts = new PortalTexts { AvailableLanguages = new List<string>() } }).IsProductDefault);
        Assert.False((PortalBranding.Product with { Texts = new PortalTexts { AvailableLanguages = ["en"] } }).IsProductDefault);
        Assert.False((PortalBranding.Product with { Texts = new PortalTexts { ShowDomainField = true } }).IsProductDefault);
    }
}
