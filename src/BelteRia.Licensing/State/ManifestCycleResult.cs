/*
 * Immutable record for one manifest cycle: whether a network call was attempted and accepted, with
 * optional keyset epoch, NotAfter time and diagnostic.
 */
using System;

namespace BelteRia.Licensing.State;

public sealed record ManifestCycleResult(
    bool AttemptedNetworkCall,
    bool Accepted,
    ulong? KeysetEpoch,
    DateTimeOffset? NotAfter,
    string? Diagnostic);
