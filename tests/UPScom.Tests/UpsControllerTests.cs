/*
 * Runs UpsController inside the test process, without the server, against a UpsStandIn, and checks
 * it through Controller, UpsDevice and the messages a ListLoggerProvider collects. StartController
 * writes a config file, points UPScomConfig.ConfigFilename at it, builds an IConfiguration over it
 * and starts the controller. Each test stops the controller in finally, so the device reading ends
 * even when an assertion fails.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using UPScom.Lib.Configuration;
using UPScom.Lib.Controllers.Ups;
using UPScom.Lib.Models.Bases;
using UPScom.Lib.Models.UpsDevices;

namespace UPScom.Tests;

public class UpsControllerTests
{
    /// <summary>
    /// Starts a UpsController as the server builds it, on a config file of its own.
    /// </summary>
    internal static UpsController StartController(string port, ListLoggerProvider log, Action<AppConfigRoot>? configure = null)
    {
        // Settings start from a new AppConfigRoot. Only the port is set here, before the caller's
        // optional edit.
        var root = new AppConfigRoot();
        root.DeviceSettings.DevicePort = port;
        configure?.Invoke(root);
        // Each call gets a new temporary directory, so one test never reads a config file written
        // by another.
        UPScomConfig.ConfigFilename = Path.Combine(Directory.CreateTempSubdirectory().FullName, "UPScomConfig.json");
        UPScomConfig.WriteObjectToJsonFile(root, UPScomConfig.ConfigFilename);
        // optional: false makes Build throw if the file is missing. reloadOnChange lets edits to
        // the file reach the controller while it runs.
        IConfiguration config = new ConfigurationBuilder().AddJsonFile(UPScomConfig.ConfigFilename, optional: false, reloadOnChange: true).Build();
        // The Debug level lets the controller's debug messages reach the list as well.
        var controller = new UpsController(LoggerFactory.Create(b => b.AddProvider(log).SetMinimumLevel(LogLevel.Debug)), config);
        controller.Start();
        return controller;
    }

    [Fact]
    public async Task ControllerFindsTheDeviceAndReadsItsValues()
    {
        using var standIn = new UpsStandIn();
        var controller = StartController(standIn.Port, new ListLoggerProvider());
        try
        {
            // Connected alone is not enough: the manufacturer only has the expected value once the
            // device info has been read.
            await Wait.For(() => controller.Controller.IsDeviceConnected && controller.UpsDevice?.DeviceInfo.Manufacturer.Value == "Mirotec Elektronik GmbH", "device info");
            // The default model of UpsStandIn is handled by the StdUpsGen2 class.
            Assert.IsType<StdUpsGen2>(controller.UpsDevice);
            Assert.Equal("UPSI-2406DP2", controller.UpsDevice.DeviceInfo.DeviceModel.Value);
            // 60 is the standard value of the timer shutdown, so seeing it means the parameters
            // have been read.
            await Wait.For(() => controller.UpsDevice.Parameter.OsShutdownByTimer.Value.StdVal == 60, "the parameters");

            standIn.Send("soc 42");
            // The new state of charge only shows after the controller's next poll of the device.
            await Wait.For(() => controller.UpsDevice.Battery.Soc.Value == 42, "the polled state of charge");
            Assert.True(controller.UpsDevice.UpsStatusFlags.Value.IsCharging);
        }
        finally
        {
            controller.Stop();
        }
    }

    [Fact]
    public async Task ControllerWithoutDeviceReportsNoConnection()
    {
        var log = new ListLoggerProvider();
        var controller = StartController("/tmp/no-such-ups", log);
        try
        {
            // the search at start and the next one, each trying the two device classes
            await Wait.For(() => log.Messages.Count(m => m.Contains("Port '/tmp/no-such-ups' is not present")) >= 4, "two searches");
            Assert.False(controller.Controller.IsDeviceConnected);
            Assert.DoesNotContain("Peripheral connection to the device lost!", log.Messages);
        }
        finally
        {
            controller.Stop();
        }
    }

    [Fact]
    public async Task UpsiClassReadsTheLedErrorCodeAndLogsItsChange()
    {
        // This model makes the controller choose Upsi_1208_2406, the class checked here for
        // reading the LED error code.
        using var standIn = new UpsStandIn("UPSI-2406");
        var log = new ListLoggerProvider();
        var controller = StartController(standIn.Port, log);
        try
        {
            await Wait.For(() => controller.Controller.IsDeviceConnected && controller.UpsDevice is Upsi_1208_2406, "the UPSI class connected");
            await Task.Delay(3000);
            standIn.Send("led 5");
            // The log line gives both the code and its meaning: code 5 is logged as UPS failure.
            await Wait.For(() => log.Messages.Contains("LED Error Code changed to: 5 - UPS failure"), "the LED code change logged");
        }
        finally
        {
            controller.Stop();
        }
    }

    [Fact]
    public async Task ParameterIsWrittenAndResetOnTheDevice()
    {
        using var standIn = new UpsStandIn();
        var controller = StartController(standIn.Port, new ListLoggerProvider());
        try
        {
            await Wait.For(() => controller.UpsDevice?.Parameter.OsShutdownBySoc.Value.StdVal == 20, "the parameters");
            // A reference to the controller's own object is kept. The waits below expect the
            // read-back values to arrive in this same object.
            UpsValue<UpsParameter> bySoc = controller.UpsDevice.Parameter.OsShutdownBySoc;

            // as a client sends it back to UpsSettingsHub.UpsSettingsChanged
            await controller.Hub_SaveParameter(new UpsValue<UpsParameter> { Name = bySoc.Name, Value = new UpsParameter { IsEnabled = true, Value = 35 } });
            // The write only shows once the parameters have been read back from the device.
            await Wait.For(() => bySoc.Value.IsEnabled && bySoc.Value.Value == 35, "the written parameter read back");

            await controller.Hub_ResetParameter();
            // After the reset, the parameters are asked for again with GetCommandParameter, so the
            // reset values are read back into bySoc.
            await controller.SendDataToDevice(controller.UpsDevice.GetCommandParameter());
            // Reset gives the standard 20, disabled.
            await Wait.For(() => !bySoc.Value.IsEnabled && bySoc.Value.Value == 20, "the reset parameter read back");
        }
        finally
        {
            controller.Stop();
        }
    }

    [Fact]
    public async Task ConnectionIsLostAndRegained()
    {
        using var standIn = new UpsStandIn();
        var log = new ListLoggerProvider();
        var controller = StartController(standIn.Port, log);
        try
        {
            await Wait.For(() => controller.Controller.IsDeviceConnected && controller.UpsDevice?.DeviceInfo.DeviceModel.Value == "UPSI-2406DP2", "the device connected");
            // mute makes the UpsStandIn stop answering, so the controller must detect the loss.
            standIn.Send("mute");
            // logged after the broadcast script has run, so it is waited for, not only the state
            await Wait.For(() => log.Messages.Contains("Peripheral connection to the device lost!"), "the connection lost", 30);
            Assert.False(controller.Controller.IsDeviceConnected);
            // The pending read must end by cancellation, logged with a message ending in
            // canceled., and not as a read error.
            await Wait.For(() => log.Messages.Any(m => m.EndsWith("canceled.")), "the read ended");
            Assert.DoesNotContain(log.Messages, m => m.StartsWith("Error in asyncronous read"));

            standIn.Send("unmute");
            // After unmute, the controller must find the device again and read its info, within 30
            // seconds.
            await Wait.For(() => controller.Controller.IsDeviceConnected && controller.UpsDevice?.DeviceInfo.Manufacturer.Value == "Mirotec Elektronik GmbH", "the connection regained", 30);
            Assert.Contains("Peripheral connection to the device established.", log.Messages);
        }
        finally
        {
            controller.Stop();
        }
    }
}
