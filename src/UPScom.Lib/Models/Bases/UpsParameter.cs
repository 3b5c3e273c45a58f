using System;
using UPScom.Lib.Helpers;

namespace UPScom.Lib.Models.Bases;

/// <summary>
/// Represents a UPS parameter with its defined minimum, maximum, standard value, enabled state, and current value.
/// </summary>
public class UpsParameter : NotifyPropertyChanged
{
    /// <summary>
    /// A parameter set is 10 bytes: one id byte, three UInt16 values, one enabled byte and one more
    /// UInt16 value.
    /// </summary>
    private const uint SIZE_OF_PARAMETER_SET = 0x0A; // size = 0x0A

    /// <summary>
    /// Minimum value for the parameter
    /// </summary>
    private UInt16 _minVal;
    public UInt16 MinVal
    {
        get { return _minVal; }
        set { SetField(ref _minVal, value); }
    }

    /// <summary>
    /// Maximum value for the parameter
    /// </summary>
    private UInt16 _maxVal;
    public UInt16 MaxVal
    {
        get { return _maxVal; }
        set { SetField(ref _maxVal, value); }
    }

    /// <summary>
    /// Standard value for the parameter
    /// </summary>
    private UInt16 _stdVal;
    public UInt16 StdVal
    {
        get { return _stdVal; }
        set { SetField(ref _stdVal, value); }
    }

    /// <summary>
    /// Indicates whether the parameter is enabled to be changed
    /// </summary>
    private bool _isEnabled;
    public bool IsEnabled
    {
        get { return _isEnabled; }
        set { SetField(ref _isEnabled, value); }
    }

    /// <summary>
    /// Current value of the parameter
    /// </summary>
    private UInt16 _value;
    public UInt16 Value
    {
        get { return _value; }
        set { SetField(ref _value, value); }
    }

    /// <summary>
    /// Default constructor initializes all fields to their default values.
    /// </summary>
    public UpsParameter()
    {
        _minVal = 0;
        _maxVal = 0;
        _stdVal = 0;
        _isEnabled = false;
        _value = 0;
    }

    /// <summary>
    /// Constructor that initializes the UPS parameter with a specific ID.
    /// </summary>
    /// <param name="id">Specific ID for the UPS parameter identification</param>
    public UpsParameter(byte id)
    {
        _minVal = 0;
        _maxVal = 0;
        _stdVal = 0;
        _isEnabled = false;
        _value = 0;
    }

    /// <summary>
    /// Returns a formatted string containing the parameter's details.
    /// </summary>
    /// <param name="name">The name of the parameter</param>
    /// <param name="unit">The unit of measurement for the parameter</param>
    /// <returns></returns>
    public string GetFormattedValueString(string name = "", string unit = "")
    {
        string result = string.Empty;
        if(!string.IsNullOrEmpty(name))
        {
            result = name + ":\r\n";
        }
        // Labels are right-aligned in a 25-character column so the values line up. Enabled gets no
        // unit.
        result += $"{"Minimum Value: "    , 25} {MinVal   } {unit}" + "\r\n";
        result += $"{"Maximum Value: "    , 25} {MaxVal   } {unit}" + "\r\n";
        result += $"{"Standard Value: "   , 25} {StdVal   } {unit}" + "\r\n";
        result += $"{"Enabled: "          , 25} {IsEnabled}"        + "\r\n";
        result += $"{"Value: "            , 25} {Value    } {unit}" + "\r\n";
        return result;
    }

    /// <summary>
    /// Initializes the parameter fields from a byte array.
    /// </summary>
    public void SetParameterFields(ReadOnlySpan<byte> para)
    {
        try
        {
            // Only longer input is rejected here. Shorter input fails at the slicing below. Both
            // cases end in the ArgumentException from the catch.
            if(para.Length > SIZE_OF_PARAMETER_SET)
            {
                throw new ArgumentOutOfRangeException();
            }
            // 0..1   - Parameter Id
            var minValSpan      = para[1..3]; // 1..3   - Min Value UInt16
            var maxValSpan      = para[3..5]; // 3..5   - Max Value UInt16
            var stdValSpan      = para[5..7]; // 5..7   - Std Value UInt16
            var isEnabledSpan   = para[7..8]; // 7..8   - Is Enabled Boolean
            var valueSpan       = para[8..10]; // 8..10  - Value UInt16
            // All slices are taken before any field is assigned, so input that fails to slice
            // changes nothing. Each assignment raises its own event.
            MinVal              = BitConverter.ToUInt16(minValSpan);
            MaxVal              = BitConverter.ToUInt16(maxValSpan);
            StdVal              = BitConverter.ToUInt16(stdValSpan);
            // Any nonzero byte reads as true.
            IsEnabled           = BitConverter.ToBoolean(isEnabledSpan);
            Value               = BitConverter.ToUInt16(valueSpan);
        }
        catch (Exception ex)
        {
            throw new ArgumentException($"A parameter set has {SIZE_OF_PARAMETER_SET} bytes, not {para.Length}.", nameof(para), ex);
        }
    }
}
