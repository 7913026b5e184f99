using BelteRia.Guacamole;
using BelteRia.Service.Printing;

namespace BelteRia.Service.Sessions;

/// <summary>What a session-start attempt produced: the live relay session on success, or just the
/// outcome label (+ detail) on a refusal.</summary>
public sealed record SessionStartResult : IAsyncDisposable
{
    public required SessionStartOutcome Outcome { get; init; }
    public GuacdSession? Session { get; init; }
    /// <summary>
    /// Refused never sets this, so it is null on a refusal.
    /// </summary>
    public string? GrantedBySid { get; init; }
    public string? Detail { get; init; }

    /// <summary>The launched session's descriptor — the scope a later end / file-transfer attempt is
    /// authorised against. Set when a session actually launched; null on a refusal.</summary>
    public ActiveSession? Descriptor { get; init; }

    /// <summary>The connection's per-session printing binding
    /// (<see cref="SessionPrintBinding"/>), present on a successful start — null on a refusal.</summary>
    public SessionPrintBinding? PrintBinding { get; init; }

    /// <summary>An opaque service-side label for the freshly-launched interactive session, handed on when the
    /// connection announces its graceful end. Null when no tag was resolved (for example on a refusal).</summary>
    public string? InteractiveSessionTag { get; init; }

    /// <summary>
    /// Judged from Outcome alone, not from whether Session is set.
    /// </summary>
    public bool IsStarted => Outcome == SessionStartOutcome.Started;

    /// <summary>
    /// Leaves Session, Descriptor, PrintBinding and the tag null, so disposing a refusal has
    /// nothing to release.
    /// </summary>
    internal static SessionStartResult Refused(SessionStartOutcome outcome, string? detail = null) =>
        new() { Outcome = outcome, Detail = detail };

    /// <summary>
    /// Releases the guacd session (and its relay connection), if one was started. Disposing a
    /// refusal result is a no-op.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Disposal releases only the relay session; the descriptor and print binding are left as
        // they are.
        if (Session is not null) await Session.DisposeAsync().ConfigureAwait(false);
    }
}
