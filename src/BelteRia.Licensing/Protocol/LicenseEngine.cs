namespace BelteRia.Licensing.Protocol;

/// <summary>
/// The licensing contract version this build implements.
/// </summary>
public static class LicenseEngine
{
    /// <summary>The implemented version.</summary>
    public const string VersionText = "1.1.0";

    public static SemanticVersion Version { get; }

    /// <summary>
    /// Parsing runs once at type initialization, so a bad version literal fails on first access to
    /// the type rather than being read as some other version.
    /// </summary>
    static LicenseEngine()
    {
        if (!SemanticVersion.TryParse(VersionText, out var version, out var error))
            throw new InvalidOperationException($"The compiled license engine version \"{VersionText}\" is not valid SemVer: {error}");

        Version = version;
    }
}
