/*
 * Schedules a two-way trace between agents by queuing it with the mesh path-trace task service. It
 * then asks that service to start a pending task and to advance a running one, so the work can
 * begin right away.
 */
using System.Text.Json;
using AlreLio.Atlas.Ripe;
using AlreLio.Data.Persistence;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

public sealed class AtlasPathTraceScheduler : IAtlasPathTraceScheduler
{
    private readonly IAtlasMeshPathTraceTaskService _pathTraceTasks;

    public AtlasPathTraceScheduler(IAtlasMeshPathTraceTaskService pathTraceTasks) =>
        _pathTraceTasks = pathTraceTasks;

    public async Task ScheduleBidirectionalTraceAsync(
        Guid fromAgentId,
        Guid toAgentId,
        Guid? fromPopId = null,
        Guid? toPopId = null,
        CancellationToken cancellationToken = default)
    {
        await _pathTraceTasks
            .EnqueueBidirectionalTraceAsync(fromAgentId, toAgentId, "system", "operator", fromPopId, toPopId, null, cancellationToken)
            .ConfigureAwait(false);
        // This runs after the enqueue, so the task just queued is among the pending ones that can
        // be started.
        await _pathTraceTasks.TryExecuteNextPendingTaskAsync(cancellationToken).ConfigureAwait(false);
        await _pathTraceTasks.TryAdvanceRunningPathTraceTaskAsync(cancellationToken).ConfigureAwait(false);
    }
}
