/*
 * Runs one cycle of each PostgreSQL-side Atlas worker by calling, from the licensed Atlas host,
 * the service that worker calls, then checks the rows that cycle left. Each test writes its rows
 * through short-lived DbContexts and reads the results through a fresh one, so the assertions see
 * stored rows rather than entities tracked in memory. MeshAgentAsync and PopAsync build the shared
 * inputs: a mesh agent with a public egress IPv4 and an optional POP, and a POP whose fields a
 * test can set before it is saved. The final theory builds three worker types by reflection around
 * a licence checker that always refuses Atlas and counts its calls.
 */
using AlreLio.Api.Licensing;
using AlreLio.Atlas.Background.Workers;
using AlreLio.Atlas.Services;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Hosting;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlreLio.Tests.Atlas;

/// <summary>One cycle of each PostgreSQL-side Atlas worker, through the service the worker calls.</summary>
[Collection(AtlasCollection.Name)]
public sealed class AtlasWorkerTests(AtlasHostFactory factory)
{
    /// <summary>An agent in the mesh: its mesh profile (in a POP when given) and its inventory.</summary>
    private async Task<Guid> MeshAgentAsync(string publicIpv4, Guid? popId = null)
    {
        // AgentAsync returns a pair, and only the agent id is used here.
        var (id, _) = await factory.AgentAsync("mesh");
        await using var db = factory.Db();
        // The mesh profile is enabled. Its POP stays null unless popId is given, which leaves the
        // agent unassigned for POP classification.
        db.AtlasAgentMeshProfiles.Add(new AtlasAgentMeshProfileEntity { Id = Guid.NewGuid(), IdAgent = id, IdAtlasPop = popId, Enabled = true, CreatedAtUtc = DateTime.UtcNow });
        // The inventory carries the agent's public egress IPv4, which the classification test
        // below gives to two agents.
        db.AtlasAgentNetworkInventories.Add(new AtlasAgentNetworkInventoryEntity
        {
            Id = Guid.NewGuid(), IdAgent = id, PublicEgressIpv4 = publicIpv4, PayloadJson = "{}", CollectedAtUtc = DateTime.UtcNow, CreatedAtUtc = DateTime.UtcNow
        });
        await db.SaveChangesAsync();
        return id;
    }

    private async Task<Guid> PopAsync(Action<AtlasPopEntity>? shape = null)
    {
        // A random eight-character suffix keeps POP names distinct across tests that share the
        // database.
        var pop = new AtlasPopEntity { Id = Guid.NewGuid(), Name = "pop " + Guid.NewGuid().ToString("N")[..8], CreatedAtUtc = DateTime.UtcNow };
        // The optional callback changes the entity before it is saved, so a test can store a POP
        // with a particular triangulation state.
        shape?.Invoke(pop);
        await using var db = factory.Db();
        db.AtlasPops.Add(pop);
        await db.SaveChangesAsync();
        return pop.Id;
    }

    [Fact]
    public async Task POP_classification_puts_agents_sharing_an_egress_into_one_POP_and_queues_its_triangulation()
    {
        var first = await MeshAgentAsync("203.0.113.70");
        var second = await MeshAgentAsync("203.0.113.70");

        await factory.Get<IAtlasPopClassificationService>().ClassifyPendingAgentsAsync();

        await using var db = factory.Db();
        // The query reads both agents' POP ids. A single distinct value that is not null means
        // both agents were put into the same POP.
        var pops = await db.AtlasAgentMeshProfiles.Where(x => x.IdAgent == first || x.IdAgent == second).Select(x => x.IdAtlasPop).ToListAsync();
        var popId = Assert.Single(pops.Distinct());
        Assert.NotNull(popId);
        // Only the first agent is checked for an open triangulation task.
        Assert.True(await factory.Get<IAtlasGeoTriangulationTaskService>().HasOpenTriangulationTaskForAgentAsync(first));
    }

