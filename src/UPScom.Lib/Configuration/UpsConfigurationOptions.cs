/*
 * Groups the four plain settings classes under the UpsConfiguration section name. Each is
 * initialized, so none is null after construction.
 */
namespace UPScom.Lib.Configuration
{
    public class UpsConfigurationOptions
    {
        public const string SectionName = "UpsConfiguration";

        public ServerSettings ServerSettings { get; set; } = new();
        public DeviceSettings DeviceSettings { get; set; } = new();
        public ShutdownSettings ShutdownSettings { get; set; } = new();
        public EmailSettings EmailSettings { get; set; } = new();
    }
}
