namespace BelteRia.Domain.Identity;

/// <summary>
/// Validates a Windows credential against the security accounts manager.
///
/// <para>
/// The password is a borrowed span: implementations must not copy it into a managed string
/// that outlives the call, and must not log it.
/// </para>
///
/// <para>
/// There is deliberately no method that verifies a password and then performs any kind of
/// post-authentication handoff in the same domain process. Combining those two steps there
/// would put credential handling beside remote-control code — the exact pairing this solution
/// refuses.
/// </para>
/// </summary>
public interface IWindowsCredentialValidator
{
    /// <exception cref="PlatformNotSupportedException">
    /// LogonUser is not available on the current platform.
    /// </exception>
    CredentialValidationResult Validate(LogonIdentity logon, ReadOnlySpan<char> password);
}
