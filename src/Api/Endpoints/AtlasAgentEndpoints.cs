/*
 * Registers three routes on the given group for reading an agent's measurement plan, submitting
 * probe results and replacing its network inventory. Each handler reads the agent identity from
 * the request and answers 401 when there is none, then calls GetOrCreateProfileAsync with the
 * agent's client id before its main work. The plan route chooses one of four ways to get a plan,
 * saves it when it changed, and uses its hash as an ETag so a client holding the same hash gets
 * 304. Probe batches are validated and handed to a buffer, while inventory is validated, enriched
 * and followed by classification of pending agents.
 */
using AlreLio.Api.Auth;
using AlreLio.Atlas.Ingestion;
using AlreLio.Atlas.Services;
using AlreLio.Shared.Api.Atlas;
using Microsoft.AspNetCore.Mvc;

namespace AlreLio.Api.Endpoints;

/// <summary>
/// Atlas agent telemetry endpoints. All routes require an authenticated agent identity.
/// </summary>
internal static class AtlasAgentEndpoints
{
    /// <summary>
    /// Route paths are relative to the group passed in, and the same group is returned so further
    /// mappings can be chained.
    /// </summary>
    internal static RouteGroupBuilder MapAtlasAgentRoutes(this RouteGroupBuilder api)
    {
        api.MapGet("/measurement-plan", async (
            HttpContext ctx,
            [FromServices] IAtlasAgentMeshProfileService meshProfiles,
            [FromServices] IAtlasMeasurementPlanner planner,
            [FromServices] IAtlasGeoTriangulationTaskService triangulationTasks,
            [FromServices] IAtlasHopRefinementPlanner hopRefinementPlanner,
            [FromServices] ILoggerFactory loggerFactory,
            CancellationToken ct) =>
        {
            var identity = AgentAuthorization.GetIdentity(ctx);
            if (identity is null)
                return Results.Unauthorized();

            var logger = loggerFactory.CreateLogger("Atlas.MeasurementPlan");
            try
            {
                // The returned profile is not used; the call only makes sure a profile exists
                // before any planning runs.
                await meshProfiles.GetOrCreateProfileAsync(identity.ClientId, ct).ConfigureAwait(false);

                var hasOpenTriangulationTask =
                    await triangulationTasks.HasOpenTriangulationTaskForAgentAsync(identity.ClientId, ct).ConfigureAwait(false);

                var hopRefinementEntries =
                    await hopRefinementPlanner.ListEntriesForAgentAsync(identity.ClientId, ct).ConfigureAwait(false);

                // A rebuild is forced by either an open triangulation task or any hop refinement
                // entry; for example, no open task but two refinement entries gives a rebuild
                // labelled "rebuilt_hop_refinement".
                var shouldRebuild = hasOpenTriangulationTask || hopRefinementEntries.Count > 0;

                AtlasMeasurementPlanResponse plan;
                string planSource;
                if (shouldRebuild)
                {
                    planSource = hasOpenTriangulationTask
                        ? "rebuilt_pop_task"
                        : "rebuilt_hop_refinement";

                    // The open-task flag is passed on to the planner, and a rebuilt plan is
                    // persisted every time, even if it matches the stored one.
                    plan = await planner
                        .BuildPlanForAgentPreservingPathTracesAsync(
                            identity.ClientId,
                            hasOpenTriangulationTask,
                            ct)
                        .ConfigureAwait(false);
                    await planner.PersistPlanAsync(identity.ClientId, plan, ct).ConfigureAwait(false);
                }
                else
                {
                    var persisted = await planner.GetPersistedPlanAsync(identity.ClientId, ct).ConfigureAwait(false);
                    if (persisted is null)
                    {
                        planSource = "built_no_persisted";
                        // With nothing stored for this agent, a fresh plan is built without the
                        // triangulation bootstrap.
                        plan = await planner
                            .BuildPlanForAgentAsync(identity.ClientId, includeTriangulationBootstrap: false, ct)
                            .ConfigureAwait(false);
                    }
                    else if (persisted.Entries.Any(AtlasMeasurementPlanner.IsTriangulationEntry))
                    {
                        // Without an open task, stored triangulation entries are dropped and the
                        // hash is recomputed over the rest, so the ETag changes and clients fetch
                        // the reduced plan.
                        planSource = "stripped_pop_triangulation";
                        plan = AtlasMeasurementPlanner.RecomputeHash(
                            persisted.Entries
                                .Where(entry => !AtlasMeasurementPlanner.IsTriangulationEntry(entry))
                                .ToList());
                    }
                    else
                    {
                        planSource = "persisted_unchanged";
                        plan = persisted;
                    }

                    // The reference is different only when the plan was freshly built or stripped,
                    // so an unchanged stored plan is not written again.
                    if (!ReferenceEquals(persisted, plan))
                    {
                        await planner.PersistPlanAsync(identity.ClientId, plan, ct).ConfigureAwait(false);
                    }
                }

                var ifNoneMatch = ctx.Request.Headers.IfNoneMatch.FirstOrDefault();
                // Only the first If-None-Match value is used, with surrounding double quotes
                // removed to match the quoted ETag written below.
                var clientHash = string.IsNullOrEmpty(ifNoneMatch) ? null : ifNoneMatch.Trim('"');

                // An empty or missing client hash never matches, so such requests always get the
                // full plan.
                if (!string.IsNullOrEmpty(clientHash) && string.Equals(clientHash, plan.PlanHash, StringComparison.Ordinal))
                {
                    // On this path the ETag header is not set and no body is sent.
                    return Results.StatusCode(StatusCodes.Status304NotModified);
                }

                ctx.Response.Headers.ETag = $"\"{plan.PlanHash}\"";
                return Results.Ok(plan);
            }
            catch (Exception ex)
            {
                // Every exception, cancellation included, ends here; details go only to the log
                // and the client gets a generic 500 message.
                logger.LogError(ex,
                    "Atlas measurement plan could not be built (agentId={AgentId}).",
                    identity.ClientId);
                return Results.Json(
                    new { error = "The operation could not be completed. Try again or contact support." },
                    statusCode: StatusCodes.Status500InternalServerError);
            }
        });

        api.MapPost("/probe-results", async (
            HttpContext ctx,
            [FromBody] AtlasProbeResultBatchRequest body,
            [FromServices] IAtlasAgentMeshProfileService meshProfiles,
            [FromServices] IAtlasProbeIngestionBuffer buffer,
            CancellationToken ct) =>
        {
            var identity = AgentAuthorization.GetIdentity(ctx);
            if (identity is null)
                return Results.Unauthorized();

            // Validation runs before the profile call, so a rejected batch returns 422 without
            // touching the profile service.
            var validationError = AtlasProbeResultValidation.Validate(body);
            if (validationError is not null)
                return Results.UnprocessableEntity(new { error = validationError });

            await meshProfiles.GetOrCreateProfileAsync(identity.ClientId, ct).ConfigureAwait(false);
            // This handler has no catch block, so failures from the profile call or the buffer
            // propagate out of the handler; 204 follows once the batch is enqueued.
            await buffer.EnqueueAsync(identity.ClientId, body, ct).ConfigureAwait(false);
            return Results.NoContent();
        });

        api.MapPut("/network-inventory", async (
            HttpContext ctx,
            [FromBody] AtlasNetworkInventoryRequest body,
            [FromServices] IAtlasAgentMeshProfileService meshProfiles,
            [FromServices] IAtlasAsnEnrichmentService asn,
            [FromServices] IAtlasPopClassificationService classification,
            [FromServices] ILoggerFactory loggerFactory,
            CancellationToken ct) =>
        {
            var identity = AgentAuthorization.GetIdentity(ctx);
            if (identity is null)
                return Results.Unauthorized();

            var validationError = AtlasNetworkInventoryValidation.Validate(body);
            if (validationError is not null)
                return Results.UnprocessableEntity(new { error = validationError });

            var logger = loggerFactory.CreateLogger("Atlas.NetworkInventory");
            try
            {
                await meshProfiles.GetOrCreateProfileAsync(identity.ClientId, ct).ConfigureAwait(false);
                // Enrichment for this agent must finish before classification, which takes no
                // agent id and covers whichever agents are pending.
                await asn.EnrichInventoryAsync(identity.ClientId, body, ct).ConfigureAwait(false);
                await classification.ClassifyPendingAgentsAsync(ct).ConfigureAwait(false);
                logger.LogInformation(
                    "Atlas network inventory stored (agentId={AgentId}).",
                    identity.ClientId);
                return Results.NoContent();
            }
            catch (Exception ex)
            {
                logger.LogError(ex,
                    "Atlas network inventory could not be stored (agentId={AgentId}).",
                    identity.ClientId);
                // Mirrors the plan route: the error is logged with the agent id and the caller
                // sees only a generic 500 message.
                return Results.Json(
                    new { error = "The operation could not be completed. Try again or contact support." },
                    statusCode: StatusCodes.Status500InternalServerError);
            }
        });

        return api;
    }
}
