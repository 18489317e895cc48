// Stand-in for the sign-in service (an identity provider is not rebuilt here): the signed-in user
// name is kept in the browser's local storage and is also the access token.
using System.Security.Claims;
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;

namespace Welrodex.Stubs.SignIn;

public class StandInAuthenticationStateProvider : AuthenticationStateProvider, IAccessTokenProvider
{
    private const string UserKey = "signed_in_user";

    private readonly ILocalStorageService _localStorage;
    private readonly NavigationManager _navigation;

    public StandInAuthenticationStateProvider(ILocalStorageService localStorage, NavigationManager navigation)
    {
        _localStorage = localStorage;
        _navigation = navigation;
    }

    public override async Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        var user = await _localStorage.GetItemAsStringAsync(UserKey);
        var identity = string.IsNullOrWhiteSpace(user)
            ? new ClaimsIdentity()
            : new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, user), new Claim(ClaimTypes.NameIdentifier, user) }, "stand-in");
        return new AuthenticationState(new ClaimsPrincipal(identity));
    }

    public async Task SignIn(string user)
    {
        await _localStorage.SetItemAsStringAsync(UserKey, user.Trim());
        NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
    }

    public async Task SignOut()
    {
        await _localStorage.RemoveItemAsync(UserKey);
        NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
    }

    public ValueTask<AccessTokenResult> RequestAccessToken() => RequestAccessToken(new AccessTokenRequestOptions());

    /// <summary>
    /// The options, including any requested scopes, are ignored: every token is the stored user
    /// name with no granted scopes, where the framework's remote authentication token provider
    /// requests a token for those scopes.
    /// </summary>
    public async ValueTask<AccessTokenResult> RequestAccessToken(AccessTokenRequestOptions options)
    {
        var user = await _localStorage.GetItemAsStringAsync(UserKey);
        if (string.IsNullOrWhiteSpace(user))
        {
            return new AccessTokenResult(AccessTokenResultStatus.RequiresRedirect, null!, "authentication/login",
                new InteractiveRequestOptions { Interaction = InteractionType.GetToken, ReturnUrl = _navigation.Uri });
        }
        return new AccessTokenResult(AccessTokenResultStatus.Success,
            new AccessToken { Value = user, Expires = DateTimeOffset.Now.AddHours(1), GrantedScopes = Array.Empty<string>() }, null, null);
    }
}
