/*
 * Serves the UPS settings page over SignalR. Each new connection is recorded in the shared
 * ConnectedSignalRClients registry and sent the current device parameters, and a disconnect
 * removes it again. Commands invoked by clients save or reset parameters through the UPS
 * controller, push the parameter command to the device where needed, pause briefly, and then
 * broadcast the resulting parameters to every client.
 */
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.SignalR;
using System;
using System.Threading.Tasks;
using UPScom.Lib.Controllers.Ups;
using UPScom.Lib.Models.Bases;

namespace UPScom.App.Server.Hubs;

public class UpsSettingsHub : Hub<IUpsSettingsHub>
{
	private readonly IUpsController _upsCtrl;

	public UpsSettingsHub(IUpsController ups)
	{
		_upsCtrl = ups;
	}

	#region Client Connections
	public override Task OnConnectedAsync()
	{
		var httpContext = Context.Features.Get<IHttpConnectionFeature>();
		// The connection is recorded under its connection id with the connect time, user
		// identifier and remote IP address, in a registry that is static and shared across hub
		// instances.
		ConnectedSignalRClients.Clients.Add(Context.ConnectionId, new(DateTime.Now, Context.UserIdentifier, httpContext.RemoteIpAddress.ToString()));

		var ups = _upsCtrl.GetInstance();
		if (ups is not null && ups.UpsDevice is not null)
		{
			Clients.Client(Context.ConnectionId)
				.ReceiveAllParamaters(ups.UpsDevice.Parameter);
		}
		return base.OnConnectedAsync();
	}

	public override Task OnDisconnectedAsync(Exception exception)
	{
		if (ConnectedSignalRClients.NumberOfClients > 0)
		{
			ConnectedSignalRClients.Clients.Remove(Context.ConnectionId);
		}
		return base.OnDisconnectedAsync(exception);
	}
	#endregion Client Connections

	#region From Server Commands
	public async Task UpsSettingsChanged(UpsValue<UpsParameter> newParameters)
	{
		// Each command casts to the concrete UpsController to reach its hub-specific save and send
		// methods, so an IUpsController of any other type throws InvalidCastException here.
		var ctrl = (UpsController)_upsCtrl;
		await ctrl.Hub_SaveParameter(newParameters);
		await Task.Delay(500);
		await Clients.All.ReceiveAllParamaters(ctrl.UpsDevice.Parameter);
	}

	public async Task UpsSettingsReset()
	{
		var ctrl = (UpsController)_upsCtrl;
		await ctrl.Hub_ResetParameter();
		await Task.Delay(250);
		await ctrl.SendDataToDevice(ctrl.UpsDevice.GetCommandParameter());
		await Task.Delay(250);
		await Clients.All.ReceiveAllParamaters(ctrl.UpsDevice.Parameter);
	}

	public async Task DisableShutdownByTime()
	{
		var ctrl = (UpsController)_upsCtrl;
		// The flag is cleared on the live parameter object first, so the saved value, the command
		// sent to the device and the broadcast all carry the disabled state.
		ctrl.UpsDevice.Parameter.OsShutdownByTimer.Value.IsEnabled = false;
		await ctrl.Hub_SaveParameter(ctrl.UpsDevice.Parameter.OsShutdownByTimer);
		await Task.Delay(250);
		await ctrl.SendDataToDevice(ctrl.UpsDevice.GetCommandParameter());
		await Task.Delay(250);
		await Clients.All.ReceiveAllParamaters(ctrl.UpsDevice.Parameter);
	}

	public async Task DisableShutdownBySoc()
	{
		var ctrl = (UpsController)_upsCtrl;
		ctrl.UpsDevice.Parameter.OsShutdownBySoc.Value.IsEnabled = false;
		await ctrl.Hub_SaveParameter(ctrl.UpsDevice.Parameter.OsShutdownBySoc);
		await Task.Delay(250);
		await ctrl.SendDataToDevice(ctrl.UpsDevice.GetCommandParameter());
		await Task.Delay(250);
		await Clients.All.ReceiveAllParamaters(ctrl.UpsDevice.Parameter);
	}
	#endregion From Server Commands

}
