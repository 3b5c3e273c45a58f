/*
 * Talks to the Gen2 UPS family. The constructor registers one UpsValue per (Index, Cmd) pair and
 * hands the same objects to the view models. The GetCommand methods build request frames for those
 * pairs. Parse is fed received bytes, assembles answer frames with a state machine and writes each
 * frame's data into the registered value, so the view models show it at once. Subclasses register
 * extra pairs through Add in their constructor. Parser state and the partial frame live in the
 * instance, so one instance serves one byte stream.
 */
using System.Text;
using UPScom.Lib.Models.Bases;
using UPScom.Lib.Models.ViewModels;
using UPScom.Lib.Protocols.Binary;

namespace UPScom.Lib.Models.UpsDevices;

/// <summary>
/// UPS Gen2 device family. Binary frames, the same both ways: SOH | Size | Index | Cmd | Data | EOT,
/// Size = 3 + length of Data, numbers little-endian.
/// </summary>
public class StdUpsGen2 : UpsBase
{
    /// <summary>
    /// Every frame starts with SOH and ends with EOT, in both directions.
    /// </summary>
    protected const byte SOH = 0x01;
    protected const byte EOT = 0x04;
    /// <summary>
    /// Live values and device info use Index 0x01. Parameters use Index 0x07, with the parameter id
    /// as Cmd.
    /// </summary>
    protected const byte INDEX_GENERIC = 0x01;
    protected const byte INDEX_PARAMETER = 0x07;

    /// <summary>
    /// Values set by the answer frames, by index and command
    /// </summary>
    private readonly Dictionary<(byte Index, byte Cmd), object> values = new();

    /// <summary>
    /// Kept between Parse calls, so a frame may arrive split over several reads.
    /// </summary>
    private TransferStates state = TransferStates.Wait_For_Start_Byte;
    private readonly List<byte> frame = new();

    /// <summary>
    /// Result of the last byte parsed
    /// </summary>
    public TransferErrors TransferError { get; private set; }

    public StdUpsGen2()
    {
        DeviceClassInfo = new UpsDeviceClassInfo
        {
            Baudrate = 38400,
            ParserType = ParserType.BINARY_GEN2,
            RegisteredDeviceName = ["UPSI-1208DP2", "UPSI-1208DP3", "UPSI-2406DP1", "UPSI-2406DP2", "UPSI-2406DP3", "UPSI-2412DP2",
                "UPSI-2412DP3", "DC2412-UPSD", "UPSIC-1205D", "UPSIC-2403D", "PSZ-1063"]
        };
        // Add stores the object under its key and returns it, so the view model property and the
        // parser share one object. An answer to Index 0x01, Cmd 0x40 updates UpsStatusFlags in
        // place.
        UpsStatusFlags = Add(INDEX_GENERIC, 0x40, new UpsValue<UpsStatusFlags>("Status Flags", "", false, "Status flags of the UPS"));
        DeviceInfo = new DeviceInfoViewModel
        {
            Manufacturer = Add(INDEX_GENERIC, 0x60, new UpsValue<string>("Manufacturer", "", false, "Manufacturer of the UPS")),
            SerialNumber = Add(INDEX_GENERIC, 0x61, new UpsValue<string>("Serial Number", "", false, "Serial number of the UPS")),
            DeviceModel = Add(INDEX_GENERIC, 0x62, new UpsValue<string>("Device Model", "", false, "Model name of the UPS")),
            FwVersion = Add(INDEX_GENERIC, 0x63, new UpsValue<string>("Firmware Version", "", false, "Firmware version of the UPS")),
            UpsCoreVersion = Add(INDEX_GENERIC, 0x65, new UpsValue<string>("Firmware Core Version", "", false, "Version of the firmware core")),
            CpuTemperature = Add(INDEX_GENERIC, 0x66, new UpsValue<sbyte>("CPU Temperature", "°C", false, "Temperature of the UPS processor")),
            HwVersion = Add(INDEX_GENERIC, 0x67, new UpsValue<string>("Hardware Revision", "", false, "Hardware revision of the UPS"))
        };
        Input = new InputOutputViewModel
        {
            Voltage = Add(INDEX_GENERIC, 0x41, new UpsValue<ushort>("Input Voltage", "mV", false, "Voltage at the UPS input")),
            Current = Add(INDEX_GENERIC, 0x42, new UpsValue<ushort>("Input Current", "mA", false, "Current drawn at the UPS input"))
        };
        Output = new InputOutputViewModel
        {
            Voltage = Add(INDEX_GENERIC, 0x43, new UpsValue<ushort>("Output Voltage", "mV", false, "Voltage at the UPS output")),
            Current = Add(INDEX_GENERIC, 0x44, new UpsValue<ushort>("Output Current", "mA", false, "Current delivered at the UPS output"))
        };
        // The battery pack name, Cmd 0x64, is requested with the battery values, not with the
        // device info.
        Battery = new BatteryViewModel
        {
            Voltage = Add(INDEX_GENERIC, 0x45, new UpsValue<ushort>("Battery Voltage", "mV", false, "Voltage of the battery")),
            Current = Add(INDEX_GENERIC, 0x46, new UpsValue<short>("Battery Current", "mA", false, "Current of the battery, negative while discharging")),
            Soc = Add(INDEX_GENERIC, 0x47, new UpsValue<byte>("State Of Charge", "%", false, "State of charge of the battery")),
            Cycles = Add(INDEX_GENERIC, 0x49, new UpsValue<ushort>("Battery Cycles", "", false, "Charge cycles of the battery")),
            Temperature = Add(INDEX_GENERIC, 0x4A, new UpsValue<short>("Battery Temperature", "K", false, "Temperature of the battery")),
            Name = Add(INDEX_GENERIC, 0x64, new UpsValue<string>("Battery Pack", "", false, "Name of the battery pack"))
        };
        // Parameter ids run from 0x01 to 0x09. GetCommandSetParameter finds an id again by Name,
        // so the names here must be distinct.
        Parameter = new ParameterVieModel
        {
            LoadSensor = AddParameter(0x01, "Load Sensor", "mA", "Output current that counts as a load"),
            MaxBackupTime = AddParameter(0x02, "Maximum Backup Time", "s", "Longest time the UPS supplies the output from the battery"),
            OsShutdownByTimer = AddParameter(0x03, "OS Shutdown By Timer", "s", "Time on battery after which the UPS signals the OS shutdown"),
            RestartDelayTimer = AddParameter(0x04, "Restart Delay Timer", "s", "Delay before the output is switched on again"),
            MinCapacityToStart = AddParameter(0x05, "Minimum Capacity To Start", "%", "State of charge the battery needs before the UPS starts"),
            MaxBackupTimeByIn1 = AddParameter(0x06, "Maximum Backup Time By IN-1", "s", "Longest backup time when started by input IN-1"),
            OsShutdownBySoc = AddParameter(0x07, "OS Shutdown By SOC", "%", "State of charge at which the UPS signals the OS shutdown"),
            BatterySocLowThreshold = AddParameter(0x08, "Battery SOC Low Threshold", "%", "State of charge that counts as battery low"),
            RelayEventConfiguration = AddParameter(0x09, "Relay Event Configuration", "", "Events that switch the relay")
        };
    }

