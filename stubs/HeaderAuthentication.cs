// Stand-in for the server's own sign-in (cookies, Windows, OpenID Connect), which is not part of
// these files. It signs a request in as the user that the request header "X-User" names, as the
// default authentication scheme, so [Authorize] answers 401 without the header. It hands on an
// IUserSource of its own as a request feature, for UiRequestAuthenticationMiddleware.
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Stubs;

public static class HeaderAuthentication
{
    public const string Scheme = "Header";
    public const string HeaderName = "X-User";

    public static IServiceCollection AddHeaderAuthentication(this IServiceCollection services)
    {
        services.AddAuthentication(Scheme).AddScheme<AuthenticationSchemeOptions, HeaderAuthenticationHandler>(Scheme, null);
        return services;
    }
}

public class HeaderAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var username = Request.Headers[HeaderAuthentication.HeaderName].ToString().Trim();
        if (username.Length == 0)
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        Context.Features.Set<IUserSource>(new HeaderUserSource(username));
        var identity = new ClaimsIdentity([new Claim(ClaimTypes.Name, username)], HeaderAuthentication.Scheme);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), HeaderAuthentication.Scheme)));
    }
}

/// <summary>
/// A user of the server's own user type, keyed by its lower-case name, whose details are its name.
/// </summary>
public class HeaderUserSource(string username) : IUserSource
{
    public string UserType => "ManicTime";
    public string UserKey => Username.ToLowerInvariant();
    public string Username { get; } = username;

    public Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        Task.FromResult<UserDetails?>(new UserDetails(Username, null));
}
