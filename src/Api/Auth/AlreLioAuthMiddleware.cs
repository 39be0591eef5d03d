/*
 * Runs on every request to attach an agent identity. The TLS client certificate is tried first,
 * then a URL-escaped PEM from a forwarded header, and the pipeline always continues. A failed
 * attempt only logs, at debug level and only on agent API paths.
 */
using System.Security.Cryptography;
using AlreLio.Shared.Http;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AlreLio.Api.Auth;

internal static class AlreLioAuthMiddleware
{
    /// <summary>
    /// Fills the agent identity from the TLS client certificate, else from a forwarded PEM. It
    /// refuses nothing: the agent endpoints answer 401 when no identity is set.
    /// </summary>
    internal static IApplicationBuilder UseAlreLioAuth(this IApplicationBuilder app) =>
        app.Use(async (context, next) =>
        {
            // Resolved per request from the request's service provider.
            var lookup = context.RequestServices.GetRequiredService<IAgentCredentialLookup>();
            var authorized = await AgentAuthorization.TryAuthorizeAsync(context, lookup, context.RequestAborted)
                .ConfigureAwait(false);

            // The header is always read but used only when the TLS check did not authorize. Its
            // value is URL-unescaped before parsing.
            var forwardedPem = context.Request.Headers[AgentAuthorization.ForwardedClientCertificateHeader].FirstOrDefault();
            if (!authorized && !string.IsNullOrWhiteSpace(forwardedPem))
            {
                try
                {
                    // Only CryptographicException is swallowed; any other exception from the
                    // lookup propagates.
                    authorized = await AgentAuthorization.TryAuthorizeFromForwardedPemAsync(
                            context, Uri.UnescapeDataString(forwardedPem), lookup, context.RequestAborted)
                        .ConfigureAwait(false);
                }
                catch (CryptographicException)
                {
                    // A malformed forwarded PEM leaves the request without an agent identity.
                }
            }

            // Only paths under the clients and certificates routes are logged. Matching is by
            // whole segment and case-insensitive, so a path such as /clientsX does not count.
            if (!authorized && IsAgentApiPath(context.Request.Path))
            {
                context.RequestServices.GetRequiredService<ILoggerFactory>()
                    .CreateLogger(typeof(AgentAuthorization))
                    .LogDebug("Agent request {Path} not authenticated: {Reason}",
                        context.Request.Path.Value,
                        AgentAuthenticationDiagnostics.DescribeUnauthorizedReason(
                            context.Connection.ClientCertificate is not null,
                            HttpContextClientIp.GetClientIp(context) ?? "unknown"));
            }

            // Next runs whether or not an identity was set.
            await next(context).ConfigureAwait(false);
        });

    private static bool IsAgentApiPath(PathString path) =>
        path.StartsWithSegments(AlreLio.Shared.Api.AlreLioApiRoutes.Route("/clients"), StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments(AlreLio.Shared.Api.AlreLioApiRoutes.Route("/certificates"), StringComparison.OrdinalIgnoreCase);
}
