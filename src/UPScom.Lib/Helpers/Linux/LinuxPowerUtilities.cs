/*
 * Powers off a Linux host in one of two ways: it runs a shutdown script from the application
 * directory through bash, or it calls the libc reboot() function directly. A static logger serves
 * both ways and stays a no-op until SetLogger is called. The constants are signed 32-bit forms of
 * the kernel reboot magic and command values, plus the errno codes that PowerOff turns into
 * exceptions. Both ways log at critical level and rethrow when they fail.
 */
using System;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Runtime.InteropServices;

namespace UPScom.Lib.Helpers.Linux;

	public static class LinuxPowerUtilities
	{
		/// <summary>
		/// A null passed to SetLogger falls back to the no-op logger, so the methods never need a
		/// null check.
		/// </summary>
		private static ILogger _logger = NullLogger.Instance;
		
		/// <summary>
		/// Sets the logger for Linux power utilities
		/// </summary>
		public static void SetLogger(ILogger logger)
		{
			_logger = logger ?? NullLogger.Instance;
		}

		/// <summary>
		/// SetLastError makes the errno of a failed call readable through
		/// Marshal.GetLastWin32Error, which PowerOff relies on.
		/// </summary>
		[DllImport("libc.so.6", SetLastError = true)]
		public static extern int reboot(int cmd, IntPtr arg);
		
		public const Int32 LINUX_REBOOT_MAGIC1 = -18751827; // 0xfee1dead
 		public const Int32 LINUX_REBOOT_MAGIC2 = 672274793;
		public const Int32 LINUX_REBOOT_MAGIC2A = 85072278; // 0x05121996
		public const Int32 LINUX_REBOOT_MAGIC2B = 369367448; // 0x16041998
		public const Int32 LINUX_REBOOT_MAGIC2C = 537993216; // 0x20112000

		public const Int32 LINUX_REBOOT_CMD_RESTART = 19088743; // 0x01234567
		public const Int32 LINUX_REBOOT_CMD_HALT = -839974621; // 0xCDEF0123
		public const Int32 LINUX_REBOOT_CMD_CTRL_ALT_DEL_ON = -1985229329; // 0x89ABCDEF
		public const Int32 LINUX_REBOOT_CMD_CTRL_ALT_DEL_OFF = 0;
		public const Int32 LINUX_REBOOT_CMD_POWER_OFF = 1126301404; // 0x4321FEDC
		public const Int32 LINUX_REBOOT_CMD_RESTART2 = -1582119980; // 0xA1B2C3D4
		public const Int32 LINUX_REBOOT_CMD_SW_SUSPEND = -805241630; // 0xD000FCE2
		public const Int32 LINUX_REBOOT_CMD_KEXEC = 1163412803; // 0x45584543
		
		public const Int32 EPERM = 1;
		public const Int32 EFAULT = 14;
		public const Int32 EINVAL = 22;

		/// <summary>
		/// Shutdown system via script ran as root.
		/// </summary>
		public static void ShutdownPerScript() 		{

		const string str_script_path = "/system_shutdown.sh";

		// BaseDirectory normally ends with a separator, so the result holds a doubled slash, which
		// Linux path resolution accepts.
		var str_path = AppContext.BaseDirectory + str_script_path;
		
		_logger.LogInformation("Initiating Linux shutdown via script: {ScriptPath}", str_path);

		try 			{
			// ArgumentList passes the script path to bash as a single argument, so spaces in the
			// install path do not split it.
			using var executer = new Process() {
				StartInfo = new ProcessStartInfo() {
					FileName = "bash",
					ArgumentList = { str_path },
					UseShellExecute = false,
					CreateNoWindow = true,
					RedirectStandardError = true
					}
				};
			
				executer.Start ();
				// Reading stderr to the end before WaitForExit avoids a deadlock if the script
				// fills the pipe while the parent waits.
				var error = executer.StandardError.ReadToEnd();
				executer.WaitForExit ();
				
				// A nonzero exit code is only logged. Only a failure to start or run the process
				// reaches the catch and propagates.
				if (executer.ExitCode != 0)
				{
					_logger.LogError("Shutdown script exited with code {ExitCode}. Error: {Error}", 
						executer.ExitCode, error);
				}
				else
				{
					_logger.LogInformation("Shutdown script executed successfully");
				}			
			}
			catch (Exception ex) 			{
				_logger.LogCritical(ex, "Failed to execute shutdown script: {ScriptPath}", str_path);
				throw;
			}
		}

		/// <summary>
		/// Shutdown the system via the reboot() call (requires sufficient permissions)
		/// </summary>
		public static void PowerOff()
		{
			_logger.LogWarning("Initiating direct Linux power off via reboot() syscall");
			
			try
			{
				// A successful power-off does not return, so any return means failure. 0 is
				// treated as unexpected, -1 leads to the errno check, and any other value throws.
				var shutdown = reboot (LINUX_REBOOT_CMD_POWER_OFF, IntPtr.Zero);

				if (shutdown == 0) {
					_logger.LogCritical("reboot(LINUX_REBOOT_CMD_POWER_OFF) returned 0 - unexpected");
					throw new InvalidOperationException("reboot(LINUX_REBOOT_CMD_POWER_OFF) returned 0.");
				}

				if (shutdown != -1) {
					_logger.LogCritical("Unexpected reboot() return value: {ReturnValue}", shutdown);
					throw new InvalidOperationException("Unexpected reboot() return value: " + shutdown);
				}

				var errno = Marshal.GetLastWin32Error();
				// EPERM (1) becomes UnauthorizedAccessException and EINVAL (22) becomes
				// ArgumentException. Any other errno, such as EFAULT (14), becomes
				// InvalidOperationException.
				switch (errno)
				{
					case EPERM:
						_logger.LogCritical("Power off failed: insufficient permissions (EPERM)");
						throw new UnauthorizedAccessException("You do not have permission to call reboot()");
					case EINVAL:
						_logger.LogCritical("Power off failed: bad magic numbers (EINVAL)");
						throw new ArgumentException("Bad magic numbers (stray cosmic-ray?)");
					default:
						_logger.LogCritical("Power off failed with errno: {Errno}", errno);
						throw new InvalidOperationException("Could not call reboot():" + errno);
				}
			}
			catch (Exception ex)
			{
				// The errno exceptions thrown above pass through here too, so each of them is
				// logged a second time before the rethrow.
				_logger.LogCritical(ex, "Linux power off operation failed");
				throw;
			}
		}
	}
