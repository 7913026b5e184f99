namespace BelteRia.Licensing.State;

/// <summary>
/// Working-user admission against the allocated concurrent user count. The count is driven by
/// active interactive sessions, never by heartbeats.
/// </summary>
public static class ConcurrentUserAdmission
{
    /// <summary>
    /// Whether admitting <paramref name="candidateSid"/> keeps the manager at or below its
    /// allocated concurrent user count. Re-using a SID that already has a session is always
    /// admitted: it does not add a working user.
    /// </summary>
    public static bool CanAdmit(
        IReadOnlySet<string> sidsWithSessions,
        ulong allocatedConcurrentUsers,
        string candidateSid)
    {
        ArgumentNullException.ThrowIfNull(sidsWithSessions);
        ArgumentException.ThrowIfNullOrEmpty(candidateSid);
        if (sidsWithSessions.Contains(candidateSid))
        {
            return true;
        }

        // Adding in long before the cast avoids int overflow; a zero allocation admits no new SID.
        return (ulong)(sidsWithSessions.Count + 1L) <= allocatedConcurrentUsers;
    }
}
