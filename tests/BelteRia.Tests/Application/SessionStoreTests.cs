/*
 * Tests for the two session stores. One is the portal session store, built with a 30 minute idle
 * limit and a 12 hour absolute limit. The other is the ticket store, whose tickets redeem once for
 * the account and the password. ManualClock is a TimeProvider whose time the tests set by hand, so
 * expiry is reached without waiting. A portal session mints tickets into a ticket store, and
 * interactive sessions recorded under a ticket id then show in that portal session's description.
 * HeldPassword reads the store's private entries by reflection, so tests can check that the held
 * char arrays end up zeroed.
 */
using System.Collections;
using System.Reflection;
using BelteRia.Application.Sessions;
using BelteRia.Domain.Identity;

namespace BelteRia.Tests.Application;

public sealed class SessionStoreTests
{
    private static readonly WindowsAccount Ana = new() { Sid = "S-1-5-21-1-2-3-1001", DomainName = "CORP", SamAccountName = "ana" };

    private static (PortalSessionStore Store, ManualClock Clock) NewPortal()
    {
        var clock = new ManualClock();
        // The idle limit comes first and the absolute limit second; both stores share the returned
        // clock.
        return (new PortalSessionStore(TimeSpan.FromMinutes(30), TimeSpan.FromHours(12), clock), clock);
    }

    [Fact]
    public void Portal_session_mints_tickets_that_redeem_once_with_the_password()
    {
        var (portal, clock) = NewPortal();
        using var tickets = new SessionTicketStore(TimeSpan.FromSeconds(120), clock);
        var token = portal.Issue(Ana, "s3cret", secondFactorEnrolmentPending: false);

        // The null-forgiving operator is needed because IssueTicket answers null for a token with
        // no live session (see the last test).
        var ticket = portal.IssueTicket(token, tickets)!;
        using var credential = tickets.Consume(ticket.Id);

        // The clock has not moved, so the expiry is exactly issue time plus the store's 120
        // seconds.
        Assert.Equal(clock.Now.AddSeconds(120), ticket.ExpiresAtUtc);
        Assert.Same(Ana, credential!.Account);
        // Use lends the password to the delegate and returns whatever the delegate returns.
        Assert.Equal("s3cret", credential.Use(password => password.ToString()));
        // A ticket redeems once: the second Consume of the same id finds nothing.
        Assert.Null(tickets.Consume(ticket.Id));
    }

    [Fact]
    public void Expired_tickets_are_refused_and_swept_and_a_disposed_credential_lends_nothing()
    {
        var clock = new ManualClock();
        var tickets = new SessionTicketStore(TimeSpan.FromSeconds(120), clock);
        var late = tickets.Issue(Ana, "pw");
        tickets.Issue(Ana, "pw");
        var fresh = tickets.Issue(Ana, "pw");

        // This moves the clock exactly 120 seconds, which is the tickets' lifetime; the asserts
        // below show a ticket is already refused at that instant.
        clock.Now = clock.Now.AddSeconds(120);

        // Count drops from 3 to 2, so refusing the expired ticket also removes it.
        Assert.Null(tickets.Consume(late.Id));
        Assert.Equal(2, tickets.Count);
        // Sweep returns how many expired tickets it removed, here the remaining two.
        Assert.Equal(2, tickets.Sweep());
        Assert.Equal(0, tickets.Count);
        Assert.Null(tickets.Consume(fresh.Id));

        using var live = new SessionTicketStore(TimeSpan.FromMinutes(1), clock);
        // The one-minute store on the same unmoved clock still honours a fresh ticket, so the
        // credential is live when it is disposed.
        var retained = live.Consume(live.Issue(Ana, "pw").Id)!;
        retained.Dispose();
        Assert.Throws<ObjectDisposedException>(() => retained.Use(password => password.Length));
    }

