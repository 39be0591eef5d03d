/*
 * Answers management API requests with a 503 JSON body until startup readiness is signalled, and
 * lets every other request through. Readiness is checked on each request, so the gate opens as
 * soon as MarkReady flips it.
 */
using AlreLio.Configuration.Json;
using AlreLio.Shared.Api;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace AlreLio.Hosting;

internal static class StartupGateMiddleware
{
    internal static IApplicationBuilder UseStartupGate(this IApplicationBuilder app) =>
        app.UseMiddleware<StartupGateMiddlewareImpl>();

    /// <summary>
    /// Returns 503 for management API calls while hosted workers are starting.
    /// Auth, health, and static UI paths stay reachable so the shell can render.
    /// </summary>
    private sealed class StartupGateMiddlewareImpl(RequestDelegate next)
    {
        public async Task InvokeAsync(HttpContext context, IStartupReadiness readiness)
        {
            // Passes the request on when the host is ready, the path is exempt, or the path is not
            // under the management route. Only a management path reached before readiness falls
            // through to the 503 below.
            if (readiness.IsReady || IsExemptPath(context.Request.Path) || !IsManagementApiPath(context.Request.Path))
            {
                await next(context).ConfigureAwait(false);
                return;
            }

            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            // A two-second Retry-After matches the message telling clients to try again shortly.
            context.Response.Headers.RetryAfter = "2";
            context.Response.ContentType = "application/json";

            var body = new StartupNotReadyResponse(
                Status: "starting",
                Phase: readiness.Phase.ToString(),
                Message: "The system is still starting. Try again in a few seconds.");

            await System.Text.Json.JsonSerializer.SerializeAsync(
                    context.Response.Body,
                    body,
                    AppJsonContext.Default.StartupNotReadyResponse)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Auth paths match by prefix and health paths only exactly, so "/health/ready/" with a
        /// trailing slash is not exempt. A null path becomes empty and matches nothing.
        /// </summary>
        private static bool IsExemptPath(PathString path)
        {
            var value = path.Value ?? string.Empty;

            if (value.StartsWith(AlreLioApiRoutes.Route("/auth/"), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (value.Equals("/health/live", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("/health/ready", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("/health", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (IsStaticAssetPath(value))
            {
                return true;
            }

            return false;
        }

        private static bool IsManagementApiPath(PathString path) =>
            (path.Value ?? string.Empty).StartsWith(AlreLioApiRoutes.Route("/management/"), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Root and /index.html match exactly, and the other static folders match by prefix, all
        /// ignoring case.
        /// </summary>
        private static bool IsStaticAssetPath(string path) =>
            path.StartsWith("/js/", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/css/", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/modules/", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/docs/", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/shared/", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/index.html", StringComparison.OrdinalIgnoreCase);
    }
}
