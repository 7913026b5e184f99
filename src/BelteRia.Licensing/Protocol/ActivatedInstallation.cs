/*
 * Positional record holding an activation result: status, concurrent-user allocation, activation
 * time and cluster.
 */
using System;

namespace BelteRia.Licensing.Protocol;

public sealed record ActivatedInstallation(
    string Status,
    ulong AllocatedConcurrentUsers,
    DateTimeOffset ActivatedAt,
    string ClusterId);
