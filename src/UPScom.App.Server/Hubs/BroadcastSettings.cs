/*
 * Declares the strongly typed client contracts for SignalR hubs: each interface lists the methods
 * a server hub may invoke on connected clients, so calls such as Clients.All.ReceiveAllParamaters
 * are checked at compile time instead of being sent by string method name.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UPScom.Lib.Models.Bases;
using UPScom.Lib.Models.Email;
using UPScom.Lib.Models.OsShutdown;
using UPScom.Lib.Models.ViewModels;

namespace UPScom.App.Server.Hubs;

public interface IUpsSettingsHub
{
	Task ReceiveAllParamaters(ParameterVieModel obj);
}

public interface IShutdownSettingsHub
{
	Task ReceiveAllShutdownSettings(ShutdownOs obj);
}

public interface IEmailSettingsHub
{
	Task ReceiveAllEmailSettings(MimeSmtpEmail obj);
}

public interface IDashboardHub
{
	Task ReceiveAllValues(
		DeviceInfoViewModel device,
		UpsValue<UpsStatusFlags> flags,
		UpsValue<UpsiLedErrorCode> ledErrorCode,
		InputOutputViewModel input,
		InputOutputViewModel output,
		BatteryViewModel battery, UpsComConrollerViewModel ctrl);

	Task ReceiveSelectiveUpdates(DashboardUpdateData updateData);
}

public interface IBroadcastSettings
{
	Task ReceiveAllEmailSettings(MimeSmtpEmail obj);
	Task ReceiveAllShutdownSettings(ShutdownOs obj);
	/// <summary>
	/// This has the same method name as on IUpsSettingsHub but takes an extra controller argument,
	/// so clients get whichever argument count the calling hub sends.
	/// </summary>
	Task ReceiveAllParamaters(ParameterVieModel obj, UpsComConrollerViewModel ctrl);
	Task ReceiveAllEventLogs(List<LogEventEntry> obj);
	Task ReceiveAppVersion(string version);
	Task ReceiveHostInfo(HostInfoViewModel obj);
}
