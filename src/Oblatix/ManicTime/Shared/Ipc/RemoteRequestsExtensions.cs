/*
 * Maps one POST route that dispatches by its last path segment to a registered
 * IRemoteRequestHandler, hands it the parsed JSON body and returns its result serialized as JSON.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.Ipc;

/// <summary>
/// A request that a client sends by name to "&lt;pattern&gt;/&lt;name&gt;" with a JSON body.
/// </summary>
public interface IRemoteRequestHandler
{
    string Name { get; }
    Task<object?> HandleAsync(JToken? request, CancellationToken cancellationToken);
}

public static class RemoteRequestsExtensions
{
    public static RouteHandlerBuilder MapRemoteRequests(this IEndpointRouteBuilder endpoints, string pattern)
    {
        return endpoints.MapPost(pattern + "/{name}", async (string name, HttpContext context) =>
        {
            // Handlers are resolved from the request's services on every call; names match
            // case-sensitively, the first registered match wins, and an unknown name answers 404.
            var handler = context.RequestServices.GetServices<IRemoteRequestHandler>().FirstOrDefault(h => h.Name == name);
            if (handler == null)
            {
                return Results.NotFound();
            }
            using var reader = new StreamReader(context.Request.Body);
            var body = await reader.ReadToEndAsync(context.RequestAborted).ConfigureAwait(false);
            // An empty body reaches the handler as null; a body that is not valid JSON makes
            // JToken.Parse throw.
            var response = await handler.HandleAsync(body.Length == 0 ? null : JToken.Parse(body), context.RequestAborted).ConfigureAwait(false);
            // A null result is sent as the text null.
            return Results.Text(Newtonsoft.Json.JsonConvert.SerializeObject(response), "application/json");
        });
    }
}
