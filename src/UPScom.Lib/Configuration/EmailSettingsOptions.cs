/*
 * Describes the EmailSettings section with data annotations: valid sender and receiver addresses,
 * an SMTP host of 1 to 255 characters, a port from 1 to 65535 and a low-battery level from 0 to
 * 100. The defaults differ from the plain EmailSettings class: port 587, SSL on and level 50.
 */
using System.ComponentModel.DataAnnotations;

namespace UPScom.Lib.Configuration
{
    /// <summary>
    /// Email configuration options with validation
    /// </summary>
    public class EmailSettingsOptions
    {
        public const string SectionName = "EmailSettings";

        [Required]
        [EmailAddress]
        public string SenderAddress { get; set; } = "";

        [Required]
        [EmailAddress]
        public string ReceiverAddress { get; set; } = "";

        [Required]
        [StringLength(255, MinimumLength = 1)]
        public string SMTPServer { get; set; } = "";

        [Required]
        [Range(1, 65535)]
        public int SMTPPort { get; set; } = 587;

        public string SMTPUserName { get; set; } = "";
        public string SMTPUserPassword { get; set; } = "";
        public bool SSLMail { get; set; } = true;

        public bool MailOnPowerFail { get; set; } = false;
        public bool MailOnShutdown { get; set; } = false;
        public bool MailOnBatteryFail { get; set; } = false;
        public bool MailOnUsbFail { get; set; } = false;

        public BatteryLowSettings MailOnBatteryLow { get; set; } = new();
    }

    /// <summary>
    /// Battery low level settings with validation
    /// </summary>
    public class BatteryLowSettings
    {
        public bool Enabled { get; set; } = false;

        /// <summary>
        /// The range is inclusive, so 100 passes and 101 fails with this message.
        /// AddUpsConfiguration validates only this object of the section, at startup.
        /// </summary>
        [Range(0, 100, ErrorMessage = "Battery level must be between 0 and 100")]
        public int Value { get; set; } = 50;
    }
}
