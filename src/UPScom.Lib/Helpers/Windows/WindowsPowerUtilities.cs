/*
 * Starts a Windows shutdown through the Win32 ExitWindowsEx call with the given flags and reason.
 * It can first enable SeShutdownPrivilege on the process token through TokenAdjuster, and it also
 * exposes the PowrProf suspend call directly. TokenAdjuster looks up the privilege's LUID, opens
 * the current process token, marshals a TOKEN_PRIVILEGES layout into unmanaged memory and calls
 * AdjustTokenPrivileges. ExitWindows returns false when the privilege step or ExitWindowsEx fails,
 * and it rethrows unexpected exceptions. EnablePrivilege catches everything and returns false
 * instead.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace UPScom.Lib.Helpers.Windows;

	public static class WindowsPowerUtilities {

		/// <summary>
		/// Internal so that TokenAdjuster in the same assembly can log through the same logger.
		/// </summary>
		internal static ILogger _logger = NullLogger.Instance;

		/// <summary>
		/// SetLastError lets GetLastWin32Error report the cause when the call returns zero.
		/// </summary>
		[DllImport("user32.dll", SetLastError=true)]
		static extern int ExitWindowsEx (ExitWindows uFlags, ShutdownReason dwReason);
			
		/// <summary>
		/// Sets the logger for Windows power utilities
		/// </summary>
		public static void SetLogger(ILogger logger)
		{
			_logger = logger ?? NullLogger.Instance;
		}

		public static bool ExitWindows(ExitWindows exitWindows, ShutdownReason reason, bool adjustToken) {
			try
			{
				_logger.LogInformation("Initiating Windows shutdown. Type: {ExitType}, Reason: {Reason}, AdjustToken: {AdjustToken}", 
					exitWindows, reason, adjustToken);

				if (adjustToken)
				{
					// If the privilege cannot be enabled, ExitWindowsEx is never called.
					if (!TokenAdjuster.EnablePrivilege("SeShutdownPrivilege", true))
					{
						_logger.LogError("Failed to enable SeShutdownPrivilege for Windows shutdown");
						return false;
					}
					_logger.LogDebug("SeShutdownPrivilege enabled successfully");
				}

				var result = WindowsPowerUtilities.ExitWindowsEx(exitWindows, reason);
				
				// Zero means the request was rejected. A nonzero result only means it was
				// accepted, since the shutdown itself proceeds asynchronously.
				if (result == 0)
				{
					var errorCode = Marshal.GetLastWin32Error();
					_logger.LogError("ExitWindowsEx failed with Win32 error code: {ErrorCode}", errorCode);
					return false;
				}

				_logger.LogInformation("Windows shutdown initiated successfully");
				return true;
			}
			catch (Exception ex)
			{
				_logger.LogCritical(ex, "Failed to initiate Windows shutdown");
				throw;
			}
		}

		/// <summary>
		/// Callers use this directly, with no logging and no SetLastError, so a failure shows only
		/// in the bool result.
		/// </summary>
		[DllImport("PowrProf.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
		public static extern bool SetSuspendState(bool hibernate, bool forceCritical, bool disableWakeEvent);

	}

	public sealed class TokenAdjuster 
	{
		/// <summary>
		/// A flattened TOKEN_PRIVILEGES with one entry: a count followed by three ints.
		/// EnablePrivilege fills them as the LUID low part, the LUID high part and then the
		/// attributes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct TokenPrivileges
		{
			internal int PrivilegeCount;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
			internal int[] Privileges;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct Luid {
			internal int LowPart;
			internal int HighPart;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct LuidAndAttributes {
			private readonly Luid Luid;
			private readonly int Attributes;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct PrivilegeSet {
			private readonly int PrivilegeCount;
			private readonly int Control;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
			private readonly LuidAndAttributes[] Privileges;
		}
			
		/// <summary>
		/// These match the Win32 values SE_PRIVILEGE_ENABLED, TOKEN_ADJUST_PRIVILEGES and
		/// TOKEN_QUERY.
		/// </summary>
		const int SePrivilegeEnabled = 2;
		const int TokenAdjustPrivileges = 32;
		const int TokenQuery = 8;
		const int TokenAllAccess = 2032127;
		const int ProcessQueryInformation = 1024;

		[DllImport("advapi32", SetLastError=true), SuppressUnmanagedCodeSecurity]
		static extern int OpenProcessToken(IntPtr processHandle, int desiredAccess, ref IntPtr tokenHandle);
		[DllImport("kernel32", SetLastError=true), SuppressUnmanagedCodeSecurity]
		static extern bool CloseHandle(IntPtr handle);
		/// <summary>
		/// newState is an IntPtr because the struct is first marshalled by hand into an unmanaged
		/// buffer.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Auto)]
		private static extern int AdjustTokenPrivileges(IntPtr tokenHandle, int disableAllPrivileges, IntPtr newState, int bufferLength, IntPtr previousState, ref int returnLength);
		[DllImport("advapi32.dll", SetLastError=true,  CharSet=CharSet.Auto)]
		private static extern bool LookupPrivilegeValue([MarshalAs(UnmanagedType.LPTStr)] string lpSystemName, [MarshalAs(UnmanagedType.LPTStr)] string lpName, ref Luid lpLuid);

		public static bool EnablePrivilege(string lpszPrivilege, bool bEnablePrivilege) 
		{
			try
			{
				WindowsPowerUtilities._logger.LogDebug("Attempting to {Action} privilege: {Privilege}", 
					bEnablePrivilege ? "enable" : "disable", lpszPrivilege);

				bool retVal = false;
				int returnLength = 0;
				IntPtr tokenHandle = IntPtr.Zero;
				TokenPrivileges tokenPrivileges;
				TokenPrivileges tkpOld;
				var luid = new Luid();

				// The arrays must exist before marshalling, because ByValArray with SizeConst 3
				// copies exactly three ints inline.
				tokenPrivileges.Privileges = new int[3];
				tkpOld.Privileges = new int[3];

				tokenPrivileges.PrivilegeCount = 1;

				if (bEnablePrivilege) {
					unchecked
					{
						tokenPrivileges.Privileges[2] = SePrivilegeEnabled;
					}
				} else {
					tokenPrivileges.Privileges[2] = 0;
				}

				// A null system name looks up the privilege on the local machine.
				if (LookupPrivilegeValue (null, lpszPrivilege, ref luid))
				{
					var currentProcess = System.Diagnostics.Process.GetCurrentProcess ();
					
					if (currentProcess.Handle != IntPtr.Zero)
					{
						// OpenProcessToken returns nonzero on success. It requests the adjust and
						// query rights that AdjustTokenPrivileges needs.
						if (OpenProcessToken(currentProcess.Handle, TokenAdjustPrivileges | TokenQuery, ref tokenHandle) != 0)
						{
							tokenPrivileges.PrivilegeCount = 1;
							tokenPrivileges.Privileges[2] = bEnablePrivilege ? SePrivilegeEnabled : 0;
							tokenPrivileges.Privileges[1] = luid.HighPart;
							tokenPrivileges.Privileges[0] = luid.LowPart;

							// The 256-byte buffer holds the 16-byte struct (a count plus three
							// ints) with room to spare. The same size is passed as the buffer
							// length.
							IntPtr allocatedMemory = Marshal.AllocHGlobal(256);
							Marshal.StructureToPtr(tokenPrivileges, allocatedMemory, true);
							
							var result = AdjustTokenPrivileges(tokenHandle, 0, allocatedMemory, 256, IntPtr.Zero, ref returnLength);

							// AdjustTokenPrivileges can return nonzero without assigning the
							// privilege and report that through the last error. Success therefore
							// needs both a nonzero result and a last error of 0.
							if (result != 0)
							{
								var lastError = Marshal.GetLastWin32Error();
								if (lastError == 0) {
									retVal = true;
									WindowsPowerUtilities._logger.LogDebug("Privilege {Privilege} successfully {Action}", 
										lpszPrivilege, bEnablePrivilege ? "enabled" : "disabled");
								}
								else
								{
									WindowsPowerUtilities._logger.LogWarning("AdjustTokenPrivileges failed with Win32 error code: {ErrorCode}", lastError);
								}
							}
							else
							{
								WindowsPowerUtilities._logger.LogWarning("AdjustTokenPrivileges API call failed for privilege: {Privilege}", lpszPrivilege);
							}

							tkpOld = (TokenPrivileges) Marshal.PtrToStructure(allocatedMemory, typeof(TokenPrivileges));
							
							Marshal.FreeHGlobal(allocatedMemory);
						}
						else
						{
							WindowsPowerUtilities._logger.LogWarning("OpenProcessToken failed for privilege: {Privilege}", lpszPrivilege);
						}
					}
					else
					{
						WindowsPowerUtilities._logger.LogWarning("Current process handle is invalid for privilege adjustment");
					}
				} else {
					WindowsPowerUtilities._logger.LogWarning("LookupPrivilegeValue failed for privilege: {Privilege}", lpszPrivilege);
				}

				// The token is closed on every path that reaches this point, whether or not the
				// adjustment succeeded.
				if (tokenHandle != IntPtr.Zero) {
					CloseHandle (tokenHandle);
				}

				return retVal;
			}
			catch (Exception ex)
			{
				// Any exception becomes false, and ExitWindows turns that into a skipped shutdown.
				WindowsPowerUtilities._logger.LogError(ex, "Exception while adjusting privilege: {Privilege}", lpszPrivilege);
				return false;
			}
		}
	}
