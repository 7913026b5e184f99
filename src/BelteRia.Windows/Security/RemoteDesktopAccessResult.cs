namespace BelteRia.Windows.Security;

/// <summary>
/// What <see cref="RemoteDesktopAccess.Ensure"/> found and did.
/// </summary>
public enum RemoteDesktopAccessOutcome {
    /// <summary>The account was added to the Remote Desktop Users group, which holds the logon right.</summary>
    Added,

    /// <summary>The account already was a member of the group, which holds the logon right.</summary>
    AlreadyAllowed,

    /// <summary>The account is a member, but neither the group nor the account holds SeRemoteInteractiveLogonRight.</summary>
    GroupIneffective,

    /// <summary>Policy denies the account remote logon (SeDenyRemoteInteractiveLogonRight); nothing was changed.</summary>
    Denied,
}

/// <summary>
/// The outcome of making an account able to log on through Remote Desktop Services.
/// </summary>
public sealed record RemoteDesktopAccessResult {
    public required RemoteDesktopAccessOutcome Outcome { get; init; }

    /// <summary>True only when this call added the account to the group.</summary>
    public bool AddedToGroup { get; init; }

    /// <summary>The local name of the Remote Desktop Users group on this machine.</summary>
    public required string GroupName { get; init; }

    /// <summary>Why remote logon is not possible; null when it is.</summary>
    public string? Detail { get; init; }

    /// <summary>Whether the account can log on remotely now.</summary>
    public bool IsAllowed => Outcome is RemoteDesktopAccessOutcome.Added or RemoteDesktopAccessOutcome.AlreadyAllowed;
}
