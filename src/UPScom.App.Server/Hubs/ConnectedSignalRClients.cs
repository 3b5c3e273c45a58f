using System;
using System.Collections.Generic;

namespace UPScom.App.Server.Hubs;

/// <summary>
/// SignalR clients connected to the UPS settings hub, by connection id.
/// </summary>
public static class ConnectedSignalRClients
{
	/// <summary>
	/// The key is the SignalR connection id. UpsSettingsHub adds an entry on connect and removes it
	/// on disconnect.
	/// </summary>
	public static Dictionary<string, (DateTime ConnectedSince, string? UserIdentifier, string IpAddress)> Clients { get; } = new();

	public static int NumberOfClients => Clients.Count;
}
