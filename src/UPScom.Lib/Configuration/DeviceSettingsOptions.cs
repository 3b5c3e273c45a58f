/*
 * Binds the DeviceSettings section for options validation. Each string must be present and 1 to
 * 100 characters long, so an empty name or port fails validation.
 */
using System.ComponentModel.DataAnnotations;

namespace UPScom.Lib.Configuration
{
    /// <summary>
    /// Device configuration options with validation
    /// </summary>
    public class DeviceSettingsOptions
    {
        public const string SectionName = "DeviceSettings";

        [Required]
        [StringLength(100, MinimumLength = 1)]
        public string DeviceName { get; set; } = "Auto";

        [Required]
        [StringLength(100, MinimumLength = 1)]
        public string DevicePort { get; set; } = "Auto";
    }
}
