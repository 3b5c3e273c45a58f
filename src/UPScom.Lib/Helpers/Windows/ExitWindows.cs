/*
 * Flag values for a system exit. One of the five modes combines by OR with Force, ForceIfHung or
 * HybridShutdown; for example, ShutDown | Force gives 0x05.
 */
using System;

namespace UPScom.Lib.Helpers.Windows
{
    /// <summary>
    /// https://docs.microsoft.com/en-us/windows/win32/shutdown/system-shutdown-reason-codes
    /// </summary>
    [Flags]
    public enum ExitWindows : uint
    {
        // ONE of the following five:
        LogOff = 0x00,
        ShutDown = 0x01,
        Reboot = 0x02,
        PowerOff = 0x08,
        RestartApps = 0x40,

        HybridShutdown = 0x00400000,

        Force = 0x00000004,
        ForceIfHung = 0x00000010,
    }
}
