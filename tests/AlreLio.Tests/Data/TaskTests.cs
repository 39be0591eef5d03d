using AlreLio.Data;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Tests.Data;

/// <summary>Task rows (alrelio_tasks): tracking, the retention cycle, and the failing of in-flight tasks at start.</summary>
public sealed class TaskTests(AlreLioHostFactory factory) : IClassFixture<AlreLioHostFactory>
{
    /// <summary>
    /// Each call opens a new context that the caller disposes, so nothing tracked while seeding is
    /// seen again while reading.
    /// </summary>
    private Task<AlreLioDbContext> DbAsync() =>
        factory.Services.GetRequiredService<IDbContextFactory<AlreLioDbContext>>().CreateDbContextAsync();

    /// <summary>
    /// CreatedAt is AgeDays in the past, and only Completed and Failed rows get a CompletedAt, at
    /// the same instant. For example, (Completed, 40) puts both timestamps 40 days back, and
    /// (Running, 40) leaves CompletedAt null.
    /// </summary>
    private async Task<AlreLioTaskEntity[]> SeedAsync(params (AlreLioTaskStatus Status, int AgeDays)[] rows)
    {
        var tasks = rows.Select(r => new AlreLioTaskEntity
        {
            Id = Guid.NewGuid(),
            TaskType = "test.seed",
            RequestedBy = "test",
            Status = r.Status,
            CreatedAt = DateTime.UtcNow.AddDays(-r.AgeDays),
            CompletedAt = r.Status is AlreLioTaskStatus.Completed or AlreLioTaskStatus.Failed ? DateTime.UtcNow.AddDays(-r.AgeDays) : null,
            CorrelationId = Guid.NewGuid().ToString("N"),
        }).ToArray();
        await using var db = await DbAsync();
        db.Tasks.AddRange(tasks);
        await db.SaveChangesAsync();
        return tasks;
    }

    /// <summary>
    /// Rows are read without tracking and looked up by id, so a row deleted in between is simply
    /// missing from the dictionary.
    /// </summary>
    private async Task<Dictionary<Guid, AlreLioTaskEntity>> ReadAsync(IEnumerable<AlreLioTaskEntity> tasks)
    {
        var ids = tasks.Select(t => t.Id).ToList();
        await using var db = await DbAsync();
        return await db.Tasks.AsNoTracking().Where(t => ids.Contains(t.Id)).ToDictionaryAsync(t => t.Id);
    }

    [Fact]
    public async Task A_task_is_recorded_runs_and_completes()
    {
        var tracking = factory.Services.GetRequiredService<ITaskTrackingService>();

        var task = await tracking.BeginAsync("test.job", "operator", "{\"step\":0}", "corr-1");
        Assert.True(await tracking.ReportProgressAsync(task.Id, "{\"step\":1}"));
        await tracking.CompleteAsync(task.Id, "{\"done\":true}");
        // Once a task has completed, further progress is refused and the call returns false.
        Assert.False(await tracking.ReportProgressAsync(task.Id, "{\"step\":2}"));

        var stored = await tracking.FindAsync(task.Id);
        Assert.Equal((AlreLioTaskStatus.Completed, "{\"done\":true}", "corr-1"), (stored!.Status, stored.PayloadJson, stored.CorrelationId));
        Assert.NotNull(stored.StartedAt);
        Assert.NotNull(stored.CompletedAt);

        // TrackAsync passes the work's exception on to the caller. The task still has to be listed
        // as Failed with an error message and a completion time.
        await Assert.ThrowsAsync<InvalidOperationException>(() => tracking.TrackAsync(
            "test.job", "operator", "{}", null!, () => throw new InvalidOperationException("zone apply broke")));
        var page = await tracking.ListPageAsync(AlreLioTaskStatus.Failed, "test.job", null, 0, 10);
        Assert.Contains(page.Items, t => t.ErrorMessage is { Length: > 0 } && t.CompletedAt is not null);
    }

