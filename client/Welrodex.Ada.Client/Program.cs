/*
 * Starts the browser app: mounts App on the #app element, lets HeadOutlet write into the page
 * head, registers services through AddAda, then runs the host.
 */
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Welrodex.Ada.Client;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>("#app");
builder.RootComponents.Add<HeadOutlet>("head::after");
builder.Services.AddAda(builder.Configuration, builder.HostEnvironment.BaseAddress);
await builder.Build().RunAsync();
