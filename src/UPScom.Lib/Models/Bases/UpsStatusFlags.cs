/*
 * Holds six UPS status booleans unpacked from the low six bits of one status byte, and can pack
 * them back into a byte or render them as aligned text. SetFlags, called from the span constructor
 * or by a caller, assigns each property through SetField. The parameterless constructor writes the
 * fields directly to false. GetFlagsAsByte reverses SetFlags for bits 0 to 5.
 */
using System;
using UPScom.Lib.Models.Bases;

namespace UPScom.Lib.Models.Bases
{
    public class UpsStatusFlags:NotifyPropertyChanged
    {
        private bool _isCharging;
        public bool IsCharging
        {
            get => _isCharging; 
            set { this.SetField(ref _isCharging, value); }
        }
        private bool _isDischarging;

        public bool IsDischarging
        {
            get => _isDischarging; 
            set { this.SetField(ref _isDischarging, value); }
        }

        private bool _isPowerPresent;

        public bool IsPowerPresent
        {
            get => _isPowerPresent; 
            set { this.SetField(ref _isPowerPresent, value); }
        }

        private bool _isBatteryPresent;

        public bool IsBatteryPresent
        {
            get => _isBatteryPresent; 
            set { this.SetField(ref _isBatteryPresent, value); }
        }

        private bool _isShutdownReceived;

        public bool IsShutdownReceived
        {
            get => _isShutdownReceived; 
            set { this.SetField(ref _isShutdownReceived, value); }
        }
        private bool _isOverCurrent;

        public bool IsOvercurrent
        {
            get => _isOverCurrent; 
            set { this.SetField(ref _isOverCurrent, value); }
        }
        /// <summary>
        /// Writes the backing fields directly, so no SetField call runs during construction.
        /// </summary>
        public UpsStatusFlags()
        {
            _isCharging = false;
            _isDischarging = false;
            _isPowerPresent = false;
            _isBatteryPresent = false;
            _isShutdownReceived = false;
            _isOverCurrent = false;
        }
        /// <summary>
        /// Only flags[0] is read; an empty span throws IndexOutOfRangeException inside SetFlags.
        /// </summary>
        public UpsStatusFlags(ReadOnlySpan<byte> flags)
        {
            SetFlags(flags);
        }

        /// <summary>
        /// Starts with a "name:" header line only when a name is given, then one CRLF-terminated
        /// line per flag with the label right-aligned in 25 characters and the bool printed as True
        /// or False.
        /// </summary>
        public string GetFormattedValueString(string name="",string unit = "")
        {
            string returnString = string.Empty;

            if (!string.IsNullOrEmpty(name))
            {
                returnString = $"{name}:\r\n";
            }

            returnString = $"{returnString}" +
                $"{"Charging: ",25} {IsCharging} {unit}" + "\r\n" +
                $"{"Discharging: ",25} {IsDischarging} {unit}" + "\r\n" +
                $"{"Power Present: ",25} {IsPowerPresent} {unit}" + "\r\n" +
                $"{"Battery Present: ",25} {IsBatteryPresent} {unit}" + "\r\n" +
                $"{"Schutdown Received: ",25} {IsShutdownReceived}" + "\r\n" +
                $"{"Over Current: ",25} {IsOvercurrent} {unit}" + "\r\n";
            
            return returnString;
        }

        /// <summary>
        /// Bit layout, lowest first: 0 charging, 1 discharging, 2 power present, 3 battery present,
        /// 4 shutdown received, 5 overcurrent; bits 6 and 7 are ignored. Example: 0x2D (0b00101101)
        /// sets charging, power present, battery present and overcurrent true, discharging and
        /// shutdown received false.
        /// </summary>
        public void SetFlags(ReadOnlySpan<byte> flags)
        {
            // Convert.ToBoolean(int) is true for any non-zero value, so each masked bit maps to
            // true when set.
            IsCharging = Convert.ToBoolean(flags[0] & 0b00000001);
            IsDischarging = Convert.ToBoolean((flags[0] & 0b00000010) >> 1);
            IsPowerPresent = Convert.ToBoolean((flags[0] & 0b00000100) >> 2);
            IsBatteryPresent = Convert.ToBoolean((flags[0] & 0b00001000) >> 3);
            IsShutdownReceived = Convert.ToBoolean((flags[0] & 0b00010000) >> 4);
            IsOvercurrent = Convert.ToBoolean((flags[0] & 0b00100000) >> 5);
        }
        /// <summary>
        /// Same layout as the span overload, for a caller that already holds the status byte.
        /// </summary>
        public void SetFlags(byte flags)
        {
            IsCharging = Convert.ToBoolean(flags & 0b00000001);
            IsDischarging = Convert.ToBoolean((flags & 0b00000010) >> 1);
            IsPowerPresent = Convert.ToBoolean((flags & 0b00000100) >> 2);
            IsBatteryPresent = Convert.ToBoolean((flags & 0b00001000) >> 3);
            IsShutdownReceived = Convert.ToBoolean((flags & 0b00010000) >> 4);
            IsOvercurrent = Convert.ToBoolean((flags & 0b00100000) >> 5);
        }

        /// <summary>
        /// Packs the flags into bits 0 to 5 in the SetFlags layout and leaves bits 6 and 7 zero, so
        /// SetFlags(0xFF) followed by this returns 0x3F.
        /// </summary>
        public byte GetFlagsAsByte()
        {
            return (byte)(Convert.ToInt32(IsCharging)
                | (Convert.ToInt32(IsDischarging) << 1)
                | (Convert.ToInt32(IsPowerPresent) << 2)
                | (Convert.ToInt32(IsBatteryPresent) << 3)
                | (Convert.ToInt32(IsShutdownReceived) << 4)
                | (Convert.ToInt32(IsOvercurrent) << 5));
            
        }
    }

}
