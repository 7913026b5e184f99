using System.Collections.Concurrent;
using BelteRia.Domain.Identity;
using BelteRia.Domain.Security;
using BelteRia.Domain.Sessions;

namespace BelteRia.Application.Sessions;

/// <summary>
/// The portal's signed-in sessions, in memory: each token holds the account, a copy of its
/// password (for minting launch tickets), whether it must still enrol a second factor, and the
/// interactive Windows sessions it opened.
/// </summary>
/// <remarks>
/// A session ends when it has been idle for the idle timeout or has lived for the maximum
/// lifetime, whichever comes first; every use counts as activity. Its password is zeroed when
/// it ends, expires, is replaced, or the store is disposed. Thread-safe.
/// </remarks>
public sealed class PortalSessionStore : IDisposable
{
    private readonly TimeSpan idleTimeout;
    private readonly TimeSpan maximumLifetime;
    private readonly TimeProvider time;
    private readonly ConcurrentDictionary<string, Entry> entries = new(StringComparer.Ordinal);

    public PortalSessionStore(TimeSpan idleTimeout, TimeSpan maximumLifetime, TimeProvider? timeProvider = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(idleTimeout, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(maximumLifetime, TimeSpan.Zero);
        this.idleTimeout = idleTimeout;
        this.maximumLifetime = maximumLifetime;
        time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>Opens a portal session and returns its token. The password is copied.</summary>
    public string Issue(WindowsAccount account, ReadOnlySpan<char> password, bool secondFactorEnrolmentPending)
    {
        ArgumentNullException.ThrowIfNull(account);

        var token = RandomToken.New();
        entries[token] = new Entry(account, password.ToArray(), time.GetUtcNow(), secondFactorEnrolmentPending);
        return token;
    }

    /// <summary>The signed-in account, or null for an unknown, ended or expired token.</summary>
    public WindowsAccount? Account(string token) => Live(token)?.Account;

    /// <summary>Mints a launch ticket with the session's account and password; null when the session is gone.</summary>
    public SessionTicket? IssueTicket(string token, ISessionTicketStore tickets)
    {
        ArgumentNullException.ThrowIfNull(tickets);

        var entry = Live(token);
        if (entry is null)
        {
            return null;
        }

        lock (entry)
        {
            // The session may have ended between the lookup and the lock, zeroing the password.
            if (entry.Ended)
            {
                return null;
            }

            var ticket = tickets.Issue(entry.Account, entry.Password);
            entry.Tickets.Add(ticket.Id);
            return ticket;
        }
    }

    public PortalSessionView? Describe(string token)
    {
        var entry = Live(token);
        if (entry is null)
        {
            return null;
        }

        lock (entry)
        {
            return View(entry);
        }
    }

    /// <summary>Ends the session; returns what it was, or null when there was none.</summary>
    public PortalSessionView? End(string token)
    {
        if (string.IsNullOrEmpty(token) || !entries.TryRemove(token, out var entry))
        {
            return null;
        }

        lock (entry)
        {
            var view = View(entry);
            entry.Clear();
            return view;
        }
    }

    public void ForgetInteractiveSessions(string token)
    {
        var entry = Live(token);
        if (entry is not null)
        {
            lock (entry)
            {
                entry.InteractiveSessions.Clear();
            }
        }
    }

    public bool IsPendingSecondFactorEnrolment(string token) => Live(token)?.EnrolmentPending == true;

    public void CompleteSecondFactorEnrolment(string token)
    {
        var entry = Live(token);
        if (entry is not null)
        {
            entry.EnrolmentPending = false;
        }
    }

    /// <summary>The account's password changed: the session holds the new one from now on.</summary>
    public void ReplacePassword(string token, ReadOnlySpan<char> password)
    {
        var entry = Live(token);
        if (entry is null)
        {
            return;
        }

        lock (entry)
        {
            if (!entry.Ended)
            {
                Array.Clear(entry.Password);
                entry.Password = password.ToArray();
            }
        }
    }

    /// <summary>
    /// Records the interactive session launched with <paramref name="ticketId"/> under the portal
    /// session that issued the ticket. False when that session is gone.
    /// </summary>
    public bool RecordInteractiveSession(string ticketId, string tag)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tag);

        foreach (var pair in entries)
        {
            var entry = pair.Value;
            lock (entry)
            {
                if (entry.Tickets.Remove(ticketId) && Live(pair.Key) is not null)
                {
                    entry.InteractiveSessions.Add(new PortalInteractiveSession(tag, null));
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>Adds the Windows session id, once known, to the interactive session recorded as <paramref name="tag"/>.</summary>
    public void RecordWindowsSession(string tag, int windowsSessionId)
    {
        foreach (var entry in entries.Values)
        {
            lock (entry)
            {
                var index = entry.InteractiveSessions.FindIndex(session => session.Tag == tag);
                if (index >= 0)
                {
                    entry.InteractiveSessions[index] = new PortalInteractiveSession(tag, windowsSessionId);
                    return;
                }
            }
        }
    }

    /// <summary>Ends every expired session, zeroing its password; returns how many.</summary>
    public int Sweep()
    {
        var now = time.GetUtcNow();
        var removed = 0;
        foreach (var pair in entries)
        {
            if (IsExpired(pair.Value, now) && Remove(pair.Key))
            {
                removed++;
            }
        }

        return removed;
    }

    /// <summary>Zeroes every password still held — called when the process stops.</summary>
    public void Dispose()
    {
        foreach (var token in entries.Keys)
        {
            Remove(token);
        }
    }

    /// <summary>The session behind <paramref name="token"/>, touched as activity; an expired one is ended.</summary>
    private Entry? Live(string token)
    {
        if (string.IsNullOrEmpty(token) || !entries.TryGetValue(token, out var entry))
        {
            return null;
        }

        var now = time.GetUtcNow();
        if (IsExpired(entry, now))
        {
            Remove(token);
            return null;
        }

        lock (entry)
        {
            entry.LastSeenAtUtc = now;
        }

        return entry;
    }

    private bool IsExpired(Entry entry, DateTimeOffset now)
    {
        lock (entry)
        {
            return now - entry.LastSeenAtUtc >= idleTimeout || now - entry.IssuedAtUtc >= maximumLifetime;
        }
    }

    private bool Remove(string token)
    {
        if (!entries.TryRemove(token, out var entry))
        {
            return false;
        }

        lock (entry)
        {
            entry.Clear();
        }

        return true;
    }

    private static PortalSessionView View(Entry entry) => new(entry.Account, [.. entry.InteractiveSessions]);

    private sealed class Entry(WindowsAccount account, char[] password, DateTimeOffset issuedAtUtc, bool enrolmentPending)
    {
        public WindowsAccount Account { get; } = account;

        public char[] Password { get; set; } = password;

        public DateTimeOffset IssuedAtUtc { get; } = issuedAtUtc;

        public DateTimeOffset LastSeenAtUtc { get; set; } = issuedAtUtc;

        public bool EnrolmentPending { get; set; } = enrolmentPending;

        public bool Ended { get; private set; }

        public HashSet<string> Tickets { get; } = new(StringComparer.Ordinal);

        public List<PortalInteractiveSession> InteractiveSessions { get; } = [];

        public void Clear()
        {
            Array.Clear(Password);
            Ended = true;
        }
    }
}
