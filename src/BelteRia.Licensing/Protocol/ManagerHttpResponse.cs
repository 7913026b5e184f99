/*
 * Positional record of an HTTP reply whose retry delay and body may each be null.
 */
using System;

namespace BelteRia.Licensing.Protocol;

public sealed record ManagerHttpResponse(
    int StatusCode,
    TimeSpan? RetryAfter,
    ReadOnlyMemory<byte>? Body);
