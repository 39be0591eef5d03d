/*
 * Each test runs one triangulation task from queue to finish. PopWithAgentAsync seeds a POP, an
 * enabled mesh profile linking a new agent to that POP, and a network inventory row with the
 * agent's public IPv4. The task service enqueues a task, and the orchestrator's ExecuteAsync is
 * called directly with the returned id. A fresh context then reads back the task, its deserialized
 * payload and the RIPE measurement row that the payload points to. Each POP test uses its own
 * egress address.
 */
using AlreLio.Atlas.Services;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Tests.Atlas;

/// <summary>
/// Geo triangulation tasks run through AtlasGeoTriangulationOrchestrator.ExecuteAsync, the RIPE
/// Atlas steps against the loopback RIPE stand-in.
/// </summary>
[Collection(AtlasCollection.Name)]
public sealed class AtlasTriangulationTests(AtlasHostFactory factory)
{
    private async Task<(Guid PopId, Guid AgentId)> PopWithAgentAsync(string publicIpv4)
    {
        var (agentId, _) = await factory.AgentAsync("tri");
        var popId = Guid.NewGuid();
        await using var db = factory.Db();
        // The name carries the POP id in "N" form, which is 32 hex digits without hyphens, so POPs
        // created by the tests that share this collection host get distinct names.
        db.AtlasPops.Add(new AtlasPopEntity { Id = popId, Name = $"tri {popId:N}", CreatedAtUtc = DateTime.UtcNow });
        db.AtlasAgentMeshProfiles.Add(new AtlasAgentMeshProfileEntity { Id = Guid.NewGuid(), IdAgent = agentId, IdAtlasPop = popId, Enabled = true, CreatedAtUtc = DateTime.UtcNow });
        db.AtlasAgentNetworkInventories.Add(new AtlasAgentNetworkInventoryEntity
        {
            Id = Guid.NewGuid(), IdAgent = agentId, PublicEgressIpv4 = publicIpv4, CollectedAtUtc = DateTime.UtcNow, CreatedAtUtc = DateTime.UtcNow
        });
        // The one save commits the POP, the profile and the inventory together, before any task is
        // enqueued against the agent id.
        await db.SaveChangesAsync();
        return (popId, agentId);
    }

    [Fact]
    public async Task A_POP_task_runs_its_RIPE_bootstrap_and_then_waits_for_mesh_samples()
    {
        var (popId, agentId) = await PopWithAgentAsync("81.2.69.160");
        // The returned TaskId is run through the orchestrator right away, so the outcome is
        // checked after one ExecuteAsync pass.
        var started = await factory.Get<IAtlasGeoTriangulationTaskService>().EnqueueTriangulationTaskAsync(agentId, "test", "operator", null, default);

        await factory.Get<IAtlasGeoTriangulationOrchestrator>().ExecuteAsync(started.TaskId);

        // A context opened after execution reads the rows as the orchestrator saved them.
        await using var db = factory.Db();
        var task = await db.Tasks.SingleAsync(x => x.Id == started.TaskId);
        // The payload JSON holds the RIPE workflow status and the id of the measurement row, and
        // that id is used in the lookup below.
        var payload = AtlasGeoTriangulateTaskPayload.Deserialize(task.PayloadJson);
        Assert.Equal("complete", payload.RipeWorkflowStatus);
        var measurement = await db.AtlasRipeMeasurements.SingleAsync(x => x.Id == payload.IdAtlasRipeMeasurement);
        Assert.Equal(AtlasRipeMeasurementStatusKind.Completed, measurement.StatusKind);
        Assert.Equal("81.2.69.160", measurement.TargetIpv4);
        // The estimate comes from mesh RTT samples kept in ClickHouse; there are none yet for this
        // POP, so the task stays open for the mesh to add them.
        Assert.Equal(AlreLioTaskStatus.Running, task.Status);
        // The POP has no estimated latitude because no estimate has been computed yet.
        Assert.Null((await db.AtlasPops.SingleAsync(x => x.Id == popId)).EstimatedLatitude);
    }

    [Fact]
    public async Task A_POP_given_coordinates_after_queueing_completes_without_RIPE()
    {
        var (popId, agentId) = await PopWithAgentAsync("81.2.69.161");
        var started = await factory.Get<IAtlasGeoTriangulationTaskService>().EnqueueTriangulationTaskAsync(agentId, "test", "operator", null, default);
        // The scoped block saves the declared coordinates and disposes the context before the
        // orchestrator runs, so the task, queued without coordinates, finds them at execution.
        await using (var db = factory.Db())
        {
            var pop = await db.AtlasPops.SingleAsync(x => x.Id == popId);
            (pop.DeclaredLatitude, pop.DeclaredLongitude) = (51.5, -0.12);
            await db.SaveChangesAsync();
        }

        await factory.Get<IAtlasGeoTriangulationOrchestrator>().ExecuteAsync(started.TaskId);

        await using var check = factory.Db();
        var task = await check.Tasks.SingleAsync(x => x.Id == started.TaskId);
        Assert.Equal(AlreLioTaskStatus.Completed, task.Status);
        // No measurement row exists for the agent, which shows that the RIPE step never ran for
        // this task.
        Assert.False(await check.AtlasRipeMeasurements.AnyAsync(x => x.IdAgent == agentId));
    }

    [Fact]
    public async Task A_hop_task_measures_the_hop_through_RIPE_and_completes()
    {
        const string hopIp = "62.115.44.10";
        // The result is nullable, and the `!.Value` below makes a null id fail the test at that
        // point.
        var taskId = await factory.Get<IAtlasGeoTriangulationTaskService>().EnqueueOperatorMeasurementAsync(hopIp, "test");

        await factory.Get<IAtlasGeoTriangulationOrchestrator>().ExecuteAsync(taskId!.Value);

        await using var db = factory.Db();
        var task = await db.Tasks.SingleAsync(x => x.Id == taskId);
        // The message carries the status and the stored ErrorMessage, so a failing run shows why
        // the task did not complete.
        Assert.True(task.Status == AlreLioTaskStatus.Completed, $"{task.Status}: {task.ErrorMessage}");
        var payload = AtlasGeoTriangulateTaskPayload.Deserialize(task.PayloadJson);
        var measurement = await db.AtlasRipeMeasurements.SingleAsync(x => x.Id == payload.IdAtlasRipeMeasurement);
        Assert.Equal(AtlasRipeMeasurementStatusKind.Completed, measurement.StatusKind);
        // A set MsmId shows that the measurement row got its id from the RIPE side, not just a
        // local record.
        Assert.NotNull(measurement.MsmId);
    }
}
