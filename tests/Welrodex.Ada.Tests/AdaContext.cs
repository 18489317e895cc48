using Bunit;
using Microsoft.AspNetCore.Authorization;
using Flurl.Http;
using Flurl.Http.Configuration;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.JSInterop;
using Welrodex.Ada.Client;
using Welrodex.Stubs.SignIn;

namespace Welrodex.Ada.Tests;

/// <summary>
/// The library's pages with the services the app registers, talking to the stand-in servers
/// hosted in this process, with a user signed in.
/// </summary>
public class AdaContext : BunitContext
{
    public static readonly WebApplicationFactory<Program> Servers = StartServers();

    public BrowserJsRuntime Browser { get; } = new();

    public AdaContext(string user = "alice")
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ServiceEndpoint"] = "http://localhost:5100/ada/",
            ["WelrodexServiceEndpoint"] = "http://localhost:5100/welrodex/"
        }).Build();
        Services.AddSingleton<IConfiguration>(configuration);
        Services.AddAda(configuration, "http://localhost/");
        Services.ConfigureAll<HttpClientFactoryOptions>(options =>
            options.HttpMessageHandlerBuilderActions.Add(builder => builder.PrimaryHandler = Servers.Server.CreateHandler()));
        Services.AddSingleton<IJSRuntime>(Browser);
        // AddAuthorizationCore keeps bUnit's placeholder; AuthorizeView needs the real service.
        Services.AddTransient<IAuthorizationService, DefaultAuthorizationService>();
        if (user != null)
            Browser.LocalStorage["signed_in_user"] = user;
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    private static WebApplicationFactory<Program> StartServers()
    {
        var servers = new WebApplicationFactory<Program>();
        // The IPFS gateway and the compiler service are reached by host name; here they are the
        // same in-process servers.
        FlurlHttp.Configure(settings => settings.HttpClientFactory = new InProcessClientFactory(servers));
        return servers;
    }

    private class InProcessClientFactory(WebApplicationFactory<Program> servers) : DefaultHttpClientFactory
    {
        public override HttpMessageHandler CreateMessageHandler() => servers.Server.CreateHandler();
    }
}
