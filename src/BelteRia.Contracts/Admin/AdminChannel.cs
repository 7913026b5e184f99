namespace BelteRia.Contracts.Admin;

/// <summary>
/// Names shared by the elevated agent's admin listener and the non-elevated <c>qualavo-admin</c> CLI.
/// </summary>
public static class AdminChannel
{
    /// <summary>Named pipe the elevated agent listens on for administrative requests.</summary>
    public const string PipeName = "BelteRia.Admin";

    /// <summary>Local group whose members may administer the solution through the agent's pipe.</summary>
    public const string AdminGroupName = "BelteRia Admins";

    /// <summary>Description used when the agent creates <see cref="AdminGroupName"/> on first run.</summary>
    public const string AdminGroupDescription =
        "Members may administer BelteRia through the management console.";

    /// <summary>
    /// Maximum serialized JSON payload accepted over the admin channel, in bytes.
    /// This allows scoped export packages while preventing unbounded allocation.
    /// </summary>
    public const int MaxMessageBytes = 8 * 1024 * 1024;
}
