namespace UPScom.Lib.Models.UpsDevices;

/// <summary>
/// UPS device classes the device search tries, in this order.
/// </summary>
public static class RegisteredUpsClasses
{
    /// <summary>
    /// A class missing from this list is never tried by the device search.
    /// </summary>
    public static readonly string[] ListUpsClasses = ["STD_UPS_GEN2_CLASS", "UPSI_1208_2406_CLASS"];
}
