namespace BelteRia.Domain.Security;

/// <summary>
/// What enrolling offers the user: the shared secret both the authenticator app and
/// the server derive codes from, and the provisioning URI the app's QR code encodes.
/// The secret leaves here exactly once — at enrollment, where giving it out is the
/// point — and never in any log or status.
/// </summary>
public sealed record SecondFactorSetup(string Secret, string ProvisioningUri);