    [Fact]
    public async Task The_retention_cycle_removes_expired_finished_tasks_and_their_audit_rows_only()
    {
        // The first two tasks are finished and 40 and 31 days old, and they are expected to be
        // purged. The 29-day task is expected to stay, so the test needs the retention window to
        // lie between 29 and 31 days. The Running and Pending tasks stay whatever their age.
        var seeded = await SeedAsync(
            (AlreLioTaskStatus.Completed, 40),
            (AlreLioTaskStatus.Failed, 31),
            (AlreLioTaskStatus.Completed, 29),
            (AlreLioTaskStatus.Running, 40),
            (AlreLioTaskStatus.Pending, 40));
        await using (var db = await DbAsync())
        {
            // These audit rows share CorrelationId with the first three tasks. Those of the two
            // purged tasks must go, and the 29-day one's must remain.
            db.OperatorAuditLogs.AddRange(seeded.Take(3).Select(t => new OperatorAuditLogEntity
            {
                Id = Guid.NewGuid(),
                RequestedByUserId = "test",
                OperationType = "test",
                TargetResourceType = "task",
                TargetResourceId = t.Id.ToString(),
                Outcome = "success",
                CorrelationId = t.CorrelationId,
                CreatedAt = t.CreatedAt,
                CompletedAt = t.CreatedAt,
            }));
            await db.SaveChangesAsync();
        }

        var cycle = factory.Services.GetRequiredService<ITaskRetentionService>().RunCycle();

        var left = await ReadAsync(seeded);
        Assert.Equal(seeded.Skip(2).Select(t => t.Id).Order(), left.Keys.Order());
        // The class fixture shares one database, so a cycle may purge expired rows left by other
        // tests. That is why the counts are checked only as lower bounds.
        Assert.True(cycle.TasksPurged >= 2 && cycle.OperatorAuditLogsHardDeleted >= 2, cycle.ToString());
        await using var check = await DbAsync();
        var correlations = seeded.Select(t => t.CorrelationId).ToList();
        // Query filters are ignored so that a row hidden by a filter would still count here. Only
        // a hard delete passes this assertion.
        Assert.Equal([seeded[2].CorrelationId],
            await check.OperatorAuditLogs.IgnoreQueryFilters().Where(a => correlations.Contains(a.CorrelationId)).Select(a => a.CorrelationId).ToListAsync());
    }

    [Fact]
    public async Task In_flight_tasks_are_failed_when_the_server_starts()
    {
        // Building the host before seeding lets its own start pass run first, so only the restart
        // below can fail the seeded tasks.
        _ = factory.Services;
        var seeded = await SeedAsync((AlreLioTaskStatus.Running, 0), (AlreLioTaskStatus.Pending, 0), (AlreLioTaskStatus.Completed, 0));
        var conf = Path.Combine(factory.ConfDirectory, "production.conf");
        // The Production host reads this file through AlreLio:ConfigPath. It is the test config
        // with an Atlas section appended.
        File.WriteAllText(conf, File.ReadAllText(Path.Combine(factory.ConfDirectory, "alrelio.conf"))
            + "\n<Atlas>\nClickHouseConnection Host=127.0.0.1;Port=9;Database=atlas;Username=default;Password=\n</Atlas>\n");

        using (var restarted = factory.WithWebHostBuilder(b => b.UseEnvironment("Production").UseSetting("AlreLio:ConfigPath", conf)))
        {
            // Resolving Services starts the restarted host, and that is when in-flight tasks are
            // failed. Disposing it leaves the fixture host as it was.
            _ = restarted.Services;
        }

        var rows = await ReadAsync(seeded);
        Assert.All(seeded.Take(2), t =>
            Assert.Equal((AlreLioTaskStatus.Failed, "The task did not finish before the alrelio restarted."),
                (rows[t.Id].Status, rows[t.Id].ErrorMessage)));
        // A finished task keeps its status across the restart.
        Assert.Equal(AlreLioTaskStatus.Completed, rows[seeded[2].Id].Status);
    }
}
