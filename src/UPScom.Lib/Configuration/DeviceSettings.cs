/*
 * Holds the device name and port as plain strings, and both start as "Auto".
 */
namespace UPScom.Lib.Configuration
{
    public class DeviceSettings
    {
        public string DeviceName
        {
            get { return _deviceName; }
            set { _deviceName = value; }
        }

        public string DevicePort
        {
            get { return _devicePort; }
            set { _devicePort = value; }
        }

        string _deviceName = "Auto";
        string _devicePort = "Auto";
    }
}
