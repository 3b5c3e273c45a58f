/*
 * Adds a device class string to the inherited name and port.
 */
using UPScom.Lib.Configuration;

namespace UPScom.Lib.Controllers.Ups
{
    public class FoundDeviceClass : DeviceSettings
    {
        public string DeviceClass { get; set; }
    }
}
