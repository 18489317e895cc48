using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Welrodex.Ada.App.Model;
using Welrodex.Ada.App.Model.Interfaces;
using Welrodex.Ada.Client;
using Welrodex.Ada.Client.Lib.Helpers;
using Welrodex.Lib.Services;
using Welrodex.Stubs.SignIn;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>("#app");
builder.RootComponents.Add<HeadOutlet>("head::after");

builder.Services.AddBlazoredLocalStorage(config => config.JsonSerializerOptions.ConfigureAdaDtoInheritance());

// The named clients the service clients ask for, carrying the signed-in user's access token.
foreach (var (clientName, endpointSetting) in new[] { ("WebAPI", "ServiceEndpoint"), ("WelrodexAPI", "WelrodexServiceEndpoint") })
{
    var endpoint = builder.Configuration[endpointSetting]!;
    builder.Services.AddHttpClient(clientName, client => client.BaseAddress = new Uri(endpoint))
        .AddHttpMessageHandler(services => new AuthorizationMessageHandler(
                services.GetRequiredService<IAccessTokenProvider>(), services.GetRequiredService<NavigationManager>())
            .ConfigureHandler(new[] { endpoint }));
}
builder.Services.AddScoped(_ => new HttpClient { BaseAddress = new Uri(builder.HostEnvironment.BaseAddress) });

builder.Services.AddScoped<AccountServiceClient>();
builder.Services.AddScoped<WelrodexServiceClient>();
builder.Services.AddScoped<IFileUploader>(services => services.GetRequiredService<WelrodexServiceClient>());
builder.Services.AddScoped<EncryptionServiceClient>();
builder.Services.AddScoped<MnemonicServiceClient>();
builder.Services.AddScoped<IClipboardService, ClipboardService>();
builder.Services.AddScoped<NetworkService>();

builder.Services.AddAuthorizationCore();
builder.Services.AddCascadingAuthenticationState();
builder.Services.AddScoped<StandInAuthenticationStateProvider>();
builder.Services.AddScoped<AuthenticationStateProvider>(services => services.GetRequiredService<StandInAuthenticationStateProvider>());
builder.Services.AddScoped<IAccessTokenProvider>(services => services.GetRequiredService<StandInAuthenticationStateProvider>());
builder.Services.AddScoped<SignOutSessionStateManager>();

await builder.Build().RunAsync();
