/*
 * Tests the task API of the management host: listing, cancel, rollback and the server-sent log
 * stream. Tasks are begun and completed directly through ITaskTrackingService, then read and acted
 * on over HTTP. Each test uses its own task type or id, so other tests' tasks do not match. A
 * cancelled task ends as failed and gets an operator log line. Finished or unknown tasks cannot be
 * cancelled, and only task types that have a rollback can be rolled back.
 */
using System.Net;
using System.Net.Http.Json;
using AlreLio.Data;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Tests.Host;

public sealed class TaskTests(AlreLioHostFactory factory) : IClassFixture<AlreLioHostFactory>
{
    private ITaskTrackingService Tasks => factory.Services.GetRequiredService<ITaskTrackingService>();

    [Theory]
    [InlineData("running", HttpStatusCode.OK, 1)]
    [InlineData("Running", HttpStatusCode.OK, 1)]
    [InlineData("completed", HttpStatusCode.OK, 0)]
    [InlineData("stuck", HttpStatusCode.BadRequest, 0)]
    public async Task Tasks_are_listed_by_type_and_status(string status, HttpStatusCode expected, int count)
    {
        using var client = await HostTestSupport.ManagementClientAsync(factory);
        // A fresh type per case means the list can hold only this task. The begun task is running,
        // so "running" and "Running" both match it, "completed" finds none, and "stuck" is refused
        // with 400.
        var taskType = "test.list." + Guid.NewGuid().ToString("N");
        var task = await Tasks.BeginAsync(taskType, "admin");

        var response = await client.GetAsync($"/v1/api/management/task?taskType={taskType}&status={status}");

        Assert.Equal(expected, response.StatusCode);
        if (expected == HttpStatusCode.OK)
        {
            var items = (await response.JsonAsync()).GetProperty("items").EnumerateArray().ToList();
            Assert.Equal(count, items.Count);
            Assert.All(items, i => Assert.Equal(task.Id.ToString(), i.GetProperty("id").GetString()));
        }
    }

    [Fact]
    public async Task Cancel_stops_a_running_task_and_a_repeat_leaves_it_stopped()
    {
        using var client = await HostTestSupport.ManagementClientAsync(factory);
        var task = await Tasks.BeginAsync("test.cancel", "admin");

        // Both cancels succeed and report failed, so cancelling a stopped task again is not an
        // error. The log still holds a single "Stopped by operator." line.
        var first = await (await client.PostAsync($"/v1/api/management/task/{task.Id}/cancel", null)).JsonAsync();
        var repeat = await (await client.PostAsync($"/v1/api/management/task/{task.Id}/cancel", null)).JsonAsync();
        var log = await (await client.GetAsync($"/v1/api/management/task/{task.Id}/log")).JsonAsync();

        Assert.Equal("failed", first.GetProperty("status").GetString());
        Assert.Equal("The task was stopped.", first.GetProperty("errorMessage").GetString());
        Assert.Equal("failed", repeat.GetProperty("status").GetString());
        Assert.Equal("Stopped by operator.", Assert.Single(log.GetProperty("lines").EnumerateArray()).GetProperty("text").GetString());
    }

