using System.Collections.Generic;
using BelteRia.Domain.Identity;

namespace BelteRia.Application.Sessions;

/// <summary>
/// A snapshot of a portal account and its currently active interactive sessions.
/// </summary>
/// <param name="Account">The underlying portal account.</param>
/// <param name="InteractiveSessions">
/// All interactive sessions currently assigned to this account.
/// </param>
public sealed record PortalSessionView(
    WindowsAccount Account,
    IReadOnlyList<PortalInteractiveSession> InteractiveSessions);
