namespace BelteRia.Domain.Resources;

/// <summary>
/// A desktop or application published through the portal.
/// </summary>
public sealed record PublishedResource
{
    public required Guid Id { get; init; }

    public required string Name { get; init; }

    public required ResourceKind Kind { get; init; }

    /// <summary>The program an application starts; null for a desktop.</summary>
    public string? InitialProgram { get; init; }

    public string? WorkingDirectory { get; init; }

    public bool IsEnabled { get; init; }

    public bool StartMaximized { get; init; }

    public required DateTimeOffset CreatedAtUtc { get; init; }

    /// <exception cref="InvalidOperationException">The resource has no id, no name or an unknown kind.</exception>
    public void EnsureValid()
    {
        if (Id == Guid.Empty)
        {
            throw new InvalidOperationException("A published resource needs an id.");
        }

        if (string.IsNullOrWhiteSpace(Name))
        {
            throw new InvalidOperationException("A published resource needs a name.");
        }

        if (!Enum.IsDefined(Kind))
        {
            throw new InvalidOperationException($"'{Kind}' is not a kind of published resource.");
        }
    }
}
