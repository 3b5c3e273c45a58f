using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using UPScom.Lib.Configuration;

namespace UPScom.Tests;

/// <summary>
/// The server run as a child process from a copy of its build output, in which system_shutdown.sh only
/// writes a marker file and system_message.sh only appends its text to messages.txt.
/// </summary>
internal sealed class ServerProcess : IDisposable
{
    /// <summary>
    /// These paths must match the server's hub routes exactly.
    /// </summary>
    public const string DashboardHubPath = "/BED45C18C2F1477387BE2C1C66FABFC3";
    public const string BroadcastSettingsHubPath = "/2CBF23D557DF4CC9914315102717E98E";
    public const string UpsSettingsHubPath = "/74ACE3E0FF9B4046AB2103258383FBF0";

    private readonly Process process;

    public string Dir { get; } = Directory.CreateTempSubdirectory("upscom server ").FullName; // installed in a folder whose name has spaces
    public string ConfigFile => Path.Combine(Dir, "UPScomConfig.json");
    public string ShutdownMarker => Path.Combine(Dir, "shutdown-marker");
    public string MessagesFile => Path.Combine(Dir, "messages.txt");
    public ConcurrentQueue<string> Output { get; } = new();
    public int Port { get; }

    /// <param name="configure">settings of the config file; null: no config file, the server writes its defaults</param>
    public ServerProcess(Action<AppConfigRoot>? configure)
    {
        // The whole build output is copied, so the scripts can be replaced without touching the
        // build itself.
        foreach (string file in Directory.GetFiles(Paths.ServerBin, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(Dir, Path.GetRelativePath(Paths.ServerBin, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        // Without this the copy would start with any config file left in the build output instead
        // of the one written below.
        File.Delete(ConfigFile);
        // The event log starts empty in every run.
        if (Directory.Exists(Path.Combine(Dir, "Log")))
            Directory.Delete(Path.Combine(Dir, "Log"), true);
        // Single quotes, as the folder's name has spaces.
        File.WriteAllText(Path.Combine(Dir, "system_shutdown.sh"), $"#!/bin/bash\ntouch '{ShutdownMarker}'\n");
        File.WriteAllText(Path.Combine(Dir, "system_message.sh"), $"#!/bin/bash\necho \"$1\" >> '{MessagesFile}'\n");

        // With no config file the server uses its default port, which the first-start test expects
        // to be 8888.
        Port = 8888;
        if (configure != null)
        {
            // The listener is stopped before the server starts, so the port is free but not
            // reserved.
            using (var listener = new TcpListener(IPAddress.Loopback, 0))
            {
                listener.Start();
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            }
            var root = new AppConfigRoot();
            root.ServerSettings.TCPPort = Port.ToString();
            configure(root);
            // ForceShutdown must stay false on any config these tests write.
            Assert.False(root.ShutdownSettings.ForceShutdown, "never power this machine off");
            UPScomConfig.WriteObjectToJsonFile(root, ConfigFile);
        }

        process = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(Dir, "UPScom.App.Server.dll")])
        {
            RedirectStandardOutput = true,
            WorkingDirectory = Dir
        })!;
        // Lines are trimmed so tests can compare them with Contains and StartsWith.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) Output.Enqueue(e.Data.Trim()); };
        process.BeginOutputReadLine();
        // The constructor blocks until the server listens; 60 s allows for a slow first start.
        Wait.For(() => Output.Any(line => line.StartsWith("Now listening on")), "the server listening", 60).GetAwaiter().GetResult();
    }

    public string Url => $"http://127.0.0.1:{Port}";

    public bool HasExited => process.HasExited;

    /// <summary>
    /// Asks the server to stop, as Ctrl+C or a service manager does.
    /// </summary>
    public void Terminate() => Process.Start("kill", ["-TERM", process.Id.ToString()])!.WaitForExit();

    /// <param name="host">the server's address the client connects to; another than 127.0.0.1 acts as a page on another computer</param>
    public async Task<HubConnection> ConnectAsync(string path, Action<HubConnection> handlers, string host = "127.0.0.1")
    {
        // The host decides which address the connection comes from, so the server can tell a page
        // on another computer.
        HubConnection hub = new HubConnectionBuilder().WithUrl($"http://{host}:{Port}{path}").Build();
        handlers(hub);
        await hub.StartAsync();
        return hub;
    }

    /// <summary>
    /// The config file as saved; read again while the server is still writing it.
    /// </summary>
    public AppConfigRoot ReadConfig()
    {
        // Up to 50 tries 100 ms apart, about 5 s; the JsonException of the last try is thrown.
        for (int tries = 1; ; tries++)
        {
            try
            {
                return UPScomConfig.ReadObjectFromJsonFile<AppConfigRoot>(ConfigFile)!;
            }
            catch (JsonException) when (tries < 50)
            {
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// Changes the config file as a user editing it would.
    /// </summary>
    public void EditConfig(Action<AppConfigRoot> edit)
    {
        AppConfigRoot root = ReadConfig();
        edit(root);
        Assert.False(root.ShutdownSettings.ForceShutdown, "never power this machine off");
        UPScomConfig.WriteObjectToJsonFile(root, ConfigFile);
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, including scripts the server started.
        if (!process.HasExited)
            process.Kill(true);
        // Waits for the exit before the folder is deleted.
        process.WaitForExit();
        Directory.Delete(Dir, true);
    }
}
