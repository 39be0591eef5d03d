/*
 * Maps the management endpoints that list path agents, read and schedule paths between two agents
 * or two PoPs, list past trace runs between PoPs and queue a hop geo reset for a PoP pair. Each
 * handler first checks a permission through ManagementAuth.Require: "agents.read" for reads and
 * "agents.write" for anything that schedules or enqueues. If the check fails, the handler returns
 * that denial unchanged. Optional maxAgeHours becomes a TimeSpan (6 becomes six hours) or stays
 * null. Service exceptions map to status codes: InvalidOperationException to 422 on reads and 400
 * on scheduling, and ArgumentException to 422 on the reset.
 */
using AlreLio.Api.Auth;
using AlreLio.Atlas.Services;
using AlreLio.Shared.Api;
using AlreLio.Shared.Api.Atlas;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;

namespace AlreLio.Api.Endpoints;

internal static class AtlasPathEndpoints
{
    internal static RouteGroupBuilder MapAtlasPathRoutes(this RouteGroupBuilder api)
    {
        api.MapGet("/path-agents", async (
            HttpContext ctx,
            [FromServices] IManagementAuthorizer authz,
            [FromServices] IAtlasPathVisualizationService paths,
            CancellationToken ct) =>
        {
            // A non-null result means the caller lacks the permission; it is returned before any
            // service call is made.
            var denied = ManagementAuth.Require(ctx, authz, "agents.read");
            if (denied is not null) return denied;
            var list = await paths.ListPathAgentsAsync(ct).ConfigureAwait(false);
            return Results.Ok(list);
        });

        api.MapGet("/path-between", async (
            HttpContext ctx,
            [FromServices] IManagementAuthorizer authz,
            [FromServices] IAtlasPathVisualizationService paths,
            Guid fromAgentId,
            Guid toAgentId,
            int? maxAgeHours,
            CancellationToken ct) =>
        {
            var denied = ManagementAuth.Require(ctx, authz, "agents.read");
            if (denied is not null) return denied;
            try
            {
                // A missing maxAgeHours is passed on as null rather than as a zero TimeSpan.
                var resp = await paths.GetPathBetweenAsync(
                    fromAgentId, toAgentId,
                    maxAgeHours is null ? null : TimeSpan.FromHours(maxAgeHours.Value),
                    ct).ConfigureAwait(false);
                return Results.Ok(resp);
            }
            catch (InvalidOperationException ex)
            {
                // The service's InvalidOperationException message is returned as the 422 body, so
                // its wording is visible to the API client.
                return Results.UnprocessableEntity(new { message = ex.Message });
            }
        });

        api.MapPost("/path-between/trace", async (
            HttpContext ctx,
            [FromServices] IManagementAuthorizer authz,
            [FromServices] IAtlasPathVisualizationService paths,
            Guid fromAgentId,
            Guid toAgentId,
            CancellationToken ct) =>
        {
            // Scheduling a trace changes state, so it needs agents.write instead of agents.read.
            var denied = ManagementAuth.Require(ctx, authz, "agents.write");
            if (denied is not null) return denied;
            try
            {
                await paths.ScheduleTraceAsync(fromAgentId, toAgentId, ct).ConfigureAwait(false);
                // The id in the 202 body is generated here after scheduling succeeds; it is not
                // returned by ScheduleTraceAsync.
                return Results.Accepted(value: new AtlasPathTraceRequestResponse { TraceRequestId = Guid.NewGuid() });
            }
            catch (InvalidOperationException ex)
            {
                // Scheduling failures are reported as 400, unlike the 422 the read endpoints use
                // for the same exception type.
                return Results.BadRequest(new { message = ex.Message });
            }
        });

        api.MapGet("/path-between-pop/traces", async (
            HttpContext ctx,
            [FromServices] IManagementAuthorizer authz,
            [FromServices] IAtlasPathVisualizationService paths,
            Guid fromPopId,
            Guid toPopId,
            int? maxAgeHours,
            int? limit,
            CancellationToken ct) =>
        {
            var denied = ManagementAuth.Require(ctx, authz, "agents.read");
            if (denied is not null) return denied;
            try
            {
                // limit is forwarded unchanged, including null; this handler applies no bound to
                // it.
                var resp = await paths.ListPathTraceRunsBetweenPopsAsync(
                    fromPopId, toPopId,
                    maxAgeHours is null ? null : TimeSpan.FromHours(maxAgeHours.Value),
                    limit,
                    ct).ConfigureAwait(false);
                return Results.Ok(resp);
            }
            catch (InvalidOperationException ex)
            {
                return Results.UnprocessableEntity(new { message = ex.Message });
            }
        });

        api.MapGet("/path-between-pop", async (
            HttpContext ctx,
            [FromServices] IManagementAuthorizer authz,
            [FromServices] IAtlasPathVisualizationService paths,
            [FromServices] ILoggerFactory loggerFactory,
            Guid fromPopId,
            Guid toPopId,
            int? maxAgeHours,
            Guid? outboundTraceId,
            Guid? returnTraceId,
            CancellationToken ct) =>
        {
            var denied = ManagementAuth.Require(ctx, authz, "agents.read");
            if (denied is not null) return denied;
            // Only this PoP path read goes through the metrics wrapper. The inner catch still
            // turns InvalidOperationException into 422, while any other exception escapes to the
            // wrapper and becomes a logged 503.
            return await AtlasEndpointSupport.RunAtlasMetricsQueryAsync(loggerFactory, async () =>
            {
                try
                {
                    var resp = await paths.GetPathBetweenPopsAsync(
                        fromPopId, toPopId,
                        maxAgeHours is null ? null : TimeSpan.FromHours(maxAgeHours.Value),
                        outboundTraceId, returnTraceId,
                        ct).ConfigureAwait(false);
                    return Results.Ok(resp);
                }
                catch (InvalidOperationException ex)
                {
                    return Results.UnprocessableEntity(new { message = ex.Message });
                }
            }).ConfigureAwait(false);
        });

        api.MapPost("/path-between-pop/trace", async (
            HttpContext ctx,
            [FromServices] IManagementAuthorizer authz,
            [FromServices] IAtlasPathVisualizationService paths,
            Guid fromPopId,
            Guid toPopId,
            CancellationToken ct) =>
        {
            var denied = ManagementAuth.Require(ctx, authz, "agents.write");
            if (denied is not null) return denied;
            try
            {
                await paths.SchedulePopTraceAsync(fromPopId, toPopId, ct).ConfigureAwait(false);
                // Same response shape as the agent-pair trace: a freshly generated id in a 202.
                return Results.Accepted(value: new AtlasPathTraceRequestResponse { TraceRequestId = Guid.NewGuid() });
            }
            catch (InvalidOperationException ex)
            {
                return Results.BadRequest(new { message = ex.Message });
            }
        });

        api.MapPost("/path-between-pop/reset-hop-geo", async (
            HttpContext ctx,
            [FromServices] IManagementAuthorizer authz,
            [FromServices] IAtlasPopPairHopGeoResetService hopGeoReset,
            Guid fromPopId,
            Guid toPopId,
            int? maxAgeHours,
            int? limit,
            CancellationToken ct) =>
        {
            var denied = ManagementAuth.Require(ctx, authz, "agents.write");
            if (denied is not null) return denied;
            try
            {
                // The cast to TimeSpan? gives both branches of the conditional one type.
                var maxAge = maxAgeHours is null ? (TimeSpan?)null : TimeSpan.FromHours(maxAgeHours.Value);
                // Returns the id of the queued task; the caller identity from
                // ManagementAuth.ResolveRequestedBy is passed along with the pair and filters.
                var taskId = await hopGeoReset.EnqueueResetHopGeoForPopPairAsync(
                    fromPopId,
                    toPopId,
                    maxAge,
                    limit,
                    ManagementAuth.ResolveRequestedBy(ctx, authz),
                    ct).ConfigureAwait(false);
                // The Location header points at the management task route for the returned id,
                // formatted with D (hyphenated, no braces), so the client can look up that task.
                return Results.Accepted(
                    AlreLioApiRoutes.Route($"/management/task/{taskId:D}"),
                    new AtlasPopPairHopGeoResetAcceptedResponse { TaskId = taskId });
            }
            catch (ArgumentException ex)
            {
                // Argument errors are translated by ManagementApiErrors.MapArgument before being
                // sent as the 422 message.
                return Results.UnprocessableEntity(new { message = ManagementApiErrors.MapArgument(ex.Message) });
            }
        });

        return api;
    }
}
