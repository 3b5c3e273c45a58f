using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;
using UPScom.Lib.Helpers;

namespace UPScom.Lib.IO.SerialPort;

/// <summary>
/// Wraps System.IO.Ports.SerialPort. IO failures are caught, logged and reported through
/// IOErrorReceived instead of thrown; reads then return -1 and writes return normally.
/// </summary>
public class SerialPortManager : IUPSCoreIO, IDisposable
{
    private readonly ILogger _logger;
    private bool disposedValue;
    /// <summary>
    /// True after this instance opened the port and raised an opened ConnectionChanged.
    /// OnErrorReceived uses it to raise one status change after an error, then clears it so later
    /// errors raise none.
    /// </summary>
    private bool _savedIsOpen;
    /// <summary>
    /// Public, so callers can change port settings that have no wrapper property here.
    /// </summary>
    public readonly System.IO.Ports.SerialPort serialPort = new ();
    public int BaudRate
    {
        get => serialPort.BaudRate;
        set => serialPort.BaudRate = value;
    }
    /// <summary>
    /// SerialPort throws InvalidOperationException when PortName is set while the port is open.
    /// </summary>
    public string PortName
    {
        get => serialPort.PortName;
        set => serialPort.PortName = value;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SerialPortManager"/> class.
    /// </summary>
    /// <param name="logger">Optional logger instance.</param>
    public SerialPortManager(ILogger<SerialPortManager> logger = null)
    {
        _logger = logger ?? NullLogger<SerialPortManager>.Instance;
        _logger.LogDebug("Creating 'Serial Port Manager' instance...");

        // These defaults, 9600 baud, 8 data bits, one stop bit, no parity, no handshake and DTR
        // on, apply to every constructor, because the others chain to this one.
        serialPort.PortName = "COM1";
        serialPort.BaudRate = 9600;
        serialPort.DataBits = 8;
        serialPort.StopBits = StopBits.One;
        serialPort.Parity = Parity.None;
        serialPort.Handshake = Handshake.None;
        serialPort.DtrEnable = true;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SerialPortManager"/> class with the specified port name and baud rate.
    /// </summary>
    /// <param name="portname">The name of the serial port.</param>
    /// <param name="baudrate">The baud rate of the serial port.</param>
    public SerialPortManager(string portname, int baudrate) : this(null!)
    {
        // The chained constructor received a null logger, so this instance logs to NullLogger.
        serialPort.PortName = portname;
        serialPort.BaudRate = baudrate;
    }

    public SerialPortManager(string portname, int baudrate, ILogger logger) : this(null!)
    {
        // Replaces the NullLogger set by the chained constructor; the constructor's creation
        // message has already gone to NullLogger.
        _logger = logger ?? NullLogger<SerialPortManager>.Instance;
        serialPort.PortName = portname;
        serialPort.BaudRate = baudrate;
    }
    /// <summary>
    /// Attempts to connect to the serial port with the specified port name.
    /// </summary>
    /// <param name="port">The name of the serial port to connect to.</param>
    /// <returns>0 if the connection is successful; otherwise, -1.</returns>
    public int Connect(string port = null)
    {
        // A null or empty name returns -1 without touching the port or raising events.
        if (string.IsNullOrEmpty(port))
        {
            return -1;
        }
        else
        {
            // This assignment is outside Open's try block, so the exception from renaming an open
            // port reaches the caller instead of becoming -1.
            PortName = port;
            return Open();
        }
    }

    /// <summary>
    /// Gets the base stream of the serial port.
    /// </summary>
    public Stream BaseStream
    {
        get
        {
            // SerialPort.BaseStream throws when the port is closed; this property returns null
            // instead.
            if (IsOpen && serialPort.BaseStream != null)
            {
                return serialPort.BaseStream;
            }
            else
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Gets a value indicating whether the serial port is open.
    /// </summary>
    public bool IsOpen => serialPort.IsOpen;

    /// <summary>
    /// Opens the serial port for communication.
    /// </summary>
    /// <returns>0 if the port is successfully opened; otherwise, -1.</returns>
    public int Open()
    {
        try
        {
            // ConnectionChanged is raised only on a real transition. Opening a port that is
            // already open returns 0 with no event.
            var wasOpen = IsOpen;
            // These messages appear only when Debug is enabled, whatever level they are written
            // at.
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogInformation($"Try to open port '{serialPort.PortName}'.");
            }


            if (!IsOpen)
            {
                serialPort.Open();
            }

            if (wasOpen != IsOpen)
            {
                OnConnectionStatusChanged(new OnConnectionChangedArgs(IsOpen));
                _savedIsOpen = true;
            }
        }
        catch (Exception ex)
        {
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogError($"Port '{serialPort.PortName}' is not present, access is denied or is blocked by another instance.");
            }
            _logger.LogDebug(ex, $"{ex.Message}{Environment.NewLine}{ex.Source}");
            _logger.LogTrace(ex, $"{ex.StackTrace.ToString()}");
            // A failed open disposes the SerialPort before the error event, so handlers see the
            // port closed.
            serialPort.Dispose();
            OnErrorReceived(new IOErrorEventArgs(ex, DateTime.Now));
            return -1;
        }
        return 0;
    }


    /// <summary>
    /// Closes the serial port.
    /// </summary>
    public void Close()
    {
        try
        {
            var wasOpen = IsOpen;
            if (IsOpen)
            {
                _logger.LogDebug($"{MethodBase.GetCurrentMethod()!.Name} Try to close port '{serialPort.PortName}'.");
                serialPort.Close();
            }
            // Clearing the flag keeps a later error from raising a second closed event.
            if (wasOpen != IsOpen)
            {
                OnConnectionStatusChanged(new OnConnectionChangedArgs(IsOpen));
                _savedIsOpen = false;
            }

        }
        catch (Exception ex)
        {
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogError($"Port '{serialPort.PortName}' is not present or cannot be closed.");

            }
            _logger.LogDebug(ex, $"{ex.Message}{Environment.NewLine}{ex.Source}");
            _logger.LogTrace(ex, $"{ex.StackTrace.ToString()}");
        }
    }
    /// <summary>
    /// Reads a single byte from the serial port.
    /// </summary>
    /// <returns>The byte read from the serial port, or -1 if an error occurs.</returns>
    public int ReadByte()
    {
        try
        {
            // Throws InvalidOperationException when the port is closed, which ends as -1 plus
            // IOErrorReceived. Stream.ReadByte itself returns -1 at end of stream, so -1 alone
            // does not mean an error.
            var value = serialPort.BaseStream.ReadByte();
            if (value >= 0)
            {
                _logger.LogTrace($"Received byte on port {serialPort.PortName}: {value:x2} ");
            }
            else
            {
                _logger.LogTrace($"No data available.");
            }
            return value;
        }
        catch (Exception ex)
        {
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogError($"Cannot read. Port '{serialPort.PortName}' is not present or is not open.");
            }
            _logger.LogDebug(ex, $"{ex.Message}{Environment.NewLine}{ex.Source}");
            _logger.LogTrace(ex, $"{ex.StackTrace.ToString()}");
            OnErrorReceived(new IOErrorEventArgs(ex, DateTime.Now));
        }
        return -1;
    }

