/*
 * Tests library pieces inside the test process: configuration reload reaching the UPS controller,
 * startup validation of settings, command lookup, the file event log, text wrapping, date
 * rounding, serial port cancellation and logging, SMTP delivery, and change detection for e-mail
 * and shutdown settings. The assembly attribute turns off parallel runs, so these tests run one
 * after another. Most tests build their subject directly or from a small service collection with a
 * temporary config file, then check results through returned values, collected log lines or the
 * mails a local SMTP server received.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using netDumbster.smtp;
using UPScom.Lib.Configuration;
using UPScom.Lib.Controllers.Ups;
using UPScom.Lib.Helpers;
using UPScom.Lib.IO.SerialPort;
using UPScom.Lib.Models.Bases;
using UPScom.Lib.Models.Email;
using UPScom.Lib.Models.OsShutdown;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UPScom.Tests;

public class LibraryTests
{
    [Fact]
    public async Task EditingTheEmailSectionOfTheConfigFileIsLoggedByModernUpsController()
    {
        // A fresh temporary folder gives each run its own config file, so a file change here
        // reaches only this test's configuration.
        string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "UPScomConfig.json");
        UPScomConfig.WriteObjectToJsonFile(new AppConfigRoot(), file);
        // reloadOnChange is what lets the later rewrite of the file reach the controller; without
        // it no change message would ever be logged.
        IConfiguration config = new ConfigurationBuilder().AddJsonFile(file, optional: false, reloadOnChange: true).Build();
        var log = new ListLoggerProvider();
        var services = new ServiceCollection().AddLogging(b => b.AddProvider(log)).AddUpsConfiguration(config);
        services.AddSingleton<ModernUpsController>();
        using var provider = services.BuildServiceProvider();
        // a controller disposed before: the monitor, which the next one starts again, calls it no more
        var disposedLog = new ListLoggerProvider();
        // ActivatorUtilities takes the remaining constructor arguments from the provider but uses
        // the logger given here, so only the disposed controller writes to disposedLog.
        ActivatorUtilities.CreateInstance<ModernUpsController>(provider, LoggerFactory.Create(b => b.AddProvider(disposedLog)).CreateLogger<ModernUpsController>()).Dispose();
        // Resolving the singleton builds the controller that must react to the edit.
        provider.GetRequiredService<ModernUpsController>();

        var changed = new AppConfigRoot();
        changed.EmailSettings.SMTPServer = "mail.example.org";
        // Only the SMTP server differs from the defaults, so the e-mail section is the one change
        // to report.
        UPScomConfig.WriteObjectToJsonFile(changed, file);

        // Two separate messages are expected: one about the e-mail settings, and the generic
        // change message the monitor passes on.
        await Wait.For(() => log.Messages.Any(m => m.StartsWith("Email settings changed")), "the e-mail change logged");
        await Wait.For(() => log.Messages.Any(m => m.StartsWith("Configuration change detected")), "the change passed on by the monitor");
        // Checked only after both waits, so the monitor has had time to call any controller it
        // still holds.
        Assert.DoesNotContain(disposedLog.Messages, m => m.StartsWith("Configuration change detected"));
    }

    [Fact]
    public void OutOfRangeSettingsAreRefusedAtStart()
    {
        var root = new AppConfigRoot();
        // Each value lies just outside its range: port 70000 is above 65535, a shutdown time of 0
        // is below 1, and a battery level of 101 is above 100.
        root.ServerSettings.TCPPort = "70000";
        root.ShutdownSettings.ShutdownByTime.Value = 0;
        root.EmailSettings.MailOnBatteryLow.Value = 101;
        string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "UPScomConfig.json");
        UPScomConfig.WriteObjectToJsonFile(root, file);
        IConfiguration config = new ConfigurationBuilder().AddJsonFile(file).Build();
        using var provider = new ServiceCollection().AddUpsConfiguration(config).BuildServiceProvider();

        // All three failures arrive together as inner exceptions of one AggregateException, so
        // validation goes on after the first bad value.
        var error = Assert.Throws<AggregateException>(() => provider.GetRequiredService<IStartupValidator>().Validate());
        Assert.Contains(error.InnerExceptions, e => e.Message.Contains("TCP Port must be between 1 and 65535"));
        Assert.Contains(error.InnerExceptions, e => e.Message.Contains("Shutdown time must be between 1 and 3600 seconds"));
        Assert.Contains(error.InnerExceptions, e => e.Message.Contains("Battery level must be between 0 and 100"));
    }

    [Fact]
    public void CheckIfCommandIsPresentFindsOnlyExistingCommands()
    {
        Assert.True(Platform.CheckIfCommandIsPresent("sh"));
        // A name that no command carries must give false rather than an error.
        Assert.False(Platform.CheckIfCommandIsPresent("no-such-command-upscom"));
    }

    [Fact]
    public void EventLogIsReadBackAndReset()
    {
        new UPSComFileLogger().WriteEvent("Input power fail; on battery", LogEventEntry.LogType.WARNING);
        // read and reset by loggers that have written nothing yet, as after a restart
        LogEventEntry last = new UPSComFileLogger().GetAllLogEvents()![^1];
        Assert.Equal(LogEventEntry.LogType.WARNING, last.Type);
        Assert.Equal("Input power fail; on battery", last.Message);
        // The entry's time is local time, as comparing it with DateTime.Now within one minute
        // shows.
        Assert.InRange(DateTime.Now - last.Time, TimeSpan.Zero, TimeSpan.FromMinutes(1));

        new UPSComFileLogger().ResetAllLogEvents();
        // A reset does not leave the log empty; it holds exactly one entry, the "Logs deleted"
        // note.
        Assert.Equal("Logs deleted", Assert.Single(new UPSComFileLogger().GetAllLogEvents()!).Message);
    }

    [Fact]
    public void WordWrapKeepsTheBreakCharacters()
    {
        string text = "UPScom: Input power fail! System shutdown in 00:05:00 (by time).";
        string wrapped = text.WordWrap(20);
        Assert.Contains(Environment.NewLine, wrapped);
        // Removing only the inserted line breaks gives back the text, so no space or other
        // character at a break point is dropped.
        Assert.Equal(text, wrapped.Replace(Environment.NewLine, ""));
    }

    [Fact]
    public void WrapCutsALongWordWithoutLosingACharacter()
    {
        // "abcdefghij" is longer than the width of 4, so it is cut into "abcd", "efgh" and "ij",
        // and "klm" then starts its own line.
        Assert.Equal(new[] { "abcd", "efgh", "ij", "klm" }, Text.Wrap("abcdefghij klm", 4));
    }

    [Fact]
    public void RoundingUpKeepsATimeOnTheBoundary()
    {
        var quarter = new DateTime(2026, 12, 12, 10, 15, 0);
        // 10:15:00 already lies on a 15-minute boundary, so rounding up keeps it.
        Assert.Equal(quarter, Date_Time.RoundDateTime(quarter, 15, Date_Time.eRoundingDirection.up));
        // One tick before the boundary rounds up to that boundary, not to the next quarter.
        Assert.Equal(quarter, Date_Time.RoundDateTime(quarter.AddTicks(-1), 15, Date_Time.eRoundingDirection.up));
    }

    [Fact]
    public async Task CancelledReadIsNoPortError()
    {
        using var standIn = new UpsStandIn();
        using var port = new SerialPortManager(standIn.Port, 38400);
        int errors = 0;
        port.IOErrorReceived += (_, _) => errors++;
        // Open returns 0 on success; on failure it returns -1, as the next test shows.
        Assert.Equal(0, port.Open());

        using var cancel = new CancellationTokenSource();
        Task<int> read = port.ReadBytesAsync(new byte[64], 64, cancel.Token);
        // The read is cancelled while it is still waiting for data.
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => read);
        using var cancelMemory = new CancellationTokenSource();
        // The Memory overload is checked the same way, since it takes its own path.
        read = port.ReadBytesAsync(new Memory<byte>(new byte[64]), cancelMemory.Token);
        cancelMemory.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => read);
        // A cancelled read must not raise IOErrorReceived, or callers would treat a normal stop as
        // a port fault.
        Assert.Equal(0, errors);
    }

    [Fact]
    public void SerialPortManagerLogsToAnyLoggerOrNone()
    {
        var log = new ListLoggerProvider();
        // A path that does not exist makes Open return -1 and log that the port is not present
        // through the given provider.
        Assert.Equal(-1, new SerialPortManager("/tmp/no-such-ups", 38400, log).Open());
        Assert.Contains(log.Messages, m => m.Contains("Port '/tmp/no-such-ups' is not present"));
        // A null logger provider must not throw; the result is still -1.
        Assert.Equal(-1, new SerialPortManager("/tmp/no-such-ups", 38400, null!).Open());
    }

    [Fact]
    public async Task HtmlEmailIsDeliveredBySmtp()
    {
        // netDumbster listens on a free local port, read back through smtp.Configuration.Port.
        using var smtp = SimpleSmtpServer.Start();
        var email = new MimeSmtpEmail();
        email.SmtpServer.Value = "127.0.0.1";
        email.SmtpPort.Value = smtp.Configuration.Port;
        email.SenderAddress.Value = "ups@example.org";
        email.ReceiverAddress.Value = "admin@example.org";

        await email.Send_HTML_Email("Warning: Power Fail detected!", "<b>Power Fail</b>", CancellationToken.None);

        var mail = Assert.Single(smtp.ReceivedEmail);
        Assert.Equal("Warning: Power Fail detected!", mail.Subject);
        Assert.Equal("admin@example.org", Assert.Single(mail.ToAddresses).Address);
        // The HTML markup arrives unchanged in the first message part.
        Assert.Contains("<b>Power Fail</b>", mail.MessageParts[0].BodyData);
    }

    [Fact]
    public void EmailSettingsChangeIsDetectedAndApplied()
    {
        var email = new MimeSmtpEmail(NullLogger<MimeSmtpEmail>.Instance, new EmailSettings());
        // Settings equal to those the object was built with count as no change.
        Assert.False(email.HasSettingsChanged(new EmailSettings()));

        var changed = new EmailSettings { MailOnUsbFail = true };
        Assert.True(email.HasSettingsChanged(changed));
        email.SetNewEmailSettings(changed);
        // MailOnUsbFail in the settings appears on the mailer as MailOnConnectionFail.
        Assert.True(email.MailOnConnectionFail.Value);
        // Once applied, the same settings no longer count as a change, so the comparison is made
        // against the applied values.
        Assert.False(email.HasSettingsChanged(changed));
    }

    [Fact]
    public void ShutdownSettingsChangeIsDetectedAndApplied()
    {
        var shutdown = new ShutdownOs(NullLogger<ShutdownOs>.Instance, new ShutdownSettings());
        Assert.False(shutdown.HasSettingsChanged(new ShutdownSettings()));

        var changed = new ShutdownSettings();
        // The change lies inside a nested value, and it is still detected.
        changed.StartAppBeforeShutdown.Value.WorkingDirectory = "/tmp";
        Assert.True(shutdown.HasSettingsChanged(changed));
        shutdown.SetNewShutdownSettings(changed);
        Assert.Equal("/tmp", shutdown.RunProgram.Value.WorkingDirectory);
        Assert.False(shutdown.HasSettingsChanged(changed));
    }
}
