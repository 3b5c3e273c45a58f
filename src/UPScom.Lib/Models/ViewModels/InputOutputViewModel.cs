using UPScom.Lib.Models.Bases;

namespace UPScom.Lib.Models.ViewModels;

/// <summary>
/// Electrical values of the UPS input or output.
/// </summary>
public class InputOutputViewModel
{
    /// <summary>
    /// Values are in mV and mA as ushort, so the top is 65535, i.e. 65.535 V.
    /// </summary>
    public UpsValue<ushort> Voltage { get; set; }
    public UpsValue<ushort> Current { get; set; }
}