    /// <summary>
    /// Reads a specified number of bytes from the serial port into the provided buffer.
    /// </summary>
    /// <param name="buffer">The buffer to store the read bytes.</param>
    /// <param name="count">The number of bytes to read.</param>
    /// <returns>The number of bytes read, or -1 if an error occurs.</returns>
    public int ReadBytes(byte[] buffer, int count)
    {
        try
        {
            // Blocks until at least one byte arrives or ReadTimeout elapses; a timeout throws and
            // is reported as an error with -1. The result can be less than count.
            var c = serialPort.BaseStream.Read(buffer, 0, count);
            if (c >= 0)
            {
                // The trace dumps the whole buffer, including bytes past c.
                _logger.LogTrace($"Received '{c}' bytes on port {serialPort.PortName}:\n{BitConverter.ToString(buffer)}");
            }
            else
            {
                _logger.LogTrace($"No data available.");
            }
            return c;
        }
        catch (Exception ex)
        {
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogError($"Cannot read. Port '{serialPort.PortName}' is not present or is not open.");
            }
            _logger.LogDebug(ex, $"{ex.Message}{Environment.NewLine}{ex.Source}");
            _logger.LogTrace(ex, $"{ex.StackTrace.ToString()}");
            OnErrorReceived(new IOErrorEventArgs(ex, DateTime.Now));
        }
        return -1;
    }

    public int ReadBytes(Span<byte> buffer)
    {
        try
        {
            var c = serialPort.BaseStream.Read(buffer);
            if (c >= 0)
            {
                _logger.LogTrace($"Received '{c}' bytes on port {serialPort.PortName}:\n{BitConverter.ToString(buffer.ToArray())}");
            }
            else
            {
                _logger.LogTrace($"No data available.");
            }
            return c;
        }
        catch (Exception ex)
        {
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogError($"Cannot read. Port '{serialPort.PortName}' is not present or is not open.");
            }
            _logger.LogDebug(ex, $"{ex.Message}{Environment.NewLine}{ex.Source}");
            _logger.LogTrace(ex, $"{ex.StackTrace.ToString()}");
            OnErrorReceived(new IOErrorEventArgs(ex, DateTime.Now));
        }
        return -1;
    }
    /// <summary>
    /// Asynchronously reads a specified number of bytes from the serial port.
    /// </summary>
    /// <param name="buffer">The buffer to store the read bytes.</param>
    /// <param name="count">The number of bytes to read.</param>
    /// <returns>A task representing the asynchronous read operation. The value of the TResult parameter contains the number of bytes read.</returns>
    public async Task<int> ReadBytesAsync(byte[] buffer, int count)
    {
        try
        {
            // A closed port returns -1 without raising IOErrorReceived, whereas the synchronous
            // reads raise it.
            if (!IsOpen)
            {
                return -1;
            }
            var c = await serialPort.BaseStream.ReadAsync(buffer, 0, count);
            if (c >= 0)
            {
                _logger.LogTrace($"Received '{c}' bytes on port {serialPort.PortName}:\n{BitConverter.ToString(buffer)}");
            }
            else
            {
                _logger.LogTrace($"No data available.");
            }
            return c;
        }
        catch (Exception ex)
        {
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogError($"Cannot read asynchronous. Port '{serialPort.PortName}' is not present or is not open.");
            }
            _logger.LogDebug(ex, $"{ex.Message}{Environment.NewLine}{ex.Source}");
            _logger.LogTrace(ex, $"{ex.StackTrace.ToString()}");
            OnErrorReceived(new IOErrorEventArgs(ex, DateTime.Now));
        }
        return -1;
    }
    /// <summary>
    /// Asynchronously reads a specified number of bytes from the serial port with a cancellation token.
    /// </summary>
    /// <param name="buffer">The buffer to store the read bytes.</param>
    /// <param name="count">The number of bytes to read.</param>
    /// <param name="cancellationToken">A token to cancel the asynchronous operation.</param>

    /// <returns>A task representing the asynchronous read operation. The value of the TResult parameter contains the number of bytes read.</returns>
    public async Task<int> ReadBytesAsync(byte[] buffer, int count, CancellationToken cancellationToken = default)
    {
        try
        {
            // An already cancelled token returns -1 without reading. A cancellation during the
            // read is excluded from the catch below and reaches the caller as
            // OperationCanceledException, with no error event.
            if (cancellationToken.IsCancellationRequested)
            {
                return -1;
            }
            if (!IsOpen)
            {
                return -1;
            }
            return await serialPort.BaseStream.ReadAsync(buffer, 0, count, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogError($"Cannot read asynchronous. Port '{serialPort.PortName}' is not present or is not open.");
            }
            _logger.LogDebug(ex, $"{ex.Message}{Environment.NewLine}{ex.Source}");
            _logger.LogTrace(ex, $"{ex.StackTrace.ToString()}");
            OnErrorReceived(new IOErrorEventArgs(ex, DateTime.Now));
        }
        return -1;
    }

    public async Task<int> ReadBytesAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        try
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return -1;
            }
            if (!IsOpen)
            {
                return -1;
            }
            var c = await serialPort.BaseStream.ReadAsync(buffer, cancellationToken);
            // Zero bytes is logged as no data but still returned as 0.
            if (c > 0)
            {
                _logger.LogTrace($"Received '{c}' bytes on port {serialPort.PortName}:\n{BitConverter.ToString(buffer.ToArray())}");
            }
            else
            {
                _logger.LogTrace($"No data available.");
            }
            return c;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogError($"Cannot read asynchronous. Port '{serialPort.PortName}' is not present or is not open.");
            }
            _logger.LogDebug(ex, $"{ex.Message}{Environment.NewLine}{ex.Source}");
            _logger.LogTrace(ex, $"{ex.StackTrace.ToString()}");
            OnErrorReceived(new IOErrorEventArgs(ex, DateTime.Now));
        }
        return -1;
    }


    /// <summary>
    /// Writes a byte to the serial port.
    /// </summary>
    /// <param name="value">The byte to write.</param>
    public void WriteByte(byte value)
    {
        try
        {
            // Failures are reported only through IOErrorReceived; the caller gets no return value
            // or exception.
            serialPort.BaseStream.WriteByte(value);
            _logger.LogTrace($"Write byte to port {serialPort.PortName}: {value:x2} ");
        }
        catch (Exception ex)
        {
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogError($"Cannot write. Port '{serialPort.PortName}' is not present or is not open.");
            }
            _logger.LogDebug(ex, $"{ex.Message}{Environment.NewLine}{ex.Source}");
            _logger.LogTrace(ex, $"{ex.StackTrace.ToString()}");
            OnErrorReceived(new IOErrorEventArgs(ex, DateTime.Now));
        }
    }

    /// <summary>
    /// Writes a buffer of bytes to the serial port.
    /// </summary>
    /// <param name="buffer">The buffer containing the bytes to write.</param>
    /// <param name="count">The number of bytes to write.</param>
    public void WriteBytes(byte[] buffer, int count)
    {
        try
        {
            // The data is logged before the write so it is on record even when the write fails.
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogDebug($"Write data to port {serialPort.PortName}:\n{BitConverter.ToString(buffer)}");
            }
            serialPort.BaseStream.Write(buffer, 0, count);
        }
        catch (Exception ex)
        {
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogError($"Cannot write. Port '{serialPort.PortName}' is not present or is not open.");
            }
            _logger.LogDebug(ex, $"{ex.Message}{Environment.NewLine}{ex.Source}");
            _logger.LogTrace(ex, $"{ex.StackTrace.ToString()}");
            OnErrorReceived(new IOErrorEventArgs(ex, DateTime.Now));
        }
    }

    public void WriteBytes(ReadOnlySpan<byte> buffer)
    {
        try
        {
            _logger.LogTrace($"Write data to port {serialPort.PortName}:\n{BitConverter.ToString(buffer.ToArray())}");
            serialPort.BaseStream.Write(buffer);
        }
        catch (Exception ex)
        {
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogError($"Cannot write. Port '{serialPort.PortName}' is not present or is not open.");
            }
            _logger.LogDebug(ex, $"{ex.Message}{Environment.NewLine}{ex.Source}");
            _logger.LogTrace(ex, $"{ex.StackTrace.ToString()}");
            OnErrorReceived(new IOErrorEventArgs(ex, DateTime.Now));
        }
    }
    /// <summary>
    /// Asynchronously writes a buffer of bytes to the serial port.
    /// </summary>
    /// <param name="buffer">The buffer containing the bytes to write.</param>
    /// <param name="count">The number of bytes to write.</param>

    public async Task WriteBytesAsync(byte[] buffer, int count)
    {
        try
        {
            _logger.LogTrace($"Write asynchronously data to port {serialPort.PortName}:\n{BitConverter.ToString(buffer)}");
            await serialPort.BaseStream.WriteAsync(buffer, 0, count);
        }
        catch (Exception ex)
        {
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogError($"Cannot write asynchronously. Port '{serialPort.PortName}' is not present or is not open.");
            }
            _logger.LogDebug(ex, $"{ex.Message}{Environment.NewLine}{ex.Source}");
            _logger.LogTrace(ex, $"{ex.StackTrace.ToString()}");
            OnErrorReceived(new IOErrorEventArgs(ex, DateTime.Now));
        }
    }
    /// <summary>
    /// Asynchronously writes a buffer of bytes to the serial port with a cancellation token.
    /// </summary>
    /// <param name="buffer">The buffer containing the bytes to write.</param>
    /// <param name="count">The number of bytes to write.</param>
    /// <param name="cancellationToken">A token to cancel the asynchronous operation.</param>
    public async Task WriteBytesAsync(byte[] buffer, int count, CancellationToken cancellationToken)
    {
        try
        {
            // An already cancelled token returns without writing or raising an event. Unlike the
            // reads, a cancellation during the write is caught below and reported through
            // IOErrorReceived.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            _logger.LogTrace($"Write asynchronously data to port {serialPort.PortName}:\n{BitConverter.ToString(buffer)}");
            await serialPort.BaseStream.WriteAsync(buffer, 0, count, cancellationToken);
        }
        catch (Exception ex)
        {
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogError($"Cannot write asynchronously. Port '{serialPort.PortName}' is not present or is not open.");
            }
            _logger.LogDebug(ex, $"{ex.Message}{Environment.NewLine}{ex.Source}");
            _logger.LogTrace(ex, $"{ex.StackTrace.ToString()}");
            OnErrorReceived(new IOErrorEventArgs(ex, DateTime.Now));
        }
    }
    public async Task WriteBytesAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken)
    {
        try
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            _logger.LogTrace($"Write asynchronously data to port {serialPort.PortName}:\n{BitConverter.ToString(buffer.ToArray())}");
            await serialPort.BaseStream.WriteAsync(buffer, cancellationToken);
        }
        catch (Exception ex)
        {
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogError($"Cannot write asynchronously. Port '{serialPort.PortName}' is not present or is not open.");
            }
            _logger.LogDebug(ex, $"{ex.Message}{Environment.NewLine}{ex.Source}");
            _logger.LogTrace(ex, $"{ex.StackTrace.ToString()}");
            OnErrorReceived(new IOErrorEventArgs(ex, DateTime.Now));
        }
    }

    /// <summary>
    /// Occurs when an error is received in the serial port communication.
    /// </summary>
    public event EventHandler<IOErrorEventArgs>? IOErrorReceived;
    /// <summary>
    /// Raises the IOErrorReceived event to notify subscribers about an error.
    /// </summary>
    /// <param name="e">An IOErrorEventArgs instance containing the event data.</param>
    public virtual void OnErrorReceived(IOErrorEventArgs e)
    {
        // Raises IOErrorReceived first, then, if this instance had reported the port open, one
        // ConnectionChanged carrying the current IsOpen. It is public and virtual, so callers and
        // subclasses can raise it too.
        _logger.LogDebug($"{MethodBase.GetCurrentMethod()!.Name}():Try to invoke IOErrorReceived Event-Handler");
        IOErrorReceived?.Invoke(this, e);
        if (_savedIsOpen)
        {
            OnConnectionStatusChanged(new OnConnectionChangedArgs(IsOpen));
            _savedIsOpen = false;
        }

    }
    /// <summary>
    /// Occurs when the connection status of the serial port changes.
    /// </summary>
    public event EventHandler<OnConnectionChangedArgs>? ConnectionChanged;

    /// <summary>
    /// Raises the ConnectionChanged event to notify subscribers about a change in the connection status.
    /// </summary>
    /// <param name="e">An OnConnectionChangedArgs instance containing the event data.</param>
    protected virtual void OnConnectionStatusChanged(OnConnectionChangedArgs e)
    {
        // Handlers run synchronously on the thread that changed the state or hit the error.
        ConnectionChanged?.Invoke(this, e);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                // BaseStream is touched only when the port is open, because its getter throws on a
                // closed port.
                if (serialPort.IsOpen)
                {
                    serialPort.BaseStream.Dispose();
                }
                serialPort.Dispose();
            }

            // Later calls do nothing. Disposing raises no ConnectionChanged.
            disposedValue = true;
        }
    }

    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
    /// <summary>
    /// Static methods have no instance logger. This one starts as NullLogger, and SetStaticLogger
    /// never stores null.
    /// </summary>
    private static ILogger _staticLogger = NullLogger.Instance;

    /// <summary>
    /// Sets the static logger instance for IO operations.
    /// </summary>
    public static void SetStaticLogger(ILogger logger)
    {
        _staticLogger = logger ?? NullLogger.Instance;
    }

    /// <summary>
    /// Retrieves the COM ports on the machine.
    /// </summary>
    /// <returns>An array of strings representing the COM port names.</returns>
    public static string[] GetComports()
    {
        try
        {
            // A failure returns an empty array, so callers cannot tell it apart from a machine
            // with no ports.
            var ports = System.IO.Ports.SerialPort.GetPortNames();
            _staticLogger.LogDebug("Found {PortCount} serial ports on system", ports.Length);
            return ports;
        }
        catch (Exception ex)
        {
            _staticLogger.LogError(ex, "Failed to enumerate serial ports");
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Retrieves the COM port names associated with a specific USB vendor ID (VID) and product ID (PID) on Windows systems.
    /// </summary>
    /// <param name="vid">The USB vendor ID to search for.</param>
    /// <param name="pid">The USB product ID to search for.</param>
    /// <returns>A list of COM port names that match the specified VID and PID.</returns>
    /// <exception cref="PlatformNotSupportedException">Thrown when the current platform is not Windows.</exception>
    /// <exception cref="UnauthorizedAccessException">Thrown when access to the Windows registry is denied.</exception>
    public static List<string> Win_GetComPortsNamesByVidPid(string vid, string pid)
    {
        if (!Platform.IsWindows())
        {
            _staticLogger.LogError("Win_GetComPortsNamesByVidPid called on non-Windows platform: {Platform}", Platform.GetOSVersion().Platform);
            throw new PlatformNotSupportedException("Platform '" + Platform.GetOSVersion().Platform + "' is not supported!");
        }

        try
        {
            _staticLogger.LogDebug("Searching Windows registry for USB serial ports with VID: {VID}, PID: {PID}", vid, pid);
            
            // vid and pid are inserted unescaped, and the '.' matches any separator. Only the
            // start is anchored, so vid 0403 and pid 6001 match VID_0403&PID_6001 and also
            // VID_0403&PID_6001&MI_00.
            var comPortRegex = new Regex(string.Format("^VID_{0}.PID_{1}", vid, pid), RegexOptions.IgnoreCase);
            var ports = new List<string>();
            using var registryKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum");
            
            if (registryKey == null)
            {
                _staticLogger.LogWarning("Failed to open registry key: SYSTEM\\CurrentControlSet\\Enum");
                return ports;
            }
            
            // Walks Enum\<bus>\<VID/PID key>\<instance>\Device Parameters on every bus and
            // collects each PortName value.
            foreach (string subKeyName in registryKey.GetSubKeyNames())
            {
                using var enumKey = registryKey.OpenSubKey(subKeyName);
                if (enumKey == null) continue;
                
                foreach (string instanceSubKeyName in enumKey.GetSubKeyNames())
                {
                    if (comPortRegex.Match(instanceSubKeyName).Success)
                    {
                        using var instanceKey = enumKey.OpenSubKey(instanceSubKeyName);
                        if (instanceKey == null) continue;
                        
                        foreach (string deviceSubKeyName in instanceKey.GetSubKeyNames())
                        {
                            using var deviceKey = instanceKey.OpenSubKey(deviceSubKeyName);
                            if (deviceKey == null) continue;
                            
                            using var paramsKey = deviceKey.OpenSubKey("Device Parameters");
                            if (paramsKey != null)
                            {
                                // A PortName that is not a string throws InvalidCastException,
                                // which the general catch logs and rethrows.
                                var portName = (string)paramsKey.GetValue("PortName");
                                if (portName != null)
                                {
                                    // The list is not checked against present ports and can hold
                                    // duplicates; GetValidComportByVidPid intersects it with
                                    // GetComports.
                                    ports.Add(portName);
                                    _staticLogger.LogDebug("Found matching COM port in registry: {PortName}", portName);
                                }
                            }
                        }
                    }
                }
            }
            
            _staticLogger.LogInformation("Windows registry search found {Count} COM ports for VID: {VID}, PID: {PID}", ports.Count, vid, pid);
            return ports;
        }
        catch (UnauthorizedAccessException ex)
        {
            _staticLogger.LogError(ex, "Access denied while searching Windows registry for USB serial ports");
            throw;
        }
        catch (Exception ex)
        {
            _staticLogger.LogError(ex, "Failed to search Windows registry for USB serial ports with VID: {VID}, PID: {PID}", vid, pid);
            throw;
        }
    }



    /// <summary>
    /// Determines whether a Linux device corresponding to the specified device token
    /// has a matching USB Vendor ID (VID) and Product ID (PID).
    /// </summary>
    /// <param name="vid">The USB Vendor ID to match against.</param>
    /// <param name="pid">The USB Product ID to match against.</param>
    /// <param name="devicetoken">The device token representing the Linux tty device (e.g., "ttyUSB0").</param>
    /// <returns>
    /// True if the device's modalias matches the specified VID and PID; otherwise, false.
    /// </returns>
    public static bool Linux_HasDevTokenTTY_UsbPidVid(string vid, string pid, string devicetoken)
    {
        try
        {
            _staticLogger.LogDebug("Checking Linux device {DeviceToken} for VID: {VID}, PID: {PID}", devicetoken, vid, pid);
            
            // For "/dev/ttyUSB0" the token becomes "ttyUSB0" and the path
            // "/sys/class/tty/ttyUSB0/device/modalias".
            int indexTTY = devicetoken.IndexOf("tty");
            if (indexTTY < 0) 
            {
                _staticLogger.LogDebug("Device token does not contain 'tty': {DeviceToken}", devicetoken);
                return false;
            }
            
            string shortToken = devicetoken.Substring(indexTTY);
            string searchPath = "/sys/class/tty/" + shortToken + "/device/modalias";
            // For vid 0403 and pid 6001 the search text is "v0403p6001". The match is a
            // case-insensitive substring test, so vid and pid must be given in full.
            string usbpidvid = "v" + vid.ToUpper() + "p" + pid.ToUpper();
            
            if (!File.Exists(searchPath))
            {
                _staticLogger.LogDebug("Modalias file not found: {SearchPath}", searchPath);
                return false;
            }
            
            if (File.ReadAllText(searchPath).Contains(usbpidvid, StringComparison.CurrentCultureIgnoreCase))
            {
                _staticLogger.LogDebug("Device {DeviceToken} matches VID: {VID}, PID: {PID}", devicetoken, vid, pid);
                return true;
            }
            
            _staticLogger.LogDebug("Device {DeviceToken} does not match VID: {VID}, PID: {PID}", devicetoken, vid, pid);
        }
        catch (UnauthorizedAccessException ex)
        {
            _staticLogger.LogWarning(ex, "Access denied while checking Linux device: {DeviceToken}", devicetoken);
        }
        catch (Exception ex)
        {
            _staticLogger.LogWarning(ex, "Failed to check Linux device {DeviceToken} for VID: {VID}, PID: {PID}", devicetoken, vid, pid);
        }
        // Any failure, null arguments or an unreadable file included, gives false; nothing is
        // thrown.
        return false;
    }

    /// <summary>
    /// Retrieves the valid COM port name associated with a USB device identified by its Vendor ID (VID) and Product ID (PID).
    /// </summary>
    /// <param name="vid">The USB Vendor ID of the target device.</param>
    /// <param name="pid">The USB Product ID of the target device.</param>
    /// <returns>
    /// The name of the COM port (e.g., "COM3" or "/dev/ttyUSB0") that matches the specified VID and PID, or an empty string if not found.
    /// </returns>
    /// <exception cref="NotSupportedException">Thrown when the operating system platform is not supported.</exception>
    /// <exception cref="PlatformNotSupportedException">Thrown when the platform is not implemented for this operation.</exception>
    public static string GetValidComportByVidPid(string vid, string pid)
    {
        // Returns the first match in GetComports order, or an empty string when none matches.
        // Other platforms throw NotSupportedException, and registry errors on Windows are
        // rethrown.
        try
        {
            _staticLogger.LogInformation("Searching for valid COM port with VID: {VID}, PID: {PID}", vid, pid);
            
            string[] comports = GetComports();
            if (comports == null || comports.Length == 0) 
            {
                _staticLogger.LogWarning("No serial ports found on system");
                return string.Empty;
            }

            if (Platform.IsWindows())
            {
                var foundPorts = Win_GetComPortsNamesByVidPid(vid, pid);
                if (foundPorts.Count > 0)
                {
                    // Looping over the present ports means only a port that exists now is
                    // returned, whatever the registry lists.
                    foreach (string comport in comports)
                    {
                        if (foundPorts.Contains(comport))
                        {
                            _staticLogger.LogInformation("Found matching COM port on Windows: {PortName}", comport);
                            return comport;
                        }
                    }
                }
                _staticLogger.LogWarning("No matching COM ports found on Windows for VID: {VID}, PID: {PID}", vid, pid);
            }
            else if (Platform.IsLinux())
            {
                foreach (string comport in comports)
                {
                    if (Linux_HasDevTokenTTY_UsbPidVid(vid, pid, comport))
                    {
                        _staticLogger.LogInformation("Found matching COM port on Linux: {PortName}", comport);
                        return comport;
                    }
                }
                _staticLogger.LogWarning("No matching COM ports found on Linux for VID: {VID}, PID: {PID}", vid, pid);
            }
            else
            {
                _staticLogger.LogError("Unsupported OS platform: {Platform}", Platform.GetOSVersion().Platform);
                throw new NotSupportedException("Not supported OS Platform.");
            }
            return string.Empty;
        }
        catch (Exception ex)
        {
            _staticLogger.LogError(ex, "Failed to search for valid COM port with VID: {VID}, PID: {PID}", vid, pid);
            throw;
        }
    }
}
