/*
 * Holds the nine device parameters. StdUpsGen2 fills them with ids 0x01 to 0x09 under Index 0x07,
 * reads them all with GetCommandParameter, and writes one of them by matching its Name in
 * GetCommandSetParameter.
 */
using UPScom.Lib.Models.Bases;

namespace UPScom.Lib.Models.ViewModels;

/// <summary>
/// Device parameters of the UPS.
/// </summary>
public class ParameterVieModel
{
    /// <summary>
    /// Each parameter is writable and carries its own enabled state and value in UpsParameter.
    /// </summary>
    public UpsValue<UpsParameter> LoadSensor { get; set; }
    public UpsValue<UpsParameter> MaxBackupTime { get; set; }
    public UpsValue<UpsParameter> OsShutdownByTimer { get; set; }
    public UpsValue<UpsParameter> RestartDelayTimer { get; set; }
    public UpsValue<UpsParameter> MinCapacityToStart { get; set; }
    public UpsValue<UpsParameter> MaxBackupTimeByIn1 { get; set; }
    public UpsValue<UpsParameter> OsShutdownBySoc { get; set; }
    public UpsValue<UpsParameter> BatterySocLowThreshold { get; set; }
    public UpsValue<UpsParameter> RelayEventConfiguration { get; set; }
}