    [Fact]
    public async Task The_triangulation_reconciler_schedules_a_POP_whose_estimate_is_due()
    {
        // The POP is marked complete, with an estimate made 30 days ago. The test expects the
        // reconciler to find it due.
        var popId = await PopAsync(p =>
        {
            p.GeoTriangulationStatusKind = AtlasGeoTriangulationStatusKind.Complete;
            p.EstimatedLatitude = 50;
            p.EstimatedLongitude = 8;
            p.GeoTriangulatedAtUtc = DateTime.UtcNow.AddDays(-30);
        });
        var agent = await MeshAgentAsync("203.0.113.71", popId);
        var tasks = factory.Get<IAtlasGeoTriangulationTaskService>();
        // No task exists before the call, so the open task found afterwards was queued by
        // EnqueueDueScheduledTriangulationTasksAsync.
        Assert.False(await tasks.HasOpenTriangulationTaskForAgentAsync(agent));

        await tasks.EnqueueDueScheduledTriangulationTasksAsync(50);

        Assert.True(await tasks.HasOpenTriangulationTaskForAgentAsync(agent));
        await using var db = factory.Db();
        // The POP's triangulation status goes back to Pending once its task is queued.
        Assert.Equal(AtlasGeoTriangulationStatusKind.Pending, (await db.AtlasPops.SingleAsync(x => x.Id == popId)).GeoTriangulationStatusKind);
    }

    [Fact]
    public async Task The_mesh_path_trace_reconciler_plans_traces_between_POP_representatives()
    {
        // Each POP gets exactly one mesh agent, so each agent is its POP's only possible
        // representative.
        var (popA, popB) = (await PopAsync(), await PopAsync());
        var agentA = await MeshAgentAsync("203.0.113.81", popA);
        var agentB = await MeshAgentAsync("203.0.113.82", popB);

        await factory.Get<IAtlasPopPathTracePlanService>().EnsurePopPairPathTracePlansAsync();

        var planner = factory.Get<IAtlasMeasurementPlanner>();
        var planA = await planner.GetPersistedPlanAsync(agentA);
        var planB = await planner.GetPersistedPlanAsync(agentB);
        // Each agent's stored plan must hold a path trace entry aimed at the other agent's egress
        // IPv4, which means traces were planned in both directions.
        Assert.Contains(planA!.Entries, e => AtlasMeasurementPlanner.IsPathTraceEntry(e) && e.TargetHost == "203.0.113.82");
        Assert.Contains(planB!.Entries, e => AtlasMeasurementPlanner.IsPathTraceEntry(e) && e.TargetHost == "203.0.113.81");
    }

    [Fact]
    public async Task The_geo_reference_health_check_retires_carrier_landmarks_without_an_address()
    {
        // Both landmarks are Lumen carrier targets from the triangulation bootstrap. Only one of
        // them has an IPv4.
        var (bare, addressed) = (Guid.NewGuid(), Guid.NewGuid());
        await using (var db = factory.Db())
        {
            foreach (var (id, ipv4) in new[] { (bare, null), (addressed, "198.51.100.90") })
            {
                db.AtlasGeoReferenceTargets.Add(new AtlasGeoReferenceTargetEntity
                {
                    Id = id, Name = "carrier", Hostname = $"{id:N}.carrier.example", Ipv4 = ipv4, Asn = 3356, CarrierKind = AtlasCarrierKind.Lumen,
                    SourceKind = AtlasGeoReferenceSourceKind.TriangulationBootstrap, IsActive = true, CreatedAtUtc = DateTime.UtcNow
                });
            }

            await db.SaveChangesAsync();
        }

        // RunHealthCheck is synchronous, so its results are stored before the check context reads
        // them.
        factory.Get<IAtlasGeoReferenceHealthService>().RunHealthCheck();

        await using var check = factory.Db();
        Assert.False((await check.AtlasGeoReferenceTargets.SingleAsync(x => x.Id == bare)).IsActive);
        Assert.True((await check.AtlasGeoReferenceTargets.SingleAsync(x => x.Id == addressed)).IsActive);
    }

