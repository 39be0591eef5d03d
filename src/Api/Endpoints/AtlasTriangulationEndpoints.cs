/*
 * Registers the management Atlas routes on a route group supplied by the caller. They cover
 * operations, the dashboard, measurement plans, RTT probe results, geo reference targets,
 * traceroute hop discovery, hop devices, triangulation contributors, incidents and the POP matrix.
 * Every handler first calls ManagementAuth.Require, with "agents.write" for the two POST routes
 * and "agents.read" for the rest, and returns any non-null result before touching a service or the
 * database. Handlers either delegate to an injected service or open a short-lived DbContext from
 * the factory for the request. Exceptions from services become status codes chosen per route.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlreLio.Api.Auth;
using AlreLio.Atlas.Services;
using AlreLio.Data;
using AlreLio.Shared.Api;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Persistence.Atlas;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Api.Endpoints;

/// <summary>
/// Holds no state; each handler gets its dependencies through parameter injection for each request.
/// </summary>
internal static class AtlasTriangulationEndpoints
{
    /// <summary>
    /// Extension method that adds all routes to the given group and returns that same group, so
    /// calls can be chained. Route templates here are relative to whatever prefix the group
    /// carries.
    /// </summary>
    internal static RouteGroupBuilder MapAtlasTriangulationRoutes(this RouteGroupBuilder api)
    {
        api.MapGet("/operations", async (
                HttpContext ctx,
                [FromServices] IManagementAuthorizer authz,
                [FromServices] IAtlasOperationsService ops,
                CancellationToken ct) =>
            {
                // A non-null result from Require is the complete response for a caller without the
                // permission, so it is returned unchanged and the operations service is never
                // called.
                var denied = ManagementAuth.Require(ctx, authz, "agents.read");
                if (denied is not null)
                {
                    return denied;
                }

                // The service result is returned as-is; this handler adds no shaping or paging.
                var operations = await ops.GetOperationsAsync(ct).ConfigureAwait(false);
                return Results.Ok(operations);
            });

        api.MapGet("/triangulation-pending", async (
                HttpContext ctx,
                [FromServices] IManagementAuthorizer authz,
                [FromServices] IAtlasTriangulationPendingListingService pending,
                CancellationToken ct) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "agents.read");
                if (denied is not null)
                {
                    return denied;
                }

                // Pending triangulation work is listed entirely by the service; no query
                // parameters are read.
                var response = await pending.ListAsync(ct).ConfigureAwait(false);
                return Results.Ok(response);
            });

        api.MapGet("/dashboard", async (
                HttpContext ctx,
                [FromServices] IManagementAuthorizer authz,
                [FromServices] IAtlasOperationsService ops,
                [FromServices] IDbContextFactory<AlreLioDbContext> dbFactory,
                [FromServices] ILoggerFactory loggerFactory,
                CancellationToken ct) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "agents.read");
                if (denied is not null)
                {
                    return denied;
                }

                // The dashboard work runs as a lambda through the shared metrics-query helper,
                // together with the logger factory. How failures inside the lambda are handled is
                // left to that helper.
                return await AtlasEndpointSupport.RunAtlasMetricsQueryAsync(
                    loggerFactory,
                    async () =>
                    {
                        // The operations view is fetched before the context is created, so the
                        // context is open only for the count query.
                        var opsView = await ops.GetOperationsAsync(ct).ConfigureAwait(false);
                        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
                        // Only incidents whose StatusKind equals "open" are counted; any other
                        // status value is left out of openIncidents.
                        var openIncidents = await db.AtlasIncidents.CountAsync(
                            x => x.StatusKind == "open",
                            ct).ConfigureAwait(false);

                        // The response is one anonymous object with two properties: the operations
                        // view and the open incident count.
                        return Results.Ok(new
                        {
                            operations = opsView,
                            openIncidents,
                        });
                    }).ConfigureAwait(false);
            });

        api.MapGet("/measurement-plans", async (
                HttpContext ctx,
                [FromServices] IManagementAuthorizer authz,
                [FromServices] IAtlasMeasurementPlanListingService plans,
                CancellationToken ct) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "agents.read");
                if (denied is not null)
                {
                    return denied;
                }

                // Lists every persisted measurement plan the service returns; no filter or limit
                // is applied here.
                var response = await plans.ListAsync(ct).ConfigureAwait(false);
                return Results.Ok(response);
            });

        // The :guid constraint means a path segment that is not a GUID never reaches this handler.
        api.MapGet("/measurement-plans/{agentId:guid}", async (
                Guid agentId,
                HttpContext ctx,
                [FromServices] IManagementAuthorizer authz,
                [FromServices] IAtlasMeasurementPlanListingService plans,
                CancellationToken ct) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "agents.read");
                if (denied is not null)
                {
                    return denied;
                }

                try
                {
                    // A null result means no plan is stored for the agent and becomes a 404 with
                    // an error message. An ArgumentException from the service becomes a 400
                    // carrying its message.
                    var response = await plans.FindByAgentAsync(agentId, ct).ConfigureAwait(false);
                    return response is null
                        ? Results.NotFound(new
                        {
                            error = "No persisted measurement plan for this agent.",
                        })
                        : Results.Ok(response);
                }
                catch (ArgumentException ex)
                {
                    return Results.BadRequest(new { error = ex.Message });
                }
            });

        api.MapGet("/probe-results", async (
                HttpContext ctx,
                [FromServices] IManagementAuthorizer authz,
                [FromServices] IAtlasTriangulationRttSampleStore triangulationRttSampleStore,
                [FromServices] IDbContextFactory<AlreLioDbContext> dbFactory,
                [FromServices] ILoggerFactory loggerFactory,
                [FromQuery] int? limit,
                [FromQuery] Guid? agentId,
                [FromQuery] bool? includeInternalTestRows,
                [FromQuery] string? targetIp,
                [FromQuery] string? probeSourceKind,
                [FromQuery] string? targetKind,
                CancellationToken ct) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "agents.read");
                if (denied is not null)
                {
                    return denied;
                }

                // Both normalized kinds are declared outside the try block so the metrics lambda
                // below can use them after validation has passed.
                string? normalizedProbeSourceKind;
                string? normalizedTargetKind;
                try
                {
                    // Called only so that a malformed targetIp throws here. The return value is
                    // not kept, and the targetIp passed to ListRecentAsync below is the query
                    // value as received.
                    AtlasRttSampleFeedFilters.NormalizeTargetIp(targetIp);
                    // A missing or whitespace-only probeSourceKind becomes null, meaning no
                    // filter. Any other value is normalized, and an ArgumentException from
                    // normalizing any of the three filters becomes a 400 before any store call.
                    normalizedProbeSourceKind = string.IsNullOrWhiteSpace(probeSourceKind)
                        ? null
                        : AtlasRttSampleFeedFilters.NormalizeProbeSourceKind(probeSourceKind);
                    normalizedTargetKind = string.IsNullOrWhiteSpace(targetKind)
                        ? null
                        : AtlasRttSampleFeedFilters.NormalizeTargetKind(targetKind);
                }
                catch (ArgumentException ex)
                {
                    return Results.BadRequest(new { error = ex.Message });
                }

                return await AtlasEndpointSupport.RunAtlasMetricsQueryAsync(
                    loggerFactory,
                    async () =>
                    {
                        // limit defaults to 50 when absent. The sixth argument is the negation of
                        // includeInternalTestRows, so an omitted or false flag passes true and
                        // only an explicit true passes false.
                        var rows = await triangulationRttSampleStore.ListRecentAsync(
                                limit ?? 50,
                                agentId,
                                targetIp,
                                normalizedProbeSourceKind,
                                normalizedTargetKind,
                                !(includeInternalTestRows ?? false),
                                ct)
                            .ConfigureAwait(false);

                        // Each row can name two agents, SourceAgentId and IdAgent. Both are
                        // gathered, nulls and Guid.Empty are dropped, and duplicates are removed.
                        // For example, rows (A, A) and (A, null) give [A].
                        var agentIds = rows
                            .SelectMany(r => new Guid?[] { r.SourceAgentId, r.IdAgent })
                            .Where(id => id.HasValue && id.Value != Guid.Empty)
                            .Select(id => id!.Value)
                            .Distinct()
                            .ToList();
                        // Landmark ids are gathered the same way from LandmarkId, skipping null
                        // and Guid.Empty and removing duplicates.
                        var landmarkIds = rows
                            .Where(r => r.LandmarkId is { } lid && lid != Guid.Empty)
                            .Select(r => r.LandmarkId!.Value)
                            .Distinct()
                            .ToList();

                        Dictionary<Guid, string> agentNamesById;
                        Dictionary<Guid, string> landmarkNamesById;
                        Dictionary<Guid, string> landmarkIpv4ById;
                        // When no row references an agent or a landmark, no DbContext is created
                        // at all and the mapping below gets three empty lookups.
                        if (agentIds.Count is 0 && landmarkIds.Count is 0)
                        {
                            agentNamesById = [];
                            landmarkNamesById = [];
                            landmarkIpv4ById = [];
                        }
                        else
                        {
                            await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

                            // An agent id with no matching Agents row is simply absent from the
                            // dictionary; the mapping step receives the dictionary with that gap.
                            agentNamesById = agentIds.Count is 0
                                ? []
                                : await db.Agents.AsNoTracking()
                                    .Where(a => agentIds.Contains(a.Id))
                                    .ToDictionaryAsync(a => a.Id, a => a.Name, ct)
                                    .ConfigureAwait(false);

                            if (landmarkIds.Count is 0)
                            {
                                landmarkNamesById = [];
                                landmarkIpv4ById = [];
                            }
                            else
                            {
                                // Only Id, Name, Hostname and Ipv4 are selected, so the landmark
                                // query does not load full entities.
                                var landmarkFacts = await db.AtlasGeoReferenceTargets.AsNoTracking()
                                    .Where(x => landmarkIds.Contains(x.Id))
                                    .Select(x => new { x.Id, x.Name, x.Hostname, x.Ipv4 })
                                    .ToListAsync(ct)
                                    .ConfigureAwait(false);
                                // Display names fall back in order: Name if not blank, then
                                // Hostname, then "Landmark " plus the id in N format (32 hex
                                // digits, no hyphens). For example, a blank Name with Hostname
                                // "edge1" gives "edge1".
                                landmarkNamesById = landmarkFacts.ToDictionary(
                                    x => x.Id,
                                    x => !string.IsNullOrWhiteSpace(x.Name)
                                        ? x.Name
                                        : !string.IsNullOrWhiteSpace(x.Hostname)
                                            ? x.Hostname!
                                            : $"Landmark {x.Id:N}");
                                // Only landmarks with a non-blank Ipv4 get an entry, and that
                                // value is trimmed. Landmarks without one are absent, and the
                                // mapper receives no address for them.
                                landmarkIpv4ById = landmarkFacts
                                    .Where(x => !string.IsNullOrWhiteSpace(x.Ipv4))
                                    .ToDictionary(x => x.Id, x => x.Ipv4!.Trim());
                            }
                        }

                        // Each row becomes one response item in the same order the store returned
                        // them, with names and addresses resolved through the three lookups.
                        var messages = rows
                            .Select(row => AtlasRttSampleFeedMapping.ToListItemResponse(row, agentNamesById, landmarkNamesById, landmarkIpv4ById))
                            .ToList();
                        return Results.Ok(messages);
                    }).ConfigureAwait(false);
            });

        api.MapGet("/geo-reference-target", async (
                HttpContext ctx,
                [FromServices] IManagementAuthorizer authz,
                [FromServices] IDbContextFactory<AlreLioDbContext> dbFactory,
                CancellationToken ct) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "agents.read");
                if (denied is not null)
                {
                    return denied;
                }

                await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
                // Every geo reference target is returned, sorted by ascending Priority, with no
                // paging or filter.
                var rows = await db.AtlasGeoReferenceTargets.AsNoTracking()
                    .OrderBy(x => x.Priority)
                    .ToListAsync(ct)
                    .ConfigureAwait(false);
                return Results.Ok(rows.Select(AtlasEndpointSupport.MapGeoReferenceTarget).ToList());
            });

        api.MapPost("/geo-reference-target", async (
                HttpContext ctx,
                [FromServices] IManagementAuthorizer authz,
                [FromBody] CreateAtlasGeoReferenceTargetRequest body,
                [FromServices] IAtlasGeoReferenceMutationService landmarks,
                CancellationToken ct) =>
            {
                // Creating a landmark requires "agents.write", not the "agents.read" permission
                // used by the listing routes.
                var denied = ManagementAuth.Require(ctx, authz, "agents.write");
                if (denied is not null)
                {
                    return denied;
                }

                try
                {
                    // Validation and conflict checks happen inside the mutation service. An
                    // ArgumentException becomes a 400 and an InvalidOperationException becomes a
                    // 409, both carrying the exception message.
                    var row = await landmarks.AddOperatorCustomLandmarkAsync(body, ct).ConfigureAwait(false);
                    // The Location header is built from the new row's Id using a fixed absolute
                    // path rather than this group's prefix. The body is the same mapped shape the
                    // GET listing uses.
                    return Results.Created(
                        $"/v1/api/management/atlas/geo-reference-target/{row.Id}",
                        AtlasEndpointSupport.MapGeoReferenceTarget(row));
                }
                catch (ArgumentException ex)
                {
                    return Results.BadRequest(new { error = ex.Message });
                }
                catch (InvalidOperationException ex)
                {
                    return Results.Conflict(new { error = ex.Message });
                }
            });

        api.MapGet("/traceroute-hop-discovery", async (
                HttpContext ctx,
                [FromServices] IManagementAuthorizer authz,
                [FromServices] IAtlasTracerouteHopDiscoveryListingService discoveries,
                CancellationToken ct) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "agents.read");
                if (denied is not null)
                {
                    return denied;
                }

                // Hop discovery rows come back exactly as the listing service produces them.
                var rows = await discoveries.ListAsync(ct).ConfigureAwait(false);
                return Results.Ok(rows);
            });

        api.MapGet("/hop-devices", async (
                HttpContext ctx,
                [FromServices] IManagementAuthorizer authz,
                [FromServices] IAtlasHopDeviceDetailService hopDevices,
                [FromQuery] string hopIp,
                CancellationToken ct) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "agents.read");
                if (denied is not null)
                {
                    return denied;
                }

                // A blank hopIp gets a 422, not a 400, before the service is called.
                if (string.IsNullOrWhiteSpace(hopIp))
                {
                    return Results.UnprocessableEntity(new { error = "hopIp is required." });
                }

                try
                {
                    var detail = await hopDevices.FindByHopIpAsync(hopIp, ct).ConfigureAwait(false);
                    return detail is null
                        ? Results.NotFound(new { error = "Hop device was not found." })
                        : Results.Ok(detail);
                }
                catch (ArgumentException ex)
                {
                    // The service's ArgumentException message goes through
                    // ManagementApiErrors.MapArgument before it reaches the client; a null detail
                    // becomes a 404.
                    return Results.UnprocessableEntity(
                        new { error = ManagementApiErrors.MapArgument(ex.Message) });
                }
            });

        api.MapPost("/hop-devices/launch-triangulation", async (
                HttpContext ctx,
                [FromServices] IManagementAuthorizer authz,
                [FromServices] IAtlasHopGeoTriangulationLaunchService hopGeoTriangulationLaunch,
                [FromQuery] string hopIp,
                CancellationToken ct) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "agents.write");
                if (denied is not null)
                {
                    return denied;
                }

                if (string.IsNullOrWhiteSpace(hopIp))
                {
                    return Results.UnprocessableEntity(new { error = "hopIp is required." });
                }

                try
                {
                    // The requester identity comes from the request context and authorizer, so the
                    // launch service records who started the triangulation.
                    var response = await hopGeoTriangulationLaunch.LaunchAsync(
                            hopIp,
                            ManagementAuth.ResolveRequestedBy(ctx, authz),
                            ct)
                        .ConfigureAwait(false);
                    // A Location URL is produced only when the response carries a RipeGeoTaskId,
                    // formatted with "D" (hyphenated GUID). Without one the 202 carries a null
                    // location.
                    var locationUrl = response.RipeGeoTaskId is { } taskId
                        ? AlreLioApiRoutes.Route($"/management/task/{taskId:D}")
                        : null;
                    return Results.Accepted(locationUrl, response);
                }
                catch (ArgumentException ex)
                {
                    return Results.UnprocessableEntity(
                        new { error = ManagementApiErrors.MapArgument(ex.Message) });
                }
                catch (InvalidOperationException ex)
                {
                    // Both ArgumentException and InvalidOperationException become 422 here, but
                    // only ArgumentException messages pass through MapArgument.
                    return Results.UnprocessableEntity(new { error = ex.Message });
                }
            });

        // targetKind, idAtlasPop and hopIp are not in the route template, so they bind from the
        // query string.
        api.MapGet("/triangulation-contributors", async (
                string targetKind,
                Guid? idAtlasPop,
                string? hopIp,
                HttpContext ctx,
                [FromServices] IManagementAuthorizer authz,
                [FromServices] IAtlasTriangulationContributorService contributors,
                CancellationToken ct) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "agents.read");
                if (denied is not null)
                {
                    return denied;
                }

                // After trimming, the match is ordinal and case-sensitive, so "POP" or "Pop" falls
                // through to the final 422.
                var kind = targetKind?.Trim();
                if (string.Equals(kind, "pop", StringComparison.Ordinal))
                {
                    // A missing idAtlasPop and an all-zero GUID are both rejected with a 422
                    // before the service is called.
                    if (idAtlasPop is not { } popId || popId == Guid.Empty)
                    {
                        return Results.UnprocessableEntity(
                            new { error = "idAtlasPop is required when targetKind is pop." });
                    }

                    try
                    {
                        var response = await contributors.ListForPopAsync(popId, ct).ConfigureAwait(false);
                        return Results.Ok(response);
                    }
                    catch (KeyNotFoundException)
                    {
                        return Results.NotFound(new { error = "POP not found." });
                    }
                }

                if (string.Equals(kind, "traceroute_hop", StringComparison.Ordinal))
                {
                    if (string.IsNullOrWhiteSpace(hopIp))
                    {
                        return Results.UnprocessableEntity(
                            new { error = "hopIp is required when targetKind is traceroute_hop." });
                    }

                    try
                    {
                        var response = await contributors.ListForHopAsync(hopIp, ct).ConfigureAwait(false);
                        return Results.Ok(response);
                    }
                    catch (ArgumentException ex)
                    {
                        return Results.UnprocessableEntity(new { error = ex.Message });
                    }
                }

                // Reached whenever targetKind is anything other than exactly "pop" or
                // "traceroute_hop" after trimming, including empty.
                return Results.UnprocessableEntity(
                    new { error = "targetKind must be pop or traceroute_hop." });
            });

        api.MapGet("/incident", async (
                HttpContext ctx,
                [FromServices] IManagementAuthorizer authz,
                [FromServices] IDbContextFactory<AlreLioDbContext> dbFactory,
                CancellationToken ct) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "agents.read");
                if (denied is not null)
                {
                    return denied;
                }

                await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
                // Returns at most the 100 most recently opened incidents, newest first, serialized
                // as the entity rows themselves.
                var rows = await db.AtlasIncidents.AsNoTracking()
                    .OrderByDescending(x => x.OpenedAtUtc)
                    .Take(100)
                    .ToListAsync(ct)
                    .ConfigureAwait(false);
                return Results.Ok(rows);
            });

        api.MapGet("/incident/{id:guid}", async (
                Guid id,
                HttpContext ctx,
                [FromServices] IManagementAuthorizer authz,
                [FromServices] IDbContextFactory<AlreLioDbContext> dbFactory,
                CancellationToken ct) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "agents.read");
                if (denied is not null)
                {
                    return denied;
                }

                await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
                // An unknown id becomes a 404 with an error body rather than an empty 200.
                var row = await db.AtlasIncidents.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct)
                    .ConfigureAwait(false);
                return row is null
                    ? Results.NotFound(new { error = "Incident not found." })
                    : Results.Ok(row);
            });

        api.MapGet("/pop-matrix", async (
                HttpContext ctx,
                [FromServices] IManagementAuthorizer authz,
                [FromServices] IAtlasPopMatrixService matrix,
                CancellationToken ct) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "agents.read");
                if (denied is not null)
                {
                    return denied;
                }

                // The matrix is computed on each request; this handler adds no caching.
                var result = await matrix.ComputeAsync(ct).ConfigureAwait(false);
                return Results.Ok(result);
            });

        // Returning the group lets the caller chain further mappings onto it.
        return api;
    }
}
