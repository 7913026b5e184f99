using System.Reflection;
using BelteRia.Licensing.Protocol;

namespace BelteRia.Service.Licensing;

/// <summary>
/// The product's own version, as the service's assembly carries it: the informational version when it is
/// a semantic version (build metadata included), else the assembly version's first three parts.
/// </summary>
public static class ProductVersionResolver
{
    /// <summary>The running service's version.</summary>
    public static SemanticVersion Current { get; } = Resolve(typeof(ProductVersionResolver).Assembly);

    private static SemanticVersion Resolve(Assembly assembly)
    {
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

        if (SemanticVersion.TryParse(informational, out var version, out _))
        {
            return version;
        }

        var numbers = assembly.GetName().Version ?? new Version(0, 0, 0);
        var text = $"{numbers.Major}.{numbers.Minor}.{Math.Max(numbers.Build, 0)}";

        return SemanticVersion.TryParse(text, out version, out var error)
            ? version
            : throw new InvalidOperationException(error);
    }
}