    [Fact]
    public async Task The_hop_cluster_backfill_links_two_new_hops_that_share_a_hostname()
    {
        // Both hops share a hostname written with capitals and a trailing dot. Their UpdatedAtUtc
        // is set one year in the past.
        var (first, second) = (Guid.NewGuid(), Guid.NewGuid());
        await using (var db = factory.Db())
        {
            foreach (var (id, ip) in new[] { (first, "198.51.100.121"), (second, "198.51.100.137") })
            {
                db.AtlasTracerouteHopGeos.Add(new AtlasTracerouteHopGeoEntity
                {
                    Id = id, HopIp = ip, Hostname = "Core1.Backfill.Example.net.", CreatedAtUtc = DateTime.UtcNow, UpdatedAtUtc = DateTime.UtcNow.AddYears(-1)
                });
            }

            await db.SaveChangesAsync();
        }

        await factory.Get<IAtlasHopDeviceClusterService>().BackfillHostnameClustersAsync(100);

        await using var check = factory.Db();
        var rows = await check.AtlasTracerouteHopGeos.Where(x => x.Id == first || x.Id == second).ToListAsync();
        // Normalising turns "Core1.Backfill.Example.net." into "core1.backfill.example.net": lower
        // case, without the trailing dot.
        Assert.All(rows, x => Assert.Equal("core1.backfill.example.net", x.NormalizedHostname));
        // Exactly one row of the pair points to a canonical hop, and the next assertion requires
        // that hop to be the other row.
        var alias = Assert.Single(rows, x => x.IdCanonicalTracerouteHopGeo is not null);
        Assert.Contains(rows, x => x.Id == alias.IdCanonicalTracerouteHopGeo);
    }

    [Fact]
    public async Task The_measurement_plan_keeps_its_hash_until_the_mesh_changes()
    {
        var agent = await MeshAgentAsync("203.0.113.91");
        var planner = factory.Get<IAtlasMeasurementPlanner>();

        // The Atlas start-up seed may still be adding landmarks: wait until the plan has settled.
        var first = await planner.BuildPlanForAgentAsync(agent);
        var same = await planner.BuildPlanForAgentAsync(agent);
        // The loop runs up to 60 times, 500 ms apart, which is about 30 seconds. Each pass shifts
        // the pair forward, so it stops once two consecutive builds return the same hash. If they
        // never do, the equality assertion below fails.
        for (var i = 0; i < 60 && first!.PlanHash != same!.PlanHash; i++)
        {
            await Task.Delay(500);
            (first, same) = (same, await planner.BuildPlanForAgentAsync(agent));
        }

        // Adding a second mesh agent changes the mesh, so the next plan for the first agent must
        // differ.
        var peer = await MeshAgentAsync("203.0.113.92");
        var changed = await planner.BuildPlanForAgentAsync(agent);

        Assert.Equal(first!.PlanHash, same!.PlanHash);
        Assert.NotEqual(first.PlanHash, changed!.PlanHash);
        // The new peer appears as an entry keyed "mesh:" plus its id in N format, aimed at the
        // peer's egress address.
        Assert.Contains(changed.Entries, e => e.TestKey == $"mesh:{peer:N}" && e.TargetHost == "203.0.113.92");
        Assert.Contains(changed.Entries, AtlasMeasurementPlanner.IsTriangulationEntry);
    }

