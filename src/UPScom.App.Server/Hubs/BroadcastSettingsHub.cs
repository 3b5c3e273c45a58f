/*
 * SignalR hub that the settings pages call. Each method reads or changes the state of the one
 * UpsController instance, replies to the calling page, and after a change also pushes the new
 * values to the other pages.
 */
using Microsoft.AspNetCore.SignalR;
using System;
using System.Net;
using System.Threading.Tasks;
using UPScom.Lib.Controllers.Ups;
using UPScom.Lib.Helpers;
using UPScom.Lib.Models.Email;
using UPScom.Lib.Models.OsShutdown;
using UPScom.Lib.Models.ViewModels;

namespace UPScom.App.Server.Hubs;

public class BroadcastSettingsHub : Hub<IBroadcastSettings>
{
	private readonly IUpsController _upsCtrl;

	public BroadcastSettingsHub(IUpsController ups)
	{
		_upsCtrl = ups;
	}

	#region From Client Commands
	public async Task SendAllEventLogs()
	{
		// When the logger returns null, an empty list is sent, so the page never gets null.
		await Clients.Caller.ReceiveAllEventLogs(_upsCtrl.GetInstance().fileLogger.GetAllLogEvents() ?? new());
	}

	public async Task ResetAllEventLogs()
	{
		var ctrl = _upsCtrl.GetInstance();
		ctrl.fileLogger.ResetAllLogEvents();
		// Goes to All, including the caller, so that every open page shows the emptied log.
		await Clients.All.ReceiveAllEventLogs(ctrl.fileLogger.GetAllLogEvents() ?? new());
	}

	public async Task SendShutdownSettings()
	{
		await Clients.Caller.ReceiveAllShutdownSettings(_upsCtrl.GetInstance().Shutdown);
	}

	public async Task ShutdownSettingsChanged(ShutdownOs obj)
	{
		var ctrl = _upsCtrl.GetInstance();
		// The program runs with the server's rights before the shutdown: only a page on this computer may set it
		bool isLocal = IPAddress.IsLoopback(Context.GetHttpContext()!.Connection.RemoteIpAddress!);
		if (!isLocal)
			obj.RunProgram = ctrl.Shutdown.RunProgram;
		await ctrl.Hub_SaveShutdownConfig(obj);
		// A local caller already shows what it sent. A remote caller may have had RunProgram
		// replaced by the saved value, so it gets the stored settings too.
		await (isLocal ? Clients.Others : Clients.All).ReceiveAllShutdownSettings(obj);
	}

	public async Task SendEmailSettings()
	{
		await Clients.Caller.ReceiveAllEmailSettings(_upsCtrl.GetInstance().Email);
	}

	public async Task EmailSettingsChanged(MimeSmtpEmail obj)
	{
		var ctrl = _upsCtrl.GetInstance();
		if (string.IsNullOrEmpty(obj.SmtpUserPassword.Value))
			obj.SmtpUserPassword.Value = ctrl.Email.SmtpUserPassword.Value; // the pages are not sent the password (Program.cs): keep the saved one
		await ctrl.Hub_SaveEmailConfig(obj);
		// Serialization leaves out SmtpUserPassword, so the other pages get the settings without
		// the password.
		await Clients.Others.ReceiveAllEmailSettings(obj);
	}

	public async Task SendAppVersion()
	{
		// The version of the server assembly, not of the client.
		await Clients.Caller.ReceiveAppVersion(typeof(BroadcastSettingsHub).Assembly.GetName().Version!.ToString());
	}

	public async Task SendHostInfo()
	{
		// SystemTime is the server's local time at the moment of the request.
		await Clients.Caller.ReceiveHostInfo(new HostInfoViewModel
		{
			Name = Environment.MachineName,
			SystemTime = DateTime.Now,
			OperatingSystemName = Platform.GetOsDescription()
		});
	}
	#endregion From Client Commands
}
