/*
 * Registers the Atlas HTTP surface as two route groups: agent routes under /clients/me/atlas, and
 * management routes under /management/atlas, which get a license filter before their
 * triangulation, path and catalogue routes are attached. Shared helpers let handlers turn
 * unexpected metrics-query failures into a logged 503, copy geo-reference target rows into
 * response objects, and block a whole group with a 403 when Atlas is unlicensed.
 */
using AlreLio.Api.Auth;
using AlreLio.Api.Licensing;
using AlreLio.Atlas.Services;
using AlreLio.Shared.Api.Atlas;
using Microsoft.AspNetCore.Mvc;
using AlreLio.Shared.Api;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace AlreLio.Api.Endpoints;

public static class AtlasEndpoints
{
    public static WebApplication MapAtlasAgentEndpoints(this WebApplication app)
    {
        var agent = app.MapAlreLioApiGroup("/clients/me/atlas");
        agent.MapAtlasAgentRoutes();
        return app;
    }

    public static WebApplication MapAtlasManagementEndpoints(this WebApplication app)
    {
        var api = app.MapAlreLioApiGroup("/management/atlas");
        // The filter is added on the group, so it runs for every management Atlas endpoint mapped
        // below; the agent group above gets no license check here.
        api.RequireAtlasLicense();
        api.MapAtlasTriangulationRoutes();
        api.MapAtlasPathRoutes();
        api.MapAtlasCatalogueRoutes();
        return app;
    }
}

internal static class AtlasEndpointSupport
{
    /// <summary>
    /// Awaits the action and returns its result; any exception that escapes it is logged as a
    /// warning and replaced by a 503 with a generic message, so exception details never reach the
    /// client.
    /// </summary>
    internal static async Task<IResult> RunAtlasMetricsQueryAsync(
        ILoggerFactory loggerFactory,
        Func<Task<IResult>> action)
    {
        try
        {
            return await action().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            loggerFactory.CreateLogger(typeof(AtlasEndpoints))
                .LogWarning(ex, "Atlas reachability metrics query failed.");
            return Results.Json(
                new { message = "Reachability metrics are not available right now. Try again or contact support." },
                statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }

    /// <summary>
    /// Plain one-to-one copy of the row's fields; no value is transformed or validated.
    /// </summary>
    internal static AtlasGeoReferenceTargetResponse MapGeoReferenceTarget(AtlasGeoReferenceTargetEntity row) =>
        new()
        {
            Id = row.Id,
            Name = row.Name,
            SourceKind = row.SourceKind,
            CarrierKind = row.CarrierKind,
            ExternalId = row.ExternalId,
            Hostname = row.Hostname,
            Ipv4 = row.Ipv4,
            Ipv6 = row.Ipv6,
            Latitude = row.Latitude,
            Longitude = row.Longitude,
            City = row.City,
            CountryCode = row.CountryCode,
            Asn = row.Asn,
            Priority = row.Priority,
            IsActive = row.IsActive,
        };

    internal static RouteGroupBuilder RequireAtlasLicense(this RouteGroupBuilder group)
    {
        group.AddEndpointFilter(async (ctx, next) =>
        {
            var licenseChecker = ctx.HttpContext.RequestServices.GetService<IAlreLioLicenseChecker>();
            // If no license checker is registered, the request passes; only a registered checker
            // that reports Atlas as unlicensed short-circuits with 403 without running the
            // endpoint.
            if (licenseChecker is not null && !await licenseChecker.IsAtlasLicensedAsync(ctx.HttpContext.RequestAborted).ConfigureAwait(false))
            {
                return Results.Json(
                    new { message = "Atlas is not licensed on this hub." },
                    statusCode: StatusCodes.Status403Forbidden);
            }

            return await next(ctx).ConfigureAwait(false);
        });

        return group;
    }
}