    protected UpsValue<T> Add<T>(byte index, byte cmd, UpsValue<T> value)
    {
        // Indexer assignment replaces an earlier value for the same key instead of throwing.
        values[(index, cmd)] = value;
        return value;
    }

    private UpsValue<UpsParameter> AddParameter(byte id, string name, string unit, string desc)
    {
        // Parameters are registered as writable, unlike the read-only values above.
        return Add(INDEX_PARAMETER, id, new UpsValue<UpsParameter>(name, unit, true, desc));
    }

    #region Requests
    protected static byte[] Frame(byte index, byte cmd, params byte[] data)
    {
        // Size counts Index, Cmd and the data, so Frame(0x01, 0x40) gives 01 03 01 40 04. Size is
        // one byte, so data must stay at or below 252 bytes.
        return [SOH, (byte)(data.Length + 3), index, cmd, .. data, EOT];
    }

    protected static byte[] Frames(byte index, params byte[] cmds)
    {
        // Joins one data-less frame per command, and the device answers each one separately.
        // Frames(0x01, 0x41, 0x42) gives 01 03 01 41 04 01 03 01 42 04.
        return cmds.SelectMany(cmd => Frame(index, cmd)).ToArray();
    }

    public override ReadOnlyMemory<byte> GetCommandUpsStatusFlags() => Frame(INDEX_GENERIC, 0x40);

    /// <summary>
    /// 0x64 is left out here; it is requested with the battery values.
    /// </summary>
    public override ReadOnlyMemory<byte> GetCommandDeviceInfo() => Frames(INDEX_GENERIC, 0x60, 0x61, 0x62, 0x63, 0x65, 0x66, 0x67);

    public override ReadOnlyMemory<byte> GetCommandInputOutput() => Frames(INDEX_GENERIC, 0x41, 0x42, 0x43, 0x44);

    public override ReadOnlyMemory<byte> GetCommandBattery() => Frames(INDEX_GENERIC, 0x45, 0x46, 0x47, 0x49, 0x4A, 0x64);

    public override ReadOnlyMemory<byte> GetCommandParameter() => Frames(INDEX_PARAMETER, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09);

