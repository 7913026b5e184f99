using BelteRia.Licensing.Protocol;

namespace BelteRia.Licensing.State;

/// <summary>What a manager response means to the licensing cycles: one of four closed cases.</summary>
public abstract record ManagerResponseOutcome
{
    private ManagerResponseOutcome()
    {
    }

    /// <summary>200 with an envelope verified against the manifest.</summary>
    public sealed record Applied(SignedEnvelope Envelope) : ManagerResponseOutcome;

    /// <summary>A signed 403 or 409 refusal.</summary>
    public sealed record DefinitiveRefusal(SignedRefusalOverride Refusal) : ManagerResponseOutcome;

    /// <summary>A signed 400 or 401: the request must change before it is sent again.</summary>
    public sealed record RequestNeedsCorrection(string Reason, bool ShouldRegenerateAndRetry) : ManagerResponseOutcome;

    /// <summary>Anything to retry later, with the server's Retry-After when it gave one.</summary>
    public sealed record Transient(string Explanation, TimeSpan? RetryAfter) : ManagerResponseOutcome;
}
