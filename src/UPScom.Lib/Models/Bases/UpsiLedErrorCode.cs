namespace UPScom.Lib.Models.Bases;

/// <summary>
/// Error code of the status LED of the UPSI-1208/2406 devices.
/// </summary>
public class UpsiLedErrorCode : NotifyPropertyChanged
{
    private byte _errorCode;
    /// <summary>
    /// ErrorText is computed from this value on each read; codes 9 to 255 all give "Unknown error
    /// code" and never throw.
    /// </summary>
    public byte ErrorCode
    {
        get { return _errorCode; }
        set { SetField(ref _errorCode, value); }
    }

    /// <summary>
    /// Text of the status LED state of the error code
    /// </summary>
    public string ErrorText => ErrorCode switch
    {
        0 => "No error",
        1 => "Battery start",
        2 => "Capacity for start not reached",
        3 => "Waiting for shutdown",
        4 => "Reboot phase",
        5 => "UPS failure",
        6 => "No battery detected",
        7 => "Battery overvoltage",
        8 => "Battery overcurrent",
        _ => "Unknown error code"
    };
}
