using System.Net;
using System.Net.Http.Json;
using AlreLio.Data;
using AlreLio.Data.Persistence.Dns;
using AlreLio.Persistence;
using AlreLio.Shared.Configuration;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using static AlreLio.Tests.Dns.LicensedDnsHost;

namespace AlreLio.Tests.Dns;

public sealed class DnsRecordChangeSetTests(LicensedDnsHost host) : IClassFixture<LicensedDnsHost>
{
    [Fact]
    public async Task Staged_record_changes_are_launched_pushed_by_nsupdate_and_served_by_bind()
    {
        using var api = host.Client();
        var (zone, _) = await host.ZoneWithProviderAsync(api);

        var created = await api.PostAsJsonAsync($"{Mgmt}/domain/{zone}/records",
            new { name = "app", recordType = "A", content = "192.0.2.41", ttlSeconds = 300 });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var recordId = (await ReadAsync(created))["id"]!.GetValue<Guid>();
        // Changes are only staged until a launch, so bind9 serves the new value only after both
        // workers have run.
        await LaunchAndRunAsync(api, zone);
        Assert.Equal(["192.0.2.41"], await Bind9Peer.LookupAAsync($"app.{zone}"));

        var updated = await api.PutAsJsonAsync($"{Mgmt}/domain/{zone}/records/{recordId}",
            new { name = "app", recordType = "A", content = "192.0.2.42", ttlSeconds = 300 });
        Assert.Equal(HttpStatusCode.OK, updated.StatusCode);
        await LaunchAndRunAsync(api, zone);
        Assert.Equal(["192.0.2.42"], await Bind9Peer.LookupAAsync($"app.{zone}"));

        Assert.Equal(HttpStatusCode.NoContent, (await api.DeleteAsync($"{Mgmt}/domain/{zone}/records/{recordId}")).StatusCode);
        await LaunchAndRunAsync(api, zone);
        Assert.Empty(await Bind9Peer.LookupAAsync($"app.{zone}"));
    }

    [Fact]
    public async Task A_push_bind_refuses_is_retried_until_the_fifth_attempt_fails_the_op_and_the_rollout()
    {
        using var api = host.Client();
        var (zone, providerId) = await host.ZoneWithProviderAsync(api);
        // With WrongSecret stored, bind9 refuses every nsupdate push for this provider.
        var rekeyed = await api.PutAsJsonAsync($"{Mgmt}/dns-provider/{providerId}", new
        {
            serverAddress = Bind9Peer.Server,
            credential = Bind9Peer.WrongSecret,
            updateCredential = true,
            tsigAlgorithm = Bind9Peer.Algorithm,
        });
        Assert.Equal(HttpStatusCode.OK, rekeyed.StatusCode);
        await api.PostAsJsonAsync($"{Mgmt}/domain/{zone}/records", new { name = "lost", recordType = "A", content = "192.0.2.50", ttlSeconds = 300 });
        await api.PostAsync($"{Mgmt}/domain/{zone}/records/launch", null);
        // The change-set task has to run for the zone-apply op to exist.
        Assert.True(await host.Services.GetRequiredService<IDNSRecordChangeSetService>().TryExecuteNextPendingTaskAsync());

        var batch = host.Services.GetRequiredService<IDNSZoneApplyBatchService>();
        var dbFactory = host.Services.GetRequiredService<IDbContextFactory<AlreLioDbContext>>();
        // Each batch pass makes one attempt. Attempts 1 to 4 leave the op Pending, and the fifth
        // fails it, sets CompletedAt and marks the rollout CommittedRolloutFailed.
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            await batch.ProcessPendingBatchAsync();
            await using var db = await dbFactory.CreateDbContextAsync();
            var op = await db.DNSZoneApplyOps.SingleAsync(o => o.IdDNSProvider == providerId);
            Assert.Equal(attempt, op.AttemptCount);
            Assert.Equal(attempt < 5 ? DNSZoneApplyOpState.Pending : DNSZoneApplyOpState.Failed, op.State);
            Assert.Equal(attempt == 5, op.CompletedAt.HasValue);
            Assert.StartsWith("nsupdate failed", op.LastError);
            if (attempt == 5)
            {
                var rollout = await db.DNSSyncApplies.SingleAsync(a => a.Id == op.IdDNSSyncApply);
                Assert.Equal(SyncApplyState.CommittedRolloutFailed, rollout.State);
            }
        }

