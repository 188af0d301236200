/*
 * Adds UI request handling to an ASP.NET Core app. Authentication runs as pipeline middleware for
 * every request that passes through it. Authorization runs as an endpoint filter only on the
 * remote-request route mapped at "ui-api/requests".
 */
using System.Diagnostics.CodeAnalysis;
using Oblatix.ManicTime.Shared.Ipc;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Routing;
using RequiresUnreferencedCodeAttribute = System.Diagnostics.CodeAnalysis.RequiresUnreferencedCodeAttribute;

namespace Oblatix.ManicTime.Server.Ui;

public static class UiConfigurationExtensions {
  public static IApplicationBuilder UseUiRequestsAuthentication(this IApplicationBuilder app) {
    return app.UseMiddleware<UiRequestAuthenticationMiddleware>();
  }

  public static RouteHandlerBuilder MapUiRequests(this IEndpointRouteBuilder endpoints) {
    return endpoints.MapRemoteRequests("ui-api/requests")
        .AddEndpointFilter<UiRequestAuthorizationFilter>();
  }
}
