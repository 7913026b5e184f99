/*
 * Finds the Windows interactive sessions a portal session started and logs them off. TrackAsync
 * calls Resolve up to four times, waiting before each try. It looks for a session of the account
 * whose client name equals the tag and passes that session's id to a callback. Close enumerates
 * once and logs off each session of the account that matches a recorded entry. A session matches
 * by tag while it still has a client name, or by recorded id once it has none. A Win32Exception
 * from listing or logging off is logged, not thrown.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using BelteRia.Application.Sessions;
using BelteRia.Windows.Security;
using Microsoft.Extensions.Logging;

namespace BelteRia.Service.Sessions;

/// <summary>Finds the interactive sessions this portal opened, and logs exactly those sessions off.</summary>
public sealed class InteractiveSessionCloser
{
    /// <summary>How long to wait before each enumeration attempt while tracking.</summary>
    private static readonly TimeSpan[] Attempts =
    [
        TimeSpan.Zero,
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10)
    ];

    private readonly IInteractiveSessions sessions;

    private readonly ILogger<InteractiveSessionCloser> logger;

    public InteractiveSessionCloser(IInteractiveSessions sessions, ILogger<InteractiveSessionCloser> logger)
    {
        this.sessions = sessions;
        this.logger = logger;
    }

    /// <summary>The interactive session of an account claiming the given tag, if one is present.</summary>
    public int? Resolve(string tag, string accountSid)
    {
        // A blank tag or SID returns null without enumerating the machine's sessions.
        if (string.IsNullOrWhiteSpace(tag) || string.IsNullOrWhiteSpace(accountSid))
        {
            return null;
        }

        // Enumerate yields an empty list when listing fails, so a failed listing reads as "not
        // found" here. The first matching session in list order wins.
        foreach (var session in Enumerate())
        {
            if (Belongs(session, accountSid) && string.Equals(session.ClientName, tag, StringComparison.OrdinalIgnoreCase))
            {
                return session.Id;
            }
        }

        return null;
    }

    /// <summary>Reports the first interactive session that announces the tag, as soon as one does.</summary>
    public async Task TrackAsync(string tag, string accountSid, Action<int> onFound, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(onFound);

        // Each delay is awaited before its own attempt and the delays add up. The fourth attempt
        // therefore comes about 0 + 2 + 5 + 10 = 17 seconds after the first.
        foreach (var delay in Attempts)
        {
            if (delay > TimeSpan.Zero)
            {
                try
                {
                    await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during a wait ends tracking quietly: onFound is not called and
                    // no warning is logged.
                    return;
                }
            }

            var id = Resolve(tag, accountSid);
            if (id is not null)
            {
                logger.LogInformation("Interactive session {SessionId} belongs to the portal session tagged \"{Tag}\" of {Sid}.", id.Value, tag, accountSid);
                // onFound runs at most once, on the first attempt that resolves.
                onFound(id.Value);
                return;
            }
        }

        logger.LogWarning(
            "No interactive session announced itself as \"{Tag}\" for {Sid} within {Seconds} s. Ending this portal session will fall back to matching by client name, which the Windows session drops once it disconnects.",
            tag,
            accountSid,
            Attempts[^1].TotalSeconds);
    }

    /// <summary>
    /// Logs off every interactive session the account currently has registered here that this portal opened.
    /// </summary>
    /// <remarks>
    /// Only what this portal opened is logged off, matched by its tag or by its recorded session id.
    /// </remarks>
    /// <returns>How many sessions were logged off.</returns>
    public int Close(string accountSid, IReadOnlyList<PortalInteractiveSession> opened)
    {
        ArgumentNullException.ThrowIfNull(opened);

        // A blank SID or an empty list of entries returns 0 before any enumeration.
        if (string.IsNullOrWhiteSpace(accountSid) || opened.Count == 0)
        {
            return 0;
        }

        IReadOnlyList<InteractiveSession> enumerated;
        try
        {
            // A single listing serves every entry. If it fails, the log names each entry left
            // running and nothing is logged off.
            enumerated = sessions.List();
        }
        catch (Win32Exception exception)
        {
            logger.LogError(
                exception,
                "Could not enumerate interactive sessions to end the portal session of {Sid}. {Count} session(s) were left running: {Sessions}.",
                accountSid,
                opened.Count,
                Describe(opened));

            return 0;
        }

        var matching = enumerated
            .Where(session => Matches(session, accountSid, opened))
            .ToList();

        if (matching.Count == 0)
        {
            logger.LogInformation(
                "No interactive session of {Sid} matched {Sessions}; {Enumerated} session(s) were enumerated. Nothing to log off.",
                accountSid,
                Describe(opened),
                enumerated.Count);

            return 0;
        }

        var loggedOff = 0;
        // Each logoff is attempted on its own, and a failure is logged before the loop moves on.
        // The result counts only the logoffs that succeeded.
        foreach (var session in matching)
        {
            try
            {
                sessions.LogOff(session.Id);
                loggedOff++;
                logger.LogInformation(
                    "Logged off interactive session {SessionId} ({State}) of {Sid}, opened by this portal.",
                    session.Id,
                    session.State,
                    accountSid);
            }
            catch (Win32Exception exception)
            {
                logger.LogError(
                    exception,
                    "Could not log off interactive session {SessionId} of {Sid}, opened by this portal. It stays logged on.",
                    session.Id,
                    accountSid);
            }
        }

        return loggedOff;
    }

    // A session of the account matches by the tag it announced as its client name, or by the recorded session id once it no longer has a client name.
    private static bool Matches(InteractiveSession session, string accountSid, IReadOnlyList<PortalInteractiveSession> opened)
    {
        if (!Belongs(session, accountSid))
        {
            return false;
        }

        foreach (var entry in opened)
        {
            var byName = session.ClientName is not null
                && string.Equals(session.ClientName, entry.Tag, StringComparison.OrdinalIgnoreCase);

            // The id counts only once the session has no client name. Take an entry with tag "t1"
            // and id 3: session 3 with no client name matches, but session 3 now named "desk" does
            // not.
            var byId = entry.WindowsSessionId == session.Id
                && session.ClientName is null;

            if (byId || byName)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// SIDs are compared ignoring case. A session without a user SID never belongs to any account.
    /// </summary>
    private static bool Belongs(InteractiveSession session, string accountSid)
        => session.UserSid is not null
            && string.Equals(session.UserSid, accountSid, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Renders each entry as tag#id for log messages: tag "t1" with id 4 becomes "t1#4", and with
    /// no recorded id "t1#?".
    /// </summary>
    private static string Describe(IReadOnlyList<PortalInteractiveSession> opened) =>
        string.Join(", ", opened.Select(entry => $"{entry.Tag}#{entry.WindowsSessionId?.ToString() ?? "?"}"));

    private IReadOnlyList<InteractiveSession> Enumerate()
    {
        try
        {
            return sessions.List();
        }
        catch (Win32Exception exception)
        {
            logger.LogError(exception, "Could not enumerate the interactive sessions of this machine.");
            return [];
        }
    }
}