    /// <summary>
    /// Request that writes a parameter; the id is that of the device's own parameter of the same name.
    /// </summary>
    /// <param name="newParameterValues">UpsValue&lt;UpsParameter&gt; with the new enabled state and value</param>
    public override ReadOnlyMemory<byte> GetCommandSetParameter(object newParameterValues)
    {
        // Any other type throws an InvalidCastException.
        UpsValue<UpsParameter> newValue = (UpsValue<UpsParameter>)newParameterValues;
        // Only parameter entries are searched, and each of them is a UpsValue<UpsParameter>, so
        // the cast holds. First throws InvalidOperationException when no parameter has this name.
        byte id = values.First(v => v.Key.Index == INDEX_PARAMETER && ((UpsValue<UpsParameter>)v.Value).Name == newValue.Name).Key.Cmd;
        // The data is one byte, 1 or 0, for the enabled state, followed by the bytes BitConverter
        // gives for the parameter value.
        return Frame(INDEX_PARAMETER, id, [Convert.ToByte(newValue.Value.IsEnabled), .. BitConverter.GetBytes(newValue.Value.Value)]);
    }

    public override ReadOnlyMemory<byte> GetCommandResetParameters() => Frame(INDEX_GENERIC, 0x7A);

    public override ReadOnlyMemory<byte> GetCommandSetShutdownSignal() => Frame(INDEX_GENERIC, 0x2F);

    /// <summary>
    /// Asks only for the model name (0x62). The answer is parsed like any other and lands in
    /// DeviceInfo.DeviceModel.
    /// </summary>
    public override ReadOnlyMemory<byte> Get_CmdDeviceName() => Frame(INDEX_GENERIC, 0x62);
    #endregion

    #region Responses
    public override void Parse(byte data)
    {
        // Every byte is appended first, so in every state frame[1] is the size byte and
        // frame.Count is the number of bytes read.
        frame.Add(data);
        switch (state)
        {
            case TransferStates.Wait_For_Start_Byte:
                // A stray byte is the only byte in the frame, so Resync drops it and has nothing
                // left to parse again.
                if (data == SOH)
                    state = TransferStates.Wait_For_Packet_Size;
                else
                    Resync(TransferErrors.Invalid_Start_Byte);
                break;
            case TransferStates.Wait_For_Packet_Size:
                // A size below 3 cannot hold Index and Cmd.
                if (data < 3)
                    Resync(TransferErrors.Invalid_Packet_Size);
                else
                    state = TransferStates.Wait_For_Cmd_Index;
                break;
            case TransferStates.Wait_For_Cmd_Index:
                // The index byte is taken without a check. An unknown pair is dropped when the
                // frame completes.
                state = TransferStates.Wait_For_Cmd_Number;
                break;
            case TransferStates.Wait_For_Cmd_Number:
            case TransferStates.Wait_For_Data:
                // SOH, Size, Index, Cmd and Size - 3 data bytes read
                state = frame.Count == frame[1] + 1 ? TransferStates.Wait_For_Stop_Byte : TransferStates.Wait_For_Data;
                break;
            case TransferStates.Wait_For_Stop_Byte:
                if (data != EOT)
                {
                    // Resync parses the broken frame again from its second byte, in case a real
                    // SOH is inside it.
                    Resync(TransferErrors.Invalid_Stop_Byte);
                    break;
                }
                byte[] packet = frame.ToArray();
                frame.Clear();
                // The parser is reset before the data is handed on, so it is ready for the next
                // frame.
                state = TransferStates.Wait_For_Start_Byte;
                TransferError = TransferErrors.Packet_Complete;
                // Answers for unregistered pairs are dropped, although TransferError still reads
                // Packet_Complete. The data span skips SOH, Size, Index and Cmd and leaves out
                // EOT, so a 7-byte packet gives 2 data bytes.
                if (values.TryGetValue((packet[2], packet[3]), out object? value))
                    UpsValue.ParseFromByteAndSet(value, packet.AsSpan(4, packet.Length - 5));
                break;
        }
    }

    /// <summary>
    /// Drops the start byte of a broken frame and parses the bytes after it again,
    /// so that a frame that follows a bad byte is not lost.
    /// </summary>
    private void Resync(TransferErrors error)
    {
        // Parsing the rest again may call Resync again, so TransferError ends up holding the last
        // error found.
        byte[] rest = frame.Skip(1).ToArray();
        frame.Clear();
        state = TransferStates.Wait_For_Start_Byte;
        TransferError = error;
        foreach (byte b in rest)
            Parse(b);
    }

    public override void Parse(ReadOnlySpan<byte> data)
    {
        foreach (byte b in data)
            Parse(b);
    }

    /// <summary>
    /// Latin1 turns each character from 0 to 255 into the byte of the same value, so a string can
    /// carry raw frame bytes.
    /// </summary>
    [Obsolete($"For debugging purpose")]
    public override void Parse(string data) => Parse(Encoding.Latin1.GetBytes(data));
    #endregion
}
