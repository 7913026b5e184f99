namespace BelteRia.Windows.Security;

/// <summary>
/// How a read or change of an account's logon shell ended.
/// </summary>
public enum UserShellOutcome {
    /// <summary>The account's hive was read or changed.</summary>
    Succeeded,

    /// <summary>The account has no profile yet, so there is no per-user shell to read or change.</summary>
    ProfileMissing,
}

/// <summary>
/// The outcome of <see cref="UserShell"/>, with the shell the account had before the call.
/// </summary>
/// <param name="Outcome">How the call ended.</param>
/// <param name="PreviousShell">
/// The account's own Shell value found before the call; null when it has none, so the machine's
/// default applies.
/// </param>
public sealed record UserShellResult(UserShellOutcome Outcome, string? PreviousShell);