        // Nothing from the failed push reached bind9.
        Assert.Empty(await Bind9Peer.LookupAAsync($"lost.{zone}"));
    }

    [Fact]
    public async Task An_imported_soa_is_edited_and_launched()
    {
        using var api = host.Client();
        var (zone, _) = await host.ZoneWithProviderAsync(api);
        var records = (await ReadAsync(await api.GetAsync($"{Mgmt}/domain/{zone}/records"))).AsArray();
        var soa = records.Single(r => r!["recordType"]!.GetValue<string>() == "SOA")!;
        var recordId = soa["id"]!.GetValue<Guid>();
        // Records read from the provider must be imported before they can be edited.
        Assert.Equal(HttpStatusCode.OK, (await api.PostAsync($"{Mgmt}/domain/{zone}/records/{recordId}/import", null)).StatusCode);

        var tokens = soa["content"]!.GetValue<string>().Split(' ');
        // The last SOA field is toggled between 600 and 900, so the edit always changes it
        // whatever the imported value was.
        tokens[^1] = tokens[^1] == "600" ? "900" : "600";
        var content = string.Join(' ', tokens);
        var updated = await api.PutAsJsonAsync($"{Mgmt}/domain/{zone}/records/{recordId}",
            new { name = soa["name"]!.GetValue<string>(), recordType = "SOA", content, ttlSeconds = soa["ttlSeconds"]!.GetValue<int>() });
        Assert.Equal(HttpStatusCode.OK, updated.StatusCode);
        await LaunchAndRunAsync(api, zone);

        var stored = await ReadAsync(await api.GetAsync($"{Mgmt}/domain/{zone}/records/{recordId}"));
        Assert.Equal(tokens[^1], stored["content"]!.GetValue<string>().Split(' ')[^1]);
    }

    [Fact]
    public async Task A_launch_without_staged_changes_is_refused()
    {
        using var api = host.Client();
        var (zone, _) = await host.ZoneWithProviderAsync(api);

        var plan = await ReadAsync(await api.GetAsync($"{Mgmt}/domain/{zone}/records/changes"));
        var launch = await api.PostAsync($"{Mgmt}/domain/{zone}/records/launch", null);

        // A new zone has no staged changes, so the plan shows no draft and the launch gets 400.
        Assert.False(plan["hasDraft"]!.GetValue<bool>());
        Assert.Equal(HttpStatusCode.BadRequest, launch.StatusCode);
    }

    /// <summary>Plan, launch, then the work the change-set and zone-apply workers do.</summary>
    private async Task LaunchAndRunAsync(HttpClient api, string zone)
    {
        var plan = await ReadAsync(await api.GetAsync($"{Mgmt}/domain/{zone}/records/changes"));
        // A launch needs a staged draft, or it is refused.
        Assert.True(plan["hasDraft"]!.GetValue<bool>());
        var launch = await api.PostAsync($"{Mgmt}/domain/{zone}/records/launch", null);
        Assert.Equal(HttpStatusCode.Accepted, launch.StatusCode);
        var taskId = (await ReadAsync(launch))["taskId"]!.GetValue<Guid>();

        // These calls do at once what the change-set and zone-apply workers would do in the
        // background. The task has to be waiting, so the call must return true.
        Assert.True(await host.Services.GetRequiredService<IDNSRecordChangeSetService>().TryExecuteNextPendingTaskAsync());
        await host.Services.GetRequiredService<IDNSZoneApplyBatchService>().ProcessPendingBatchAsync();

        var job = await ReadAsync(await api.GetAsync($"{Mgmt}/domain/{zone}/records/jobs/{taskId}"));
        Assert.Equal("completed", job["status"]!.GetValue<string>());
    }
}
