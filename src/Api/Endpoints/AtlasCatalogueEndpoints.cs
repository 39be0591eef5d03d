/*
 * Registers catalogue routes on a route group, and each handler delegates to the matching mutation
 * service. ManagementAuth.Require checks the permission, and any non-null result it returns
 * becomes the response as is. Every handler except the three list routes runs inside RunAsync,
 * which maps KeyNotFoundException to 404 and ArgumentException to 400, each with the exception
 * message.
 */
using AlreLio.Api.Auth;
using AlreLio.Atlas.Services;
using AlreLio.Shared.Api.Atlas;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;

namespace AlreLio.Api.Endpoints;

/// <summary>
/// Catalogue CRUD for regions, POPs and subnets over their mutation services. Reads need
/// agents.read, changes agents.write; a missing row answers 404 and a rejected request 400.
/// </summary>
internal static class AtlasCatalogueEndpoints
{
    /// <summary>
    /// Returns the same group so calls can chain. Every path here is relative to the group's
    /// prefix.
    /// </summary>
    internal static RouteGroupBuilder MapAtlasCatalogueRoutes(this RouteGroupBuilder api)
    {
        // List routes check the permission inline, outside RunAsync, so an exception from the
        // service here is not mapped to 404 or 400.
        api.MapGet("/regions", async (HttpContext ctx, [FromServices] IManagementAuthorizer authz,
            [FromServices] IAtlasRegionMutationService regions, CancellationToken ct) =>
            ManagementAuth.Require(ctx, authz, "agents.read")
            ?? Results.Ok(await regions.ListAsync(ct).ConfigureAwait(false)));

        // The request body binds from JSON. The service's returned row is sent back with 200, not
        // 201.
        api.MapPost("/regions", (HttpContext ctx, [FromServices] IManagementAuthorizer authz,
            [FromServices] IAtlasRegionMutationService regions, CreateAtlasRegionRequest request, CancellationToken ct) =>
            RunAsync(ctx, authz, "agents.write", async () =>
                Results.Ok(await regions.AddAsync(request, ct).ConfigureAwait(false))));

        // With the guid route constraint, a segment that is not a GUID does not match this route
        // at all.
        api.MapPut("/regions/{id:guid}", (HttpContext ctx, [FromServices] IManagementAuthorizer authz,
            [FromServices] IAtlasRegionMutationService regions, Guid id, UpdateAtlasRegionRequest request, CancellationToken ct) =>
            RunAsync(ctx, authz, "agents.write", async () =>
                Results.Ok(await regions.UpdateAsync(id, request, ct).ConfigureAwait(false))));

        api.MapDelete("/regions/{id:guid}", (HttpContext ctx, [FromServices] IManagementAuthorizer authz,
            [FromServices] IAtlasRegionMutationService regions, Guid id, CancellationToken ct) =>
            RunAsync(ctx, authz, "agents.write", async () =>
            {
                // Answers 204 with no body. An unknown id gives 404 only if the service throws
                // KeyNotFoundException.
                await regions.DeleteAsync(id, ct).ConfigureAwait(false);
                return Results.NoContent();
            }));

        api.MapGet("/pops", async (HttpContext ctx, [FromServices] IManagementAuthorizer authz,
            [FromServices] IAtlasPopMutationService pops, CancellationToken ct) =>
            ManagementAuth.Require(ctx, authz, "agents.read")
            ?? Results.Ok(await pops.ListAsync(ct).ConfigureAwait(false)));

        // Unlike the list routes, this single read goes through RunAsync so an unknown id maps to
        // 404.
        api.MapGet("/pops/{id:guid}", (HttpContext ctx, [FromServices] IManagementAuthorizer authz,
            [FromServices] IAtlasPopMutationService pops, Guid id, CancellationToken ct) =>
            RunAsync(ctx, authz, "agents.read", async () =>
                Results.Ok(await pops.GetAsync(id, ct).ConfigureAwait(false))));

        api.MapPost("/pops", (HttpContext ctx, [FromServices] IManagementAuthorizer authz,
            [FromServices] IAtlasPopMutationService pops, CreateAtlasPopRequest request, CancellationToken ct) =>
            RunAsync(ctx, authz, "agents.write", async () =>
                Results.Ok(await pops.AddAsync(request, ct).ConfigureAwait(false))));

        api.MapPut("/pops/{id:guid}", (HttpContext ctx, [FromServices] IManagementAuthorizer authz,
            [FromServices] IAtlasPopMutationService pops, Guid id, UpdateAtlasPopRequest request, CancellationToken ct) =>
            RunAsync(ctx, authz, "agents.write", async () =>
                Results.Ok(await pops.UpdateAsync(id, request, ct).ConfigureAwait(false))));

        api.MapDelete("/pops/{id:guid}", (HttpContext ctx, [FromServices] IManagementAuthorizer authz,
            [FromServices] IAtlasPopMutationService pops, Guid id, CancellationToken ct) =>
            RunAsync(ctx, authz, "agents.write", async () =>
            {
                await pops.DeleteAsync(id, ct).ConfigureAwait(false);
                return Results.NoContent();
            }));

        api.MapGet("/subnets", async (HttpContext ctx, [FromServices] IManagementAuthorizer authz,
            [FromServices] IAtlasSubnetMutationService subnets, CancellationToken ct) =>
            ManagementAuth.Require(ctx, authz, "agents.read")
            ?? Results.Ok(await subnets.ListAsync(ct).ConfigureAwait(false)));

        api.MapPost("/subnets", (HttpContext ctx, [FromServices] IManagementAuthorizer authz,
            [FromServices] IAtlasSubnetMutationService subnets, CreateAtlasSubnetRequest request, CancellationToken ct) =>
            RunAsync(ctx, authz, "agents.write", async () =>
                Results.Ok(await subnets.AddAsync(request, ct).ConfigureAwait(false))));

        api.MapDelete("/subnets/{id:guid}", (HttpContext ctx, [FromServices] IManagementAuthorizer authz,
            [FromServices] IAtlasSubnetMutationService subnets, Guid id, CancellationToken ct) =>
            RunAsync(ctx, authz, "agents.write", async () =>
            {
                await subnets.DeleteAsync(id, ct).ConfigureAwait(false);
                return Results.NoContent();
            }));

        return api;
    }

    /// <summary>
    /// The permission is checked before the action runs, so a denied caller never reaches the
    /// service.
    /// </summary>
    private static async Task<IResult> RunAsync(
        HttpContext ctx,
        IManagementAuthorizer authz,
        string permission,
        Func<Task<IResult>> action)
    {
        var denied = ManagementAuth.Require(ctx, authz, permission);
        if (denied is not null) return denied;
        // ArgumentNullException and ArgumentOutOfRangeException derive from ArgumentException and
        // also give 400. Any other exception propagates.
        try
        {
            return await action().ConfigureAwait(false);
        }
        catch (KeyNotFoundException ex)
        {
            // The body is an anonymous object with a single message member.
            return Results.NotFound(new { message = ex.Message });
        }
        catch (ArgumentException ex)
        {
            return Results.BadRequest(new { message = ex.Message });
        }
    }
}
