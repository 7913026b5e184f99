namespace BelteRia.Licensing.Time;

/// <summary>Randomness for spreading renewal and retry times.</summary>
public interface IJitterSource
{
    /// <summary>A fraction in [0,1).</summary>
    double NextRatio();
}
