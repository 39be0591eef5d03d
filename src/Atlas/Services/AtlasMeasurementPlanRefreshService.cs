/*
 * Rebuilds stored Atlas measurement plans per agent, either for every agent with a mesh profile or
 * only for agents whose saved revision the planner flags as unsupported legacy JSON. Both paths
 * first load agent IDs with one no-tracking query. Then, for each agent, they check for an open
 * triangulation task, build a plan that preserves path traces using that flag, and persist it. The
 * public service resolves its dependencies from a new DI scope and passes the full refresh to
 * SyncOverAsync.Run.
 */
using AlreLio.Data;
using AlreLio.Shared.Hosting;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Services
{
    internal static class AtlasMeasurementPlanRefresh
    {
        /// <summary>
        /// Returns how many agents were rebuilt. Agents the planner does not flag are skipped and
        /// not counted, so zero means nothing needed rebuilding.
        /// </summary>
        internal static async Task<int> RebuildUnsupportedLegacyPlansAsync(
            IAtlasMeasurementPlanner planner,
            IAtlasGeoTriangulationTaskService triangulationTasks,
            IDbContextFactory<AlreLioDbContext> dbFactory,
            ILogger logger,
            CancellationToken cancellationToken)
        {
            await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            // IDs come from plan revision rows, so only agents with a stored revision are checked.
            // The whole list is loaded before any planner call.
            var agentIds = await db.AtlasMeasurementPlanRevisions
                .AsNoTracking()
                .Select(x => x.IdAgent)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            var rebuilt = 0;
            foreach (var agentId in agentIds)
            {
                // Cancellation is checked between agents. Plans already persisted stay saved, and
                // the count is lost when the exception propagates.
                cancellationToken.ThrowIfCancellationRequested();
                if (!await planner.HasUnsupportedLegacyPlanRevisionAsync(agentId, cancellationToken).ConfigureAwait(false))
                    continue;

                logger.LogInformation(
                    "Rebuilding Atlas measurement plan for agentId={AgentId} after rejecting unsupported legacy JSON.",
                    agentId);
                // The flag is looked up fresh for each agent and fed into the build, so the
                // persisted plan reflects it.
                var hasOpenTriangulation = await triangulationTasks
                    .HasOpenTriangulationTaskForAgentAsync(agentId, cancellationToken)
                    .ConfigureAwait(false);
                var plan = await planner
                    .BuildPlanForAgentPreservingPathTracesAsync(agentId, hasOpenTriangulation, cancellationToken)
                    .ConfigureAwait(false);
                await planner.PersistPlanAsync(agentId, plan, cancellationToken).ConfigureAwait(false);
                rebuilt++;
            }

            return rebuilt;
        }

        internal static async Task RefreshAllAgentPlansAsync(
            IAtlasMeasurementPlanner planner,
            IAtlasGeoTriangulationTaskService triangulationTasks,
            IDbContextFactory<AlreLioDbContext> dbFactory,
            CancellationToken cancellationToken)
        {
            await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            // IDs come from mesh profiles here, and every agent is rebuilt with no legacy check.
            var agentIds = await db.AtlasAgentMeshProfiles
                .AsNoTracking()
                .Select(x => x.IdAgent)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            foreach (var agentId in agentIds)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var hasOpenTriangulation = await triangulationTasks
                    .HasOpenTriangulationTaskForAgentAsync(agentId, cancellationToken)
                    .ConfigureAwait(false);
                var plan = await planner
                    .BuildPlanForAgentPreservingPathTracesAsync(agentId, hasOpenTriangulation, cancellationToken)
                    .ConfigureAwait(false);
                await planner.PersistPlanAsync(agentId, plan, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    public sealed class AtlasMeasurementPlanRefreshService : IAtlasMeasurementPlanRefreshService
    {
        public AtlasMeasurementPlanRefreshService(IServiceScopeFactory scopeFactory)
        {
            _scopeFactory = scopeFactory;
        }

        private readonly IServiceScopeFactory _scopeFactory;

        public void RefreshAllAgentPlans(CancellationToken cancellationToken = default)
        {
            // The scope and its services are disposed when this method returns, so they are used
            // only inside the SyncOverAsync.Run call.
            using var scope = _scopeFactory.CreateScope();
            var planner = scope.ServiceProvider.GetRequiredService<IAtlasMeasurementPlanner>();
            var triangulationTasks = scope.ServiceProvider.GetRequiredService<IAtlasGeoTriangulationTaskService>();
            var dbFactory = scope.ServiceProvider.GetRequiredService<IDbContextFactory<AlreLioDbContext>>();

            SyncOverAsync.Run(() => AtlasMeasurementPlanRefresh.RefreshAllAgentPlansAsync(
                planner,
                triangulationTasks,
                dbFactory,
                cancellationToken));
        }
    }
}
