using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace UPScom.Tests;

/// <summary>
/// Logger that keeps every message, for tests that check what was logged.
/// </summary>
internal sealed class ListLoggerProvider : ILoggerProvider, ILogger
{
    /// <summary>
    /// A concurrent queue, because the controller logs from its own threads while the test reads
    /// the messages.
    /// </summary>
    public ConcurrentQueue<string> Messages { get; } = new();

    /// <summary>
    /// One instance serves every category, so all messages land in a single queue.
    /// </summary>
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

internal static class Paths
{
    /// <summary>
    /// The base directory is bin/&lt;configuration&gt;/&lt;framework&gt;/, so its parent's name is
    /// the build configuration.
    /// </summary>
    private static readonly DirectoryInfo testBin = new(AppContext.BaseDirectory);

    /// <summary>
    /// Build configuration of this test run (Debug or Release)
    /// </summary>
    private static string Configuration => testBin.Parent!.Name;

    public static string Repository
    {
        get
        {
            DirectoryInfo dir = testBin;
            // Walks up from the test output until it reaches the directory that holds the solution
            // file.
            while (!File.Exists(Path.Combine(dir.FullName, "UPScom.slnx")))
                dir = dir.Parent!;
            return dir.FullName;
        }
    }

    public static string StandIn => Path.Combine(Repository, "stubs", "UpsDevice", "bin", Configuration, "net10.0", "UpsDevice.dll");

    public static string ServerBin => Path.Combine(Repository, "src", "UPScom.App.Server", "bin", Configuration, "net10.0");
}

/// <summary>
/// The UPS device stand-in of stubs/UpsDevice, run as a child process on a port of its own.
/// </summary>
internal sealed class UpsStandIn : IDisposable
{
    private readonly Process process;

    public string Port { get; } = Path.Combine(Path.GetTempPath(), "ttyUPS-" + Guid.NewGuid().ToString("N")[..8]);
    public ConcurrentQueue<string> Output { get; } = new();

    public UpsStandIn(string deviceName = "UPSI-2406DP2")
    {
        process = Process.Start(new ProcessStartInfo("dotnet", [Paths.StandIn, Port, deviceName])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        })!;
        // A null line marks the end of the stream and is not stored.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) Output.Enqueue(e.Data); };
        process.BeginOutputReadLine();
        Wait.For(() => File.Exists(Port), "the stand-in's port").GetAwaiter().GetResult();
    }

    /// <summary>
    /// Types a command on the stand-in's input and waits until it has taken it.
    /// </summary>
    public void Send(string command)
    {
        process.StandardInput.WriteLine(command);
        Wait.For(() => Output.Contains("ok: " + command), command).GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        process.Kill();
        process.WaitForExit();
        // The port file is removed here because the process is killed, not shut down.
        File.Delete(Port);
    }
}
