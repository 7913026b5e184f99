namespace BelteRia.Guacamole;

/// <summary>
/// Guacamole status codes. Only a subset is defined: success, server-side errors
/// and client-side errors.
/// </summary>
public static class GuacamoleStatus
{
    /// <summary>
    /// Codes in the 0x02xx range are server-side errors and codes in the 0x03xx range are
    /// client-side errors.
    /// </summary>
    public const int Success = 0x0000;
    public const int ServerError = 0x0200;
    public const int UpstreamUnavailable = 0x0208;
    public const int SessionClosed = 0x020B;

    /// <summary>
    /// Values are not contiguous, so unlisted codes within these ranges may still arrive.
    /// </summary>
    public const int ClientBadRequest = 0x0300;
    public const int ClientUnauthorized = 0x0301;
    public const int ClientForbidden = 0x0303;
    public const int ClientBadType = 0x030F;
    public const int ClientTooMany = 0x031D;
}