    [Fact]
    public void Idle_session_expires_while_activity_keeps_it_until_the_absolute_limit()
    {
        var (portal, clock) = NewPortal();
        // Both sessions start at the same instant; only busy is touched afterwards.
        var idle = portal.Issue(Ana, "pw", false);
        var busy = portal.Issue(Ana, "pw", false);

        // Used every 29 minutes: alive for 24 × 29 = 696 minutes, gone at 725, past the 12 hours.
        for (var use = 0; use < 24; use++)
        {
            clock.Now = clock.Now.AddMinutes(29);
            Assert.NotNull(portal.Account(busy));
        }

        // idle was never used, so its 30 minute idle limit passed long before minute 696.
        Assert.Null(portal.Account(idle));
        clock.Now = clock.Now.AddMinutes(29);
        // At minute 725 the last use was 29 minutes ago, inside the idle limit, yet the 720 minute
        // absolute limit has passed.
        Assert.Null(portal.Describe(busy));
    }

    [Fact]
    public void Password_is_zeroed_on_end_replacement_expiry_and_dispose()
    {
        var (portal, clock) = NewPortal();
        var ended = portal.Issue(Ana, "one", false);
        var replaced = portal.Issue(Ana, "two", false);
        // The arrays are captured before End and ReplacePassword, so the test keeps references to
        // the arrays those calls then wipe.
        var endedHeld = HeldPassword(portal, ended);
        var oldHeld = HeldPassword(portal, replaced);

        Assert.NotNull(portal.End(ended));
        portal.ReplacePassword(replaced, "new");
        var newHeld = HeldPassword(portal, replaced);
        Assert.Equal("new", new string(newHeld));
        // Thirty-one minutes with no use passes the idle limit for replaced, the only session
        // left, so Sweep removes exactly one.
        clock.Now = clock.Now.AddMinutes(31);
        Assert.Equal(1, portal.Sweep());
        // This session is issued after the sweep, so only Dispose can zero its array.
        var disposedHeld = HeldPassword(portal, portal.Issue(Ana, "four", false));
        portal.Dispose();

        Assert.All([endedHeld, oldHeld, newHeld, disposedHeld], held => Assert.All(held, c => Assert.Equal('\0', c)));
        // End on a token that is already gone answers null, and it does so even after Dispose.
        Assert.Null(portal.End(ended));
    }

    [Fact]
    public void Enrolment_flag_and_interactive_sessions_follow_the_portal_session()
    {
        var (portal, _) = NewPortal();
        // The ticket store runs on the system clock; with a two minute lifetime, nothing in this
        // test expires.
        using var tickets = new SessionTicketStore(TimeSpan.FromMinutes(2), TimeProvider.System);
        var token = portal.Issue(Ana, "pw", secondFactorEnrolmentPending: true);
        var ticket = portal.IssueTicket(token, tickets)!;

        Assert.True(portal.IsPendingSecondFactorEnrolment(token));
        portal.CompleteSecondFactorEnrolment(token);
        Assert.False(portal.IsPendingSecondFactorEnrolment(token));

        // Interactive sessions are keyed by ticket id; an id the store never issued is refused.
        Assert.True(portal.RecordInteractiveSession(ticket.Id, "tag-1"));
        Assert.False(portal.RecordInteractiveSession("unknown", "tag-2"));
        // RecordWindowsSession attaches the number to the tag recorded above, which then appears
        // in Describe.
        portal.RecordWindowsSession("tag-1", 7);
        Assert.Equal([new PortalInteractiveSession("tag-1", 7)], portal.Describe(token)!.InteractiveSessions);

        portal.ForgetInteractiveSessions(token);
        Assert.Empty(portal.End(token)!.InteractiveSessions);
        // Once the portal session has ended, it mints no more tickets.
        Assert.Null(portal.IssueTicket(token, tickets));
    }

    /// <summary>The array the store holds for a token, read through its private entry.</summary>
    private static char[] HeldPassword(PortalSessionStore store, string token)
    {
        // The field name "entries" and the entry's Password property are read by name, so renaming
        // either breaks this helper at run time.
        var entries = (IDictionary)typeof(PortalSessionStore)
            .GetField("entries", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(store)!;
        var entry = entries[token]!;
        return (char[])entry.GetType().GetProperty("Password")!.GetValue(entry)!;
    }
}

/// <summary>A clock the test moves by hand.</summary>
internal sealed class ManualClock : TimeProvider
{
    /// <summary>
    /// The clock starts at a fixed UTC instant, so every time in the tests is reproducible.
    /// </summary>
    public DateTimeOffset Now { get; set; } = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Every UTC read returns Now, so setting Now moves the time the stores see.
    /// </summary>
    public override DateTimeOffset GetUtcNow() => Now;
}
