/*
 * Maps two unauthenticated health probes, both routed through a wrapper that adds no-caching
 * headers before the real result runs. /health/live always answers 200 with a status and the
 * current UTC time. /health/ready reads IStartupReadiness: it returns 200 with the phase name when
 * ready, otherwise 503 with a "starting" body and retry hint.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Routing;
using AlreLio.Configuration.Json;
using AlreLio.Hosting;

namespace AlreLio.Api.Endpoints;

internal static class HealthEndpoints
{
    internal static void MapHealthEndpoints(this WebApplication app)
    {
        app.MapGet("/health/live", () =>
            ApplyHealthCacheHeaders(Results.Ok(new { status = "live", timestampUtc = DateTime.UtcNow })))
            .WithSummary("Liveness probe — process is listening")
            .WithTags("Health");

        // Both branches serialize through the source-generated AppJsonContext type info; only the
        // status code and payload type differ between ready and not ready.
        app.MapGet("/health/ready", (IStartupReadiness readiness) =>
            readiness.IsReady
                ? ApplyHealthCacheHeaders(Results.Json(
                    new HealthReadyResponse("ready", readiness.Phase.ToString(), DateTime.UtcNow),
                    AppJsonContext.Default.HealthReadyResponse))
                : ApplyHealthCacheHeaders(Results.Json(
                    new StartupNotReadyResponse(
                        "starting",
                        readiness.Phase.ToString(),
                        "The system is still starting. Try again in a few seconds."),
                    AppJsonContext.Default.StartupNotReadyResponse,
                    statusCode: StatusCodes.Status503ServiceUnavailable)))
            .WithSummary("Readiness probe — catalogue bootstrap complete; management APIs may be used")
            .WithTags("Health");
    }

    /// <summary>Cache headers on every response from <c>/health/live</c> and <c>/health/ready</c> (200 or 503).</summary>
    private static IResult ApplyHealthCacheHeaders(IResult result) =>
        new HealthCacheHeadersResult(result);

    /// <summary>
    /// Decorates any IResult so that the cache headers are added to whatever the inner result
    /// writes.
    /// </summary>
    private sealed class HealthCacheHeadersResult(IResult inner) : IResult
    {
        public async Task ExecuteAsync(HttpContext httpContext)
        {
            // Headers must be set before inner.ExecuteAsync starts writing the body; once the
            // response has started, header changes are no longer allowed.
            httpContext.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
            httpContext.Response.Headers.Pragma = "no-cache";
            await inner.ExecuteAsync(httpContext).ConfigureAwait(false);
        }
    }
}
