using Microsoft.Extensions.Options;

namespace UPScom.Lib.Configuration
{
    /// <summary>
    /// Interface for monitoring configuration changes
    /// </summary>
    public interface IConfigurationChangeMonitor : IDisposable
    {
        /// <summary>
        /// Event raised when configuration changes are detected
        /// </summary>
        event Action<string> ConfigurationChanged;

        /// <summary>
        /// Start monitoring configuration changes
        /// </summary>
        void StartMonitoring();

        /// <summary>
        /// Stop monitoring configuration changes
        /// </summary>
        void StopMonitoring();
    }

    /// <summary>
    /// Monitors configuration changes and notifies about modifications
    /// </summary>
    public class ConfigurationChangeMonitor : IConfigurationChangeMonitor, IDisposable
    {
        /// <summary>
        /// Change events come from these four monitors; the constructor only stores them and
        /// registers nothing until StartMonitoring.
        /// </summary>
        private readonly IOptionsMonitor<ServerSettingsOptions> _serverOptions;
        private readonly IOptionsMonitor<DeviceSettingsOptions> _deviceOptions;
        private readonly IOptionsMonitor<EmailSettingsOptions> _emailOptions;
        private readonly IOptionsMonitor<ShutdownSettingsOptions> _shutdownOptions;
        /// <summary>
        /// OnChange registrations. Disposing one detaches its listener, so each must be kept here
        /// until StopMonitoring.
        /// </summary>
        private readonly List<IDisposable> _changeTokens = new();

        /// <summary>
        /// Event raised when configuration changes are detected
        /// </summary>
        public event Action<string>? ConfigurationChanged;

        /// <summary>
        /// Initialize configuration monitor
        /// </summary>
        /// <param name="serverOptions">Server settings monitor</param>
        /// <param name="deviceOptions">Device settings monitor</param>
        /// <param name="emailOptions">Email settings monitor</param>
        /// <param name="shutdownOptions">Shutdown settings monitor</param>
        public ConfigurationChangeMonitor(
            IOptionsMonitor<ServerSettingsOptions> serverOptions,
            IOptionsMonitor<DeviceSettingsOptions> deviceOptions,
            IOptionsMonitor<EmailSettingsOptions> emailOptions,
            IOptionsMonitor<ShutdownSettingsOptions> shutdownOptions)
        {
            _serverOptions = serverOptions;
            _deviceOptions = deviceOptions;
            _emailOptions = emailOptions;
            _shutdownOptions = shutdownOptions;
        }

        /// <summary>
        /// Start monitoring configuration changes
        /// </summary>
        public void StartMonitoring()
        {
            // The handler passes on only the section label and the named-options instance, not the
            // new values; subscribers must read CurrentValue themselves. Each call adds another
            // set of listeners, so calling StartMonitoring twice without StopMonitoring raises the
            // event twice per change.
            var serverToken = _serverOptions.OnChange((options, name) => ConfigurationChanged?.Invoke($"ServerSettings changed: {name}"));
            // Only non-null registrations are stored, so the dispose loop sees only real
            // listeners.
            if (serverToken != null) _changeTokens.Add(serverToken);

            var deviceToken = _deviceOptions.OnChange((options, name) => ConfigurationChanged?.Invoke($"DeviceSettings changed: {name}"));
            if (deviceToken != null) _changeTokens.Add(deviceToken);

            var emailToken = _emailOptions.OnChange((options, name) => ConfigurationChanged?.Invoke($"EmailSettings changed: {name}"));
            if (emailToken != null) _changeTokens.Add(emailToken);

            var shutdownToken = _shutdownOptions.OnChange((options, name) => ConfigurationChanged?.Invoke($"ShutdownSettings changed: {name}"));
            if (shutdownToken != null) _changeTokens.Add(shutdownToken);
        }

        /// <summary>
        /// Stop monitoring configuration changes
        /// </summary>
        public void StopMonitoring()
        {
            // Disposing each registration stops further ConfigurationChanged calls from that
            // monitor.
            foreach (var token in _changeTokens)
            {
                token?.Dispose();
            }
            // Clearing the list lets StartMonitoring register afresh, and makes a second
            // StopMonitoring or Dispose do nothing.
            _changeTokens.Clear();
        }

        /// <summary>
        /// Dispose resources
        /// </summary>
        public void Dispose()
        {
            // Only the options listeners are detached; handlers attached to ConfigurationChanged
            // stay subscribed.
            StopMonitoring();
            GC.SuppressFinalize(this);
        }
    }
}
