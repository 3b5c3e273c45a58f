/*
 * Drives a UPS attached over a serial port. It probes each registered device class on candidate
 * ports until one answers its name query, then opens that port. A timer sends status queries while
 * a dedicated thread reads and parses the replies, and a 10-second watchdog treats silence as a
 * port error. Port errors and configuration reloads stop the querying and restart the search.
 * Changes parsed into the device model (power, battery presence, state of charge, battery name,
 * LED error code) become broadcast notices, file-log events, optional HTML emails and, when
 * configured, a timed or charge-based OS shutdown. A stop counter and a one-slot semaphore keep
 * searches from overlapping or outliving a stop.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Primitives;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using UPScom.Lib.Configuration;
using UPScom.Lib.Helpers;
using UPScom.Lib.Helpers.Linux;
using UPScom.Lib.Helpers.Windows;
using UPScom.Lib.IO;
using UPScom.Lib.IO.SerialPort;
using UPScom.Lib.Models.Bases;
using UPScom.Lib.Models.Email;
using UPScom.Lib.Models.OsShutdown;
using UPScom.Lib.Models.UpsDevices;
using UPScom.Lib.Models.ViewModels;

namespace UPScom.Lib.Controllers.Ups;
/// <summary>
/// Owns the whole device lifecycle: search, open, poll, read, react to status changes and shut down
/// the host. Its timers, the reader thread and the search tasks all run on different threads and
/// share the fields below.
/// </summary>
public class UpsController : IUpsController
{
	#region Properties
	/// <summary>
	/// View model whose IsDeviceConnected changes are reported through Controller_PropertyChanged
	/// once that handler is subscribed.
	/// </summary>
	public UpsComConrollerViewModel Controller { get; } = new UpsComConrollerViewModel();
	/// <summary>
	/// Set by connectUpsClass while searching. It stays on the matching class after a successful
	/// search and is set back to null when every class fails.
	/// </summary>
	public UpsBase? UpsDevice { get; private set; }
	public MimeSmtpEmail Email { get; }
	public ShutdownOs Shutdown { get; }
	#endregion
	#region Members
	private readonly ILoggerFactory? _loggerFactory;
	private readonly ILogger<UpsController> _logger;
	private readonly IConfiguration? _config;
	/// <summary>
	/// Single serial port shared by probing, querying, reading and hub writes; probing closes and
	/// reopens it for each candidate port.
	/// </summary>
	private readonly SerialPortManager portManager;
	private AppConfigRoot appConfigRoot;
	private readonly System.Timers.Timer timerConnectionWatchdog = new();
	private readonly System.Timers.Timer timerDeviceDataQuery = new();
	private Thread? dataReceiveThread;
	/// <summary>
	/// Cancels the reader loop and pending writes. StartDeviceQuery replaces it with a new source;
	/// Stop, StopDeviceQuery, the watchdog and the shutdown path cancel it.
	/// </summary>
	private CancellationTokenSource cTokenSource = new();
	/// <summary>
	/// Filled by SearchUpsDeviceAndPortAsync on a match and read by SetAndOpenFoundDevice to open
	/// the port.
	/// </summary>
	private readonly FoundDeviceClass foundDevice = new();
	private readonly System.Timers.Timer timerSearchDevice = new();
	/// <summary>
	/// Decremented after every failed search. With the post-decrement test the failures see 10, 9 …
	/// 1 and leave the connection flag alone; the eleventh sees 0 and clears IsDeviceConnected, as
	/// do all later ones.
	/// </summary>
	private int startupDeviceSearchCounter = 10;
	private readonly SemaphoreSlim searchDeviceLock = new(1, 1);
	private int searchDeviceRun = 0; // counts the stops of the device search: a search started before the last stop ends without effect
	public UPSComFileLogger fileLogger = new();
	/// <summary>
	/// One-shot countdown for shutdown-by-time, started on power loss and stopped when power
	/// returns.
	/// </summary>
	private readonly System.Timers.Timer _shutdownCountdown = new();
	/// <summary>
	/// Keeps a second power-fail notice from starting the countdown twice.
	/// </summary>
	private bool isShutdownCounterStarted = false;
	/// <summary>
	/// True while the status-change handlers are attached; guards BindStatusChangeEvents and
	/// UnBindStatusChangeEvents against double subscribe or unsubscribe.
	/// </summary>
	private bool isInitPropertyChanged = false;
	/// <summary>
	/// Lets ShutdownSystemAsync run its sequence once, whichever of the time or SOC triggers
	/// arrives first.
	/// </summary>
	private bool isShutdownStarted = false;
	/// <summary>
	/// isLowEmailSent and isChargedEmailSent alternate so each discharge sends at most one low mail
	/// and each recharge at most one charged mail.
	/// </summary>
	private bool isLowEmailSent = false;
	private bool isChargedEmailSent = false;
	/// <summary>
	/// Keeps the SOC threshold from starting more than one shutdown task.
	/// </summary>
	private bool isShutdownBySocStarted = false;
	#endregion
	#region Constructors
	/// <summary>
	/// Builds with a null logger and no configuration. Without _config no reload handler is
	/// registered and appConfigRoot stays null.
	/// </summary>
	public UpsController()
	{
		_loggerFactory = null;
		_logger = NullLogger<UpsController>.Instance;
		_config = null;
		appConfigRoot = null;

		portManager = new SerialPortManager(null);
		Email = new MimeSmtpEmail();
		Shutdown = new ShutdownOs();
	}
	/// <summary>
	/// Reads the configuration once into appConfigRoot and builds the email, shutdown and port
	/// helpers from its sections. It subscribes to port errors so that a failing port restarts the
	/// device search.
	/// </summary>
	public UpsController(ILoggerFactory logger, IConfiguration config)
	{
		_loggerFactory = logger;
		if (_loggerFactory != null)
			_logger = _loggerFactory.CreateLogger<UpsController>();

		_config = config;
		if (_config != null)
		{
			appConfigRoot = _config.Get<AppConfigRoot>();
			// ChangeToken.OnChange asks for a fresh reload token after each change, so
			// ConfigChangedHandler runs on every reload and not only the first one.
			ChangeToken.OnChange(() => config.GetReloadToken(), ConfigChangedHandler);
		}

		Email = new MimeSmtpEmail(_loggerFactory.CreateLogger<MimeSmtpEmail>(), appConfigRoot.EmailSettings);
		Shutdown = new ShutdownOs(_loggerFactory.CreateLogger<ShutdownOs>(), appConfigRoot.ShutdownSettings);
		portManager = new SerialPortManager(_loggerFactory.CreateLogger<SerialPortManager>());
		portManager.IOErrorReceived += PortManager_IOErrorReceived;
		// Apply broadcast notification setting
		Platform.SetBroadcastNotificationsEnabled(appConfigRoot.ServerSettings.EnableBroadcastNotifications);
	}
	/// <summary>
	/// Recovery path for port errors, including those the watchdog raises. Errors that arrive while
	/// no device is marked connected are ignored.
	/// </summary>
	private void PortManager_IOErrorReceived(object? sender, IOErrorEventArgs e)
	{
		if (Controller.IsDeviceConnected == false)
			return;

		_logger.LogDebug(MethodBase.GetCurrentMethod().Name + ": Handle IOErrorReceived event.");

		// Order matters here. The query and reader are cancelled first. Stopping the search bumps
		// the run counter and clears IsDeviceConnected while the controller handler is still
		// attached, so the connection-lost notice fires. Only then are the handlers detached and a
		// new search started.
		StopDeviceQuery();
		StopDeviceAutoSearch();
		UnBindStatusChangeEvents();
		StartDeviceAutoSearch();
		// Re-attaches the connection handler that UnBindStatusChangeEvents removed, so the next
		// successful search reports the connection as established.
		Controller.PropertyChanged += Controller_PropertyChanged;
	}
	/// <summary>
	/// Applies a reloaded configuration. A change of device name or port forces a full Stop and
	/// Start. Email, shutdown and broadcast settings are updated in place without touching the
	/// device connection.
	/// </summary>
	private void ConfigChangedHandler()
	{
		AppConfigRoot? conf = _config?.Get<AppConfigRoot>();
		if (conf != null)
		{
			if ((appConfigRoot.DeviceSettings.DeviceName != conf.DeviceSettings.DeviceName) ||
				(appConfigRoot.DeviceSettings.DevicePort != conf.DeviceSettings.DevicePort))
			{
				if (appConfigRoot.DeviceSettings.DeviceName != conf.DeviceSettings.DeviceName)
					_logger.LogInformation($"Config-File: Device name changed from '{appConfigRoot.DeviceSettings.DeviceName}' to '{conf.DeviceSettings.DeviceName}'");

				if (appConfigRoot.DeviceSettings.DevicePort != conf.DeviceSettings.DevicePort)
					_logger.LogInformation($"Config-File: Device port changed from '{appConfigRoot.DeviceSettings.DevicePort}' to '{conf.DeviceSettings.DevicePort}'");

				// Stop detaches the port-error handler, so it is added back before Start. The
				// controller handler is removed because StartAsync subscribes it again, which
				// avoids a double subscription.
				Stop();
				appConfigRoot.DeviceSettings = conf.DeviceSettings;
				portManager.IOErrorReceived += PortManager_IOErrorReceived;
				Controller.PropertyChanged -= Controller_PropertyChanged;
				Start();
			}
			// Each helper decides for itself whether its section differs and applies the new
			// values.
			if (Email.HasSettingsChanged(conf.EmailSettings))
			{
				_logger.LogInformation("Email Settings in configuration file has changed.");
				Email.SetNewEmailSettings(conf.EmailSettings);
			}
			if (Shutdown.HasSettingsChanged(conf.ShutdownSettings))
			{
				_logger.LogInformation("Shutdown Settings in configuration file has changed.");
				Shutdown.SetNewShutdownSettings(conf.ShutdownSettings);
			}
			if (appConfigRoot.ServerSettings.EnableBroadcastNotifications != conf.ServerSettings.EnableBroadcastNotifications)
			{
				_logger.LogInformation("Broadcast notifications setting changed from {Old} to {New}",
					appConfigRoot.ServerSettings.EnableBroadcastNotifications,
					conf.ServerSettings.EnableBroadcastNotifications);
				// The stored flag is updated as well, so the next reload compares against the
				// value now in effect.
				appConfigRoot.ServerSettings.EnableBroadcastNotifications = conf.ServerSettings.EnableBroadcastNotifications;
				Platform.SetBroadcastNotificationsEnabled(conf.ServerSettings.EnableBroadcastNotifications);
			}
		}
	}
	#endregion
	#region StartUp
	/// <summary>
	/// Starts the search and sends the startup mail. StartDeviceAutoSearch is async void and
	/// returns at its first await, so the mail goes out while the search continues.
	/// </summary>
	public async Task StartAsync()
	{
		_logger.LogInformation("UPS controller is starting...");
		
		// Captures the stop counter before anything is awaited. If Stop runs during the startup
		// mail, the counter differs at the check below and the connection handler is not attached.
		int run = searchDeviceRun;
		StartDeviceAutoSearch();
		fileLogger.WriteEvent("UPScom Server started.", LogEventEntry.LogType.INFO);
		await SendStartupEmail();
		if (run != searchDeviceRun)
			return;

		Controller.PropertyChanged += Controller_PropertyChanged;
	}
	
	/// <summary>
	/// Fire-and-forget wrapper used by callers that cannot await. Startup failures are only logged.
	/// </summary>
	public void Start()
	{
		_ = Task.Run(async () =>
		{
			try
			{
				await StartAsync();
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error during UPS controller startup");
			}
		});
	}
	#endregion
	#region ShutDown
	/// <summary>
	/// Stops polling, reading and searching, then detaches the handlers. StopDeviceAutoSearch also
	/// clears IsDeviceConnected.
	/// </summary>
	public void Stop()
	{
		_logger.LogInformation("UPS Controller is stopping...");
		StopDeviceQuery();
		StopDeviceAutoSearch();
		cTokenSource?.Cancel();
		UnBindStatusChangeEvents();

		portManager.IOErrorReceived -= PortManager_IOErrorReceived;
	}
	#endregion
	#region UPS Device Handling
	/// <summary>
	/// Maps a registered class name to a fresh device model. Any other name leaves UpsDevice null,
	/// which the search turns into an exception.
	/// </summary>
	private void connectUpsClass(string classDescription)
	{
		switch (classDescription)
		{
			case "STD_UPS_GEN2_CLASS":
				UpsDevice = new StdUpsGen2(); break;
			case "UPSI_1208_2406_CLASS":
				UpsDevice = new Upsi_1208_2406(); break;
			default:
				UpsDevice = null; break;
		}
	}
	public UpsController GetInstance()
	{
		return this;
	}
	/// <summary>
	/// Begins the polling session for an open port. The new token source must exist before the
	/// reader thread starts and before any write takes a token from it.
	/// </summary>
	public void StartDeviceQuery(double interval = 1000)
	{
		cTokenSource?.Dispose();
		cTokenSource = new CancellationTokenSource();

		// Init timerConnectionWatchdog
		timerConnectionWatchdog.Interval = 10000;
		timerConnectionWatchdog.AutoReset = false;
		// Elapsed handlers are added here and removed in StopDeviceQuery, so one start/stop pair
		// leaves no extra subscription.
		timerConnectionWatchdog.Elapsed += TimerConnectionWatchdog_Elapsed;
		timerConnectionWatchdog.Start();

		// Init timerDeviceDataQuery
		timerDeviceDataQuery.Interval = interval;
		// AutoReset is on, but the elapsed handler stops and restarts the timer itself so that
		// query rounds do not overlap.
		timerDeviceDataQuery.AutoReset = true;
		timerDeviceDataQuery.Elapsed += TimerDeviceDataQuery_Elapsed;

		// Start read thread
		dataReceiveThread = new Thread(() =>
		{
			try
			{
				// Blocks this dedicated thread on the async read loop. GetResult rethrows any
				// failure unwrapped into the catch below.
				DataReceiveAsync(cTokenSource.Token).GetAwaiter().GetResult();
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error in data receive thread");
			}
		});
		dataReceiveThread.Start();

		// Send all values request message
		if (portManager.BaseStream != null && portManager.IsOpen)
		{
			// Asks for every value once, before the periodic status queries begin. The write is
			// not awaited.
			ReadOnlyMemory<byte> cmd = UpsDevice.GetCommandAllValues();
			_ = portManager.WriteBytesAsync(cmd, cTokenSource.Token);
		}

		// Start timerDeviceDataQuery
		timerDeviceDataQuery.Start();
	}
	/// <summary>
	/// Cancels the reader and pending writes, then stops both timers and detaches their handlers so
	/// a later StartDeviceQuery starts clean.
	/// </summary>
	public void StopDeviceQuery(double interval = 1000)
	{
		_logger.LogInformation("Stop command query on device...");
		cTokenSource?.Cancel();
		timerDeviceDataQuery.Stop();
		timerDeviceDataQuery.Elapsed -= TimerDeviceDataQuery_Elapsed;
		timerConnectionWatchdog.Stop();
		timerConnectionWatchdog.Elapsed -= TimerConnectionWatchdog_Elapsed;
	}
	/// <summary>
	/// Runs each query round on the thread pool. The timer is stopped during the round and
	/// restarted only while the port stays open, so a closed port ends polling until
	/// StartDeviceQuery runs again.
	/// </summary>
	private void TimerDeviceDataQuery_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
	{
		_ = Task.Run(async () =>
		{
			try
			{
				System.Timers.Timer tmr = (System.Timers.Timer)sender!;
				tmr.Stop();
				if (portManager.BaseStream != null && portManager.IsOpen)
				{
					await SendNewQueryData();
					tmr.Start();
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error in device data query timer");
			}
		});
	}
	/// <summary>
	/// Sends the status-flag, input/output and battery queries in that order. The first two writes
	/// are awaited; the battery write is started and not awaited.
	/// </summary>
	private async Task SendNewQueryData()
	{
		ReadOnlyMemory<byte> cmd = UpsDevice.GetCommandUpsStatusFlags();
		await portManager.WriteBytesAsync(cmd, cTokenSource.Token);
		cmd = UpsDevice.GetCommandInputOutput();
		await portManager.WriteBytesAsync(cmd, cTokenSource.Token);
		cmd = UpsDevice.GetCommandBattery();
		_ = portManager.WriteBytesAsync(cmd, cTokenSource.Token);
	}
	/// <summary>
	/// Treats 10 seconds of silence as a port failure. It cancels the reader and raises the port
	/// manager's error event, which leads into PortManager_IOErrorReceived and the re-search path.
	/// </summary>
	private void TimerConnectionWatchdog_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
	{
		System.Timers.Timer tmr = (System.Timers.Timer)sender!;
		_logger.LogError($"Connection Watchdog elapsed. No data received within {tmr.Interval / 1000.0} seconds!");
		cTokenSource.Cancel();
		tmr.Stop();

		portManager.OnErrorReceived(new IOErrorEventArgs(new Exception($"Connection Watchdog elapsed. No data received within {tmr.Interval / 1000.0} seconds!"), DateTime.Now));
	}
	/// <summary>
	/// Reader loop on the dedicated thread. It runs until the token is cancelled, the device is
	/// marked disconnected or the port closes.
	/// </summary>
	private async Task DataReceiveAsync(CancellationToken cancellationToken)
	{
		Thread.CurrentThread.Name = "DataReceive_Thread";
		_logger.LogInformation("Start asyncronous read on port '" + portManager.PortName + "'");

		// 1024-byte buffer reused for every read.
		Memory<byte> buffer = new byte[1024];
		try
		{
			while (!cancellationToken.IsCancellationRequested)
			{
				// Port closed by user or device are disappeared
				if (!Controller.IsDeviceConnected || !portManager.IsOpen || portManager.BaseStream == null)
					break;

				// A read of 0 bytes just loops again without touching the watchdog.
				int bytesRead = await portManager.ReadBytesAsync(buffer, cancellationToken);
				if (bytesRead > 0)
				{
					// Stopping the watchdog before parsing and starting it after gives the next
					// chunk a full 10 seconds from this point.
					timerConnectionWatchdog.Stop();
					for (int i = 0; i < bytesRead; i++)
					{
						// Bytes go to the parser one at a time, in the order they were received.
						UpsDevice.Parse(buffer.Span[i]);
					}
					timerConnectionWatchdog.Start();
				}
			}
		}
		catch (OperationCanceledException)
		{
			// canceled by a stop or the connection watchdog: no read error
		}
		catch (Exception ex)
		{
			// Any other read error ends the loop. The watchdog is not restarted here, but if it is
			// still running it will raise the port error later.
			_logger.LogError("Error in asyncronous read: " + ex.Message);
		}
		finally
		{
			_logger.LogInformation("Asyncronous read on port '" + portManager.PortName + "' canceled.");
			buffer = null;
		}
	}
	/// <summary>
	/// async void, so callers continue at its first await. It waits for the search lock, and the
	/// stop counter captured before that wait lets a search overtaken by a stop exit without arming
	/// the retry timer.
	/// </summary>
	private async void StartDeviceAutoSearch()
	{
		_logger.LogInformation("Starting UPS device search...");

		int run = searchDeviceRun;
		await searchDeviceLock.WaitAsync();
		try
		{
			if ((await SearchUpsDeviceAndPortAsync(run, "AUTO", appConfigRoot.DeviceSettings.DevicePort)) == false)
			{
				// A stop during the search changed the counter; the retry timer is not started.
				if (run != searchDeviceRun)
					return;
				// The retry timer runs every 1000 ms through TimerSearchDevice_Elapsed. Its
				// handler is added here and removed by StopDeviceAutoSearch.
				timerSearchDevice.Interval = 1000;
				timerSearchDevice.AutoReset = true;
				timerSearchDevice.Elapsed += TimerSearchDevice_Elapsed;
				timerSearchDevice.Start();
			}
			else
			{
				SetAndOpenFoundDevice();
				if (portManager.IsOpen == true)
				{
					// Setting IsDeviceConnected raises the connection-established notice when the
					// controller handler is attached.
					Controller.IsDeviceConnected = true;
					StartDeviceQuery();
					// Status handlers are bound 2 seconds after querying starts, so values parsed
					// in that window raise no notices.
					await Task.Delay(2000);
					BindStatusChangeEvents();
				}
			}
		}
		finally
		{
			searchDeviceLock.Release();
		}
	}
	/// <summary>
	/// Cancels pending and future searches. Incrementing the counter atomically makes any search
	/// that captured the old value return after its current port probe.
	/// </summary>
	private void StopDeviceAutoSearch()
	{
		timerSearchDevice.Stop();
		Interlocked.Increment(ref searchDeviceRun);
		_logger.LogInformation("Stopping UPS device search...");
		timerSearchDevice.Elapsed -= TimerSearchDevice_Elapsed;
		Controller.IsDeviceConnected = false;
	}
	/// <summary>
	/// Retry tick. Wait(0) returns at once, so a tick that finds a search in progress is skipped
	/// instead of queuing behind it.
	/// </summary>
	private void TimerSearchDevice_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
	{
		int run = searchDeviceRun;
		if (!searchDeviceLock.Wait(0))
			return; // a search is running
		_ = Task.Run(async () =>
		{
			// Stops the repeating timer for the length of this search; each branch below decides
			// whether to restart it.
			System.Timers.Timer tmr = (System.Timers.Timer)sender!;
			tmr.Stop();
			try
			{
				if (await SearchUpsDeviceAndPortAsync(run, "AUTO", appConfigRoot.DeviceSettings.DevicePort) == true)
				{
					SetAndOpenFoundDevice();
					if (portManager.IsOpen == true)
					{
						Controller.IsDeviceConnected = true;
						StartDeviceQuery();
						await Task.Delay(2000);
						BindStatusChangeEvents();
					}
					else
					{
						_logger.LogCritical("Error to open port '" + portManager.PortName + "'");
						// The port was found but would not open, so searching resumes.
						tmr.Start(); // Restart search timer
					}
				}
				else if (run == searchDeviceRun)
				{
					tmr.Start(); // Restart search timer
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error in device search timer");
				if (run == searchDeviceRun)
					tmr.Start(); // Restart search timer on error
			}
			finally
			{
				// Releases the lock taken by Wait(0) in the tick handler, on every path including
				// exceptions.
				searchDeviceLock.Release();
			}
		});
	}
	/// <summary>
	/// Opens the found port at the baud rate of the matched device class. The port is always closed
	/// after probing, so this call is what opens it for the polling session.
	/// </summary>
	private void SetAndOpenFoundDevice()
	{
		_logger.LogInformation($"UPS device '{foundDevice.DeviceName}' on port '{foundDevice.DevicePort}'...");
		if (UpsDevice == null)
			throw new NullReferenceException("UpsDeviceClass cannot be null!");

		portManager.BaudRate = UpsDevice.DeviceClassInfo.Baudrate;
		portManager.PortName = foundDevice.DevicePort;
		portManager.Open();
	}
	/// <summary>
	/// Tries each registered class in order. For each class it probes candidate ports with the
	/// class's name query and accepts a port whose reply matches one of the class's registered
	/// names, compared case-insensitively. On a match foundDevice is filled and UpsDevice stays on
	/// the matching class. For example, with comport "COM3" every class probes only COM3; with
	/// "AUTO" each class first tries its USB VID/PID lookup and otherwise scans every port.
	/// </summary>
	private async Task<bool> SearchUpsDeviceAndPortAsync(int run, string name = "AUTO", string comport = "AUTO")
	{
		foundDevice.DeviceName = string.Empty;
		foundDevice.DevicePort = string.Empty;
		foundDevice.DeviceClass = string.Empty;
		string[]? comPortArray = null;

		foreach (string cls in RegisteredUpsClasses.ListUpsClasses)
		{
			// Each class starts with a one-slot list, which holds either the VID/PID result or the
			// configured port.
			comPortArray = new string[1];
			connectUpsClass(cls);
			foundDevice.DeviceClass = cls;
			if (UpsDevice == null)
				throw new NullReferenceException();

			if (comport.Equals("AUTO", StringComparison.InvariantCultureIgnoreCase) || string.IsNullOrWhiteSpace(comport))
			{
				if (!string.IsNullOrWhiteSpace(UpsDevice.DeviceClassInfo.USB_PID) && !string.IsNullOrWhiteSpace(UpsDevice.DeviceClassInfo.USB_VID))
				{
					comPortArray[0] = SerialPortManager.GetValidComportByVidPid(UpsDevice.DeviceClassInfo.USB_VID!, UpsDevice.DeviceClassInfo.USB_PID!);
				}
				// An empty VID/PID result, or a class without those IDs, falls back to scanning
				// every port the system reports.
				if (string.IsNullOrWhiteSpace(comPortArray[0]))
				{
					comPortArray = SerialPortManager.GetComports();
				}
			}
			else
				comPortArray[0] = comport;

			foreach (string port in comPortArray)
			{
				string? devName = await queryDeviceNameFromDeviceAsync(port);
				// Checked after each probe, so a stop ends the search within one port timeout.
				if (run != searchDeviceRun)
					return false; // stopped meanwhile
				foreach (string registeredName in UpsDevice.DeviceClassInfo.RegisteredDeviceName)
				{
					if (devName != null && devName.Equals(registeredName, StringComparison.InvariantCultureIgnoreCase))
					{
						foundDevice.DevicePort = port;
						foundDevice.DeviceName = UpsDevice.DeviceInfo.DeviceModel.Value;
						return true;
					}
				}
			}
		}

		// No class matched on any port. The device model is cleared so nothing keeps parsing into
		// a stale class.
		UpsDevice = null;
		// Post-decrement: the counter starts at 10, so the connection flag is first cleared on the
		// eleventh failed search.
		if (startupDeviceSearchCounter-- <= 0)
			Controller.IsDeviceConnected = false;
		return false;
	}
	/// <summary>
	/// Probes one port with the current class. It reopens the port with the class baud rate, a 1000
	/// ms read timeout and the class line terminator, sends the name command, parses the single
	/// reply line and returns the model name it yields. A timeout or other error is logged at debug
	/// level and gives null.
	/// </summary>
	private async Task<string?> queryDeviceNameFromDeviceAsync(string port)
	{
		// The read timeout and terminator are saved before probing and restored in finally, so the
		// polling session keeps its own settings.
		int savedTimeOut = portManager.serialPort.ReadTimeout;
		string savedNewLine = portManager.serialPort.NewLine;

		if (UpsDevice == null)
			return null;

		try
		{
			if (portManager.IsOpen)
			{
				portManager.Close();
				// Waits 500 ms after closing an open port before reopening it.
				await Task.Delay(500);
			}
			portManager.BaudRate = UpsDevice.DeviceClassInfo.Baudrate;
			portManager.serialPort.ReadTimeout = 1000;
			portManager.serialPort.NewLine = getEndOfLineSign(UpsDevice.DeviceClassInfo.ParserType);
			portManager.serialPort.PortName = port;
			portManager.Open();

			if (portManager.IsOpen)
			{
				portManager.WriteBytes(UpsDevice.Get_CmdDeviceName().Span);
				// ReadLine strips the terminator and throws TimeoutException when nothing ends the
				// line within 1000 ms.
				string read_line = portManager.serialPort.ReadLine();
				if (UpsDevice.DeviceClassInfo.ParserType == ParserType.BINARY_GEN2)
					read_line += '\x04';
				byte[] msgBytes = System.Text.Encoding.UTF8.GetBytes(read_line);
				UpsDevice.Parse(msgBytes);
				return UpsDevice.DeviceInfo.DeviceModel.Value;
			}
		}
		catch (Exception ex)
		{
			_logger.LogDebug(ex.Message);
		}
		finally
		{
			// The port is closed on every path, so SetAndOpenFoundDevice must reopen it after a
			// match.
			portManager.Close();
			portManager.serialPort.ReadTimeout = savedTimeOut;
			portManager.serialPort.NewLine = savedNewLine;
		}
		return null;
	}
	/// <summary>
	/// Line terminator for each parser type: the single character with code 4 for binary frames, CR
	/// LF, CR, or LF for any other type.
	/// </summary>
	private string getEndOfLineSign(ParserType type)
	{
		switch (type)
		{
			case ParserType.BINARY_GEN2:
				byte[] binword = [4];
				return System.Text.Encoding.ASCII.GetString(binword);
			case ParserType.STRING_CRLF:
				return "\r\n";
			case ParserType.STRING_CR:
				return "\r";
			default:
				return "\n";
		}
	}
	#endregion
	#region EMail
	/// <summary>
	/// All mail goes through here. Send failures are logged and swallowed, so a mail problem never
	/// stops the caller.
	/// </summary>
	private async Task SendEmail(string subject, string body, CancellationToken cancellationToken = default)
	{
		try
		{
			await Email.Send_HTML_Email(subject, body, cancellationToken);
		}
		catch (Exception ex)
		{
			_logger.LogError("Error while sending Email. \r\n\t" + ex.Message);
		}
	}
	/// <summary>
	/// Sent only when at least one mail option is enabled, after a 2-second wait.
	/// </summary>
	private async Task SendStartupEmail(CancellationToken cancellationToken = default)
	{
		if (Email.MailOnBatteryFail.Value || Email.MailOnBatteryLow.IsEnabled || Email.MailOnConnectionFail.Value || Email.MailOnPowerFail.Value || Email.MailOnShutdown.Value)
		{
			await Task.Delay(2000, cancellationToken);
			_logger.LogDebug("Try sending 'Start-Up' Email to: '" + Email.ReceiverAddress.Value + "'");
			string subject = "Info: UPScom Service started.";
			await SendEmail(subject, GetMailUpsStatusHtml("UPScom Service started", "OK"), cancellationToken);
		}
	}
	/// <summary>
	/// Like most event mails below it waits 2 seconds first. The event handlers start these methods
	/// without awaiting them, so the wait never holds up a handler.
	/// </summary>
	private async Task SendPowerFailEmail()
	{
		await Task.Delay(2000);
		_logger.LogDebug("Try sending 'Power Fail Event' Email to: '" + Email.ReceiverAddress.Value + "'");
		string subject = "Warning: Power Fail detected!";
		await SendEmail(subject, GetMailUpsStatusHtml("Power Fail", "WARNING"));
	}
	private async Task SendPowerOkEmail()
	{
		await Task.Delay(2000);
		_logger.LogDebug("Try sending 'Power OK Event' Email to: '" + Email.ReceiverAddress.Value + "'");
		string subject = "Info: Power returned.";
		await SendEmail(subject, GetMailUpsStatusHtml("Power OK", "OK"));
	}
	/// <summary>
	/// Awaited by ShutdownSystemAsync and sent without the usual delay, since the host is about to
	/// go down.
	/// </summary>
	private async Task SendShutdownEmail()
	{
		_logger.LogDebug("Try sending 'Shutdown Event' Email to: '" + Email.ReceiverAddress.Value + "'");
		string subject = "Info: Shutdown and Power Off initiated.";
		await SendEmail(subject, GetMailUpsStatusHtml("Shutdown System", "WARNING"));
	}
	private async Task SendBatteryFailEmail()
	{
		await Task.Delay(2000);
		_logger.LogDebug("Try sending 'Battery Fail Event' Email to: '" + Email.ReceiverAddress.Value + "'");
		string subject = "Warning: Battery not present!";
		await SendEmail(subject, GetMailUpsStatusHtml("Battery Fail", "WARNING"));
	}
	private async Task SendBatteryOkEmail()
	{
		await Task.Delay(2000);
		_logger.LogDebug("Try sending 'Battery OK Event' Email to: '" + Email.ReceiverAddress.Value + "'");
		string subject = "Info: Battery present.";
		await SendEmail(subject, GetMailUpsStatusHtml("Battery Present", "OK"));
	}
	private async Task SendBatteryLowEmail()
	{
		await Task.Delay(2000);
		_logger.LogDebug("Try sending 'Battery Low Event' Email to: '" + Email.ReceiverAddress.Value + "'");
		// The SOC in the subject is read when the mail is built, 2 seconds after the trigger, so
		// it may differ from the value that caused it.
		string subject = $"Warning: Battery Discharged to {UpsDevice.Battery.Soc.Value} {UpsDevice.Battery.Soc.Unit}";
		await SendEmail(subject, GetMailUpsStatusHtml("Battery Low", "WARNING"));
	}
	private async Task SendBatteryChargedEmail()
	{
		await Task.Delay(2000);
		_logger.LogDebug("Try sending 'Battery Charged Event' Email to: '" + Email.ReceiverAddress.Value + "'");
		string subject = $"Info: Battery Charged to {UpsDevice.Battery.Soc.Value} {UpsDevice.Battery.Soc.Unit}";
		await SendEmail(subject, GetMailUpsStatusHtml("Battery Charged", "INFO"));
	}
	private async Task SendConnectionFailEmail()
	{
		await Task.Delay(2000);
		_logger.LogDebug("Try sending 'Connection Fail Event' Email to: '" + Email.ReceiverAddress.Value + "'");
		string subject = "Error: UPS communication failed!";
		// Uses the host-only body, which has no device section.
		await SendEmail(subject, GetMailMessageOnlyHostInfo("UPS Communication Fail", "WARNING"));
	}
	private async Task SendConnectionOkEmail()
	{
		await Task.Delay(2000);
		_logger.LogDebug("Try sending 'Connection OK Event' Email to: '" + Email.ReceiverAddress.Value + "'");
		string subject = "Info: UPS communication OK.";
		await SendEmail(subject, GetMailUpsStatusHtml("UPS Communication OK", "OK"));
	}
	/// <summary>
	/// Formats two raw battery values. With "KELVIN" the boxed value must be a short: values up to
	/// 230 give "na." and others are shifted by 273, so 298 gives "25 °C". With "65535" the boxed
	/// value must be a ushort and 65535 gives "na.". Null gives an empty string, and any other unit
	/// gives "0".
	/// </summary>
	private string Converter(object? value, string unit)
	{
		if (value == null)
			return string.Empty;

		string ret = "0";
		if (unit.Equals("KELVIN", StringComparison.OrdinalIgnoreCase))
		{
			if ((short)value <= 230)
				ret = "na.";
			else
				ret = (Convert.ToInt32(value) - 273).ToString() + " °C";
		}
		if (unit.Equals("65535", StringComparison.OrdinalIgnoreCase))
		{
			if ((ushort)value >= 65535)
				ret = "na.";
			else
				ret = value.ToString();
		}
		return ret;
	}
	/// <summary>
	/// Builds the mail body with only the status line and host details. The level chooses the
	/// status cell style: OK green, WARNING red, anything else white.
	/// </summary>
	private string GetMailMessageOnlyHostInfo(string statusMessage, string level)
	{
		string statusColor;
		if (level.Equals("OK", StringComparison.OrdinalIgnoreCase))
			statusColor = "{background-color:#8AF5C3;font-size:14px;font-weight:normal;text-align:center;vertical-align:middle;}";
		else if (level.Equals("WARNING", StringComparison.OrdinalIgnoreCase))
			statusColor = "{background-color:#FF6A69;font-size:14px;font-weight:normal;text-align:center;vertical-align:middle;}";
		else
			statusColor = "{background-color:#FFFFFF;font-size:14px;font-weight:normal;text-align:center;vertical-align:middle;}";

		// In the $$ raw string single braces stay literal CSS and only double-brace holes are
		// filled. statusColor carries its own braces so it forms the whole rule body for
		// tg-status.
		return
			$$"""
			<style type="text/css">
			.copyright {font-family:Arial, sans-serif;font-size:xx-small;text-align:left;color:#868686;}
			.tg  {border-collapse:collapse;border-spacing:0;}
			.tg td{height:20px;border-color:black;border-style:solid;border-width:1px;font-family:Arial, sans-serif;overflow:hidden;padding:5px 10px;word-break:normal;}
			.tg th{height:30px;border-color:black;border-style:solid;border-width:1px;font-family:Arial, sans-serif;overflow:hidden;padding:5px 10px;word-break:normal;}
			.tg .tg-head{background-color:#DDDDDD;font-size:16px;font-weight:bold;text-align:center;vertical-align:middle;}
			.tg .tg-status{{statusColor}}
			.tg .tg-secthead{background-color:#E57900;color:white;font-size:13px;font-weight:bold;text-align:center;vertical-align:middle;}
			.tg .tg-prop{font-size:11px;font-weight:bold;text-align:right;vertical-align:middle;}
			.tg .tg-propval{font-size:11px;text-align:left;vertical-align:middle;}
			.tg .tg-empty{font-weight:bold;text-align:right;vertical-align:middle;}
			</style>
			<table class="tg">
			<thead>
			<tr>
			<th class="tg-head" colspan="2">UPScom Status Information</th>
			</tr>
			</thead>
			<tbody>
			<tr>
			<td class="tg-status" colspan="2">{{statusMessage}}</td>
			</tr>
			<tr>
			<td class="tg-secthead" colspan="2">Host Information</td>
			</tr>
			<tr>
			<td class="tg-prop">Host Name:</td>
			<td class="tg-propval">{{Environment.MachineName}}</td>
			</tr>
			<tr>
			<td class="tg-prop">Operating System:</td>
			<td class="tg-propval">{{Platform.GetOsDescription()}}</td>
			</tr>
			<tr>
			<td class="tg-prop">System Time:</td>
			<td class="tg-propval">{{DateTime.Now}}</td>
			</tr>
			</tbody>
			</table>
			<p class=copyright> Copyright © 2020-{{DateTime.Now.Year}} Jordan Avery. All rights reserved.</p>

			""";
	}
	/// <summary>
	/// Full status mail with host, device, electrical and flag sections. Electrical values are
	/// divided by 1000 and shown with one decimal in the invariant culture, so 230400 becomes
	/// "230.4 V". A null value converts to 0 and shows as "0.0".
	/// </summary>
	private string GetMailUpsStatusHtml(string statusMessage, string level)
	{
		string statusColor;
		if (level.Equals("OK", StringComparison.OrdinalIgnoreCase))
			statusColor = "{background-color:#8AF5C3;font-size:14px;font-weight:normal;text-align:center;vertical-align:middle;}";
		else if (level.Equals("WARNING", StringComparison.OrdinalIgnoreCase))
			statusColor = "{background-color:#FF6A69;font-size:14px;font-weight:normal;text-align:center;vertical-align:middle;}";
		else
			statusColor = "{background-color:#FFFFFF;font-size:14px;font-weight:normal;text-align:center;vertical-align:middle;}";

		string retVal = string.Empty;
		// Without a device model the body is an empty string.
		if (UpsDevice != null)
		{
			retVal =
			$$"""
			<style type="text/css">
			.copyright {font-family:Arial, sans-serif;font-size:xx-small;text-align:left;color:#868686;}
			.tg  {border-collapse:collapse;border-spacing:0;}
			.tg td{height:20px;border-color:black;border-style:solid;border-width:1px;font-family:Arial, sans-serif;overflow:hidden;padding:5px 10px;word-break:normal;}
			.tg th{height:30px;border-color:black;border-style:solid;border-width:1px;font-family:Arial, sans-serif;overflow:hidden;padding:5px 10px;word-break:normal;}
			.tg .tg-head{background-color:#DDDDDD;font-size:16px;font-weight:bold;text-align:center;vertical-align:middle;}
			.tg .tg-status{{statusColor}}
			.tg .tg-secthead{background-color:#E57900;color:white;font-size:13px;font-weight:bold;text-align:center;vertical-align:middle;}
			.tg .tg-prop{font-size:11px;font-weight:bold;text-align:right;vertical-align:middle;}
			.tg .tg-propval{font-size:11px;text-align:left;vertical-align:middle;}
			.tg .tg-empty{font-weight:bold;text-align:right;vertical-align:middle;}
			</style>
			<table class="tg">
			<thead>
			<tr>
			<th class="tg-head" colspan="2">UPScom Status Information</th>
			</tr>
			</thead>
			<tbody>
			<tr>
			<td class="tg-status" colspan="2">{{statusMessage}}</td>
			</tr>
			<tr>
			<td class="tg-secthead" colspan="2">Host Information</td>
			</tr>
			<tr>
			<td class="tg-prop">Host Name:</td>
			<td class="tg-propval">{{Environment.MachineName}}</td>
			</tr>
			<tr>
			<td class="tg-prop">Operating System:</td>
			<td class="tg-propval">{{Platform.GetOsDescription()}}</td>
			</tr>
			<tr>
			<td class="tg-prop">System Time:</td>
			<td class="tg-propval">{{DateTime.Now}}</td>
			</tr>
			<tr>
			<td class="tg-secthead" colspan="2">Device Information</td>
			</tr>
			<tr>
			<td class="tg-prop">Manufacturer:</td>
			<td class="tg-propval">{{UpsDevice?.DeviceInfo?.Manufacturer?.Value}}</td>
			</tr>
			<tr>
			<td class="tg-prop">Device Name:</td>
			<td class="tg-propval">{{UpsDevice?.DeviceInfo?.DeviceModel?.Value}}</td>
			</tr>
			<tr>
			<td class="tg-prop">Serial Number:</td>
			<td class="tg-propval">{{UpsDevice?.DeviceInfo?.SerialNumber?.Value}}</td>
			</tr>
			<tr>
			<td class="tg-prop">FW-Version:</td>
			<td class="tg-propval">{{UpsDevice?.DeviceInfo?.FwVersion?.Value}}</td>
			</tr>
			<tr>
			<td class="tg-prop">HW-Version:</td>
			<td class="tg-propval">{{UpsDevice?.DeviceInfo?.HwVersion?.Value}}</td>
			</tr>
			<tr>
			<td class="tg-prop">CPU Temperature:</td>
			<td class="tg-propval">{{UpsDevice?.DeviceInfo?.CpuTemperature?.Value}} °C</td>
			</tr>
			<tr>
			<td class="tg-prop">Battery Name:</td>
			<td class="tg-propval">{{UpsDevice?.Battery?.Name?.Value}}</td>
			</tr>
			<tr>
			<td class="tg-secthead" colspan="2">Electrical Information</td>
			</tr>
			<tr>
			<td class="tg-prop">Input Voltage:</td>
			<td class="tg-propval">{{(Convert.ToDouble(UpsDevice?.Input?.Voltage?.Value) / 1000).ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " V"}}</td>
			</tr>
			<tr>
			<td class="tg-prop">Output Voltage:</td>
			<td class="tg-propval">{{(Convert.ToDouble(UpsDevice?.Output?.Voltage?.Value) / 1000).ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " V"}}</td>
			</tr>
			<tr>
			<td class="tg-prop">Output Current:</td>
			<td class="tg-propval">{{(Convert.ToDouble(UpsDevice?.Output?.Current?.Value) / 1000).ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " A"}}</td>
			</tr>
			<tr>
			<td class="tg-prop">Battery Voltage:</td>
			<td class="tg-propval">{{(Convert.ToDouble(UpsDevice?.Battery?.Voltage?.Value) / 1000).ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " V"}}</td>
			</tr>
			<tr>
			<td class="tg-prop">Battery Current:</td>
			<td class="tg-propval">{{(Convert.ToDouble(UpsDevice?.Battery?.Current?.Value) / 1000).ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " A"}}</td>
			</tr>
			<tr>
			<td class="tg-prop">Battery SOC:</td>
			<td class="tg-propval">{{UpsDevice?.Battery?.Soc?.Value.ToString("D", System.Globalization.CultureInfo.InvariantCulture) + " %"}}</td>
			</tr>
			<tr>
			<td class="tg-prop">Battery Temperature:</td>
			<td class="tg-propval">{{Converter(UpsDevice?.Battery?.Temperature?.Value, "KELVIN")}}</td>
			</tr>
			<tr>
			<td class="tg-prop">Battery Cycles:</td>
			<td class="tg-propval">{{Converter(UpsDevice?.Battery?.Cycles?.Value, "65535")}}</td>
			</tr>
			<tr>
			<td class="tg-secthead" colspan="2">UPS Status Flags</td>
			</tr>
			<tr>
			<td class="tg-prop">Charging:</td>
			<td class="tg-propval">{{UpsDevice?.UpsStatusFlags?.Value?.IsCharging}}</td>
			</tr>
			<tr>
			<td class="tg-prop">Discharging:</td>
			<td class="tg-propval">{{UpsDevice?.UpsStatusFlags?.Value?.IsDischarging}}</td>
			</tr>
			<tr>
			<td class="tg-prop">Power Present:</td>
			<td class="tg-propval">{{UpsDevice?.UpsStatusFlags?.Value?.IsPowerPresent}}</td>
			</tr>
			<tr>
			<td class="tg-prop">Battery Present:</td>
			<td class="tg-propval">{{UpsDevice?.UpsStatusFlags?.Value?.IsBatteryPresent}}</td>
			</tr>
			<tr>
			<td class="tg-prop">Shutdown Received:</td>
			<td class="tg-propval">{{UpsDevice?.UpsStatusFlags?.Value?.IsShutdownReceived}}</td>
			</tr>
			<tr>
			<td class="tg-prop">Over Current:</td>
			<td class="tg-propval">{{UpsDevice?.UpsStatusFlags?.Value?.IsOvercurrent}}</td>
			</tr>
			</tbody>
			</table>
			<p class=copyright> Copyright © 2020-{{DateTime.Now.Year}} Jordan Avery. All rights reserved.</p>

			""";
		}

		return retVal;
	}
	#endregion
	#region Hub Methods

	/// <summary>
	/// Raw write using the current session token, so Stop or the watchdog cancels it. Errors are
	/// logged and rethrown to the hub caller.
	/// </summary>
	public async Task SendDataToDevice(ReadOnlyMemory<byte> data)
	{
		try
		{
			_logger.LogDebug("Sending {Length} bytes to device", data.Length);
			await portManager.WriteBytesAsync(data, cTokenSource.Token);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to send data to device");
			throw;
		}
	}

	/// <summary>
	/// Same as above for a byte array, passing its full length.
	/// </summary>
	public async Task SendDataToDevice(byte[] data)
	{
		try
		{
			_logger.LogDebug("Sending {Length} bytes to device", data.Length);
			await portManager.WriteBytesAsync(data, data.Length, cTokenSource.Token);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to send data to device");
			throw;
		}
	}

	/// <summary>
	/// Reads the configuration again into a new object rather than using appConfigRoot, replaces
	/// only the shutdown values and writes the whole file back. It runs synchronously and returns a
	/// completed task.
	/// </summary>
	public Task Hub_SaveShutdownConfig(ShutdownOs obj) 
	{ 
		try
		{
			_logger.LogInformation("Saving shutdown configuration");

			// Read existing configuration from file
			var configRoot = _config?.Get<AppConfigRoot>();
			// A missing configuration is logged and ends the call without throwing.
			if (configRoot == null)
			{
				_logger.LogError("Failed to read current configuration for shutdown settings update");
				return Task.CompletedTask;
			}

			// Update only shutdown settings with new values
			configRoot.ShutdownSettings.ForceShutdown = obj.ForceShutdown.Value;
			configRoot.ShutdownSettings.ShutdownBySOC.Enabled = obj.ShutdownBySOC.IsEnabled;
			configRoot.ShutdownSettings.ShutdownBySOC.Value = obj.ShutdownBySOC.Value;
			configRoot.ShutdownSettings.ShutdownByTime.Enabled = obj.ShutdownByTime.IsEnabled;
			configRoot.ShutdownSettings.ShutdownByTime.Value = obj.ShutdownByTime.Value;
			configRoot.ShutdownSettings.StartAppBeforeShutdown.Enabled = obj.RunProgram.IsEnabled;
			configRoot.ShutdownSettings.StartAppBeforeShutdown.Value = obj.RunProgram.Value;
			UPScomConfig.ReWriteConfigFile(configRoot);

			_logger.LogInformation("Shutdown configuration saved successfully");
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to save shutdown configuration");
			throw;
		}
		return Task.CompletedTask;
	}

	/// <summary>
	/// Same pattern as the shutdown save, for the email section. The connection-fail option is
	/// stored under the MailOnUsbFail setting.
	/// </summary>
	public Task Hub_SaveEmailConfig(MimeSmtpEmail obj)
	{
		try
		{
			_logger.LogInformation("Saving email configuration");

			// Read existing configuration from file
			var configRoot = _config?.Get<AppConfigRoot>();
			if (configRoot == null)
			{
				_logger.LogError("Failed to read current configuration for email settings update");
				return Task.CompletedTask;
			}

			// Update only email settings with new values
			configRoot.EmailSettings.MailOnBatteryFail = obj.MailOnBatteryFail.Value;
			configRoot.EmailSettings.MailOnBatteryLow.Enabled = obj.MailOnBatteryLow.IsEnabled;
			configRoot.EmailSettings.MailOnBatteryLow.Value = obj.MailOnBatteryLow.Value;
			configRoot.EmailSettings.MailOnPowerFail = obj.MailOnPowerFail.Value;
			configRoot.EmailSettings.MailOnShutdown = obj.MailOnShutdown.Value;
			configRoot.EmailSettings.MailOnUsbFail = obj.MailOnConnectionFail.Value;
			configRoot.EmailSettings.ReceiverAddress = obj.ReceiverAddress.Value;
			configRoot.EmailSettings.SenderAddress = obj.SenderAddress.Value;
			configRoot.EmailSettings.SenderName = obj.SenderName.Value;
			configRoot.EmailSettings.SMTPPort = obj.SmtpPort.Value;
			configRoot.EmailSettings.SMTPServer = obj.SmtpServer.Value;
			configRoot.EmailSettings.SMTPUserName = obj.SmtpUserName.Value;
			configRoot.EmailSettings.SMTPUserPassword = obj.SmtpUserPassword.Value;
			configRoot.EmailSettings.SSLMail = obj.SmtpSslMail.Value;
			UPScomConfig.ReWriteConfigFile(configRoot);

			_logger.LogInformation("Email configuration saved successfully");
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to save email configuration");
			throw;
		}
		return Task.CompletedTask;
	}

	/// <summary>
	/// The device class turns the untyped parameter object into its set command. With no device the
	/// call logs and returns without throwing.
	/// </summary>
	public async Task Hub_SaveParameter(object newParameterValues)
	{
		try
		{
			if (UpsDevice == null)
			{
				_logger.LogError("Cannot save parameters - UPS device not connected");
				return;
			}

			_logger.LogInformation("Saving UPS parameters to device");
			ReadOnlyMemory<byte> cmd = UpsDevice.GetCommandSetParameter(newParameterValues);
			await portManager.WriteBytesAsync(cmd, cTokenSource.Token);
			_logger.LogInformation("UPS parameters saved successfully");
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to save UPS parameters to device");
			throw;
		}
	}

	/// <summary>
	/// Sends the device class's reset command. With no device it logs and returns.
	/// </summary>
	public async Task Hub_ResetParameter()
	{
		try
		{
			if (UpsDevice == null)
			{
				_logger.LogError("Cannot reset parameters - UPS device not connected");
				return;
			}

			_logger.LogInformation("Resetting UPS parameters to defaults");
			ReadOnlyMemory<byte> cmd = UpsDevice.GetCommandResetParameters();
			await portManager.WriteBytesAsync(cmd, cTokenSource.Token);
			_logger.LogInformation("UPS parameters reset successfully");
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to reset UPS parameters");
			throw;
		}
	}

	#endregion
	#region Device Status Change Handling
	/// <summary>
	/// Attaches the status handlers once per connection. Presetting both presence flags to true
	/// before subscribing makes "present" the baseline for the first comparison.
	/// </summary>
	private void BindStatusChangeEvents()
	{
		if (isInitPropertyChanged == false)
		{
			UpsDevice.UpsStatusFlags.Value.IsBatteryPresent = true;
			UpsDevice.UpsStatusFlags.Value.IsPowerPresent = true;
			UpsDevice.UpsStatusFlags.Value.PropertyChanged += UpsStatusFlags_PropertyChanged;
			UpsDevice.Battery.Soc.PropertyChanged += Soc_PropertyChanged;
			UpsDevice.Battery.Name.PropertyChanged += BatteryName_PropertyChanged;
			// Not every device class has an LED error code, so that handler is attached only when
			// the class has one.
			if (UpsDevice.LedErrorCode != null)
				UpsDevice.LedErrorCode.Value.PropertyChanged += LedErrorCode_PropertyChanged;
			isInitPropertyChanged = true;
		}
	}
	/// <summary>
	/// Mirror of BindStatusChangeEvents. It also detaches the controller handler, so callers that
	/// still want connection notices must subscribe it again.
	/// </summary>
	private void UnBindStatusChangeEvents()
	{
		if (isInitPropertyChanged == true)
		{
			UpsDevice.UpsStatusFlags.Value.PropertyChanged -= UpsStatusFlags_PropertyChanged;
			UpsDevice.Battery.Soc.PropertyChanged -= Soc_PropertyChanged;
			UpsDevice.Battery.Name.PropertyChanged -= BatteryName_PropertyChanged;
			if (UpsDevice.LedErrorCode != null)
				UpsDevice.LedErrorCode.Value.PropertyChanged -= LedErrorCode_PropertyChanged;
			Controller.PropertyChanged -= Controller_PropertyChanged;
			isInitPropertyChanged = false;
		}
	}
	#region Property Changed Event Handlers
	/// <summary>
	/// Reacts only to IsDeviceConnected, compared case-insensitively. The mails are started without
	/// awaiting.
	/// </summary>
	private void Controller_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName!.Equals("ISDEVICECONNECTED", StringComparison.InvariantCultureIgnoreCase))
		{
			if (Controller.IsDeviceConnected == false)
			{
				Platform.SendBroadcastNotifyMessage("UPScom:\r\nPeripheral connection to the device lost!");
				fileLogger.WriteEvent("Peripheral connection to the device lost!", LogEventEntry.LogType.WARNING);
				_logger.LogWarning("Peripheral connection to the device lost!");
				if (Email.MailOnConnectionFail.Value)
					SendConnectionFailEmail();
			}
			else
			{
				Platform.SendBroadcastNotifyMessage("UPScom:\r\nPeripheral connection to the device established.");
				fileLogger.WriteEvent("Peripheral connection to the device established.", LogEventEntry.LogType.OK);
				_logger.LogInformation("Peripheral connection to the device established.");
				if (Email.MailOnConnectionFail.Value)
					SendConnectionOkEmail();
			}
		}
	}
	/// <summary>
	/// Power loss notifies and, if shutdown-by-time is enabled, arms the countdown once. Power
	/// return notifies and disarms it. A missing battery is reported here; its return is reported
	/// by BatteryName_PropertyChanged.
	/// </summary>
	private void UpsStatusFlags_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName!.Equals("ISPOWERPRESENT", StringComparison.InvariantCultureIgnoreCase))
		{
			if (!UpsDevice.UpsStatusFlags.Value.IsPowerPresent)
			{
				Platform.SendBroadcastNotifyMessage("UPScom:\r\nInput power fail!");
				fileLogger.WriteEvent("Input power fail!", LogEventEntry.LogType.WARNING);
				_logger.LogWarning("Input power fail!");
				if (Shutdown.ShutdownByTime.IsEnabled && !isShutdownCounterStarted)
				{
					_shutdownCountdown.Elapsed += _shutdownCountdown_Elapsed;
					_shutdownCountdown.AutoReset = false;
					// Seconds to milliseconds: a setting of 300 gives 300000 ms, and the log line
					// shows 00:05:00.
					_shutdownCountdown.Interval = Shutdown.ShutdownByTime.Value * 1000u;
					_shutdownCountdown.Start();
					isShutdownCounterStarted = true;
					_logger.LogInformation("Shutdown by time is enabled. System will be shutdown in " + TimeSpan.FromSeconds(Shutdown.ShutdownByTime.Value).ToString(@"hh\:mm\:ss") + ".");
				}
				if (Email.MailOnPowerFail.Value)
					SendPowerFailEmail();
			}
			else
			{
				Platform.SendBroadcastNotifyMessage("UPScom:\r\nInput power is OK.");
				fileLogger.WriteEvent("Input power is OK.", LogEventEntry.LogType.OK);
				_logger.LogInformation("Input power is OK.");
				// The Elapsed handler is removed along with the stop, so the next power loss adds
				// it again exactly once.
				_shutdownCountdown.Stop();
				_shutdownCountdown.Elapsed -= _shutdownCountdown_Elapsed;
				isShutdownCounterStarted = false;
				if (Email.MailOnPowerFail.Value)
					SendPowerOkEmail();
			}
		}
		else if (e.PropertyName!.Equals("ISBATTERYPRESENT", StringComparison.InvariantCultureIgnoreCase))
		{
			if (!UpsDevice.UpsStatusFlags.Value.IsBatteryPresent)
			{
				Platform.SendBroadcastNotifyMessage("UPScom:\r\nBattery is not present!");
				fileLogger.WriteEvent("Battery is not present!", LogEventEntry.LogType.WARNING);
				_logger.LogWarning("Battery is not present!");
				if (Email.MailOnBatteryFail.Value)
					SendBatteryFailEmail();
			}
		}
	}
	/// <summary>
	/// On battery the SOC is checked against both thresholds; on mains only the recharge mail is
	/// considered. For example, with a mail threshold of 30 a drop to 30 sends the low mail once,
	/// and after power returns with SOC at 30 or more the charged mail is sent and the low mail is
	/// rearmed.
	/// </summary>
	private void Soc_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (!UpsDevice.UpsStatusFlags.Value.IsPowerPresent)
		{
			if (Email.MailOnBatteryLow.IsEnabled && UpsDevice.Battery.Soc.Value <= Email.MailOnBatteryLow.Value)
			{
				if (!isLowEmailSent)
				{
					SendBatteryLowEmail();
					isLowEmailSent = true;
					isChargedEmailSent = false;
				}
			}
			// Charge-based shutdown runs on the thread pool so the parser's event callback is not
			// held up.
			if (Shutdown.ShutdownBySOC.IsEnabled && UpsDevice.Battery.Soc.Value <= Shutdown.ShutdownBySOC.Value && !isShutdownBySocStarted)
			{
				isShutdownBySocStarted = true;
				_logger.LogInformation($"Shutdown System per SOC is enabled. SOC reached set value {UpsDevice.Battery.Soc.Value}%");
				_ = Task.Run(async () =>
				{
					try
					{
						await ShutdownSystemAsync();
					}
					catch (Exception ex)
					{
						_logger.LogError(ex, "Error during system shutdown");
					}
				});
			}
		}
		else
		{
			if (Email.MailOnBatteryLow.IsEnabled && UpsDevice.Battery.Soc.Value >= Email.MailOnBatteryLow.Value)
			{
				if (!isChargedEmailSent)
				{
					SendBatteryChargedEmail();
					isChargedEmailSent = true;
					isLowEmailSent = false;
				}
			}
		}
	}
	/// <summary>
	/// A name of "NONE" or a blank name means no battery and is ignored. Any other name counts as a
	/// connected battery.
	/// </summary>
	private void BatteryName_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (UpsDevice.Battery.Name.Value.Equals("NONE", StringComparison.InvariantCultureIgnoreCase) ||
			string.IsNullOrWhiteSpace(UpsDevice.Battery.Name.Value))
			return;

		if (Email.MailOnBatteryFail.Value)
			SendBatteryOkEmail();
		Platform.SendBroadcastNotifyMessage("UPScom:\r\nBattery '" + UpsDevice.Battery.Name.Value + "' is connected.");
		fileLogger.WriteEvent("Battery '" + UpsDevice.Battery.Name.Value + "' is connected.", LogEventEntry.LogType.OK);
		_logger.LogInformation("Battery '" + UpsDevice.Battery.Name.Value + "' is connected.");
	}
	/// <summary>
	/// Logs each LED error code change with its code and text.
	/// </summary>
	private void LedErrorCode_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName!.Equals("ERRORCODE", StringComparison.InvariantCultureIgnoreCase))
		{
			byte errorCode = UpsDevice.LedErrorCode.Value.ErrorCode;
			string errorText = UpsDevice.LedErrorCode.Value.ErrorText;

			fileLogger.WriteEvent($"LED Error Code changed to: {errorCode} - {errorText}", LogEventEntry.LogType.INFO);
			_logger.LogInformation("LED Error Code changed to: {Code} - {Text}", errorCode, errorText);
		}
	}
	#endregion
	#endregion
	#region Timed Shutdown
	/// <summary>
	/// Countdown expiry. It stops the one-shot timer and starts the shutdown on the thread pool.
	/// </summary>
	private void _shutdownCountdown_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
	{
		((System.Timers.Timer)sender!).Stop();
		_logger.LogInformation("Shutdown by time is enabled. Time of " + TimeSpan.FromSeconds(Shutdown.ShutdownByTime.Value).ToString(@"hh\:mm\:ss") + " has expired.");
		_ = Task.Run(async () =>
		{
			try
			{
				await ShutdownSystemAsync();
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error during system shutdown");
			}
		});
	}
	/// <summary>
	/// Shutdown sequence. It signals the UPS, mails, stops all device activity, optionally runs the
	/// configured program, then powers off through the platform layer. The flag makes a second
	/// trigger return at once.
	/// </summary>
	private async Task ShutdownSystemAsync()
	{
		if (isShutdownStarted)
			return;
		isShutdownStarted = true;

		// Handlers are detached first so changes during shutdown raise no more notices.
		UnBindStatusChangeEvents();
		_logger.LogInformation("Sending shutdown signal to UPS...");
		ReadOnlyMemory<byte> cmdSd = UpsDevice.GetCommandSetShutdownSignal();
		// Resends the signal until the device reports it received, at most 5 times 200 ms apart,
		// about 1 second in all.
		int cnt = 5;
		while (!UpsDevice.UpsStatusFlags.Value.IsShutdownReceived && cnt > 0)
		{
			--cnt;
			portManager.WriteBytes(cmdSd.Span);
			await Task.Delay(200);
		}

		if (Email.MailOnShutdown.Value)
			await SendShutdownEmail();
		await Task.Delay(1000);

		// The port-error handler is removed before stopping, so cancelled or closing I/O from here
		// on cannot start a new search.
		portManager.IOErrorReceived -= PortManager_IOErrorReceived;
		StopDeviceQuery();
		StopDeviceAutoSearch();

		if (Shutdown.RunProgram.IsEnabled)
		{
			using Process proc = new();
			proc.StartInfo.RedirectStandardOutput = true;
			proc.StartInfo.RedirectStandardError = true;
			proc.StartInfo.UseShellExecute = false;
			proc.StartInfo.FileName = Shutdown.RunProgram.Value.ProgramName;
			proc.StartInfo.Arguments = Shutdown.RunProgram.Value.Arguments;
			proc.StartInfo.WorkingDirectory = Shutdown.RunProgram.Value.WorkingDirectory;
			try
			{
				_logger.LogInformation($"Run Program before shutdown enabled: Starting \"{Shutdown.RunProgram.Value.ProgramName} {Shutdown.RunProgram.Value.Arguments}\" on working directory \"{Shutdown.RunProgram.Value.WorkingDirectory}\"");
				proc.Start();
				// The comment's reason applies to both pipes: stderr is read asynchronously while
				// stdout is read here, then the task is awaited.
				Task<string> programErrorRead = proc.StandardError.ReadToEndAsync(); // read both pipes at once: a full one would block the program
				string? programOutput = proc.StandardOutput.ReadToEnd();
				string? programError = await programErrorRead;
				proc.WaitForExit();
				_logger.LogDebug(programOutput);
				_logger.LogError(programError);
			}
			catch (Exception ex)
			{
				fileLogger.WriteEvent("Error while executing the script: \"" + ex.Message + "\"", LogEventEntry.LogType.ERROR);
				_logger.LogCritical(ex.Message + "\r\n\r\nStack Trace:\r\n" + ex.StackTrace);
			}
		}
		fileLogger.WriteEvent("Shutdown and Power Off System...", LogEventEntry.LogType.EVENT);
		_logger.LogWarning("Shutdown and Power Off System...");
		cTokenSource?.Cancel();

		if (Platform.IsWindows())
		{
			// Windows: ForceShutdown chooses Force, otherwise ForceIfHung. The reason flags go
			// along with the request.
			ShutdownReason shutdownReason = ShutdownReason.MajorApplication | ShutdownReason.MinorInstallation | ShutdownReason.MinorProcessor | ShutdownReason.FlagUserDefined;
			ExitWindows exitType = ExitWindows.ShutDown;
			if (Shutdown.ForceShutdown.Value)
				exitType |= ExitWindows.Force;
			else
				exitType |= ExitWindows.ForceIfHung;

			// Breaks into an attached debugger before each power-off call.
			if (Debugger.IsAttached)
				Debugger.Break();
			WindowsPowerUtilities.ExitWindows(exitType, shutdownReason, true);
		}
		else if (Platform.IsLinux())
		{
			// Linux: a forced shutdown powers off directly, otherwise the shutdown script is used.
			if (Shutdown.ForceShutdown.Value)
			{
				if (Debugger.IsAttached)
					Debugger.Break();
				LinuxPowerUtilities.PowerOff();
			}
			else
			{
				if (Debugger.IsAttached)
					Debugger.Break();
				LinuxPowerUtilities.ShutdownPerScript();
			}
		}
		// Ends the process with -1 once the power-off call returns, or at once on any other
		// platform.
		Environment.Exit(-1);
	}
	#endregion
}