    [Fact]
    public async Task The_incremental_RIPE_pass_measures_its_queue_when_it_holds_as_many_jobs_as_may_run_at_once()
    {
        var popId = await PopAsync();
        var agent = await MeshAgentAsync("81.2.69.170", popId);
        // Exactly as many queued jobs are created as the configured limit allows to run at once.
        // If the limit were 0, the list would be empty and the final assertion would pass without
        // any check.
        var limit = factory.Get<AtlasConfig>().RipeMaxConcurrentMeasurements;
        var jobIds = Enumerable.Range(0, limit).Select(_ => Guid.NewGuid()).ToList();
        await using (var db = factory.Db())
        {
            foreach (var (id, i) in jobIds.Select((id, i) => (id, i)))
            {
                db.AtlasRipeMeasurements.Add(new AtlasRipeMeasurementEntity
                {
                    Id = id, PurposeKind = AtlasRipeMeasurementPurposeKind.AgentGeo, TargetIpv4 = "81.2.69.170", IdAgent = agent,
                    RequestedProbeId = new[] { 1001, 1002, 1003, 1005 }[i % 4], StatusKind = AtlasRipeMeasurementStatusKind.Queued,
                    CreatedAtUtc = DateTime.UtcNow
                });
            }

            await db.SaveChangesAsync();
        }

        await factory.Get<IAtlasRipeIncrementalMeasurementService>().ProcessPendingMeasurementsAsync();

        await using var check = factory.Db();
        var statuses = await check.AtlasRipeMeasurements.Where(x => jobIds.Contains(x.Id)).Select(x => x.StatusKind).ToListAsync();
        // A single pass must complete every job in the queue.
        Assert.All(statuses, status => Assert.Equal(AtlasRipeMeasurementStatusKind.Completed, status));
    }

    [Fact]
    public async Task Geo_reference_discovery_promotes_every_refined_hop_over_successive_runs()
    {
        // Thirty hops are created. Each has a complete refinement, a location, a radius and a
        // hostname built from its last octet.
        var hopIps = Enumerable.Range(1, 30).Select(i => $"80.249.208.{i}").ToList();
        await using (var db = factory.Db())
        {
            foreach (var ip in hopIps)
            {
                db.AtlasTracerouteHopGeos.Add(new AtlasTracerouteHopGeoEntity
                {
                    Id = Guid.NewGuid(), HopIp = ip, Hostname = $"r{ip.Split('.')[3]}.promote.example.net", Latitude = 52.35, Longitude = 4.92,
                    GeoRadiusKm = 40, Asn = 1299, RefinementStatusKind = AtlasHopRefinementStatusKind.Complete,
                    CreatedAtUtc = DateTime.UtcNow, UpdatedAtUtc = DateTime.UtcNow
                });
            }

            await db.SaveChangesAsync();
        }

        var discovery = factory.Get<IAtlasGeoReferenceDiscoveryService>();
        // Discovery runs three times, and only the state after all three runs is asserted.
        for (var run = 0; run < 3; run++)
            await discovery.DiscoverFromRecentHopsAsync();

        await using var check = factory.Db();
        var promoted = await check.AtlasGeoReferenceTargets.Where(x => x.Ipv4 != null && hopIps.Contains(x.Ipv4)).Select(x => x.Ipv4).ToListAsync();
        // Distinct IPv4 values are counted, so every hop must have at least one promoted target.
        // More than one target for the same address is not rejected.
        Assert.Equal(hopIps.Count, promoted.Distinct().Count());
    }

