/*
 * Binds ServerSettings with the port as an int. Required cannot fail on a non-nullable int, so the
 * inclusive 1–65535 range is what rejects 0 or 70000.
 */
using System.ComponentModel.DataAnnotations;

namespace UPScom.Lib.Configuration
{
    /// <summary>
    /// Server configuration options with validation
    /// </summary>
    public class ServerSettingsOptions
    {
        public const string SectionName = "ServerSettings";

        [Required]
        [Range(1, 65535, ErrorMessage = "TCP Port must be between 1 and 65535")]
        public int TCPPort { get; set; } = 8888;
    }
}
