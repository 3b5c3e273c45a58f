/*
 * Groups the identifying values of the UPS. In StdUpsGen2 each property holds the same UpsValue
 * object that the parser updates when an answer arrives.
 */
using UPScom.Lib.Models.Bases;

namespace UPScom.Lib.Models.ViewModels;

/// <summary>
/// Device information of the UPS.
/// </summary>
public class DeviceInfoViewModel
{
    public UpsValue<string> Manufacturer { get; set; }
    public UpsValue<string> DeviceModel { get; set; }
    public UpsValue<string> SerialNumber { get; set; }
    public UpsValue<string> FwVersion { get; set; }
    public UpsValue<string> HwVersion { get; set; }
    public UpsValue<string> UpsCoreVersion { get; set; }
    /// <summary>
    /// Signed, so temperatures below 0 °C can be shown.
    /// </summary>
    public UpsValue<sbyte> CpuTemperature { get; set; }
}
