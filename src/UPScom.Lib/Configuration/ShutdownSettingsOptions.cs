/*
 * Binds the ShutdownSettings section into nested objects whose ranges and lengths are declared
 * with data annotations. Unlike the plain ShutdownSettings, the charge-level trigger here starts
 * enabled at 20 percent. The time trigger is an int from 1 to 3600 seconds, defaulting to 10.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;

namespace UPScom.Lib.Configuration
{
    /// <summary>
    /// Shutdown configuration options with validation
    /// </summary>
    public class ShutdownSettingsOptions
    {
        public const string SectionName = "ShutdownSettings";

        public bool ForceShutdown { get; set; } = false;
        /// <summary>
        /// ValidateObjectMembers, from Microsoft.Extensions.Options, flags this nested object for
        /// member-level validation.
        /// </summary>
        [ValidateObjectMembers]
        public ShutdownByTimeSettings ShutdownByTime { get; set; } = new();
        [ValidateObjectMembers]
        public ShutdownBySOCSettings ShutdownBySOC { get; set; } = new();
        [ValidateObjectMembers]
        public StartAppSettings StartAppBeforeShutdown { get; set; } = new();
    }

    /// <summary>
    /// Time-based shutdown settings with validation
    /// </summary>
    public class ShutdownByTimeSettings
    {
        public bool Enabled { get; set; } = false;

        /// <summary>
        /// The range is inclusive: 0 or a negative value fails with this message, while 3600
        /// passes. The attribute is evaluated whether or not Enabled is set.
        /// </summary>
        [Range(1, 3600, ErrorMessage = "Shutdown time must be between 1 and 3600 seconds")]
        public int Value { get; set; } = 10;
    }

    /// <summary>
    /// State of Charge-based shutdown settings with validation
    /// </summary>
    public class ShutdownBySOCSettings
    {
        public bool Enabled { get; set; } = true;

        [Range(0, 100, ErrorMessage = "SOC must be between 0 and 100 percent")]
        public int Value { get; set; } = 20;
    }

    /// <summary>
    /// Application execution settings with validation
    /// </summary>
    public class StartAppSettings
    {
        public bool Enabled { get; set; } = false;
        [ValidateObjectMembers]
        public AppExecutionSettings Value { get; set; } = new();
    }

    /// <summary>
    /// Application execution configuration with validation
    /// </summary>
    public class AppExecutionSettings
    {
        /// <summary>
        /// These lengths are upper bounds only, with no minimum, so the empty defaults pass, while
        /// a 501-character program path fails.
        /// </summary>
        [StringLength(500)]
        public string ProgramName { get; set; } = "";

        [StringLength(1000)]
        public string Arguments { get; set; } = "";

        [StringLength(500)]
        public string WorkingDirectory { get; set; } = "";
    }
}
