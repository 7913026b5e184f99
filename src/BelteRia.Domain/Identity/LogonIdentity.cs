namespace BelteRia.Domain.Identity;

/// <summary>
/// The name a person typed at sign-in, resolved to the account name and the authority that
/// checks it. <see cref="Domain"/> is <c>"."</c> for the local account database.
/// </summary>
public sealed record LogonIdentity
{
    /// <summary>The authority name that stands for this machine's own account database.</summary>
    public const string LocalAuthority = ".";

    private static readonly char[] Forbidden = ['"', '/', '\\', '[', ']', ':', ';', '|', '=', ',', '+', '*', '?', '<', '>'];

    private LogonIdentity(string userName, string domain)
    {
        UserName = userName;
        Domain = domain;
    }

    public string UserName { get; }

    /// <summary>The domain to log on at, or <see cref="LocalAuthority"/> for a local account.</summary>
    public string Domain { get; }

    /// <summary>How the name reads in the log: <c>DOMAIN\name</c> or <c>.\name</c>.</summary>
    public string Display => $"{Domain}\\{UserName}";

    /// <summary>
    /// Resolves a typed name: <c>.\name</c> is a local account, <c>DOMAIN\name</c> names its
    /// domain, and an unprefixed name goes to <paramref name="domain"/> (the portal's domain field)
    /// when given, else to <paramref name="defaultAuthority"/>, else to the local account database.
    /// </summary>
    /// <returns>Null for a name that cannot be an account name.</returns>
    public static LogonIdentity? From(string userName, string? domain, string? defaultAuthority)
    {
        if (string.IsNullOrWhiteSpace(userName))
        {
            return null;
        }

        var typed = userName.Trim();
        var separator = typed.IndexOf('\\');
        string? authority;
        if (separator >= 0)
        {
            authority = typed[..separator].Trim();
            typed = typed[(separator + 1)..].Trim();
            if (authority.Length == 0)
            {
                return null;
            }
        }
        else
        {
            authority = !string.IsNullOrWhiteSpace(domain) ? domain.Trim()
                : !string.IsNullOrWhiteSpace(defaultAuthority) ? defaultAuthority.Trim()
                : LocalAuthority;
        }

        if (!IsUsable(typed) || (authority != LocalAuthority && !IsUsable(authority)))
        {
            return null;
        }

        return new LogonIdentity(typed, authority);
    }

    private static bool IsUsable(string name) =>
        name.Length > 0 && name.IndexOfAny(Forbidden) < 0 && !name.Any(char.IsControl);
}
