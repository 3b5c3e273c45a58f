/*
 * Abstract base for a UPS device model: subclasses build the byte command sequences for each query
 * or action and parse device replies into the status, info, input/output, battery and parameter
 * properties. GetCommandAllValues is the one concrete request; it concatenates the five query
 * commands into a single buffer.
 */
using System;
using System.IO;
using UPScom.Lib.Models.Bases;
using UPScom.Lib.Models.ViewModels;

namespace UPScom.Lib.Models.UpsDevices
{
    public abstract class UpsBase
    {
        // Definitions(use property)
        public virtual UpsValue<UpsStatusFlags> UpsStatusFlags { get; set; }
        public virtual UpsValue<UpsiLedErrorCode> LedErrorCode { get; set; }
        public virtual DeviceInfoViewModel DeviceInfo { get; set; }
        public virtual InputOutputViewModel Input { get; set; }
        public virtual InputOutputViewModel Output { get; set; }
        public virtual BatteryViewModel Battery { get; set; }
        public virtual ParameterVieModel Parameter { get; set; }

        // Definitions(use function)
        public UpsDeviceClassInfo DeviceClassInfo { get; protected set; }
        public object DataParser = new NotImplementedException();

        // Requests(The following methods return command sequences)
        public abstract ReadOnlyMemory<byte> GetCommandUpsStatusFlags();
        public abstract ReadOnlyMemory<byte> GetCommandDeviceInfo();
        public abstract ReadOnlyMemory<byte> GetCommandInputOutput();
        public abstract ReadOnlyMemory<byte> GetCommandBattery();
        public abstract ReadOnlyMemory<byte> GetCommandParameter();
        public abstract ReadOnlyMemory<byte> GetCommandSetParameter(object newParameterValues);
        public abstract ReadOnlyMemory<byte> GetCommandResetParameters();
        public abstract ReadOnlyMemory<byte> GetCommandSetShutdownSignal();

        /// <summary>
        /// Virtual so a device can supply its own combined request; the default appends status
        /// flags, device info, input/output, battery and parameter commands in that order, with no
        /// separator, into a new array on each call.
        /// </summary>
        public virtual ReadOnlyMemory<byte> GetCommandAllValues()
        {
            using MemoryStream ms = new MemoryStream();
            ms.Write(this.GetCommandUpsStatusFlags().Span);
            ms.Write(this.GetCommandDeviceInfo().Span);
            ms.Write(this.GetCommandInputOutput().Span);
            ms.Write(this.GetCommandBattery().Span);
            ms.Write(this.GetCommandParameter().Span);
            return new ReadOnlyMemory<byte>(ms.ToArray());
        }

        // Responses
        public abstract void Parse(byte data);
        /// <summary>
        /// Span overload for a whole reply buffer, alongside the single-byte overload above.
        /// </summary>
        public abstract void Parse(ReadOnlySpan<byte> data);

        /// <summary>
        /// Marking the string overload obsolete makes every call to it raise a compiler warning.
        /// </summary>
        [Obsolete ($"For debugging purpose")]
        public abstract void Parse(string data);

        public abstract ReadOnlyMemory<byte> Get_CmdDeviceName();

    }
}
