// Stand-in for the outside Welrodex.Lib library (no registry serves it): who is signed in.
using Microsoft.AspNetCore.Components.Authorization;

namespace Welrodex.Lib.Helpers;

public class AuthenticationResult
{
    public bool IsAuthenticated { get; set; }

    /// <summary>
    /// The signed-in user's name, which the servers take as the user id.
    /// </summary>
    public string? UserId { get; set; }
}

public static class AuthenticationStateProviderExtensions
{
    public static async Task<AuthenticationResult> Authenticate(this AuthenticationStateProvider provider)
    {
        var identity = (await provider.GetAuthenticationStateAsync()).User.Identity;
        var isAuthenticated = identity?.IsAuthenticated == true;
        return new AuthenticationResult { IsAuthenticated = isAuthenticated, UserId = isAuthenticated ? identity!.Name : null };
    }
}
