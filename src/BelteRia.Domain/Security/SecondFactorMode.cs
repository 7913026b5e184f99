namespace BelteRia.Domain.Security;

/// <summary>Whether a second factor is off, offered, or demanded at sign-in.</summary>
public enum SecondFactorMode
{
    /// <summary>
    /// Zero is the default, so a store with nothing saved reads as second factor off.
    /// </summary>
    Disabled = 0,
    Optional = 1,
    Required = 2,

    /// <summary>
    /// The mode could not be read: a cluster node whose Control Node gave no answer. Never
    /// stored; not the same as off.
    /// </summary>
    Unknown = 3,
}
