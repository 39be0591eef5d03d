/*
 * Exercises the agent-facing Atlas routes using clients built by AtlasHostFactory: the measurement
 * plan and its ETag, network inventory and POP classification, validation failures, and probe
 * result batches. Tests seed landmark rows and mesh profiles directly into the database, post
 * through the agent API, then read results back from the database and from the management views.
 * The last test runs one cycle of the path trace task service by hand, so its tasks can be checked
 * without background work.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using AlreLio.Atlas.Services;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Tests.Atlas;

/// <summary>The agent side of Atlas: measurement plan, network inventory and probe results.</summary>
[Collection(AtlasCollection.Name)]
public sealed class AtlasAgentTests(AtlasHostFactory factory)
{
    /// <summary>
    /// Agent routes sit under the "me" segment. The calling agent is identified by the certificate
    /// header that AgentAsync sets.
    /// </summary>
    private const string Agent = "/v1/api/clients/me/atlas";

    /// <summary>
    /// Builds a valid inventory in which only the public egress address varies. The interface and
    /// gateway addresses are fixed.
    /// </summary>
    internal static AtlasNetworkInventoryRequest Inventory(string publicIpv4) =>
        new() { CollectedAtUtc = DateTime.UtcNow, PublicEgressIpv4 = publicIpv4, PrimaryInterfaceIpv4 = "10.1.2.3", GatewayIpv4 = "10.1.2.1" };

    /// <summary>
    /// The defaults describe one successful IPv4 probe with 12.5 ms RTT and no loss. A TraceId is
    /// created only when hops are given, and that id is what the path views later return.
    /// </summary>
    private static AtlasProbeResultItem Result(
        string testKey, AtlasProtocolKind protocol, double? rtt = 12.5, Guid? targetAgentId = null,
        IReadOnlyList<AtlasTracerouteHopItem>? hops = null, AtlasPathDirectionKind? direction = null) => new()
    {
        TimestampUtc = DateTime.UtcNow,
        TestKey = testKey,
        ProtocolKind = protocol,
        IpVersionKind = AtlasIpVersionKind.Ipv4,
        StatusKind = AtlasProbeStatusKind.Success,
        RttMs = rtt,
        LossPercent = 0,
        TargetAgentId = targetAgentId,
        TraceId = hops is null ? null : Guid.NewGuid(),
        PathDirectionKind = direction,
        Hops = hops,
    };

    [Fact]
    public async Task The_measurement_plan_has_an_ETag_and_an_unchanged_plan_answers_304()
    {
        // The peer reports its inventory first, so its public address exists as a target when the
        // second agent's plan is built.
        var (_, peer) = await factory.AgentAsync("plan-peer");
        Assert.Equal(HttpStatusCode.NoContent, (await peer.PutAsJsonAsync($"{Agent}/network-inventory", Inventory("203.0.113.20"))).StatusCode);
        var (_, agent) = await factory.AgentAsync("plan");

        var first = await agent.GetAsync($"{Agent}/measurement-plan");
        Assert.Equal(HttpStatusCode.OK, first.StatusCode);
        var plan = await first.Content.ReadFromJsonAsync<AtlasMeasurementPlanResponse>();
        // The ETag is the plan hash in double quotes, the quoted form HTTP entity tags use.
        Assert.Equal($"\"{plan!.PlanHash}\"", first.Headers.ETag?.Tag);
        Assert.Contains(plan.Entries, e => e.TargetHost == "203.0.113.20");

        using var again = new HttpRequestMessage(HttpMethod.Get, $"{Agent}/measurement-plan");
        // Sending the same tag back as If-None-Match gets 304 while the plan is unchanged.
        again.Headers.IfNoneMatch.Add(first.Headers.ETag!);
        Assert.Equal(HttpStatusCode.NotModified, (await agent.SendAsync(again)).StatusCode);
    }

    [Fact]
    public async Task Network_inventory_is_stored_with_its_ASN_and_the_agent_is_classified_into_a_POP()
    {
        await using (var db = factory.Db())
        {
            // The landmark carries ASN 64501, and an inventory reporting the same public address
            // is expected to be stored with that ASN.
            db.AtlasGeoReferenceTargets.Add(new AtlasGeoReferenceTargetEntity
            {
                Id = Guid.NewGuid(), Name = "asn landmark", Hostname = "asn.lab.example", Ipv4 = "203.0.113.30", Asn = 64501,
                SourceKind = AtlasGeoReferenceSourceKind.OperatorCustom, IsActive = true, CreatedAtUtc = DateTime.UtcNow
            });
            await db.SaveChangesAsync();
        }

        var (id, agent) = await factory.AgentAsync("inventory");
        var response = await agent.PutAsJsonAsync($"{Agent}/network-inventory", Inventory("203.0.113.30"));

        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        await using var check = factory.Db();
        var inventory = await check.AtlasAgentNetworkInventories.SingleAsync(x => x.IdAgent == id);
        Assert.Equal(64501, inventory.PrimaryAsn);
        Assert.Equal("10.1.2.1", inventory.GatewayIpv4);
        var profile = await check.AtlasAgentMeshProfiles.SingleAsync(x => x.IdAgent == id);
        var pop = await check.AtlasPops.SingleAsync(x => x.Id == profile.IdAtlasPop);
        // The agent has no profile beforehand, so it ends up in an automatically created POP named
        // after its public address.
        Assert.Equal("Auto POP (203.0.113.30)", pop.Name);
    }

    [Theory]
    [InlineData("network-inventory")]
    [InlineData("probe-results")]
    public async Task An_invalid_report_is_refused_with_422(string route)
    {
        var (_, agent) = await factory.AgentAsync("invalid");

        // Each route gets one invalid field: an IPv4 octet of 300 for the inventory, or a negative
        // RTT for the probe batch. Either one is refused with 422.
        var response = route == "network-inventory"
            ? await agent.PutAsJsonAsync($"{Agent}/{route}", Inventory("300.1.2.3"))
            : await agent.PostAsJsonAsync($"{Agent}/{route}", new AtlasProbeResultBatchRequest { Results = [Result("mesh:x", AtlasProtocolKind.Icmp, rtt: -1)] });

        Assert.Equal(HttpStatusCode.UnprocessableEntity, response.StatusCode);
    }

    [Fact]
    public async Task Probe_results_with_traceroutes_are_stored_and_their_public_hops_located()
    {
        const string landmarkIp = "198.51.100.40", unknownIp = "198.51.100.41";
        await using (var db = factory.Db())
        {
            db.AtlasGeoReferenceTargets.Add(new AtlasGeoReferenceTargetEntity
            {
                Id = Guid.NewGuid(), Name = "hop landmark", Hostname = "hop.lab.example", Ipv4 = landmarkIp, City = "Lyon", CountryCode = "FR",
                Latitude = 45.76, Longitude = 4.84, SourceKind = AtlasGeoReferenceSourceKind.OperatorCustom, IsActive = true, CreatedAtUtc = DateTime.UtcNow
            });
            await db.SaveChangesAsync();
        }

        var (targetId, _) = await factory.AgentAsync("trace-target");
        var (sourceId, agent) = await factory.AgentAsync("trace-source");
        // A POP pair's outbound leg runs from the lower POP id to the higher one.
        var pops = new[] { Guid.NewGuid(), Guid.NewGuid() }.Order().ToArray();
        var (sourcePop, targetPop) = (pops[0], pops[1]);
        await using (var db = factory.Db())
        {
            // Each agent gets its own POP with declared coordinates and an enabled mesh profile.
            foreach (var (pop, agentId, lat) in new[] { (targetPop, targetId, 48.85), (sourcePop, sourceId, 52.37) })
            {
                db.AtlasPops.Add(new AtlasPopEntity { Id = pop, Name = $"trace {pop:N}", DeclaredLatitude = lat, DeclaredLongitude = 3, CreatedAtUtc = DateTime.UtcNow });
                db.AtlasAgentMeshProfiles.Add(new AtlasAgentMeshProfileEntity { Id = Guid.NewGuid(), IdAgent = agentId, IdAtlasPop = pop, Enabled = true, CreatedAtUtc = DateTime.UtcNow });
            }

            await db.SaveChangesAsync();
        }

        // Three hops: one private, one at the seeded landmark, and one public with no landmark.
        // Both traceroute results share this list.
        List<AtlasTracerouteHopItem> hops =
        [
            new() { HopIndex = 1, HopIp = "10.0.0.1", RttMs = 0.5 },
            new() { HopIndex = 2, HopIp = landmarkIp, RttMs = 4.2 },
            new() { HopIndex = 3, HopIp = unknownIp, RttMs = 9.1 },
        ];
        // The batch mixes an ICMP mesh probe toward the target, an outbound path trace between the
        // two agents, and a plain traceroute with no target agent.
        var batch = new AtlasProbeResultBatchRequest
        {
            Results =
            [
                Result($"mesh:{targetId:N}", AtlasProtocolKind.Icmp, targetAgentId: targetId),
                Result($"path:{targetId:N}:outbound", AtlasProtocolKind.Traceroute, targetAgentId: targetId, hops: hops, direction: AtlasPathDirectionKind.Outbound),
                Result("traceroute:lab", AtlasProtocolKind.Traceroute, hops: hops),
            ]
        };

        var response = await agent.PostAsJsonAsync($"{Agent}/probe-results", batch);

        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        await using (var db = factory.Db())
        {
            // Only the landmark hop gets a city. The unknown public hop still gets a geo row, and
            // the private hop gets none.
            var located = await db.AtlasTracerouteHopGeos.SingleAsync(x => x.HopIp == landmarkIp);
            Assert.Equal("Lyon", located.City);
            Assert.True(await db.AtlasTracerouteHopGeos.AnyAsync(x => x.HopIp == unknownIp));
            Assert.False(await db.AtlasTracerouteHopGeos.AnyAsync(x => x.HopIp == "10.0.0.1"));
        }

        // What the agent posted comes back through the management views, read from ClickHouse.
        using var management = await factory.ManagementAsync();
        const string Atlas = "/v1/api/management/atlas";
        var listed = await management.GetFromJsonAsync<List<AtlasProbeResultListItemResponse>>($"{Atlas}/probe-results?agentId={sourceId}");
        Assert.Contains(listed!, r => r.TargetAgentId == targetId && r.ProtocolKind == AtlasProtocolKind.Icmp && r.RttMs == 12.5);
        // Results are listed under the agent that sent them, so the target agent's list is empty.
        Assert.Empty((await management.GetFromJsonAsync<List<AtlasProbeResultListItemResponse>>($"{Atlas}/probe-results?agentId={targetId}"))!);

        // This TraceId was created by Result for the outbound path entry, so it identifies the
        // trace the path views should return.
        var traceId = batch.Results[1].TraceId;
        var path = await management.GetFromJsonAsync<AtlasPathBetweenResponse>($"{Atlas}/path-between?fromAgentId={sourceId}&toAgentId={targetId}");
        Assert.Equal(traceId, path!.Outbound.TraceId);
        Assert.Equal([0.5, 4.2, 9.1], path.Outbound.Hops.Select(h => h.RttMs));
        var runs = await management.GetFromJsonAsync<List<AtlasPathBetweenPopsTraceRunListItemResponse>>(
            $"{Atlas}/path-between-pop/traces?fromPopId={sourcePop}&toPopId={targetPop}");
        var run = Assert.Single(runs!);
        // The POP pair trace list shows the same trace, with a hop count of 3 from the three
        // posted hops.
        Assert.Equal((traceId, 3), (run.OutboundTraceId, run.OutboundHopCount));
        var matrix = await management.GetFromJsonAsync<AtlasPopMatrixResponse>($"{Atlas}/pop-matrix");
        Assert.Contains(matrix!.Cells, c => c.SourcePopId == sourcePop && c.TargetPopId == targetPop && c.SampleCount > 0);
    }

    [Fact]
    public async Task An_operator_path_trace_reaches_both_agents_and_its_hops_are_queued_for_correlation()
    {
        var (sourceId, source) = await factory.AgentAsync("op-source");
        var (targetId, target) = await factory.AgentAsync("op-target");
        // Both agents report public addresses, so each can be the other's target host in the path
        // trace plan.
        Assert.Equal(HttpStatusCode.NoContent, (await source.PutAsJsonAsync($"{Agent}/network-inventory", Inventory("203.0.113.51"))).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await target.PutAsJsonAsync($"{Agent}/network-inventory", Inventory("203.0.113.52"))).StatusCode);
        using var management = await factory.ManagementAsync();

        // Starting a trace is answered with 202. It puts an outbound entry in the source's plan
        // and a return entry in the target's plan, each aimed at the other agent's public address.
        var started = await management.PostAsync($"/v1/api/management/atlas/path-between/trace?fromAgentId={sourceId}&toAgentId={targetId}", null);

        Assert.Equal(HttpStatusCode.Accepted, started.StatusCode);
        var sourcePlan = await source.GetFromJsonAsync<AtlasMeasurementPlanResponse>($"{Agent}/measurement-plan");
        Assert.Contains(sourcePlan!.Entries, e => e.TestKey == $"path:{targetId:N}:outbound" && e.TargetHost == "203.0.113.52");
        var targetPlan = await target.GetFromJsonAsync<AtlasMeasurementPlanResponse>($"{Agent}/measurement-plan");
        Assert.Contains(targetPlan!.Entries, e => e.TestKey == $"path:{sourceId:N}:return" && e.TargetHost == "203.0.113.51");

        List<AtlasTracerouteHopItem> hops = [new() { HopIndex = 1, HopIp = "62.115.44.20", RttMs = 3.1 }];
        var outbound = Result($"path:{targetId:N}:outbound", AtlasProtocolKind.Traceroute, targetAgentId: targetId, hops: hops, direction: AtlasPathDirectionKind.Outbound);
        // Both legs reuse the same single-hop list, and each is posted by the agent that would
        // have run it.
        var back = Result($"path:{sourceId:N}:return", AtlasProtocolKind.Traceroute, targetAgentId: sourceId, hops: hops, direction: AtlasPathDirectionKind.Return);
        Assert.Equal(HttpStatusCode.NoContent, (await source.PostAsJsonAsync($"{Agent}/probe-results", new AtlasProbeResultBatchRequest { Results = [outbound] })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await target.PostAsJsonAsync($"{Agent}/probe-results", new AtlasProbeResultBatchRequest { Results = [back] })).StatusCode);

        // Opens a new context for each check. When completed is set, the matching task must also
        // have Completed status.
        bool Has(string taskType, string payloadPart, bool completed = false)
        {
            using var db = factory.Db();
            return db.Tasks.Any(t => t.TaskType == taskType && t.PayloadJson.Contains(payloadPart) && (!completed || t.Status == AlreLioTaskStatus.Completed));
        }

        // The test host runs no Atlas workers: one cycle of the path trace task worker.
        await factory.Get<IAtlasMeshPathTraceTaskService>().TryAdvanceRunningPathTraceTaskAsync();

        // After one cycle, the path trace task naming the source is completed and a hop
        // correlation task naming the outbound trace id has been queued.
        Assert.True(Has("atlas.mesh.path_trace", sourceId.ToString(), completed: true));
        Assert.True(Has("atlas.pop_pair.hop_ripe_correlation", outbound.TraceId!.Value.ToString()));
    }
}
