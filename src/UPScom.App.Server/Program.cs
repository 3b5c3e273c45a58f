/*
 * Sets up and runs the web server. It ensures the JSON config file exists and loads it with reload
 * on change. It takes the HTTP port from that file and registers the UPS controller and update
 * services as singletons. It serves the WebAssembly client and maps the three SignalR hubs.
 */
using System.Text.Json.Serialization.Metadata;
using UPScom.App.Server.Hubs;
using UPScom.App.Server.Services;
using UPScom.Lib.Configuration;
using UPScom.Lib.Controllers.Ups;
using UPScom.Lib.Models.Email;

UPScomConfig.ConfigFilename = Path.Combine(AppContext.BaseDirectory, "UPScomConfig.json");
// Runs before the builder, because AddJsonFile below uses optional: false and fails at startup
// when the file is missing.
UPScomConfig.CheckConfigAndCreate<AppConfigRoot>(UPScomConfig.ConfigFilename);

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Configuration.AddJsonFile(UPScomConfig.ConfigFilename, optional: false, reloadOnChange: true);
// Listens on every network interface, on the port from ServerSettings.TCPPort.
builder.WebHost.UseUrls($"http://*:{builder.Configuration.Get<AppConfigRoot>()!.ServerSettings.TCPPort}");
builder.WebHost.UseStaticWebAssets();

builder.Services.AddRazorPages();
// The SMTP password goes from the pages to the server, never back to a page
builder.Services.AddSignalR().AddJsonProtocol(options => options.PayloadSerializerOptions.TypeInfoResolver = new DefaultJsonTypeInfoResolver
{
	Modifiers =
	{
		type =>
		{
			// The property is found case-insensitively, because the JSON names may differ in case.
			// ShouldSerialize false only stops writing it, so a page can still send a password
			// that is read in. First throws if the property is absent.
			if (type.Type == typeof(MimeSmtpEmail))
				type.Properties.First(p => p.Name.Equals(nameof(MimeSmtpEmail.SmtpUserPassword), StringComparison.OrdinalIgnoreCase)).ShouldSerialize = (_, _) => false;
		}
	}
});
// The factory hands over builder.Configuration, so the controller sees the same reloadable
// configuration as the host.
builder.Services.AddSingleton<IUpsController>(sp => new UpsController(sp.GetRequiredService<ILoggerFactory>(), builder.Configuration));
builder.Services.AddSingleton<IDashboardUpdateService, DashboardUpdateService>();
builder.Services.AddSingleton<IUpsSettingsUpdateService, UpsSettingsUpdateService>();
builder.Services.AddHostedService<UpsServiceWorker>();

var app = builder.Build();
// Nothing else asks for the settings update service: create it, so that it runs
app.Services.GetRequiredService<IUpsSettingsUpdateService>();

app.UseExceptionHandler("/Error");
app.UseBlazorFrameworkFiles();
app.UseStaticFiles();
app.UseRouting();

app.MapRazorPages();
app.MapHub<DashboardHub>("/BED45C18C2F1477387BE2C1C66FABFC3");
app.MapHub<BroadcastSettingsHub>("/2CBF23D557DF4CC9914315102717E98E");
app.MapHub<UpsSettingsHub>("/74ACE3E0FF9B4046AB2103258383FBF0");
// Paths that match no file or hub get index.html, so the client's own routes work after a reload.
app.MapFallbackToFile("index.html");

app.Run();
