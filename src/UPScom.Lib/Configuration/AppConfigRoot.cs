/*
 * Groups the server, device, shutdown and e-mail settings into one object. Each backing field
 * starts as a new instance carrying that section's own defaults, so a freshly built root
 * serializes with all four sections filled.
 */
namespace UPScom.Lib.Configuration
{
    public class AppConfigRoot
    {
        public ServerSettings ServerSettings
        {
            get { return _serverSettings; }
            set { _serverSettings = value; }
        }

        public DeviceSettings DeviceSettings
        {
            get { return _deviceSettings; }
            set { _deviceSettings = value; }
        }

        public ShutdownSettings ShutdownSettings
        {
            get { return _shutdownSettings; }
            set { _shutdownSettings = value; }
        }

        public EmailSettings EmailSettings
        {
            get { return _emailSettings; }
            set { _emailSettings = value; }
        }

        /// <summary>
        /// The setters accept any value, including null, and replace these defaults.
        /// </summary>
        private ServerSettings _serverSettings = new ServerSettings();
        private DeviceSettings _deviceSettings = new DeviceSettings();
        private ShutdownSettings _shutdownSettings = new ShutdownSettings();
        private EmailSettings _emailSettings = new EmailSettings();
    }
}
