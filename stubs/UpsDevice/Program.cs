// Stand-in for a UPS of the Gen2 family (a UPSI-2406DP2 by default) on a serial port.
// It opens a pseudo-terminal, links its slave end at the path given as the first argument and answers
// the binary frames SOH | Size | Index | Cmd | Data | EOT from its own state. The device name is the
// second argument; a UPSI-1208/2406/2412 name also answers the LED error code.
// Lines on standard input change the state: power off|on, soc N, battery off|on, led N, mute|unmute.
// Usage: dotnet run --project stubs/UpsDevice -- /tmp/ttyUPS [UPSI-2406DP2]
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

string linkPath = args.Length > 0 ? args[0] : "/tmp/ttyUPS";
string deviceName = args.Length > 1 ? args[1] : "UPSI-2406DP2";
bool hasLedCode = new[] { "UPSI-1208", "UPSI-1208D", "UPSI-2406", "UPSI-2406D", "UPSI-2412", "UPSI-2412D" }.Contains(deviceName);

var state = new UpsState();
object stateLock = new();

// The slave end stays open here too, so that the master end does not fail while the port is closed
if (Native.openpty(out int master, out int slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
    throw new IOException("Cannot open a pseudo-terminal");
string slaveName = Marshal.PtrToStringAnsi(Native.ttyname(slave))!;
File.Delete(linkPath);
File.CreateSymbolicLink(linkPath, slaveName);
using var port = new FileStream(new SafeFileHandle(master, true), FileAccess.ReadWrite, 1);
Console.WriteLine($"{deviceName} on {linkPath} ({slaveName})");

var reader = new Thread(() =>
{
    byte[] frame = new byte[256];
    while (true)
    {
        if (port.Read(frame, 0, 1) < 1 || frame[0] != 0x01)
            continue;
        port.ReadExactly(frame, 1, 1);
        int size = frame[1];
        if (size < 3)
            continue;
        port.ReadExactly(frame, 2, size);
        if (frame[size + 1] != 0x04)
            continue;
        byte[]? answer;
        lock (stateLock)
            answer = state.Muted ? null : Answer(frame[2], frame[3], frame.AsSpan(4, size - 3));
        if (answer != null)
        {
            port.Write(answer);
            port.Flush();
        }
    }
}) { IsBackground = true };
reader.Start();

string? line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    lock (stateLock)
    {
        switch (words)
        {
            case ["power", "off"]: state.PowerPresent = false; break;
            case ["power", "on"]: state.PowerPresent = true; state.ShutdownReceived = false; break;
            case ["battery", "off"]: state.BatteryPresent = false; break;
            case ["battery", "on"]: state.BatteryPresent = true; break;
            case ["soc", var n] when byte.TryParse(n, out byte soc) && soc <= 100: state.Soc = soc; break;
            case ["led", var n] when byte.TryParse(n, out byte led): state.LedCode = led; break;
            case ["mute"]: state.Muted = true; break;
            case ["unmute"]: state.Muted = false; break;
            default: Console.WriteLine("Commands: power off|on, soc N, battery off|on, led N, mute|unmute"); continue;
        }
    }
    Console.WriteLine("ok: " + line.Trim());
}
Native.close(slave);

byte[] Frame(byte index, byte cmd, ReadOnlySpan<byte> data) => [0x01, (byte)(data.Length + 3), index, cmd, .. data, 0x04];

byte[] Text(string text) => [.. Encoding.ASCII.GetBytes(text), 0x00];

byte[] Answer(byte index, byte cmd, ReadOnlySpan<byte> data)
{
    if (index == 0x07 && state.Parameters.TryGetValue(cmd, out UpsParameter? parameter))
    {
        if (data.Length == 3)
        {
            parameter.Enabled = data[0] != 0;
            parameter.Value = Math.Clamp(BitConverter.ToUInt16(data[1..]), parameter.Min, parameter.Max);
        }
        return Frame(index, cmd, parameter.ToBytes(cmd));
    }
    byte[]? value = index != 0x01 ? null : cmd switch
    {
        0x40 => [state.Flags],
        0x41 => BitConverter.GetBytes(state.InputVoltage),
        0x42 => BitConverter.GetBytes(state.InputCurrent),
        0x43 => BitConverter.GetBytes(state.OutputVoltage),
        0x44 => BitConverter.GetBytes(state.OutputCurrent),
        0x45 => BitConverter.GetBytes(state.BatteryVoltage),
        0x46 => BitConverter.GetBytes(state.BatteryCurrent),
        0x47 => [state.BatteryPresent ? state.Soc : (byte)0],
        0x49 => BitConverter.GetBytes(state.BatteryPresent ? state.Cycles : ushort.MaxValue),
        0x4A => BitConverter.GetBytes(state.BatteryPresent ? (short)298 : (short)0),
        0x4B when hasLedCode => [state.LedCode],
        0x60 => Text("Mirotec Elektronik GmbH"),
        0x61 => Text("2101B060001"),
        0x62 => Text(deviceName),
        0x63 => Text("2.2.0R"),
        0x64 => Text(state.BatteryPresent ? "LiFePO4 4S1P" : "NONE"),
        0x65 => Text("1.1.23R"),
        0x66 => [41],
        0x67 => Text("11.0.2"),
        0x2F => state.Shutdown(),
        0x7A => state.ResetParameters(),
        _ => null
    };
    return value == null ? Frame(0xEE, cmd, []) : Frame(index, cmd, value);
}

class UpsParameter(ushort min, ushort max, ushort std, bool enabled)
{
    public ushort Min { get; } = min;
    public ushort Max { get; } = max;
    public ushort Std { get; } = std;
    public bool Enabled { get; set; } = enabled;
    public ushort Value { get; set; } = std;

    public byte[] ToBytes(byte id) =>
        [id, .. BitConverter.GetBytes(Min), .. BitConverter.GetBytes(Max), .. BitConverter.GetBytes(Std), (byte)(Enabled ? 1 : 0), .. BitConverter.GetBytes(Value)];
}

class UpsState
{
    public bool PowerPresent { get; set; } = true;
    public bool BatteryPresent { get; set; } = true;
    public bool ShutdownReceived { get; set; }
    public bool Muted { get; set; }
    public byte Soc { get; set; } = 100;
    public byte LedCode { get; set; }
    public ushort Cycles { get; } = 12;
    public Dictionary<byte, UpsParameter> Parameters { get; } = new();

    public UpsState() => ResetParameters();

    public bool Charging => PowerPresent && BatteryPresent && Soc < 100;
    public bool Discharging => !PowerPresent && BatteryPresent;
    public byte Flags => (byte)((Charging ? 1 : 0) | (Discharging ? 2 : 0) | (PowerPresent ? 4 : 0) | (BatteryPresent ? 8 : 0) | (ShutdownReceived ? 16 : 0));
    public ushort InputVoltage => PowerPresent ? (ushort)24000 : (ushort)0;
    public ushort OutputVoltage => PowerPresent || BatteryPresent ? (ushort)24000 : (ushort)0;
    public ushort OutputCurrent => OutputVoltage > 0 ? (ushort)1000 : (ushort)0;
    public ushort BatteryVoltage => BatteryPresent ? (ushort)(12000 + Soc * 13) : (ushort)0;
    // Charging current while not full, discharge current (negative) on battery: the output power from the battery
    public short BatteryCurrent => Charging ? (short)800 : Discharging ? (short)-(OutputVoltage * OutputCurrent / BatteryVoltage) : (short)0;
    public ushort InputCurrent => PowerPresent ? (ushort)(OutputCurrent + (Charging ? 800 * BatteryVoltage / InputVoltage : 0)) : (ushort)0;

    public byte[] Shutdown()
    {
        if (!ShutdownReceived)
            Console.WriteLine("shutdown signal received");
        ShutdownReceived = true;
        return [];
    }

    public byte[] ResetParameters()
    {
        Parameters[0x01] = new(0, 5000, 100, true);    // load sensor, mA
        Parameters[0x02] = new(0, 65535, 0, false);    // maximum backup time, s
        Parameters[0x03] = new(10, 3600, 60, false);   // OS shutdown by timer, s
        Parameters[0x04] = new(0, 600, 10, true);      // restart delay timer, s
        Parameters[0x05] = new(0, 100, 20, true);      // minimum capacity to start, %
        Parameters[0x06] = new(0, 65535, 0, false);    // maximum backup time by IN-1, s
        Parameters[0x07] = new(5, 100, 20, false);     // OS shutdown by SOC, %
        Parameters[0x08] = new(5, 100, 30, true);      // battery SOC low threshold, %
        Parameters[0x09] = new(0, 255, 0, false);      // relay event configuration
        return [];
    }
}

static class Native
{
    [DllImport("libc", SetLastError = true)] public static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termios, IntPtr winsize);
    [DllImport("libc", SetLastError = true)] public static extern IntPtr ttyname(int fd);
    [DllImport("libc", SetLastError = true)] public static extern int close(int fd);
}
