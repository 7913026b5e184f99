using BelteRia.Domain.Identity;

namespace BelteRia.Domain.Sessions;

/// <summary>
/// Issues and consumes credential tickets.
///
/// <para>Implementations must clear the retained credential on sweep and when
/// disposed.</para>
/// </summary>
public interface ISessionTicketStore
{
    /// <summary>
    /// The password is copied into the retained credential; the caller's span may be cleared as
    /// soon as this returns.
    /// </summary>
    SessionTicket Issue(WindowsAccount account, ReadOnlySpan<char> password);

    /// <summary>
    /// Removes the entry and hands over its retained credential. Null when the ticket is
    /// unknown, already used, or past its lifetime.
    /// </summary>
    RetainedCredential? Consume(string ticketId);

    /// <summary>Removes and clears expired entries; returns how many were swept.</summary>
    int Sweep();

    /// <summary>
    /// Counts the entries currently held, including expired ones that Sweep has not yet removed.
    /// </summary>
    int Count { get; }
}

/// <summary>Borrows the retained password for the duration of the call only.</summary>
public delegate TResult CredentialConsumer<out TResult>(ReadOnlySpan<char> password);
