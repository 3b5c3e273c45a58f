using UPScom.Lib.Models.Bases;

namespace UPScom.Lib.Models.ViewModels;

/// <summary>
/// Values of the UPS battery.
/// </summary>
public class BatteryViewModel
{
    public UpsValue<string> Name { get; set; }
    public UpsValue<ushort> Voltage { get; set; }
    /// <summary>
    /// Signed value; it is negative while the battery discharges.
    /// </summary>
    public UpsValue<short> Current { get; set; }
    public UpsValue<byte> Soc { get; set; }
    /// <summary>
    /// Battery temperature in kelvin
    /// </summary>
    public UpsValue<short> Temperature { get; set; }
    public UpsValue<ushort> Cycles { get; set; }
}
