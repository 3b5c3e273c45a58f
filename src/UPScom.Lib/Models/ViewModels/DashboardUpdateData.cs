using UPScom.Lib.Models.Bases;

namespace UPScom.Lib.Models.ViewModels;

/// <summary>
/// Changed dashboard values; values that did not change are null.
/// </summary>
public class DashboardUpdateData
{
    public DeviceInfoViewModel? DeviceInfo { get; set; }
    public UpsValue<UpsStatusFlags>? UpsFlags { get; set; }
    public UpsValue<UpsiLedErrorCode>? LedErrorCode { get; set; }
    public InputOutputViewModel? Input { get; set; }
    public InputOutputViewModel? Output { get; set; }
    public BatteryViewModel? Battery { get; set; }
    public UpsComConrollerViewModel? Controller { get; set; }
    /// <summary>
    /// This is not derived from the nullable members; whoever fills the object sets it.
    /// </summary>
    public bool HasChanges { get; set; }
}