    [Fact]
    public async Task A_new_RIPE_probe_is_asked_to_measure_a_nearby_hop_still_being_refined()
    {
        const string hopIp = "203.119.88.17";
        const int probeId = 990017;
        await using (var db = factory.Db())
        {
            // The hop is still being refined and lies close to the new probe's coordinates.
            db.AtlasTracerouteHopGeos.Add(new AtlasTracerouteHopGeoEntity
            {
                Id = Guid.NewGuid(), HopIp = hopIp, Latitude = -43.53, Longitude = 172.63, CountryCode = "NZ", GeoRadiusKm = 80,
                RefinementStatusKind = AtlasHopRefinementStatusKind.InProgress, CreatedAtUtc = DateTime.UtcNow, UpdatedAtUtc = DateTime.UtcNow
            });
            // The probe already exists as a geo reference target, linked to the probe id through
            // the "prb:" external id.
            db.AtlasGeoReferenceTargets.Add(new AtlasGeoReferenceTargetEntity
            {
                Id = Guid.NewGuid(), Name = "probe", SourceKind = AtlasGeoReferenceSourceKind.RipeProbe, ExternalId = $"prb:{probeId}",
                Hostname = "probe.christchurch.example.nz", Ipv4 = "202.36.75.10", Latitude = -43.5, Longitude = 172.6, IsActive = true, CreatedAtUtc = DateTime.UtcNow
            });
            await db.SaveChangesAsync();
        }

        await factory.Get<IAtlasRipeProbeIncrementalRefinementService>().EnqueueMeasurementsForNewProbesAsync(
            [new AtlasRipeProbeLandmarkNewProbe(probeId, -43.5, 172.6, "NZ", "probe.christchurch.example.nz", "202.36.75.10")]);

        await using var check = factory.Db();
        // A queued measurement must ask this probe to measure this hop for HopGeoProbeRefinement.
        Assert.True(await check.AtlasRipeMeasurements.AnyAsync(x => x.TargetIpv4 == hopIp && x.RequestedProbeId == probeId
                                                                     && x.PurposeKind == AtlasRipeMeasurementPurposeKind.HopGeoProbeRefinement));
    }

    /// <summary>
    /// Without a licence a worker waits out its interval instead of asking again at once. The
    /// diagnostic escalation worker's whole cycle is this licence check.
    /// </summary>
    [Theory]
    [InlineData(typeof(AtlasDiagnosticEscalationWorker))]
    [InlineData(typeof(AtlasGeoReferenceHealthWorker))]
    [InlineData(typeof(AtlasPopClassificationWorker))]
    public void An_unlicensed_worker_waits_for_its_next_cycle(Type workerType)
    {
        var licence = new CountingUnlicensed();
        // The container holds only the licence checker. The worker's scope factory therefore
        // resolves nothing else from it.
        using var services = new ServiceCollection().AddSingleton<IAlreLioLicenseChecker>(licence).BuildServiceProvider();
        // NullLogger<T> is built for the worker type, and its static Instance field is read to get
        // the logger the constructor expects.
        var loggerType = typeof(NullLogger<>).MakeGenericType(workerType);
        // Every worker type is expected to have a constructor that takes a scope factory and a
        // logger, and to derive from DedicatedThreadWorker.
        var worker = (DedicatedThreadWorker)Activator.CreateInstance(
            workerType, services.GetRequiredService<IServiceScopeFactory>(), loggerType.GetField("Instance")!.GetValue(null))!;

        worker.Start(CancellationToken.None);
        // The first cycle starts after a start-up jitter of up to 3 s.
        SpinWait.SpinUntil(() => licence.Calls > 0, TimeSpan.FromSeconds(5));
        // The extra 300 ms after the first call gives a worker that asks again at once time to
        // make a second call before it is stopped.
        Thread.Sleep(300);
        worker.Stop(TimeSpan.FromSeconds(5));

        // Exactly one call proves the worker waited out its interval after the refusal.
        Assert.Equal(1, licence.Calls);
    }

    private sealed class CountingUnlicensed : IAlreLioLicenseChecker
    {
        /// <summary>
        /// The worker thread increments the counter through Interlocked while the test thread reads
        /// it.
        /// </summary>
        private int _calls;

        public int Calls => _calls;

        /// <summary>
        /// The DNS and certificate checks also refuse, but they are not counted, because only the
        /// Atlas check is expected.
        /// </summary>
        public Task<bool> IsDNSLicensedAsync(CancellationToken cancellationToken = default) => Task.FromResult(false);

        public Task<bool> IsCertificateLicensedAsync(CancellationToken cancellationToken = default) => Task.FromResult(false);

        public Task<bool> IsAtlasLicensedAsync(CancellationToken cancellationToken = default)
        {
            Interlocked.Increment(ref _calls);
            return Task.FromResult(false);
        }
    }
}
