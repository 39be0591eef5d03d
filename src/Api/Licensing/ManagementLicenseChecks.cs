/*
 * Gates Management API endpoints on the DNS or certificate license, either called directly from a
 * handler or attached to a route group as an endpoint filter. Each async check resolves the
 * license checker from the request's services. It returns null to let the request continue when no
 * checker is registered or the product is licensed. Otherwise it returns a 403 JSON
 * ApiErrorResponse. The group extensions add a filter that runs the check before the endpoint and
 * short-circuits with that result.
 */
using AlreLio.Shared.Api;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Api.Licensing;

/// <summary>
/// Reusable license enforcement for Management API endpoints.
/// Returns 403 when the license checker denies the feature.
/// No checker registered is permissive.
/// </summary>
public static class ManagementLicenseChecks
{
    public static async Task<IResult?> RequireDNSLicenseAsync(
        HttpContext ctx,
        CancellationToken cancellationToken = default)
    {
        // GetService returns null when no checker is registered, and that case lets the request
        // through rather than failing it.
        var checker = ctx.RequestServices.GetService<IAlreLioLicenseChecker>();
        if (checker is null)
            return null;

        if (await checker.IsDNSLicensedAsync(cancellationToken).ConfigureAwait(false))
            return null;

        // The response is serialized with the SharedJsonContext type info, and the message tells
        // the caller where to activate the license.
        return Results.Json(
            new ApiErrorResponse("AlreLio DNS license is not active. Activate it under Administration → Licensing."),
            SharedJsonContext.Default.ApiErrorResponse,
            statusCode: StatusCodes.Status403Forbidden);
    }

    public static async Task<IResult?> RequireCertificateLicenseAsync(
        HttpContext ctx,
        CancellationToken cancellationToken = default)
    {
        var checker = ctx.RequestServices.GetService<IAlreLioLicenseChecker>();
        if (checker is null)
            return null;

        if (await checker.IsCertificateLicensedAsync(cancellationToken).ConfigureAwait(false))
            return null;

        return Results.Json(
            new ApiErrorResponse("AlreLio Certificate license is not active. Activate it under Administration → Licensing."),
            SharedJsonContext.Default.ApiErrorResponse,
            statusCode: StatusCodes.Status403Forbidden);
    }

    public static RouteGroupBuilder RequireDNSLicense(this RouteGroupBuilder group)
    {
        group.AddEndpointFilter(async (invocationContext, next) =>
        {
            // RequestAborted is passed in, so the license lookup receives the request's
            // cancellation if the client disconnects.
            var blocked = await RequireDNSLicenseAsync(invocationContext.HttpContext, invocationContext.HttpContext.RequestAborted)
                .ConfigureAwait(false);
            // A non-null result is returned without calling next, so the endpoint handler never
            // runs.
            if (blocked is not null)
                return blocked;

            return await next(invocationContext).ConfigureAwait(false);
        });

        // The same group is returned, so this call can be chained with other group configuration.
        return group;
    }

    public static RouteGroupBuilder RequireCertificateLicense(this RouteGroupBuilder group)
    {
        group.AddEndpointFilter(async (invocationContext, next) =>
        {
            var blocked = await RequireCertificateLicenseAsync(invocationContext.HttpContext, invocationContext.HttpContext.RequestAborted)
                .ConfigureAwait(false);
            if (blocked is not null)
                return blocked;

            return await next(invocationContext).ConfigureAwait(false);
        });

        return group;
    }
}
