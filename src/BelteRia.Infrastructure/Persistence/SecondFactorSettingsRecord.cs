namespace BelteRia.Infrastructure.Persistence;

/// <summary>
/// The admin-set second-factor mode. A single row; Id is
/// always 1.
/// </summary>
public sealed class SecondFactorSettingsRecord
{
    public const int SingletonId = 1;

    public int Id { get; set; } = SingletonId;

    // The mode token, stored as text.
    public string Mode { get; set; } = "Disabled";

    public DateTimeOffset UpdatedAtUtc { get; set; }
}
