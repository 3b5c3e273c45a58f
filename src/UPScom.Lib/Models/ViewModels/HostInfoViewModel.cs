namespace UPScom.Lib.Models.ViewModels;

/// <summary>
/// Information about the host system.
/// </summary>
public class HostInfoViewModel
{
    /// <summary>
    /// These strings have no initializer and stay null until set.
    /// </summary>
    public string Name { get; set; }
    public DateTime SystemTime { get; set; }
    public string OperatingSystemName { get; set; }
}
