/*
 * Wraps one typed UPS reading with its name, unit, description and write flag, and a static helper
 * fills such wrappers from raw bytes or formats readings kept in thousandths. The helper takes an
 * untyped object and picks the concrete UpsValue<T> cast from the short type name of the current
 * Value, or from a name passed in. Value reads and writes share a private lock; Name, Unit and
 * Description do not.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UPScom.Lib.IO;
using UPScom.Lib.Models.Bases;

namespace UPScom.Lib.Models.Bases
{
    /// <summary>
    /// Container for a name, unit, description and a value that can change.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class UpsValue<T> : NotifyPropertyChanged
    {
        
        /// <summary>
        /// Guards only _value; the other properties are set without locking.
        /// </summary>
        private object lock_Value = new object();
        /// <summary>
        /// Activator.CreateInstance&lt;T&gt; needs a public parameterless constructor, which string
        /// lacks, so strings are built from an empty char array and start as an empty string. Any
        /// other T without such a constructor throws here, and value types start at their default,
        /// such as 0 or false.
        /// </summary>
        public UpsValue()
        {
            _description = string.Empty;

            if (typeof(T).Name == "String")
            {
                _value = (T)Activator.CreateInstance(typeof(T), string.Empty.ToCharArray());
            }
            else
            {
                _value = Activator.CreateInstance<T>();
            }
            _unit = string.Empty;
            Name = string.Empty;
            Writable = false;
        }
        /// <summary>
        /// Writable has no setter, so these constructors are the only place it is chosen.
        /// </summary>
        public UpsValue(string name, string unit, bool writable, string desc)
        {
            Writable = writable;
            Name = name;
            _unit = unit;
            _description = desc;

            if (typeof(T).Name == "String")
            {
                _value = (T)Activator.CreateInstance(typeof(T), string.Empty.ToCharArray());
            }
            else
            {
                _value = Activator.CreateInstance<T>();
            }
        }


        
        private string _name;
        public string Name { get { return _name; } set { SetField(ref _name, value); } }

        public bool Writable { get; }

        private string _description;
        public string Description { get { return _description; } set { SetField(ref _description, value); } }
        private T _value;

        /// <summary>
        /// return the value of this ups value
        /// </summary>
        public T Value 
        {
            get
            {
                lock (lock_Value)
                {
                    return _value;
                }
            }
            set
            {
                // SetField runs inside the lock, so whatever it does on a change also happens
                // while the lock is held.
                lock (lock_Value)
                {
                    SetField(ref _value, value);
                }
            }
        }

        /// <summary>
        /// Chooses the output by the runtime type name of _value, so a null _value throws
        /// NullReferenceException. The default branch right-aligns Name in 23 characters and
        /// formats Value with the current culture: Name "Voltage", Value 230 and Unit "V" give 16
        /// spaces then "Voltage: 230 V".
        /// </summary>
        public string GetFormattedValueString()
        {
            string returnString = string.Empty;
          
            switch (_value.GetType().Name)
            {
                case nameof(UpsParameter):
                    returnString = (this.Value as UpsParameter).GetFormattedValueString(Name, Unit);
                    break;
                case nameof(UpsStatusFlags):
                    returnString = (this.Value as UpsStatusFlags).GetFormattedValueString(Name, "");
                    break;
                default:
                    returnString = $"{Name,23}: {Value} {Unit}";
                    break;

            }
            return returnString;
        }
        private string _unit;
        public string Unit { get { return _unit; } set { SetField(ref _unit, value); } }
       

    }
   
    /// <summary>
    /// Works on UpsValue&lt;T&gt; instances passed as object, where T is only known at run time.
    /// </summary>
    public static class UpsValue
    {
        /// <summary>
        /// Empty data or a null valueObj returns at once and leaves the value untouched.
        /// </summary>
        public static void ParseFromByteAndSet(object valueObj, Span<byte> data, string typeName = "")
        {
            if (data.IsEmpty || valueObj is null)
            {
                return;
            }

            if (typeName == "")
            {
                // Dynamic binding needs a public Value property holding a non-null object; this
                // lookup runs before the try block, so its exceptions reach the caller.
                typeName = ((dynamic)valueObj).Value.GetType().Name;
            }

            // Data too short for BitConverter throws ArgumentOutOfRangeException and a typeName
            // that does not match the instance throws InvalidCastException; the catch below
            // swallows both.
            try
            {
                switch (typeName)
                {
                    // BitConverter reads from the start of the span in the machine's byte order
                    // and ignores extra bytes; on a little-endian machine the UInt16 case turns
                    // {0x34, 0x12} into 4660.
                    case "Char":
                        ((UpsValue<char>)valueObj).Value = BitConverter.ToChar(data);
                        break;
                    case "Byte":
                        ((UpsValue<byte>)valueObj).Value = data[0];
                        break;
                    // In the default unchecked context 0xFF becomes -1.
                    case "SByte":
                        ((UpsValue<SByte>)valueObj).Value = (SByte)data[0];
                        break;
                    case "UInt16":
                        ((UpsValue<UInt16>)valueObj).Value = BitConverter.ToUInt16(data);
                        break;
                    case "Int16":
                        ((UpsValue<Int16>)valueObj).Value = BitConverter.ToInt16(data);
                        break;
                    case "UInt32":
                        ((UpsValue<UInt32>)valueObj).Value = BitConverter.ToUInt32(data);
                        break;
                    case "Int32":
                        ((UpsValue<Int32>)valueObj).Value = BitConverter.ToInt32(data);
                        break;
                    case "UInt64":
                        ((UpsValue<UInt64>)valueObj).Value = BitConverter.ToUInt64(data);
                        break;
                    case "Int64":
                        ((UpsValue<Int64>)valueObj).Value = BitConverter.ToInt64(data);
                        break;
                    case "Double":
                        ((UpsValue<Double>)valueObj).Value = BitConverter.ToDouble(data);
                        break;
                    // Type.Name of float is "Single", so a derived name reaches this case through
                    // the Single label; "Float" matches only when passed in. Bool and Boolean
                    // below follow the same pattern.
                    case "Float":
                    case "Single":
                        ((UpsValue<float>)valueObj).Value = BitConverter.ToSingle(data);
                        break;
                    case "Bool":
                    case "Boolean":
                        ((UpsValue<Boolean>)valueObj).Value = BitConverter.ToBoolean(data);
                        break;
                    // The first NUL ends the string and anything after it is dropped, even if
                    // non-zero: bytes 'A','B',0,'C' give "AB".
                    case "String":
                        UpsValue<string> stringValue = (UpsValue<string>)valueObj;
                        string dataString = Encoding.UTF8.GetString(data);

                        //cut of trailing \0

                        var index = dataString.IndexOf('\0');
                        if (index >= 0)
                        {
                            stringValue.Value = dataString.Remove(index);
                        }
                        else
                        {
                            stringValue.Value = dataString;
                        }

                        break;
                    // These three cases change the existing Value object in place rather than
                    // assigning Value, so the setter and its lock are not used and Value must
                    // already be non-null.
                    case "UpsParameter":
                        ((UpsValue<UpsParameter>)valueObj).Value.SetParameterFields(data);
                        break;
                    case "UpsStatusFlags":
                        ((UpsValue<UpsStatusFlags>)valueObj).Value.SetFlags(data);
                        break;
                    case "UpsiLedErrorCode":
                        ((UpsValue <UpsiLedErrorCode>)valueObj).Value.ErrorCode = data[0];
                        break;
                    // Unknown type names leave the value unchanged.
                    default:
                        return;
                }
            }
            catch (Exception)
            {
                // data that does not fit the value leaves it as it was
            }
            
        }

        /// <summary>
        /// Divides a reading kept in thousandths by 1000 and formats it with two decimals in the
        /// invariant culture: a UInt32 of 230500 gives "230.50" and an Int16 of -1500 gives
        /// "-1.50". Returns null for a null valueObj or an unlisted type such as Byte or String.
        /// </summary>
        public static string ConvertMilliValueToDeciString(object valueObj, string typeName = "")
        {
            if (valueObj is null)
            {
                return null;
            }


            if (typeName == "")
            {
                // Same dynamic lookup as ParseFromByteAndSet; here nothing catches its exceptions
                // or those of the casts below.
                typeName = ((dynamic)valueObj).Value.GetType().Name;
            }
            switch (typeName)
            {
                // Integer readings are divided by 1000.0 so the division is done in floating
                // point; an integer divisor would drop the fractional digits.
                case "UInt16":
                    return (((UpsValue<UInt16>)valueObj).Value / 1000.0).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                case "UInt32":
                    return (((UpsValue<UInt32>)valueObj).Value / 1000.0).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                case "UInt64":
                    return (((UpsValue<UInt64>)valueObj).Value / 1000.0).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                case "Double":
                    return (((UpsValue<Double>)valueObj).Value / 1000).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                case "Int16":
                    return (((UpsValue<Int16>)valueObj).Value / 1000.0).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                case "Int32":
                    return (((UpsValue<Int32>)valueObj).Value / 1000.0).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                case "Int64":
                    return (((UpsValue<Int64>)valueObj).Value / 1000.0).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                case "Float":
                case "Single":
                    return (((UpsValue<float>)valueObj).Value / 1000).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);

                default:
                    return null;
            }
        }
    }
}
