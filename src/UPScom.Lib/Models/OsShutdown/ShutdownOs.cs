/*
 * Holds the operating-system shutdown settings as editable UpsValue objects.
 * SetNewShutdownSettings fills them from a ShutdownSettings configuration, and HasSettingsChanged
 * compares them with one, so callers can skip a save when nothing differs.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using UPScom.Lib.Configuration;
using UPScom.Lib.Models.Bases;

namespace UPScom.Lib.Models.OsShutdown;

/// <summary>
/// Settings of the operating system shutdown in battery mode.
/// </summary>
public class ShutdownOs
{
    private readonly ILogger<ShutdownOs> _logger = NullLogger<ShutdownOs>.Instance;

    /// <summary>
    /// Time on battery in seconds; it counts only while IsEnabled is true.
    /// </summary>
    public UpsEnableValue<uint> ShutdownByTime { get; set; } = new("Shutdown By Time", "s", true, "Shut down the operating system when the input power has failed for this time.");
    /// <summary>
    /// State-of-charge threshold in percent; it counts only while IsEnabled is true.
    /// </summary>
    public UpsEnableValue<byte> ShutdownBySOC { get; set; } = new("Shutdown By State Of Charge", "%", true, "Shut down the operating system when the state of charge falls to this value on battery.");
    /// <summary>
    /// BroadcastSettingsHub keeps this value from remote callers and takes it only from a page on
    /// the same computer.
    /// </summary>
    public UpsEnableValue<ProcessInfoObjekt> RunProgram { get; set; } = new("Run Program Before Shutdown", "", true, "Run this program with its arguments and working directory before the shutdown.");
    public UpsValue<bool> ForceShutdown { get; set; } = new("Force Shutdown", "", true, "Power off at once, without closing the running programs.");

    public ShutdownOs() { }

    public ShutdownOs(ILogger<ShutdownOs> logger, ShutdownSettings settings)
    {
        _logger = logger;
        SetNewShutdownSettings(settings);
    }

    /// <summary>
    /// Returns true if any of the settings differs from the current values.
    /// </summary>
    public bool HasSettingsChanged(ShutdownSettings settings)
    {
        // The program is compared field by field: name, arguments and working directory. Two
        // separate objects with the same three strings therefore count as unchanged.
        ProcessInfoObjekt program = settings.StartAppBeforeShutdown.Value;
        return ShutdownByTime.IsEnabled != settings.ShutdownByTime.Enabled ||
            ShutdownByTime.Value != settings.ShutdownByTime.Value ||
            ShutdownBySOC.IsEnabled != settings.ShutdownBySOC.Enabled ||
            ShutdownBySOC.Value != settings.ShutdownBySOC.Value ||
            RunProgram.IsEnabled != settings.StartAppBeforeShutdown.Enabled ||
            RunProgram.Value.ProgramName != program.ProgramName ||
            RunProgram.Value.Arguments != program.Arguments ||
            RunProgram.Value.WorkingDirectory != program.WorkingDirectory ||
            ForceShutdown.Value != settings.ForceShutdown;
    }

    /// <summary>
    /// Takes over the settings.
    /// </summary>
    public void SetNewShutdownSettings(ShutdownSettings settings)
    {
        ShutdownByTime.IsEnabled = settings.ShutdownByTime.Enabled;
        ShutdownByTime.Value = settings.ShutdownByTime.Value;
        ShutdownBySOC.IsEnabled = settings.ShutdownBySOC.Enabled;
        ShutdownBySOC.Value = settings.ShutdownBySOC.Value;
        RunProgram.IsEnabled = settings.StartAppBeforeShutdown.Enabled;
        // The program is taken as one value, while HasSettingsChanged looks at its three fields.
        RunProgram.Value = settings.StartAppBeforeShutdown.Value;
        ForceShutdown.Value = settings.ForceShutdown;
        // Logged at debug level, so it is visible only when debug logging is enabled.
        _logger.LogDebug("Shutdown settings set.");
    }
}
