/*
 * Starts the Blazor WebAssembly client and renders App into the #app element.
 */
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using UPScom.App.Client;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>("#app");
await builder.Build().RunAsync();
