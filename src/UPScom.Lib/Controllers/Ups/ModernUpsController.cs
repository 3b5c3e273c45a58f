/*
 * Reacts to live changes in email, device and shutdown settings. The constructor subscribes to
 * three options monitors and to a file-change event, then starts the file monitor. Each options
 * callback logs the change. Email settings get a server and port check before the reconfigure
 * step, device changes start a reconnect on a thread-pool task that is not awaited, and shutdown
 * changes go to the policy update. The reconfigure, reconnect and policy steps shown here only log
 * or wait. StopAsync stops the file monitor and ends the three subscriptions, and Dispose also
 * unhooks the file-change handler and disposes the monitor.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using UPScom.Lib.Configuration;

namespace UPScom.Lib.Controllers.Ups;

/// <summary>
/// Modern UPS Controller using IOptionsMonitor for configuration management
/// </summary>
public class ModernUpsController : IUpsController
{
    private readonly ILogger<ModernUpsController> _logger;
    private readonly IOptionsMonitor<EmailSettingsOptions> _emailOptions;
    private readonly IOptionsMonitor<DeviceSettingsOptions> _deviceOptions;
    private readonly IOptionsMonitor<ShutdownSettingsOptions> _shutdownOptions;
    private readonly IConfigurationChangeMonitor _configMonitor;
    
    /// <summary>
    /// Handles returned by OnChange. Disposing one ends that callback subscription, and both
    /// StopAsync and Dispose dispose all three.
    /// </summary>
    private readonly IDisposable? _emailOptionsChangeListener;
    private readonly IDisposable? _deviceOptionsChangeListener;
    private readonly IDisposable? _shutdownOptionsChangeListener;

    public ModernUpsController(
        ILogger<ModernUpsController> logger,
        IOptionsMonitor<EmailSettingsOptions> emailOptions,
        IOptionsMonitor<DeviceSettingsOptions> deviceOptions,
        IOptionsMonitor<ShutdownSettingsOptions> shutdownOptions,
        IConfigurationChangeMonitor configMonitor)
    {
        _logger = logger;
        _emailOptions = emailOptions;
        _deviceOptions = deviceOptions;
        _shutdownOptions = shutdownOptions;
        _configMonitor = configMonitor;
        
        // Subscribe to configuration changes
        _emailOptionsChangeListener = _emailOptions.OnChange(OnEmailSettingsChanged);
        _deviceOptionsChangeListener = _deviceOptions.OnChange(OnDeviceSettingsChanged);
        _shutdownOptionsChangeListener = _shutdownOptions.OnChange(OnShutdownSettingsChanged);
        
        // Subscribe to file change events
        _configMonitor.ConfigurationChanged += OnConfigurationChanged;
        
        // Start monitoring for file changes
        _configMonitor.StartMonitoring();
    }

    private void OnEmailSettingsChanged(EmailSettingsOptions options, string? name)
    {
        _logger.LogInformation("Email settings changed: {Name}", name ?? "Default");
        
        // Validate new settings
        if (string.IsNullOrEmpty(options.SMTPServer))
        {
            _logger.LogWarning("SMTP Server is not configured");
        }
        
        // A port outside 1 to 65535, like an empty server, is only logged. Neither check stops the
        // options from reaching ReconfigureEmailService.
        if (options.SMTPPort <= 0 || options.SMTPPort > 65535)
        {
            _logger.LogError("Invalid SMTP Port: {Port}", options.SMTPPort);
        }
        
        ReconfigureEmailService(options);
    }

    private void OnDeviceSettingsChanged(DeviceSettingsOptions options, string? name)
    {
        _logger.LogInformation("Device settings changed: {Name}", name ?? "Default");
        
        // Runs the reconnect on the thread pool, so the change callback returns at once instead of
        // waiting out the one-second delay. ReconnectDeviceAsync catches and logs its own
        // exceptions, so nothing faults the discarded task.
        _ = Task.Run(async () => await ReconnectDeviceAsync(options));
    }

    private void OnShutdownSettingsChanged(ShutdownSettingsOptions options, string? name)
    {
        _logger.LogInformation("Shutdown settings changed: {Name}", name ?? "Default");
        
        UpdateShutdownPolicies(options);
    }

    private void OnConfigurationChanged(string message)
    {
        _logger.LogInformation("Configuration change detected: {Message}", message);
        // The IOptionsMonitor will automatically detect and reload changes
    }

    private void ReconfigureEmailService(EmailSettingsOptions options)
    {
        _logger.LogDebug("Reconfiguring email service with server: {Server}:{Port}", 
            options.SMTPServer, options.SMTPPort);
    }

    /// <summary>
    /// Every exception is caught and logged here, because no caller awaits this task.
    /// </summary>
    private async Task ReconnectDeviceAsync(DeviceSettingsOptions options)
    {
        try
        {
            _logger.LogInformation("Reconnecting to device: {DeviceName} on port: {Port}", 
                options.DeviceName, options.DevicePort);
            
            // Simulate device reconnection
            await Task.Delay(1000);
            
            _logger.LogInformation("Device reconnection completed");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to reconnect device");
        }
    }

    private void UpdateShutdownPolicies(ShutdownSettingsOptions options)
    {
        _logger.LogDebug("Updating shutdown policies - TimeEnabled: {TimeEnabled}, SOCEnabled: {SOCEnabled}",
            options.ShutdownByTime.Enabled, options.ShutdownBySOC.Enabled);
    }

    public UpsController GetInstance()
    {
        throw new NotImplementedException("Use dependency injection instead");
    }

    public void Start()
    {
        // Calls StartAsync without awaiting it. StartAsync only logs and then completes, so the
        // returned task is already finished when this returns.
        StartAsync();
    }

    public void Stop()
    {
        StopAsync();
    }

    public async Task StartAsync()
    {
        _logger.LogInformation("Modern UPS Controller starting...");
        await Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        _logger.LogInformation("Modern UPS Controller stopping...");
        // After this no option or file-change callbacks run. The monitor object itself stays alive
        // until Dispose.
        _configMonitor?.StopMonitoring();
        _emailOptionsChangeListener?.Dispose();
        _deviceOptionsChangeListener?.Dispose();
        _shutdownOptionsChangeListener?.Dispose();
        await Task.CompletedTask;
    }

    public void Dispose()
    {
        // Unhooking before disposal drops the monitor's delegate reference to this controller.
        _configMonitor.ConfigurationChanged -= OnConfigurationChanged;
        _configMonitor?.Dispose();
        _emailOptionsChangeListener?.Dispose();
        _deviceOptionsChangeListener?.Dispose();
        _shutdownOptionsChangeListener?.Dispose();
        GC.SuppressFinalize(this);
    }
}
