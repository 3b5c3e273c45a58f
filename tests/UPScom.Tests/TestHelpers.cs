using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace UPScom.Tests;

/// <summary>
/// Logger that keeps every message, for tests that check what was logged.
/// </summary>
internal sealed class ListLoggerProvider : ILoggerProvider, ILogger
{
    public ConcurrentQueue<string> Messages { get; } = new();

    public ILogger CreateLogger(string categoryName) => this;
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        => Messages.Enqueue(formatter(state, exception));
    public void Dispose() { }
}

internal static class Wait
{
    /// <summary>
    /// Waits until the condition holds; fails the test after the timeout.
    /// </summary>
    public static async Task For(Func<bool> condition, string what, int seconds = 20)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > end)
                Assert.Fail("Timed out waiting for: " + what);
            await Task.Delay(100);
        }
    }
}
