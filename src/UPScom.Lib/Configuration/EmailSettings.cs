/*
 * Plain e-mail settings: sender, receiver and SMTP fields, an on/off flag for each mail trigger,
 * and an enable-plus-value pair for the low-battery mail. Every trigger starts off.
 */
namespace UPScom.Lib.Configuration
{
    public class EmailSettings
    {
        public string SenderName
        {
            get { return _senderName; }
            set { _senderName = value; }
        }

        public string SenderAddress
        {
            get { return _senderAddress; }
            set { _senderAddress = value; }
        }

        public string ReceiverAddress
        {
            get { return _receiverAddress; }
            set { _receiverAddress = value; }
        }

        public string SMTPServer
        {
            get { return _smtpServer; }
            set { _smtpServer = value; }
        }

        /// <summary>
        /// Starts at 25 and is not range-checked here, unlike the int port in EmailSettingsOptions.
        /// </summary>
        public int SMTPPort
        {
            get { return _smtpPort; }
            set { _smtpPort = value; }
        }

        public string SMTPUserName
        {
            get { return _smtpUserName; }
            set { _smtpUserName = value; }
        }

        public string SMTPUserPassword
        {
            get { return _smtpUserPassword; }
            set { _smtpUserPassword = value; }
        }

        public bool SSLMail
        {
            get { return _SSLMail; }
            set { _SSLMail = value; }
        }

        public bool MailOnPowerFail
        { 
            get { return _mailOnPowerFail; }
            set { _mailOnPowerFail = value; }
        }
        public bool MailOnShutdown
        { get { return _mailOnShutdown; }
            set { _mailOnShutdown = value; }
        }

        public bool MailOnBatteryFail
        {
            get { return _mailOnBatteryFail; }
            set { _mailOnBatteryFail = value; }
        }

        public bool MailOnUsbFail
        {
            get { return _mailOnUsbFail; }
            set { _mailOnUsbFail = value; }
        }

        /// <summary>
        /// The byte type bounds the stored level to 0–255. The trigger starts disabled at 40.
        /// </summary>
        public EnableValueOption<byte> MailOnBatteryLow
        {
            get { return _mailOnBatteryLow; }
            set { _mailOnBatteryLow = value; }
        }

        /// <summary>
        /// Only the sender name has a non-empty default; the addresses, server and credentials
        /// start empty.
        /// </summary>
        string _senderName = "UPSCom";
        string _senderAddress = "";
        string _receiverAddress = "";
        string _smtpServer = "";
        int _smtpPort = 25;
        string _smtpUserName = "";
        string _smtpUserPassword = "";
        bool _SSLMail = false;
        bool _mailOnPowerFail = false;
        bool _mailOnShutdown = false;
        bool _mailOnBatteryFail = false;
        bool _mailOnUsbFail = false;
        EnableValueOption<byte> _mailOnBatteryLow = new EnableValueOption<byte> { Enabled= false, Value= 40 };
    }

    /// <summary>
    /// Pairs an on/off switch with the value it governs. Value has no initializer, so a new
    /// instance holds default(T): 0 for numbers and null for reference types such as
    /// ProcessInfoObjekt.
    /// </summary>
    public class EnableValueOption<T>
    {
        public bool Enabled { get; set; }
        public T Value { get; set; }
    }
}
