using System.Net;
using System.Net.Sockets;
using netDumbster.smtp;
using UPScom.Lib.Configuration;

namespace UPScom.Tests;

public class PowerEventTests
{
    private static void MailTo(AppConfigRoot config, SimpleSmtpServer smtp)
    {
        // Only the connection fields are set here; each test turns on the mail events it needs.
        config.EmailSettings.SMTPServer = "127.0.0.1";
        config.EmailSettings.SMTPPort = smtp.Configuration.Port;
        config.EmailSettings.SenderAddress = "ups@example.org";
        config.EmailSettings.ReceiverAddress = "admin@example.org";
    }

    /// <summary>
    /// Passes each connection on to the SMTP server only after a delay, as a mail server far away answers.
    /// </summary>
    private static TcpListener SlowRelayTo(SimpleSmtpServer smtp, TimeSpan delay)
    {
        // Port 0 lets the system pick a free port; the test reads it back from LocalEndpoint.
        var relay = new TcpListener(IPAddress.Loopback, 0);
        relay.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client = await relay.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    // The server connection opens only after the delay, so the mail client waits
                    // that long for the SMTP greeting.
                    await Task.Delay(delay);
                    using TcpClient server = new("127.0.0.1", smtp.Configuration.Port);
                    using (client)
                        await Task.WhenAny(client.GetStream().CopyToAsync(server.GetStream()), server.GetStream().CopyToAsync(client.GetStream()));
                });
            }
        });
        return relay;
    }

    /// <summary>
    /// Waits until the server reads the device and has bound its status change events (two seconds after connecting).
    /// </summary>
    private static async Task WaitForDeviceEventsAsync(ServerProcess server)
    {
        await Wait.For(() => server.Output.Any(line => line.StartsWith("Start asyncronous read")), "the device connected");
        // Three seconds leave one second of margin over the two seconds the events need after
        // connecting.
        await Task.Delay(3000);
    }

    [Fact]
    public async Task PowerFailMailArrives()
    {
        using var smtp = SimpleSmtpServer.Start();
        using var standIn = new UpsStandIn();
        var controller = UpsControllerTests.StartController(standIn.Port, new ListLoggerProvider(), c =>
        {
            MailTo(c, smtp);
            c.EmailSettings.MailOnPowerFail = true;
        });
        try
        {
            await Wait.For(() => controller.Controller.IsDeviceConnected && controller.UpsDevice?.DeviceInfo.DeviceModel.Value == "UPSI-2406DP2", "the device connected");
            // The same three-second wait for event binding as in WaitForDeviceEventsAsync, which
            // watches server output and does not apply here.
            await Task.Delay(3000);
            standIn.Send("power off");
            await Wait.For(() => smtp.ReceivedEmail.Any(m => m.Subject == "Warning: Power Fail detected!"), "the power fail mail");
            string body = smtp.ReceivedEmail.First(m => m.Subject == "Warning: Power Fail detected!").MessageParts[0].BodyData;
            // Line endings are set to CRLF first, so the table row matches however the mail body
            // ended its lines.
            Assert.Contains("<td class=\"tg-prop\">Power Present:</td>\r\n<td class=\"tg-propval\">False</td>", body.ReplaceLineEndings("\r\n"));
            Assert.Contains("UPSI-2406DP2", body);
        }
        finally
        {
            controller.Stop();
        }
    }

    [Fact]
    public async Task ShutdownByTimeSignalsTheUpsRunsTheProgramAndShutsDown()
    {
        using var smtp = SimpleSmtpServer.Start();
        using TcpListener slowSmtp = SlowRelayTo(smtp, TimeSpan.FromSeconds(3));
        using var standIn = new UpsStandIn();
        string programOutput = Path.Combine(Path.GetTempPath(), "upscom-run-" + Guid.NewGuid().ToString("N"));
        using var server = new ServerProcess(c =>
        {
            c.DeviceSettings.DevicePort = standIn.Port;
            MailTo(c, smtp);
            c.EmailSettings.SMTPPort = ((IPEndPoint)slowSmtp.LocalEndpoint).Port;
            c.EmailSettings.MailOnShutdown = true;
            c.ShutdownSettings.ShutdownByTime = new() { Enabled = true, Value = 3 };
            c.ShutdownSettings.StartAppBeforeShutdown = new()
            {
                Enabled = true,
                // more on its error output than a pipe holds
                Value = new() { ProgramName = "/bin/sh", Arguments = $"-c \"pwd > {programOutput}; echo $0 >> {programOutput}; yes | head -c 100000 >&2\" argument", WorkingDirectory = "/tmp" }
            };
        });
        await WaitForDeviceEventsAsync(server);

        standIn.Send("power off");
        // Up to 30 seconds are allowed: the 3-second timer, the slow mail and the program all come
        // before the exit.
        await Wait.For(() => server.HasExited, "the server's exit", 30);
        Assert.Contains("shutdown signal received", standIn.Output);
        Assert.Contains(smtp.ReceivedEmail, m => m.Subject == "Info: Shutdown and Power Off initiated.");
        // "/tmp" from pwd shows that the working directory was used; "argument" shows that the
        // first operand after the sh -c script became $0.
        Assert.Equal(["/tmp", "argument"], File.ReadAllLines(programOutput));
        // The marker is written by the replaced system_shutdown.sh, so the system shutdown step
        // ran.
        Assert.True(File.Exists(server.ShutdownMarker));
    }

    [Fact]
    public async Task PowerReturningCancelsShutdownByTime()
    {
        using var standIn = new UpsStandIn();
        using var server = new ServerProcess(c =>
        {
            c.DeviceSettings.DevicePort = standIn.Port;
            c.ShutdownSettings.ShutdownByTime = new() { Enabled = true, Value = 3 };
        });
        await WaitForDeviceEventsAsync(server);

        standIn.Send("power off");
        await Task.Delay(1000);
        standIn.Send("power on");
        // One second off plus five seconds after power returned is six in all, well past the
        // 3-second timer, and still no shutdown happens.
        await Task.Delay(5000);
        Assert.False(server.HasExited);
        Assert.False(File.Exists(server.ShutdownMarker));
    }

    [Fact]
    public async Task ShutdownBySocStartsAtTheSetStateOfCharge()
    {
        using var standIn = new UpsStandIn();
        using var server = new ServerProcess(c =>
        {
            c.DeviceSettings.DevicePort = standIn.Port;
            c.ShutdownSettings.ShutdownBySOC = new() { Enabled = true, Value = 30 };
        });
        await WaitForDeviceEventsAsync(server);

        standIn.Send("power off");
        // 31 is one point above the threshold of 30, so no shutdown may start.
        standIn.Send("soc 31");
        await Task.Delay(2000);
        Assert.False(server.HasExited);
        // 29 is below the threshold, so shutdown must follow.
        standIn.Send("soc 29");
        await Wait.For(() => server.HasExited, "the server's exit", 30);
        Assert.Contains("shutdown signal received", standIn.Output);
        Assert.True(File.Exists(server.ShutdownMarker));
    }

    [Fact]
    public async Task BroadcastMessagesFollowTheirSetting()
    {
        using var standIn = new UpsStandIn();
        using var server = new ServerProcess(c => c.DeviceSettings.DevicePort = standIn.Port);
        await WaitForDeviceEventsAsync(server);

        standIn.Send("power off");
        // The replaced system_message.sh appends each broadcast to messages.txt, so the text
        // appearing there shows a broadcast was sent.
        await Wait.For(() => File.Exists(server.MessagesFile) && File.ReadAllText(server.MessagesFile).Contains("Input power fail!"), "the power fail message");

        server.EditConfig(c => c.ServerSettings.EnableBroadcastNotifications = false);
        // The reload is confirmed by the server's own log line before power returns, so the event
        // is handled with the new setting.
        await Wait.For(() => server.Output.Contains("Broadcast notifications setting changed from True to False"), "the setting reloaded");
        standIn.Send("power on");
        await Wait.For(() => server.Output.Contains("Input power is OK."), "the power returned");
        // The extra second gives the message script time to write, had it been run.
        await Task.Delay(1000);
        Assert.DoesNotContain("Input power is OK.", File.ReadAllText(server.MessagesFile));
    }
}
