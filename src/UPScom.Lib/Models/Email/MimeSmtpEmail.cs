/*
 * Keeps the e-mail settings as UpsValue objects that pages can show and edit, and sends HTML mails
 * with MailKit using them. SetNewEmailSettings copies an EmailSettings configuration into the
 * values. HasSettingsChanged tells whether a configuration differs from them. Send_HTML_Email
 * reads the current values on every call, so new settings apply to the next mail.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MimeKit;
using UPScom.Lib.Configuration;
using UPScom.Lib.Models.Bases;

namespace UPScom.Lib.Models.Email;

/// <summary>
/// E-mail settings and sending of HTML e-mails through SMTP.
/// </summary>
public class MimeSmtpEmail
{
    /// <summary>
    /// An instance made with the parameterless constructor keeps this NullLogger, so logging calls
    /// need no null check and write nothing.
    /// </summary>
    private readonly ILogger<MimeSmtpEmail> _logger = NullLogger<MimeSmtpEmail>.Instance;

    public UpsValue<string> SenderName { get; set; } = new("Sender Name", "", true, "Name of the sender of the e-mails.");
    public UpsValue<string> SenderAddress { get; set; } = new("Sender Address", "", true, "E-mail address of the sender.");
    public UpsValue<string> ReceiverAddress { get; set; } = new("Receiver Address", "", true, "E-mail address of the receiver.");
    public UpsValue<string> SmtpServer { get; set; } = new("SMTP Server", "", true, "Host name of the SMTP server.");
    public UpsValue<int> SmtpPort { get; set; } = new("SMTP Port", "", true, "TCP port of the SMTP server.");
    public UpsValue<string> SmtpUserName { get; set; } = new("SMTP User Name", "", true, "Login name on the SMTP server; empty: no login.");
    public UpsValue<string> SmtpUserPassword { get; set; } = new("SMTP User Password", "", true, "Login password on the SMTP server.");
    public UpsValue<bool> SmtpSslMail { get; set; } = new("SSL E-Mail", "", true, "Connect to the SMTP server with SSL/TLS.");
    public UpsValue<bool> MailOnPowerFail { get; set; } = new("Mail On Power Fail", "", true, "Send an e-mail when the input power fails and when it returns.");
    public UpsValue<bool> MailOnShutdown { get; set; } = new("Mail On Shutdown", "", true, "Send an e-mail when the operating system is shut down.");
    public UpsValue<bool> MailOnBatteryFail { get; set; } = new("Mail On Battery Fail", "", true, "Send an e-mail when the battery is removed or connected.");
    public UpsValue<bool> MailOnConnectionFail { get; set; } = new("Mail On Connection Fail", "", true, "Send an e-mail when the connection to the UPS is lost or established.");
    /// <summary>
    /// IsEnabled switches this mail on and off. Value is the state-of-charge threshold in percent.
    /// </summary>
    public UpsEnableValue<byte> MailOnBatteryLow { get; set; } = new("Mail On Battery Low", "%", true, "Send an e-mail when the state of charge falls to this value on battery, and when it is charged again.");

    public MimeSmtpEmail() { }

    /// <summary>
    /// Takes over all settings at once, so the values match the configuration from the start.
    /// </summary>
    public MimeSmtpEmail(ILogger<MimeSmtpEmail> logger, EmailSettings settings)
    {
        _logger = logger;
        SetNewEmailSettings(settings);
    }

    /// <summary>
    /// Sends an HTML e-mail to the receiver address.
    /// </summary>
    public async Task Send_HTML_Email(string subject, string htmlBody, CancellationToken cancellationToken)
    {
        MimeMessage message = new();
        message.From.Add(new MailboxAddress(SenderName.Value, SenderAddress.Value));
        // Only one receiver is supported. Parse throws when the stored address is not a valid
        // mailbox.
        message.To.Add(MailboxAddress.Parse(ReceiverAddress.Value));
        message.Subject = subject;
        // A text/html body part. No plain-text alternative is added.
        message.Body = new TextPart("html") { Text = htmlBody };

        using SmtpClient client = new();
        // With SSL on, SecureSocketOptions.Auto lets MailKit choose TLS on connect or STARTTLS
        // depending on the port. With SSL off, no TLS is used, even if the server offers it.
        await client.ConnectAsync(SmtpServer.Value, SmtpPort.Value, SmtpSslMail.Value ? SecureSocketOptions.Auto : SecureSocketOptions.None, cancellationToken);
        // An empty user name means the server is used without login, and the password is ignored.
        if (!string.IsNullOrEmpty(SmtpUserName.Value))
            await client.AuthenticateAsync(SmtpUserName.Value, SmtpUserPassword.Value, cancellationToken);
        await client.SendAsync(message, cancellationToken);
        // Any exception from connect, login or send goes to the caller unlogged. The using
        // statement still disposes the client.
        await client.DisconnectAsync(true, cancellationToken);
        // Logged only after the mail has gone out.
        _logger.LogInformation("E-mail '{Subject}' sent to '{Receiver}'", subject, ReceiverAddress.Value);
    }

    /// <summary>
    /// Returns true if any of the settings differs from the current values.
    /// </summary>
    public bool HasSettingsChanged(EmailSettings settings)
    {
        // Compares every field, including the password, so a new password alone counts as a
        // change. Strings are compared ordinally and case-sensitively.
        return SenderName.Value != settings.SenderName ||
            SenderAddress.Value != settings.SenderAddress ||
            ReceiverAddress.Value != settings.ReceiverAddress ||
            SmtpServer.Value != settings.SMTPServer ||
            SmtpPort.Value != settings.SMTPPort ||
            SmtpUserName.Value != settings.SMTPUserName ||
            SmtpUserPassword.Value != settings.SMTPUserPassword ||
            SmtpSslMail.Value != settings.SSLMail ||
            MailOnPowerFail.Value != settings.MailOnPowerFail ||
            MailOnShutdown.Value != settings.MailOnShutdown ||
            MailOnBatteryFail.Value != settings.MailOnBatteryFail ||
            MailOnConnectionFail.Value != settings.MailOnUsbFail ||
            MailOnBatteryLow.IsEnabled != settings.MailOnBatteryLow.Enabled ||
            MailOnBatteryLow.Value != settings.MailOnBatteryLow.Value;
    }

    /// <summary>
    /// Takes over the settings.
    /// </summary>
    public void SetNewEmailSettings(EmailSettings settings)
    {
        // Overwrites every value with no checks; an empty password or port 0 is taken as it is.
        SenderName.Value = settings.SenderName;
        SenderAddress.Value = settings.SenderAddress;
        ReceiverAddress.Value = settings.ReceiverAddress;
        SmtpServer.Value = settings.SMTPServer;
        SmtpPort.Value = settings.SMTPPort;
        SmtpUserName.Value = settings.SMTPUserName;
        SmtpUserPassword.Value = settings.SMTPUserPassword;
        SmtpSslMail.Value = settings.SSLMail;
        MailOnPowerFail.Value = settings.MailOnPowerFail;
        MailOnShutdown.Value = settings.MailOnShutdown;
        MailOnBatteryFail.Value = settings.MailOnBatteryFail;
        MailOnConnectionFail.Value = settings.MailOnUsbFail;
        MailOnBatteryLow.IsEnabled = settings.MailOnBatteryLow.Enabled;
        MailOnBatteryLow.Value = settings.MailOnBatteryLow.Value;
    }
}
