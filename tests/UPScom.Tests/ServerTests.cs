/*
 * Runs the server as a separate process through ServerProcess and checks it from the outside over
 * HTTP and its SignalR hubs, with a UpsStandIn process answering on a temporary port wherever a
 * device is needed. Tests that need the device first wait, through ReceiveAllValuesAsync and
 * WaitForDeviceAsync, until the server reports it connected and read. Each test then collects hub
 * callbacks into concurrent queues or TaskCompletionSources and polls them with Wait.For or
 * AskUntilAsync. Settings tests send a changed model back through a hub, read the server's config
 * file to see what was saved, and ask again to see what the server now reports.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.AspNetCore.SignalR.Client;
using UPScom.Lib.Configuration;
using UPScom.Lib.Models.Bases;
using UPScom.Lib.Models.Email;
using UPScom.Lib.Models.OsShutdown;
using UPScom.Lib.Models.ViewModels;

namespace UPScom.Tests;

/// <summary>
/// Each test starts and disposes its own ServerProcess through using, plus its own UpsStandIn where
/// a device is needed, and these are disposed in reverse order.
/// </summary>
public class ServerTests
{
    /// <summary>
    /// Holds one ReceiveAllValues message with its seven arguments in the order the callback
    /// receives them; only Led may be null.
    /// </summary>
    private record AllValues(DeviceInfoViewModel Device, UpsValue<UpsStatusFlags> Flags, UpsValue<UpsiLedErrorCode>? Led,
        InputOutputViewModel Input, InputOutputViewModel Output, BatteryViewModel Battery, UpsComConrollerViewModel Controller);

    /// <summary>
    /// Opens a new dashboard hub connection on every call and returns the first ReceiveAllValues it
    /// delivers. Nothing is sent to ask for it, so the server must push it unasked. The connection
    /// is disposed on return, so each call reconnects.
    /// </summary>
    private static async Task<AllValues> ReceiveAllValuesAsync(ServerProcess server)
    {
        // TrySetResult is used because more ReceiveAllValues messages can arrive before the
        // connection is disposed, and SetResult would throw on the second one.
        var values = new TaskCompletionSource<AllValues>();
        await using HubConnection hub = await server.ConnectAsync(ServerProcess.DashboardHubPath, h =>
            h.On<DeviceInfoViewModel, UpsValue<UpsStatusFlags>, UpsValue<UpsiLedErrorCode>, InputOutputViewModel, InputOutputViewModel, BatteryViewModel, UpsComConrollerViewModel>(
                "ReceiveAllValues", (device, flags, led, input, output, battery, ctrl) => values.TrySetResult(new(device, flags, led, input, output, battery, ctrl))));
        // WaitAsync throws a TimeoutException after 10 seconds, which fails the calling test.
        return await values.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Polls every half second with a new connection until the device is both connected and has the
    /// expected manufacturer, which means its device info has been read, not only its port opened.
    /// </summary>
    private static async Task WaitForDeviceAsync(ServerProcess server)
    {
        DateTime end = DateTime.Now.AddSeconds(30);
        AllValues values;
        // The assignment inside the condition keeps the latest message, so both checks look at the
        // same values.
        while (!(values = await ReceiveAllValuesAsync(server)).Controller.IsDeviceConnected || values.Device.Manufacturer.Value != "Mirotec Elektronik GmbH")
        {
            // The check comes after each receive, and a receive can take up to 10 seconds, so the
            // 30-second limit can be overrun by about one round.
            Assert.True(DateTime.Now < end, "the device connected");
            await Task.Delay(500);
        }
    }

    /// <summary>
    /// Calls the hub method again until its answers fulfil the condition.
    /// </summary>
    private static async Task AskUntilAsync(HubConnection hub, string method, Func<bool> condition, string what)
    {
        // The condition is checked before the first send, so nothing is sent if answers already
        // collected fulfil it. SendAsync does not wait for an answer; the caller's handler
        // collects the answers while this loop sleeps 200 ms between asks.
        DateTime end = DateTime.Now.AddSeconds(20);
        while (!condition())
        {
            Assert.True(DateTime.Now < end, "Timed out waiting for: " + what);
            await hub.SendAsync(method);
            await Task.Delay(200);
        }
    }

    [Fact]
    public async Task FirstStartWritesTheConfigAndServesTheClient()
    {
        // Passing null gives the server's own config. The asserted TCP port 8888 and device port
        // Auto are the values it wrote on its first start.
        using var server = new ServerProcess(null);
        AppConfigRoot config = server.ReadConfig();
        Assert.Equal("8888", config.ServerSettings.TCPPort);
        Assert.Equal("Auto", config.DeviceSettings.DevicePort);

        using var http = new HttpClient();
        // A client route such as /emailsettings is answered with the page that loads the Blazor
        // WebAssembly script, and that script is served from _framework.
        Assert.Contains("_framework/blazor.webassembly.js", await http.GetStringAsync(server.Url + "/emailsettings"));
        Assert.True((await http.GetAsync(server.Url + "/_framework/blazor.webassembly.js")).IsSuccessStatusCode);
    }

    [Fact]
    public async Task DashboardHubSendsTheValuesAndTheirChanges()
    {
        // The UpsStandIn constructor waits until its port file exists, so the server is only
        // pointed at a port that is already there.
        using var standIn = new UpsStandIn();
        using var server = new ServerProcess(c => c.DeviceSettings.DevicePort = standIn.Port);
        // The values are checked only after WaitForDeviceAsync, because the messages sent before
        // the device is read do not carry its data yet.
        await WaitForDeviceAsync(server);
        AllValues values = await ReceiveAllValuesAsync(server);
        Assert.True(values.Controller.IsDeviceConnected);
        Assert.Equal("UPSI-2406DP2", values.Device.DeviceModel.Value);
        // Input voltage is in millivolts, so 24000 mV is 24 V. Value is cast to int so the tuple
        // compares with the int literal.
        Assert.Equal(("Input Voltage", 24000, "mV"), (values.Input.Voltage.Name, (int)values.Input.Voltage.Value, values.Input.Voltage.Unit));

        var updates = new ConcurrentQueue<DashboardUpdateData>();
        // This connection stays open for the rest of the test, so the selective updates pushed
        // after each command below are collected.
        await using HubConnection hub = await server.ConnectAsync(ServerProcess.DashboardHubPath, h => h.On<DashboardUpdateData>("ReceiveSelectiveUpdates", updates.Enqueue));
        // Send returns once the UpsStandIn echoes the command; the server sees the change only on
        // a later read, so the update is waited for and not expected at once.
        standIn.Send("power off");
        // A power failure must show both flags in the same update: power not present and
        // discharging.
        await Wait.For(() => updates.Any(u => u.UpsFlags?.Value.IsPowerPresent == false && u.UpsFlags.Value.IsDischarging), "the power fail update");
        standIn.Send("soc 33");
        await Wait.For(() => updates.Any(u => u.Battery?.Soc.Value == 33), "the state of charge update");
    }

    [Fact]
    public async Task DashboardHubWithoutDeviceSendsValuesOfNoConnectedDevice()
    {
        // The path does not exist, so the server never finds a device on it.
        using var server = new ServerProcess(c => c.DeviceSettings.DevicePort = "/tmp/no-such-ups");
        AllValues values = await ReceiveAllValuesAsync(server);
        // Without a device, the model is still sent, as an empty string.
        Assert.Equal("", values.Device.DeviceModel.Value);
        // .Result blocks inside the condition because Wait.For takes a synchronous check. Each
        // check opens a new connection, and 30 seconds are allowed instead of the default 20.
        await Wait.For(() => !ReceiveAllValuesAsync(server).Result.Controller.IsDeviceConnected, "the device reported not connected", 30);
    }

    [Fact]
    public async Task EmailSettingsAreSentAndSaved()
    {
        using var server = new ServerProcess(c => { });
        var received = new ConcurrentQueue<MimeSmtpEmail>();
        // The broadcast settings hub carries the e-mail, shutdown, event log, version and host
        // messages used in this and the following tests.
        await using HubConnection hub = await server.ConnectAsync(ServerProcess.BroadcastSettingsHubPath, h => h.On<MimeSmtpEmail>("ReceiveAllEmailSettings", received.Enqueue));
        await hub.SendAsync("SendEmailSettings");
        await Wait.For(() => !received.IsEmpty, "the e-mail settings");
        MimeSmtpEmail email = received.First();
        // Defaults: sender name UPSCom, SMTP port 25, and percent as the unit of the battery-low
        // threshold.
        Assert.Equal(("UPSCom", 25, "%"), (email.SenderName.Value, email.SmtpPort.Value, email.MailOnBatteryLow.Unit));

        // The model and the config name some fields differently: MailOnConnectionFail is saved as
        // MailOnUsbFail, as the wait below shows.
        email.SmtpServer.Value = "mail.example.org";
        email.SmtpUserPassword.Value = "secret";
        email.MailOnConnectionFail.Value = true;
        await hub.SendAsync("EmailSettingsChanged", email);
        // The test waits on the changed flag before reading the server and password back from the
        // file.
        await Wait.For(() => server.ReadConfig().EmailSettings.MailOnUsbFail, "the setting in the config file");
        EmailSettings saved = server.ReadConfig().EmailSettings;
        Assert.Equal(("mail.example.org", "secret"), (saved.SMTPServer, saved.SMTPUserPassword));

        // Cleared so that only answers sent after the save count. Until the file is reloaded, the
        // server may still answer with the old settings, so AskUntilAsync keeps asking.
        received.Clear();
        await AskUntilAsync(hub, "SendEmailSettings", () => received.Any(e => e.SmtpServer.Value == "mail.example.org"), "the reloaded settings in the controller");
        // the password is not sent to the pages, and a page that sends none back keeps it
        email = received.First(e => e.SmtpServer.Value == "mail.example.org");
        // The reloaded settings come back with an empty password, although the file holds one.
        Assert.Equal("", email.SmtpUserPassword.Value);
        email.SmtpPort.Value = 587;
        // The page sends the empty password back together with the new port. The file must still
        // hold the stored password afterwards.
        await hub.SendAsync("EmailSettingsChanged", email);
        await Wait.For(() => server.ReadConfig().EmailSettings.SMTPPort == 587, "the second change in the config file");
        Assert.Equal("secret", server.ReadConfig().EmailSettings.SMTPUserPassword);
    }

    [Fact]
    public async Task ShutdownSettingsAreSentAndSaved()
    {
        using var server = new ServerProcess(c => { });
        var received = new ConcurrentQueue<ShutdownOs>();
        await using HubConnection hub = await server.ConnectAsync(ServerProcess.BroadcastSettingsHubPath, h => h.On<ShutdownOs>("ReceiveAllShutdownSettings", received.Enqueue));
        await hub.SendAsync("SendShutdownSettings");
        await Wait.For(() => !received.IsEmpty, "the shutdown settings");
        ShutdownOs shutdown = received.First();
        // Defaults: shutdown by time is disabled with value 60, a uint, and the SOC shutdown is in
        // percent.
        Assert.Equal((false, 60u, "%"), (shutdown.ShutdownByTime.IsEnabled, shutdown.ShutdownByTime.Value, shutdown.ShutdownBySOC.Unit));

        shutdown.ShutdownByTime.IsEnabled = true;
        shutdown.ShutdownByTime.Value = 3723;
        // RunProgram in the model is saved as StartAppBeforeShutdown in the config.
        shutdown.RunProgram.Value.ProgramName = "/bin/true";
        await hub.SendAsync("ShutdownSettingsChanged", shutdown);
        await Wait.For(() => server.ReadConfig().ShutdownSettings.ShutdownByTime.Value == 3723, "the setting in the config file");
        ShutdownSettings saved = server.ReadConfig().ShutdownSettings;
        Assert.Equal((true, "/bin/true"), (saved.ShutdownByTime.Enabled, saved.StartAppBeforeShutdown.Value.ProgramName));

        received.Clear();
        // As with e-mail, the test asks until the server answers with the value just saved, which
        // shows that the new file has been read.
        await AskUntilAsync(hub, "SendShutdownSettings", () => received.Any(s => s.ShutdownByTime.Value == 3723), "the reloaded settings in the controller");

        // a page on another computer changes the settings but not the program, and is shown the program kept
        string otherAddress = NetworkInterface.GetAllNetworkInterfaces().Where(i => i.OperationalStatus == OperationalStatus.Up)
            .SelectMany(i => i.GetIPProperties().UnicastAddresses).Select(a => a.Address)
            .First(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)).ToString();
        // The address used is the first IPv4, non-loopback unicast address of an interface that is
        // up. First throws, and so fails the test, on a machine without one.
        var remoteReceived = new ConcurrentQueue<ShutdownOs>();
        // otherAddress is passed to ConnectAsync as the extra argument, so this connection reaches
        // the server through that address and not the default one.
        await using HubConnection remoteHub = await server.ConnectAsync(ServerProcess.BroadcastSettingsHubPath, h => h.On<ShutdownOs>("ReceiveAllShutdownSettings", remoteReceived.Enqueue), otherAddress);
        shutdown.ShutdownBySOC.Value = 33;
        shutdown.RunProgram.Value.ProgramName = "/usr/bin/logger";
        // The program name is sent changed as well. The SOC value from this connection must be
        // saved, but the program name must not.
        await remoteHub.SendAsync("ShutdownSettingsChanged", shutdown);
        await Wait.For(() => server.ReadConfig().ShutdownSettings.ShutdownBySOC.Value == 33, "the remote change in the config file");
        Assert.Equal("/bin/true", server.ReadConfig().ShutdownSettings.StartAppBeforeShutdown.Value.ProgramName);
        // The server answers the remote connection with the program it kept, not with the one that
        // connection sent.
        await Wait.For(() => remoteReceived.Any(s => s.RunProgram.Value.ProgramName == "/bin/true"), "the kept program on the remote page");
    }

    [Fact]
    public async Task LogCenterSendsAndDeletesTheEventLog()
    {
        using var server = new ServerProcess(c => { });
        var received = new ConcurrentQueue<List<LogEventEntry>>();
        await using HubConnection hub = await server.ConnectAsync(ServerProcess.BroadcastSettingsHubPath, h => h.On<List<LogEventEntry>>("ReceiveAllEventLogs", received.Enqueue));
        // The start entry is asked for repeatedly, since the log may not hold it yet when the hub
        // connects. Both its message and its INFO type must match.
        await AskUntilAsync(hub, "SendAllEventLogs", () => received.Any(logs => logs.Any(e => e.Message == "UPScom Server started." && e.Type == LogEventEntry.LogType.INFO)), "the start logged");

        received.Clear();
        // After the reset, the log must hold exactly one entry: the one that records the deletion.
        await hub.SendAsync("ResetAllEventLogs");
        await Wait.For(() => received.Any(logs => logs.Count == 1 && logs[0].Message == "Logs deleted"), "only 'Logs deleted' left");
    }

    [Fact]
    public async Task AboutSendsVersionAndHostInfo()
    {
        using var server = new ServerProcess(c => { });
        var version = new TaskCompletionSource<string>();
        var host = new TaskCompletionSource<HostInfoViewModel>();
        await using HubConnection hub = await server.ConnectAsync(ServerProcess.BroadcastSettingsHubPath, h =>
        {
            h.On<string>("ReceiveAppVersion", v => version.TrySetResult(v));
            h.On<HostInfoViewModel>("ReceiveHostInfo", i => host.TrySetResult(i));
        });
        // Both asks are sent before either answer is awaited. Each TaskCompletionSource keeps only
        // the first answer of its kind.
        await hub.SendAsync("SendAppVersion");
        await hub.SendAsync("SendHostInfo");
        Assert.Equal("1.0.0.0", await version.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        HostInfoViewModel info = await host.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(Environment.MachineName, info.Name);
        // The host's system time must be no later than now and at most one minute earlier.
        Assert.InRange(DateTime.Now - info.SystemTime, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        Assert.False(string.IsNullOrEmpty(info.OperatingSystemName));
    }

    [Fact]
    public async Task UpsParametersAreSentWrittenAndReset()
    {
        using var standIn = new UpsStandIn();
        using var server = new ServerProcess(c => c.DeviceSettings.DevicePort = standIn.Port);
        await WaitForDeviceAsync(server);

        // The parameters and controller state pushed on the broadcast hub are collected next to
        // two UpsSettingsHub connections. The first writes, and the other only watches what every
        // client receives.
        var broadcast = new ConcurrentQueue<(ParameterVieModel Parameters, UpsComConrollerViewModel Controller)>();
        await using HubConnection broadcastHub = await server.ConnectAsync(ServerProcess.BroadcastSettingsHubPath,
            h => h.On<ParameterVieModel, UpsComConrollerViewModel>("ReceiveAllParamaters", (p, c) => broadcast.Enqueue((p, c))));
        var first = new ConcurrentQueue<ParameterVieModel>();
        var other = new ConcurrentQueue<ParameterVieModel>();
        await using HubConnection hub = await server.ConnectAsync(ServerProcess.UpsSettingsHubPath, h => h.On<ParameterVieModel>("ReceiveAllParamaters", first.Enqueue));
        await using HubConnection otherHub = await server.ConnectAsync(ServerProcess.UpsSettingsHubPath, h => h.On<ParameterVieModel>("ReceiveAllParamaters", other.Enqueue));
        // parameters read after a page connected reach it as a change on the broadcast hub
        ParameterVieModel? Known() => first.Concat(broadcast.Select(b => b.Parameters)).FirstOrDefault(p => p.OsShutdownBySoc.Value.StdVal == 20);
        // 20 is the standard value of the SOC shutdown parameter. Whichever source shows it first
        // supplies the object to edit.
        await Wait.For(() => Known() != null, "the parameters on connect or on their change");

        UpsValue<UpsParameter> bySoc = Known()!.OsShutdownBySoc;
        broadcast.Clear(); // bySoc may be one of them, and is changed below
        bySoc.Value.IsEnabled = true;
        bySoc.Value.Value = 45;
        // InvokeAsync, unlike SendAsync, waits until the hub method has finished, so the write has
        // been handled before the waits start.
        await hub.InvokeAsync("UpsSettingsChanged", bySoc);
        // The change must reach the connection that did not write it.
        await Wait.For(() => other.Any(p => p.OsShutdownBySoc.Value.Value == 45 && p.OsShutdownBySoc.Value.IsEnabled), "the written parameter at all clients");
        // The broadcast push must carry both the new value and a connected device.
        await Wait.For(() => broadcast.Any(b => b.Parameters.OsShutdownBySoc.Value.Value == 45 && b.Controller.IsDeviceConnected), "the change pushed on the broadcast hub");

        // disabling one OS shutdown keeps the other parameters
        other.Clear();
        // Disabling the timer shutdown must leave the SOC shutdown written just before enabled
        // with 45.
        await hub.InvokeAsync("DisableShutdownByTime");
        await Wait.For(() => other.Any(p => !p.OsShutdownByTimer.Value.IsEnabled), "the timer shutdown disabled");
        Assert.True(other.Last().OsShutdownBySoc.Value.IsEnabled);
        Assert.Equal(45, other.Last().OsShutdownBySoc.Value.Value);
        other.Clear();
        await hub.InvokeAsync("DisableShutdownBySoc");
        await Wait.For(() => other.Any(p => !p.OsShutdownBySoc.Value.IsEnabled), "the SOC shutdown disabled");
        // Disabling the SOC shutdown clears only IsEnabled; its value stays 45.
        Assert.Equal(45, other.Last().OsShutdownBySoc.Value.Value);

        other.Clear();
        // Reset brings the SOC shutdown back to its standard 20 and disables it, for every client.
        await hub.InvokeAsync("UpsSettingsReset");
        await Wait.For(() => other.Any(p => p.OsShutdownBySoc.Value.Value == 20 && !p.OsShutdownBySoc.Value.IsEnabled), "the reset parameters at all clients");
    }

    [Fact]
    public async Task EditedConfigFileTakesEffectWhileRunning()
    {
        using var standIn = new UpsStandIn();
        using var server = new ServerProcess(c => { });
        // DevicePort is "Auto", as on a first start: the edit lands while that search goes through the ports
        server.EditConfig(c => c.DeviceSettings.DevicePort = standIn.Port);
        await WaitForDeviceAsync(server);
        // mute makes the UpsStandIn stop answering, so the server must report the connection lost;
        // unmute lets it connect again.
        standIn.Send("mute");
        await Wait.For(() => !ReceiveAllValuesAsync(server).Result.Controller.IsDeviceConnected, "the connection lost on the new port", 30);
        standIn.Send("unmute");
        await WaitForDeviceAsync(server);

        // One edit changes three sections. Each reload is checked through its own line in the
        // server's output.
        server.EditConfig(c =>
        {
            c.EmailSettings.ReceiverAddress = "admin@example.org";
            c.ShutdownSettings.ShutdownBySOC.Value = 15;
            c.ServerSettings.EnableBroadcastNotifications = false;
        });
        await Wait.For(() => server.Output.Contains("Email Settings in configuration file has changed."), "the e-mail settings reloaded");
        await Wait.For(() => server.Output.Contains("Shutdown Settings in configuration file has changed."), "the shutdown settings reloaded");
        await Wait.For(() => server.Output.Contains("Broadcast notifications setting changed from True to False"), "the broadcast setting reloaded");
        // the server's output of the reconnection came before that of the reloads; reported once after the loss
        Assert.Single(server.Output.SkipWhile(line => line != "Peripheral connection to the device lost!"), line => line == "Peripheral connection to the device established.");
        // The reloads and the reconnection must not have ended the process.
        Assert.False(server.HasExited);
    }

    [Fact]
    public async Task ServerStopsWhenAskedWhileReadingTheDevice()
    {
        using var standIn = new UpsStandIn();
        using var server = new ServerProcess(c => c.DeviceSettings.DevicePort = standIn.Port);
        await WaitForDeviceAsync(server);
        // The stop request arrives while the server is reading the device; it must exit within 10
        // seconds.
        server.Terminate();
        await Wait.For(() => server.HasExited, "the server's exit", 10);
    }
}
