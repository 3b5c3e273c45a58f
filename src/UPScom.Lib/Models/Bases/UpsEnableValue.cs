namespace UPScom.Lib.Models.Bases;

/// <summary>
/// UPS value that can be switched on and off.
/// </summary>
public class UpsEnableValue<T> : UpsValue<T>
{
    public UpsEnableValue() { }

    public UpsEnableValue(string name, string unit, bool writable, string desc) : base(name, unit, writable, desc) { }

    private bool _isEnabled;
    /// <summary>
    /// The enabled state raises its own change notification, separate from Value.
    /// </summary>
    public bool IsEnabled
    {
        get { return _isEnabled; }
        set { SetField(ref _isEnabled, value); }
    }
}
