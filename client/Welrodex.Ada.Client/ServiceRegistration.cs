/*
 * Fills the dependency container for the browser app in one extension method that Program calls
 * before the host is built. Local storage gets JSON options that keep accounting-task subtypes.
 * Two named HTTP clients attach the signed-in user's token to calls under their configured
 * endpoints, and the service clients are scoped. One StandInAuthenticationStateProvider instance
 * serves as both the authentication state provider and the access-token provider.
 */
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Welrodex.Ada.App.Model;
using Welrodex.Ada.App.Model.Interfaces;
using Welrodex.Ada.Client.Lib.Helpers;
using Welrodex.Lib.Services;
using Welrodex.Stubs.SignIn;

namespace Welrodex.Ada.Client;

public static class ServiceRegistration
{
    /// <summary>
    /// Registers what the library's pages inject.
    /// </summary>
    public static IServiceCollection AddAda(this IServiceCollection services, IConfiguration configuration, string baseAddress)
    {
        // With the model's polymorphic options, accounting tasks written to local storage come
        // back as their derived type rather than as AccountingTaskBase.
        services.AddBlazoredLocalStorage(config => config.JsonSerializerOptions.ConfigureAdaDtoInheritance());

        // The named clients the service clients ask for, carrying the signed-in user's access token.
        foreach (var (clientName, endpointSetting) in new[] { ("WebAPI", "ServiceEndpoint"), ("WelrodexAPI", "WelrodexServiceEndpoint") })
        {
            // The ! only silences the nullable warning: a missing setting gives null, and new Uri
            // then throws when a client is first created, not at registration.
            var endpoint = configuration[endpointSetting]!;
            services.AddHttpClient(clientName, client => client.BaseAddress = new Uri(endpoint))
                .AddHttpMessageHandler(provider => new AuthorizationMessageHandler(
                        provider.GetRequiredService<IAccessTokenProvider>(), provider.GetRequiredService<NavigationManager>())
                    .ConfigureHandler(new[] { endpoint }));
        }
        // The HttpClient injected directly targets the app's own origin and, unlike the named
        // clients, carries no access token.
        services.AddScoped(_ => new HttpClient { BaseAddress = new Uri(baseAddress) });

        services.AddScoped<AccountServiceClient>();
        services.AddScoped<WelrodexServiceClient>();
        // IFileUploader resolves to the same scoped WelrodexServiceClient instance, not a second
        // one.
        services.AddScoped<IFileUploader>(provider => provider.GetRequiredService<WelrodexServiceClient>());
        services.AddScoped<EncryptionServiceClient>();
        services.AddScoped<MnemonicServiceClient>();
        services.AddScoped<IClipboardService, ClipboardService>();
        services.AddScoped<NetworkService>();

        services.AddAuthorizationCore();
        services.AddCascadingAuthenticationState();
        // Registered once as its concrete type so that the two interface registrations below hand
        // out that same instance: a sign-in or sign-out through it changes both the authentication
        // state and the token the HTTP handlers send.
        services.AddScoped<StandInAuthenticationStateProvider>();
        services.AddScoped<AuthenticationStateProvider>(provider => provider.GetRequiredService<StandInAuthenticationStateProvider>());
        services.AddScoped<IAccessTokenProvider>(provider => provider.GetRequiredService<StandInAuthenticationStateProvider>());
        services.AddScoped<SignOutSessionStateManager>();
        return services;
    }
}
