using System.Security.Cryptography;

namespace BelteRia.Service.Sessions;

/// <summary>
/// Creates the tag an interactive session announces as its client name, so the service can tell which sessions a portal session opened.
/// </summary>
public static class InteractiveSessionTag
{
    /// <summary>The longest tag a session's client name can carry.</summary>
    public const int MaximumLength = 15;

    /// <summary>A fresh random tag.</summary>
    public static string New() =>
        "ar" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
}
