using Microsoft.AspNetCore.SignalR;
using System.Threading.Tasks;
using UPScom.Lib.Controllers.Ups;
using UPScom.Lib.Models.UpsDevices;

namespace UPScom.App.Server.Hubs;

/// <summary>
/// A new connection gets the full dashboard state once. Later changes arrive from
/// DashboardUpdateService through the hub context.
/// </summary>
public class DashboardHub : Hub<IDashboardHub>
{
	private readonly IUpsController _upsCtrl;

	public DashboardHub(IUpsController ups)
	{
		_upsCtrl = ups;
	}

	#region Client Connections
	public override async Task OnConnectedAsync()
	{
		var ups = _upsCtrl.GetInstance();
		// Without a device the values of an empty one go out, so that the page shows that no device is connected
		UpsBase device = ups.UpsDevice ?? new StdUpsGen2();
		await Clients.Caller.ReceiveAllValues(device.DeviceInfo, device.UpsStatusFlags, device.LedErrorCode,
			device.Input, device.Output, device.Battery, ups.Controller);
		await base.OnConnectedAsync();
	}
	#endregion Client Connections
}
