using UPScom.Lib.Models.Bases;

namespace UPScom.Lib.Models.UpsDevices;

/// <summary>
/// UPSI-1208/2406/2412 devices: the Gen2 frame protocol and a status LED error code (Index 0x01, Cmd 0x4B).
/// </summary>
public class Upsi_1208_2406 : StdUpsGen2
{
    public Upsi_1208_2406()
    {
        // This replaces the inherited name list rather than adding to it, so the Gen2 DP names are
        // not matched here.
        DeviceClassInfo.RegisteredDeviceName = ["UPSI-1208", "UPSI-1208D", "UPSI-2406", "UPSI-2406D", "UPSI-2412", "UPSI-2412D"];
        LedErrorCode = Add(INDEX_GENERIC, 0x4B, new UpsValue<UpsiLedErrorCode>("LED Error Code", "", false, "State of the status LED"));
    }

    /// <summary>
    /// The LED error code is requested with every status poll, so it refreshes together with the
    /// flags.
    /// </summary>
    public override ReadOnlyMemory<byte> GetCommandUpsStatusFlags() => Frames(INDEX_GENERIC, 0x40, 0x4B);
}
