/*
 * Flag values for a shutdown reason, split into bit ranges: the planned and user-defined flags sit
 * in the top bits, major reasons in bits 16–18 and minor reasons in the low byte, so one of each
 * combines by OR. For example, FlagPlanned | MajorPower | MinorPowerSupply gives 0x8006000A.
 */
using System;

namespace UPScom.Lib.Helpers.Windows
{
    /// <summary>
    /// https://docs.microsoft.com/en-us/windows/win32/shutdown/system-shutdown-reason-codes
    /// </summary>
    [Flags]
    public enum ShutdownReason : uint
    {
        None = 0,
        FlagPlanned = 0x80000000,
        FlagUserDefined = 0x40000000,
        MajorApplication = 0x00040000,
        MajorHardware = 0x00010000,
        MajorLegacyApi = 0x00070000,
        MajorOperatingSystem = 0x00020000,
        /// <summary>
        /// MajorOther, MinorOther and None are all 0, so OR-ing them changes nothing, and a value
        /// with no major or minor bits reads as Other.
        /// </summary>
        MajorOther = 0x00000000,
        MajorPower = 0x00060000,
        MajorSoftware = 0x00030000,
        MajorSystem = 0x00050000,

        MinorBlueScreen = 0x0000000F,
        MinorCordUnplugged = 0x0000000b,
        MinorDisk = 0x00000007,
        MinorEnvironment = 0x0000000c,
        MinorHardwareDriver = 0x0000000d,
        MinorHotfix = 0x00000011,
        MinorHung = 0x00000005,
        MinorInstallation = 0x00000002,
        MinorMaintenance = 0x00000001,
        MinorMmc = 0x00000019,
        MinorNetworkConnectivity = 0x00000014,
        MinorNetworkCard = 0x00000009,
        MinorOther = 0x00000000,
        MinorOtherDriver = 0x0000000e,
        MinorPowerSupply = 0x0000000a,
        MinorProcessor = 0x00000008,
        MinorReconfig = 0x00000004,
        MinorSecurity = 0x00000013,
        MinorSecurityFix = 0x00000012,
        MinorSecurityFixUninstall = 0x00000018,
        MinorServicePack = 0x00000010,
        MinorServicePackUninstall = 0x00000016,
        MinorTermSrv = 0x00000020,
        MinorUnstable = 0x00000006,
        MinorUpgrade = 0x00000003,
        MinorWmi = 0x00000015
    }
}
