/*
 * Declares the hop refinement planner contract: a periodic assignment refresh that returns a
 * string, registration of hop IPs for refinement, and listing of plan entries for one agent. A
 * default synchronous RefreshAssignments is included for callers that cannot await.
 */
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Persistence;

namespace AlreLio.Atlas.Services;

public interface IAtlasHopRefinementPlanner
{
    /// <summary>Periodic hop-geo maintenance (for example retriangulation). Completes quickly; does not wait for agent samples.</summary>
    Task<string> RefreshAssignmentsAsync(
        ITaskCycleProgress? progress = null,
        CancellationToken cancellationToken = default);

    Task RegisterHopsForRefinementAsync(
        IReadOnlyList<string> hopIps,
        bool assignAllMeshPops = false,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<AtlasMeasurementPlanEntry>> ListEntriesForAgentAsync(
        Guid agentId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Blocks on RefreshAssignmentsAsync through SyncOverAsync, passing only the cancellation token
    /// and no progress reporter.
    /// </summary>
    void RefreshAssignments(CancellationToken cancellationToken = default) =>
        Shared.Hosting.SyncOverAsync.Run(() => RefreshAssignmentsAsync(cancellationToken: cancellationToken));
}
