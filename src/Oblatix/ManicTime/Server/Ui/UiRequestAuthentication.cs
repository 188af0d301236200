using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Ui;

/// <summary>
/// Turns the signed-in identity (the sign-in hands on its IUserSource as a request feature) into
/// the current server user through the user service, and sets the request's authorization token:
/// an administrator holds every operation. A refused operation is answered with 403.
/// </summary>
public class UiRequestAuthenticationMiddleware(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context, IUserService userService, IUserAccessor userAccessor,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        var userSource = context.User.Identity?.IsAuthenticated == true ? context.Features.Get<IUserSource>() : null;
        if (userSource != null)
        {
            var user = (await userService.GetOrCreateUserAsync(userSource, context.RequestAborted).ConfigureAwait(false)).User;
            userAccessor.User = user;
            authorizationTokenAccessor.Token = user.IsAdministratorByConfigurationFile ? AuthorizationToken.All : AuthorizationToken.None;
        }

        try
        {
            await next(context).ConfigureAwait(false);
        }
        catch (UnauthorizedAccessException) when (!context.Response.HasStarted)
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
        }
    }
}

/// <summary>
/// Lets only requests with a current server user through.
/// </summary>
public class UiRequestAuthorizationFilter : IEndpointFilter
{
    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var user = context.HttpContext.RequestServices.GetRequiredService<IUserAccessor>().User;
        return user == null ? Results.Unauthorized() : await next(context).ConfigureAwait(false);
    }
}
