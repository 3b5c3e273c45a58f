namespace UPScom.Lib.Models.UpsDevices;

/// <summary>
/// How a UPS device class is found and spoken to.
/// </summary>
public class UpsDeviceClassInfo
{
    public int Baudrate { get; set; }
    /// <summary>
    /// These are null unless a device class sets them; StdUpsGen2 leaves both unset.
    /// </summary>
    public string? USB_VID { get; set; }
    public string? USB_PID { get; set; }
    /// <summary>
    /// Device names the device class answers to the name query
    /// </summary>
    public string[] RegisteredDeviceName { get; set; } = [];
    public ParserType ParserType { get; set; }
}
