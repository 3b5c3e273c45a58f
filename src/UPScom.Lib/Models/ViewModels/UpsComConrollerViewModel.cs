using UPScom.Lib.Models.Bases;

namespace UPScom.Lib.Models.ViewModels;

/// <summary>
/// State of the UPS controller.
/// </summary>
public class UpsComConrollerViewModel : NotifyPropertyChanged
{
    private bool _isDeviceConnected;
    /// <summary>
    /// This is false until a connection is reported.
    /// </summary>
    public bool IsDeviceConnected
    {
        get { return _isDeviceConnected; }
        set { SetField(ref _isDeviceConnected, value); }
    }
}
