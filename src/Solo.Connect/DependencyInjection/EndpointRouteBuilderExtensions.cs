/*
 * Maps the HTTP endpoint for a connector whose configured transport is WebTransport. A POST at the
 * configured path passes the request to the transport. It answers 204, or 400 with the exception
 * message when ConnectorValidationException is thrown. For any other transport, nothing is mapped.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Solo.Connect.Transport;
using System.Threading;

namespace Solo.Connect
{
    public static class EndpointRouteBuilderExtensions
    {
        public static IEndpointRouteBuilder UseConnector<TConnector>(this IEndpointRouteBuilder self)
            where TConnector : Connector
        {
            var options = self.ServiceProvider.GetRequiredService<ConnectorOptions<TConnector>>();
            // Resolving the transport here builds its singleton when the endpoints are mapped.
            var transport = self.ServiceProvider.GetTransport(options);

            if (transport is WebTransport<TConnector> webTransport)
            {
                var webTransportOptions = self.ServiceProvider.GetRequiredService<WebTransportOptions<TConnector>>();
                // AllowAnonymous exempts this webhook from any authorization fallback policy.
                self.MapPost(webTransportOptions.WebHookUrlPath, [AllowAnonymous] async (HttpContext httpContext, CancellationToken ct) =>
                {
                    try
                    {
                        await webTransport.Receive(httpContext, ct);

                        return Results.NoContent();
                    }
                    catch (ConnectorValidationException ex)
                    {
                        // Other exceptions are not caught here and propagate to the ASP.NET Core
                        // pipeline.
                        return Results.BadRequest(ex.Message);
                    }
                });
            }

            return self;
        }
    }
}