    [Fact]
    public async Task Cancel_refuses_a_finished_task_and_an_unknown_one()
    {
        using var client = await HostTestSupport.ManagementClientAsync(factory);
        var task = await Tasks.BeginAsync("test.cancel.finished", "admin");
        // Completing the task first means the cancel below hits a finished task and gets 422. A
        // random id gets 404.
        await Tasks.CompleteAsync(task.Id, "{}");

        var finished = await client.PostAsync($"/v1/api/management/task/{task.Id}/cancel", null);
        var unknown = await client.PostAsync($"/v1/api/management/task/{Guid.NewGuid()}/cancel", null);

        Assert.Equal(HttpStatusCode.UnprocessableEntity, finished.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task Rollback_of_a_domain_create_removes_the_domain_and_marks_the_task_rolled_back()
    {
        // Domain routes answer 403 on the unlicensed shared host. This test therefore uses a
        // separate host where LicensedForTest replaces the licence checker.
        using var licensed = factory.WithWebHostBuilder(b => b.ConfigureTestServices(s =>
            s.AddSingleton<AlreLio.Api.Licensing.IAlreLioLicenseChecker, LicensedForTest>()));
        using var client = await HostTestSupport.ManagementClientAsync(licensed);
        var name = $"rollback-{Guid.NewGuid():N}.test";
        (await client.PostAsJsonAsync("/v1/api/management/domain", new { dnsName = name })).EnsureSuccessStatusCode();
        // Searching by the unique name finds the domain.create task, and items[0] supplies its id.
        var created = (await (await client.GetAsync("/v1/api/management/task?taskType=domain.create&search=" + name)).JsonAsync())
            .GetProperty("items")[0].GetProperty("id").GetString();

        var rollback = await (await client.PostAsync($"/v1/api/management/task/{created}/rollback", null)).JsonAsync();
        var original = await (await client.GetAsync($"/v1/api/management/task/{created}")).JsonAsync();
        // The database is read through the licensed host, which is where the domain was created.
        await using var db = await licensed.Services.GetRequiredService<IDbContextFactory<AlreLioDbContext>>().CreateDbContextAsync();

        Assert.Equal("domain.create.rollback", rollback.GetProperty("taskType").GetString());
        Assert.Equal("completed", rollback.GetProperty("status").GetString());
        Assert.Equal("rolled_back", original.GetProperty("status").GetString());
        Assert.False(await db.DNSDomains.AnyAsync(d => d.DNSName == name));
    }

    [Fact]
    public async Task Rollback_is_refused_for_a_task_type_without_one()
    {
        using var client = await HostTestSupport.ManagementClientAsync(factory);
        var task = await Tasks.BeginAsync("test.rollback.none", "admin");
        // Even a completed task of a type without a rollback is refused with 422.
        await Tasks.CompleteAsync(task.Id, "{}");

        var response = await client.PostAsync($"/v1/api/management/task/{task.Id}/rollback", null);

        Assert.Equal(HttpStatusCode.UnprocessableEntity, response.StatusCode);
    }

    [Fact]
    public async Task The_log_stream_sends_stored_lines_then_live_lines_and_the_final_status()
    {
        using var client = await HostTestSupport.ManagementClientAsync(factory);
        var task = await Tasks.BeginAsync("test.stream", "admin");
        await using (var db = await factory.Services.GetRequiredService<IDbContextFactory<AlreLioDbContext>>().CreateDbContextAsync())
        {
            // Storing a line before the stream opens checks that the stream replays stored lines
            // first.
            db.TaskLogEntries.Add(new AlreLioTaskLogEntryEntity
            {
                Id = Guid.NewGuid(), IdAlreLioTask = task.Id, Sequence = 1, Kind = "info", Text = "stored line", CreatedAtUtc = DateTime.UtcNow,
            });
            await db.SaveChangesAsync();
        }

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var request = new HttpRequestMessage(HttpMethod.Get, $"/v1/api/management/task/{task.Id}/log/stream");
        // ResponseHeadersRead returns once the headers arrive, so the open-ended stream can be
        // read while it is still being written.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(timeout.Token));
        // The first event is read before the cancel, so the stored line is seen before any live
        // line. The cancel then produces the live line, a status event with failed, and the end
        // event.
        var events = new List<string> { await ReadEventAsync(reader, timeout.Token) };
        (await client.PostAsync($"/v1/api/management/task/{task.Id}/cancel", null, timeout.Token)).EnsureSuccessStatusCode();
        // The loop reads events until one starts with "event: end". The 30-second timeout stops it
        // if that event never comes.
        while (!events[^1].StartsWith("event: end", StringComparison.Ordinal))
        {
            events.Add(await ReadEventAsync(reader, timeout.Token));
        }

        Assert.Equal("text/event-stream", response.Content.Headers.ContentType?.MediaType);
        Assert.Collection(events,
            e => Assert.Contains("stored line", e),
            e => Assert.Contains("Stopped by operator.", e),
            e => Assert.Contains("\"failed\"", e),
            e => Assert.StartsWith("event: end", e));
    }

    /// <summary>One server-sent event (its lines up to the blank line), keep-alives skipped.</summary>
    private static async Task<string> ReadEventAsync(StreamReader reader, CancellationToken ct)
    {
        var lines = new List<string>();
        while (true)
        {
            // A stream that closes mid-event throws, carrying the lines read so far.
            var line = await reader.ReadLineAsync(ct) ?? throw new EndOfStreamException(string.Join("\n", lines));
            // A blank line ends an event. If the collected lines start with ':', they form a
            // keep-alive comment and are dropped. A blank line with nothing collected is also
            // skipped.
            if (line.Length > 0)
            {
                lines.Add(line);
            }
            else if (lines.Count > 0 && !lines[0].StartsWith(':'))
            {
                return string.Join("\n", lines);
            }
            else
            {
                lines.Clear();
            }
        }
    }
}
