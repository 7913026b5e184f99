using System;
using System.Text.Json;

namespace BelteRia.Contracts.Cluster;

/// <summary>
/// What both ends of the cluster channel agree on besides the messages themselves.
/// </summary>
public static class ClusterProtocol
{
    /// <summary>
    /// The JSON of every message: web defaults (camelCase names, read without regard to case), as
    /// minimal API binds the request bodies.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// How long a <c>/print-results</c> poll is held open before it answers with an empty list;
    /// kept below the timeouts of the node's client and of any proxy in between.
    /// </summary>
    public static readonly TimeSpan ResultsPollTimeout = TimeSpan.FromSeconds(25);
}
