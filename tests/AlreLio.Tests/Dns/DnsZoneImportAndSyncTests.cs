/*
 * Exercises DNS zone import and drift sync end to end over the management API against the bind9
 * peer. Each test builds its zone through the shared LicensedDnsHost, changes the server with
 * Nsupdate, then calls the background services directly (transfer cycle, apply batch, orphan
 * janitor) instead of waiting for their workers, so every state is checked in a fixed order.
 * StrayDecisionAsync turns the drift report into a snapshot id and a keep_db decision for the
 * stray rrset, and ApplyStateAsync reads one apply ticket's state from the audit endpoint.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlreLio.Background;
using AlreLio.Api.Auth;
using AlreLio.Data.Persistence.Dns;
using AlreLio.DNS.Sync;
using AlreLio.Persistence;
using Microsoft.Extensions.DependencyInjection;
using static AlreLio.Tests.Dns.LicensedDnsHost;

namespace AlreLio.Tests.Dns;

/// <summary>
/// One LicensedDnsHost and its database serve every test here, so most tests make a fresh zone
/// through ZoneWithProviderAsync and their audit lists hold only their own tickets.
/// </summary>
public sealed class DnsZoneImportAndSyncTests(LicensedDnsHost host) : IClassFixture<LicensedDnsHost>
{
    [Fact]
    public async Task Attaching_a_provider_imports_the_zone_by_AXFR_as_external_records()
    {
        using var api = host.Client();
        var providerId = await host.AddProviderAsync(api);
        await AddDomainAsync(api, Bind9Peer.RecordZone);

        // The attach has to return 200 before the records are read, because the records asserted
        // below come from that import.
        Assert.Equal(HttpStatusCode.OK, (await AttachAsync(api, Bind9Peer.RecordZone, providerId)).StatusCode);

        var records = (await ReadAsync(await api.GetAsync($"{Mgmt}/domain/{Bind9Peer.RecordZone}/records"))).AsArray();
        // Single fails the test if the import left no www A record or more than one.
        var www = records.Single(r => r!["recordType"]!.GetValue<string>() == "A" && r["name"]!.GetValue<string>() == "www")!;
        Assert.Equal("192.0.2.10", www["content"]!.GetValue<string>());
        Assert.Equal("external", www["origin"]!.GetValue<string>());
        Assert.Equal(Bind9Peer.Server, www["sourceProviderAddress"]!.GetValue<string>());

        // A record read from the provider is not edited in place; it has to be imported first.
        var edit = await api.PutAsJsonAsync($"{Mgmt}/domain/{Bind9Peer.RecordZone}/records/{www["id"]}",
            new { name = "www", recordType = "A", content = "192.0.2.11", ttlSeconds = 300 });
        // The server answers 400 for an in-place edit of a record whose origin is external.
        Assert.Equal(HttpStatusCode.BadRequest, edit.StatusCode);
    }

    [Fact]
    public async Task Drift_made_at_the_server_is_reported_accepted_committed_and_rolled_out()
    {
        using var api = host.Client();
        var (zone, providerId) = await host.ZoneWithProviderAsync(api);
        // The record is added on the server only, so the server now differs from the database.
        Bind9Peer.Nsupdate(zone, $"add stray.{zone} 300 A 192.0.2.66");
        // One transfer cycle, run now, pulls the server's change in so the drift report below can
        // show the stray record.
        host.Services.GetRequiredService<IDNSZoneTransferCycleService>().RunCycle(0);

        var (snapshotId, decision) = await StrayDecisionAsync(api, zone, providerId);
        var apply = await api.PostAsJsonAsync($"{Mgmt}/domain/{zone}/sync/apply",
            new { snapshotId, decisions = new[] { decision } });
        Assert.Equal(HttpStatusCode.Accepted, apply.StatusCode);
        var applyId = (await ReadAsync(apply))["taskId"]!.GetValue<Guid>();
        // Right after the apply is accepted, the ticket waits in committed_pending_rollout until a
        // batch runs.
        Assert.Equal("committed_pending_rollout", await ApplyStateAsync(api, zone, applyId));

        // Processing the pending batch carries the committed decision out to the server.
        await host.Services.GetRequiredService<IDNSZoneApplyBatchService>().ProcessPendingBatchAsync();

        Assert.Equal("committed_rollout_complete", await ApplyStateAsync(api, zone, applyId));
        // keep_db lets the database win, and the database never held the stray record, so the
        // rollout removes it and the lookup comes back empty.
        Assert.Empty(await Bind9Peer.LookupAAsync($"stray.{zone}"));
    }

    [Fact]
    public async Task An_apply_against_an_old_snapshot_is_refused_and_its_ticket_failed()
    {
        using var api = host.Client();
        var (zone, providerId) = await host.ZoneWithProviderAsync(api);
        Bind9Peer.Nsupdate(zone, $"add stray.{zone} 300 A 192.0.2.67");
        host.Services.GetRequiredService<IDNSZoneTransferCycleService>().RunCycle(0);
        var (_, decision) = await StrayDecisionAsync(api, zone, providerId);

        var apply = await api.PostAsJsonAsync($"{Mgmt}/domain/{zone}/sync/apply",
            new { snapshotId = "stale", decisions = new[] { decision } });

        Assert.Equal(HttpStatusCode.Conflict, apply.StatusCode);
        var tickets = (await ReadAsync(await api.GetAsync($"{Mgmt}/domain/{zone}/sync/audit"))).AsArray();
        Assert.Equal("failed", Assert.Single(tickets)!["state"]!.GetValue<string>());
    }

    [Fact]
    public async Task An_accepted_ticket_left_past_the_threshold_is_marked_orphaned_by_the_janitor()
    {
        using var api = host.Client();
        var (zone, providerId) = await host.ZoneWithProviderAsync(api);
        Bind9Peer.Nsupdate(zone, $"add stray.{zone} 300 A 192.0.2.68");
        host.Services.GetRequiredService<IDNSZoneTransferCycleService>().RunCycle(0);
        var (snapshotId, decision) = await StrayDecisionAsync(api, zone, providerId);
        // The typed request is built from the same JSON decision, deserialized with web defaults
        // so its camelCase names bind.
        var request = new DNSSyncApplyRequest(snapshotId, null, [decision.Deserialize<DNSSyncApplyDecisionRequest>(Json)!]);
        // The request that accepted the ticket stops before its committed phase.
        var ticket = await host.Services.GetRequiredService<IDNSZoneSyncApplyWorkflow>()
            .InsertAcceptedTicketAsync(zone, new ManagementPrincipal("tester", null, true), request, "janitor-test");
        // ActivatorUtilities builds the janitor with its constructor arguments taken from the
        // host's container.
        var janitor = ActivatorUtilities.CreateInstance<DNSSyncApplyOrphanJanitorService>(host.Services);

        // With a one-hour threshold the ticket inserted just now is still too young, so it stays
        // accepted.
        janitor.RunOnce(TimeSpan.FromHours(1));
        Assert.Equal("accepted", await ApplyStateAsync(api, zone, ticket.ApplyId));

        // With a zero threshold any accepted ticket is past it, so the janitor marks this one
        // failed_orphan.
        janitor.RunOnce(TimeSpan.Zero);
        Assert.Equal("failed_orphan", await ApplyStateAsync(api, zone, ticket.ApplyId));
    }

    /// <summary>
    /// Web defaults read and write camelCase names without regard to case, as the API's JSON uses
    /// them.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The drift report's snapshot and a keep-db decision for the stray record bind holds.</summary>
    private static async Task<(string SnapshotId, JsonNode Decision)> StrayDecisionAsync(HttpClient api, string zone, Guid providerId)
    {
        var report = await ReadAsync(await api.GetAsync($"{Mgmt}/domain/{zone}/sync/diff"));
        // Single fails the test unless exactly one provider entry and exactly one stray rrset are
        // in the report.
        var provider = report["providers"]!.AsArray().Single(p => p!["providerId"]!.GetValue<Guid>() == providerId)!;
        var rrset = provider["rrsets"]!.AsArray().Single(r => r!["rrsetName"]!.GetValue<string>().StartsWith("stray"))!;
        // Assert.Single requires exactly one proposed value operation for the stray rrset.
        var op = Assert.Single(rrset["proposedValueOps"]!.AsArray())!;
        // DeepClone is needed because a JsonNode can have only one parent, and op still belongs to
        // the report's array.
        return (report["snapshotId"]!.GetValue<string>(),
            new JsonObject { ["providerId"] = providerId, ["choice"] = "keep_db", ["valueOp"] = op.DeepClone() });
    }

    private static async Task<string> ApplyStateAsync(HttpClient api, string zone, Guid applyId) =>
        (await ReadAsync(await api.GetAsync($"{Mgmt}/domain/{zone}/sync/audit/{applyId}")))["header"]!["state"]!.GetValue<string>();
}
