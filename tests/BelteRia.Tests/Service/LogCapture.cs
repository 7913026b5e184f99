using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace BelteRia.Tests.Service;

/// <summary>Keeps every log line a host writes, with its category and level.</summary>
public sealed class LogCapture : ILoggerProvider
{
    public ConcurrentQueue<(string Category, LogLevel Level, string Message)> Lines { get; } = new();

    public ILogger CreateLogger(string categoryName) => new Logger(this, categoryName);

    public void Dispose()
    {
    }

    private sealed class Logger(LogCapture capture, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            capture.Lines.Enqueue((category, logLevel, formatter(state, exception)));
    }
}

/// <summary>Tests that start the service run one at a time: the admin pipe's name is the product's.</summary>
[CollectionDefinition("service", DisableParallelization = true)]
public sealed class ServiceTestCollection;
