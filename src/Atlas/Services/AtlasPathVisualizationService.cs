/*
 * Builds map-ready path views between two mesh agents or two POPs by combining agent, POP and
 * inventory rows with stored traceroute runs and cached hop geolocation. Agent paths resolve both
 * endpoints, require coordinates, and fetch the latest outbound and return traces together. POP
 * paths first resolve a context (POPs, coordinates, ordered agent lists, representative agents,
 * public egress), then pick traces by explicit id or from the latest paired run, and add
 * diagnostic hints when a leg is missing. Both flows end in EnrichTracesAsync, which geolocates
 * every hop of both legs in one batch, overlays device geo, heals misassigned canonical hops and
 * persists the resulting cluster splits. Public and enrichment methods open their own short-lived
 * contexts from the factory, while static helpers reuse the context passed in.
 */
using AlreLio.Atlas.Ripe;
using AlreLio.Data;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Persistence.Atlas;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

public sealed class AtlasPathVisualizationService : IAtlasPathVisualizationService
{
    /// <summary>
    /// Upper bound for the run-list window only: a maxAge of 100 hours is cut to 72, while a null
    /// maxAge becomes 24 hours and stays there.
    /// </summary>
    private static readonly TimeSpan TraceRunListMaxAge = TimeSpan.FromHours(72);
    /// <summary>
    /// A factory rather than one context, so each operation creates and disposes its own DbContext.
    /// </summary>
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly IAtlasTracerouteStoreService _tracerouteStore;
    private readonly IAtlasTracerouteHopGeolocationService _hopGeolocation;
    private readonly IAtlasHopDeviceClusterService _hopDeviceCluster;
    private readonly IAtlasPopPathTraceDiagnosticsService _pathTraceDiagnostics;
    private readonly IAtlasPathTraceScheduler _pathTraceScheduler;

    public AtlasPathVisualizationService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IAtlasTracerouteStoreService tracerouteStore,
        IAtlasTracerouteHopGeolocationService hopGeolocation,
        IAtlasHopDeviceClusterService hopDeviceCluster,
        IAtlasPopPathTraceDiagnosticsService pathTraceDiagnostics,
        IAtlasPathTraceScheduler pathTraceScheduler)
    {
        _dbFactory = dbFactory;
        _tracerouteStore = tracerouteStore;
        _hopGeolocation = hopGeolocation;
        _hopDeviceCluster = hopDeviceCluster;
        _pathTraceDiagnostics = pathTraceDiagnostics;
        _pathTraceScheduler = pathTraceScheduler;
    }

    /// <summary>
    /// Loads profiles, agents and POPs in three queries and joins them in memory through
    /// dictionaries, so the query count does not grow with the number of profiles.
    /// </summary>
    public async Task<IReadOnlyList<AtlasPathAgentResponse>> ListPathAgentsAsync(
        CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var profiles = await db.AtlasAgentMeshProfiles.AsNoTracking()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // This can include agent ids with no Agents row; those rows later fall back to a short
        // id-based name.
        var agentIds = profiles.Select(x => x.IdAgent).ToList();
        var agents = await db.Agents.AsNoTracking()
            .Where(x => agentIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, cancellationToken)
            .ConfigureAwait(false);

        // Profiles without a POP are left out, and Distinct keeps the IN list short when several
        // agents share one POP.
        var popIds = profiles
            .Where(x => x.IdAtlasPop.HasValue)
            .Select(x => x.IdAtlasPop!.Value)
            .Distinct()
            .ToList();
        var pops = await db.AtlasPops.AsNoTracking()
            .Where(x => popIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, cancellationToken)
            .ConfigureAwait(false);

        var rows = profiles.Select(profile =>
        {
            // When no Agents row exists, TryGetValue leaves agent null, which selects the name
            // fallback below.
            agents.TryGetValue(profile.IdAgent, out var agent);
            AtlasPopEntity? pop = null;
            if (profile.IdAtlasPop.HasValue)
            {
                pops.TryGetValue(profile.IdAtlasPop.Value, out pop);
            }

            // Coordinates come only from the POP, so an agent with no POP, or whose POP row was
            // not found, gets null latitude and longitude.
            var (lat, lon) = pop is not null ? AtlasPopGeoCoordinates.Effective(pop) : (null, null);

            // The fallback Name is the first eight hex digits of the id in hyphen-free N format.
            return new AtlasPathAgentResponse
            {
                Id = profile.IdAgent,
                Name = agent?.Name ?? profile.IdAgent.ToString("N")[..8],
                EffectiveLatitude = lat,
                EffectiveLongitude = lon,
                IdAtlasPop = profile.IdAtlasPop,
                PopConfidenceKind = pop?.PopConfidenceKind
            };
        }).ToList();

        // Sorting runs after the fallback names are assigned, so unnamed agents sort by their id
        // prefix, using the default culture-aware string comparer.
        return rows.OrderBy(x => x.Name).ToList();
    }

    /// <summary>
    /// Both endpoints must resolve with coordinates before any trace is read. The return leg is
    /// looked up with the agent ids swapped, and the traces of both legs are enriched together.
    /// </summary>
    public async Task<AtlasPathBetweenResponse> GetPathBetweenAsync(Guid fromAgentId, Guid toAgentId, TimeSpan? maxAge,
        CancellationToken cancellationToken = default)
    {
        // A null maxAge means 24 hours; unlike the run list, no upper clamp is applied here.
        var window = maxAge ?? TimeSpan.FromHours(24);
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var warnings = new List<string>();

        var fromEndpoint = await BuildEndpointAsync(db, fromAgentId, cancellationToken).ConfigureAwait(false);
        var toEndpoint = await BuildEndpointAsync(db, toAgentId, cancellationToken).ConfigureAwait(false);

        // The null-conditional checks cover two cases: an agent without a mesh profile (endpoint
        // is null) and one whose POP has no effective coordinates.
        if (fromEndpoint?.Latitude is null || fromEndpoint.Longitude is null ||
            toEndpoint?.Latitude is null || toEndpoint.Longitude is null)
        {
            throw new InvalidOperationException(
                "One or both agents have no location yet. Wait for triangulation or set POP coordinates.");
        }

        // Both lookups start before either is awaited, so they run concurrently; the return leg
        // searches from toAgentId to fromAgentId.
        var outboundTask = _tracerouteStore.FindLatestTraceAsync(fromAgentId, toAgentId,
            AtlasPathDirectionKind.Outbound, window, cancellationToken);
        var returnTask = _tracerouteStore.FindLatestTraceAsync(toAgentId, fromAgentId,
            AtlasPathDirectionKind.Return, window, cancellationToken);

        // WhenAll surfaces a failure from either lookup; the awaits that follow only read results
        // that are already complete.
        await Task.WhenAll(outboundTask, returnTask).ConfigureAwait(false);

        var outbound = await outboundTask.ConfigureAwait(false);
        var returnPath = await returnTask.ConfigureAwait(false);
        (outbound, returnPath) = await EnrichTracesAsync(outbound, returnPath, warnings, cancellationToken).ConfigureAwait(false);

        // Distinct collapses identical messages added by the two legs, such as the same
        // unknown-hop count.
        return new AtlasPathBetweenResponse
        {
            FromAgent = fromEndpoint,
            ToAgent = toEndpoint,
            Outbound = outbound,
            Return = returnPath,
            Warnings = warnings.Distinct().ToList()
        };
    }

    /// <summary>
    /// Only agent ids are passed, so the scheduler receives no POP context for this trace.
    /// </summary>
    public Task ScheduleTraceAsync(Guid fromAgentId, Guid toAgentId, CancellationToken cancellationToken = default) =>
        _pathTraceScheduler.ScheduleBidirectionalTraceAsync(fromAgentId, toAgentId, cancellationToken: cancellationToken);

    /// <summary>
    /// Works in two modes. With no trace ids, one run query serves both legs and missing legs get
    /// diagnostic hints. With any id given, each leg is loaded by its own id; a leg whose id is
    /// null or empty stays null.
    /// </summary>
    public async Task<AtlasPathBetweenPopsResponse> GetPathBetweenPopsAsync(Guid fromPopId, Guid toPopId, TimeSpan? maxAge,
        Guid? outboundTraceId = null, Guid? returnTraceId = null,
        CancellationToken cancellationToken = default)
    {
        // This throws before any trace lookup when a POP is missing or soft-deleted, lacks
        // coordinates, or has no mesh agents.
        var context = await ResolvePopPathContextAsync(fromPopId, toPopId, cancellationToken).ConfigureAwait(false);
        var window = maxAge ?? TimeSpan.FromHours(24);
        var warnings = new List<string>();
        // The direction kinds are computed per leg from the POP ids, and the return leg uses the
        // swapped pair.
        var outboundDirection = AtlasPathTraceCanonicalDirection.ForLeg(fromPopId, toPopId);
        var returnDirection = AtlasPathTraceCanonicalDirection.ForLeg(toPopId, fromPopId);

        AtlasPathTraceResponse? outbound;
        AtlasPathTraceResponse? returnPath;

        // Latest mode: both legs come from the same search over the POPs' agents.
        if (outboundTraceId is null && returnTraceId is null)
        {
            (outbound, returnPath) = await ResolveLatestPairedPopPathTracesAsync(
                    context.FromAgentIds,
                    context.ToAgentIds,
                    outboundDirection,
                    returnDirection,
                    window,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        else
        {
            // A fallback is supplied only for a non-empty id. It reruns the full paired search and
            // keeps only its own leg, so a found outbound trace can sit next to a fallback return
            // trace from a different run.
            outbound = await ResolvePopPathTraceAsync(
                    outboundTraceId,
                    outboundTraceId.GetValueOrDefault() == Guid.Empty
                        ? null
                        : async () =>
                            (await ResolveLatestPairedPopPathTracesAsync(
                                    context.FromAgentIds,
                                    context.ToAgentIds,
                                    outboundDirection,
                                    returnDirection,
                                    window,
                                    cancellationToken)
                                .ConfigureAwait(false)).Outbound,
                    "Outbound traceroute",
                    warnings,
                    cancellationToken)
                .ConfigureAwait(false);

            // This mirrors the outbound leg: the return id is resolved independently, and its
            // fallback keeps only the Return half of the paired search.
            returnPath = await ResolvePopPathTraceAsync(
                    returnTraceId,
                    returnTraceId.GetValueOrDefault() == Guid.Empty
                        ? null
                        : async () =>
                            (await ResolveLatestPairedPopPathTracesAsync(
                                    context.FromAgentIds,
                                    context.ToAgentIds,
                                    outboundDirection,
                                    returnDirection,
                                    window,
                                    cancellationToken)
                                .ConfigureAwait(false)).Return,
                    "Return traceroute",
                    warnings,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        (outbound, returnPath) = await EnrichTracesAsync(outbound, returnPath, warnings, cancellationToken).ConfigureAwait(false);

        // Diagnostics run only in latest mode; in explicit mode a missing leg carries just the
        // warning from ResolvePopPathTraceAsync, or the call throws.
        if (outboundTraceId is null && returnTraceId is null)
        {
            if (outbound is null || returnPath is null)
            {
                // The diagnostics receive both the full agent lists and the representative agents,
                // plus flags saying which leg is absent.
                var diagnosticHints = await _pathTraceDiagnostics
                    .DiagnoseMissingTracesAsync(
                        fromPopId,
                        toPopId,
                        context.FromAgentIds,
                        context.ToAgentIds,
                        context.FromAgentId,
                        context.ToAgentId,
                        outboundMissing: outbound is null,
                        returnMissing: returnPath is null,
                        cancellationToken)
                    .ConfigureAwait(false);
                // The hints follow the enrichment warnings; duplicates are removed when the
                // response is built.
                warnings.AddRange(diagnosticHints);
            }
        }

        return new AtlasPathBetweenPopsResponse
        {
            FromPop = context.FromPopEndpoint,
            ToPop = context.ToPopEndpoint,
            FromAgent = context.FromAgent,
            ToAgent = context.ToAgent,
            Outbound = outbound,
            Return = returnPath,
            Warnings = warnings.Distinct().ToList()
        };
    }

    /// <summary>
    /// Run listing uses one agent per POP rather than the full agent lists. The window is clamped
    /// to TraceRunListMaxAge, and a null limit defaults to 50.
    /// </summary>
    public async Task<IReadOnlyList<AtlasPathBetweenPopsTraceRunListItemResponse>> ListPathTraceRunsBetweenPopsAsync(
        Guid fromPopId,
        Guid toPopId,
        TimeSpan? maxAge,
        int? limit,
        CancellationToken cancellationToken = default)
    {
        // Each side resolves to at most one agent id (the representative or the first ordered
        // agent). Either side being empty throws.
        var (fromAgentIds, toAgentIds) = await ResolvePopAgentIdsForTraceListAsync(fromPopId, toPopId, cancellationToken)
            .ConfigureAwait(false);

        var window = maxAge ?? TimeSpan.FromHours(24);
        // For example, a maxAge of 96 hours is clamped to 72, while 12 hours passes through
        // unchanged.
        if (window > TraceRunListMaxAge)
        {
            window = TraceRunListMaxAge;
        }

        // The limit is not bounded here, so zero or negative values go to the store as they are.
        var takeCount = limit ?? 50;
        return await _tracerouteStore.ListTraceRunsAmongAgentsAsync(
                fromAgentIds,
                toAgentIds,
                AtlasPathTraceCanonicalDirection.ForLeg(fromPopId, toPopId),
                AtlasPathTraceCanonicalDirection.ForLeg(toPopId, fromPopId),
                window,
                takeCount,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// A null or empty id returns null without any lookup. A found trace is returned as is. A
    /// missing trace throws when there is no fallback; otherwise it adds a warning and returns the
    /// fallback's result, which may itself be null.
    /// </summary>
    private async Task<AtlasPathTraceResponse?> ResolvePopPathTraceAsync(
        Guid? traceId,
        Func<Task<AtlasPathTraceResponse?>>? findLatestAsync,
        string legLabel,
        ICollection<string> warnings,
        CancellationToken cancellationToken)
    {
        // The property pattern fails for null, so a null id and Guid.Empty both take this exit.
        if (traceId is not { } id || id == Guid.Empty)
        {
            return null;
        }

        var exact = await _tracerouteStore.GetTraceByIdAsync(id, cancellationToken).ConfigureAwait(false);
        if (exact is not null)
        {
            return exact;
        }

        // Without a fallback, a missing explicit trace is treated as an error, and the message
        // names the leg through legLabel.
        if (findLatestAsync is null)
        {
            throw new InvalidOperationException(
                $"{legLabel} for the selected run could not be found. Choose another run or trace again.");
        }

        // The warning tells the user that the leg shown does not belong to the selected run.
        warnings.Add(
            $"{legLabel} for the selected run could not be found. Showing the latest available trace instead.");
        return await findLatestAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Examines up to 20 runs in the order the store returns them. It prefers the first run that
    /// has both trace ids, then the first with an outbound id, then the first with only a return
    /// id. For example, with runs [A: outbound only, B: both], B wins even though A comes first.
    /// </summary>
    private async Task<(AtlasPathTraceResponse? Outbound, AtlasPathTraceResponse? Return)> ResolveLatestPairedPopPathTracesAsync(
        IReadOnlyList<Guid> fromAgentIds,
        IReadOnlyList<Guid> toAgentIds,
        AtlasPathDirectionKind outboundDirection,
        AtlasPathDirectionKind returnDirection,
        TimeSpan window,
        CancellationToken cancellationToken)
    {
        var runs = await _tracerouteStore.ListTraceRunsAmongAgentsAsync(
                fromAgentIds,
                toAgentIds,
                outboundDirection,
                returnDirection,
                window,
                20,
                cancellationToken)
            .ConfigureAwait(false);

        // With no runs there is nothing to pair, so both legs are null.
        if (runs.Count == 0)
        {
            return (null, null);
        }

        var pairedRun = runs.FirstOrDefault(r => r.OutboundTraceId.HasValue && r.ReturnTraceId.HasValue);
        if (pairedRun is not null)
        {
            // Both legs are fetched concurrently. GetTraceByIdAsync can return null, so a paired
            // run may still yield a missing leg.
            var outboundTask = _tracerouteStore.GetTraceByIdAsync(pairedRun.OutboundTraceId!.Value, cancellationToken);
            var returnSearchTask = _tracerouteStore.GetTraceByIdAsync(pairedRun.ReturnTraceId!.Value, cancellationToken);
            await Task.WhenAll(outboundTask, returnSearchTask).ConfigureAwait(false);
            var pairedOutbound = await outboundTask.ConfigureAwait(false);
            var pairedReturn = await returnSearchTask.ConfigureAwait(false);
            return (pairedOutbound, pairedReturn);
        }

        // Second pass: the first run with an outbound trace, paired with its return trace when
        // that run has one.
        foreach (var run in runs)
        {
            if (run.OutboundTraceId is { } outboundId)
            {
                var fallbackOutbound = await _tracerouteStore.GetTraceByIdAsync(outboundId, cancellationToken).ConfigureAwait(false);
                var fallbackReturn = run.ReturnTraceId is { } rid
                    ? await _tracerouteStore.GetTraceByIdAsync(rid, cancellationToken).ConfigureAwait(false)
                    : null;
                return (fallbackOutbound, fallbackReturn);
            }
        }

        // Third pass: a return-only run, reported with a null outbound leg.
        foreach (var run in runs)
        {
            if (run.ReturnTraceId is { } returnId && run.OutboundTraceId is null)
            {
                return (null, await _tracerouteStore.GetTraceByIdAsync(returnId, cancellationToken).ConfigureAwait(false));
            }
        }

        // This is reached when no examined run carries either trace id.
        return (null, null);
    }

    /// <summary>
    /// Representatives for both POPs come from one batched call; each POP then falls back
    /// independently to its first ordered agent.
    /// </summary>
    private async Task<(IReadOnlyList<Guid> FromAgentIds, IReadOnlyList<Guid> ToAgentIds)> ResolvePopAgentIdsForTraceListAsync(
        Guid fromPopId,
        Guid toPopId,
        CancellationToken cancellationToken)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        // The result is keyed by POP id, and a POP missing from it takes the fallback in
        // ResolveTraceListAgentIdsAsync.
        var representatives = await AtlasPopPathTracePlanService
            .TryResolveRepresentativeAgentIdsAsync(db, [fromPopId, toPopId], cancellationToken)
            .ConfigureAwait(false);

        var fromAgentIds = await ResolveTraceListAgentIdsAsync(representatives, fromPopId, db, cancellationToken)
            .ConfigureAwait(false);
        var toAgentIds = await ResolveTraceListAgentIdsAsync(representatives, toPopId, db, cancellationToken)
            .ConfigureAwait(false);

        // The same message is used whichever POP lacks agents.
        if (fromAgentIds.Count == 0 || toAgentIds.Count == 0)
        {
            throw new InvalidOperationException("This POP has no mesh agents.");
        }

        return (fromAgentIds, toAgentIds);
    }

    /// <summary>
    /// Returns at most one id: the representative when known, otherwise index 0 of the role-ordered
    /// list, or an empty list when the POP has no profiles.
    /// </summary>
    private static async Task<IReadOnlyList<Guid>> ResolveTraceListAgentIdsAsync(
        IReadOnlyDictionary<Guid, Guid> representatives,
        Guid popId,
        AlreLioDbContext db,
        CancellationToken cancellationToken)
    {
        if (representatives.TryGetValue(popId, out var agentId))
        {
            return [agentId];
        }

        var agentIds = await ListPopAgentIdsAsync(db, popId, cancellationToken).ConfigureAwait(false);
        return agentIds.Count == 0 ? [] : [agentIds[0]];
    }

    /// <summary>
    /// Validation runs in this order, each failure throwing: both POPs exist and are not
    /// soft-deleted, both have effective coordinates, and both have mesh agents. Only then are
    /// representatives, agent endpoints and public egress resolved, all on one context.
    /// </summary>
    private async Task<PopPathContext> ResolvePopPathContextAsync(
        Guid fromPopId, Guid toPopId, CancellationToken cancellationToken)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        // Rows with DeletedAt set are treated as not found.
        var fromPop = await db.AtlasPops.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == fromPopId && x.DeletedAt == null, cancellationToken)
            .ConfigureAwait(false) ?? throw new InvalidOperationException("Source POP not found.");

        var toPop = await db.AtlasPops.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == toPopId && x.DeletedAt == null, cancellationToken)
            .ConfigureAwait(false) ?? throw new InvalidOperationException("Target POP not found.");

        // The effective coordinates may be null, and the check below rejects that case before the
        // response is built.
        var fromCoords = AtlasPopGeoCoordinates.Effective(fromPop);
        var toCoords = AtlasPopGeoCoordinates.Effective(toPop);
        if (fromCoords.Latitude is null || fromCoords.Longitude is null ||
            toCoords.Latitude is null || toCoords.Longitude is null)
        {
            throw new InvalidOperationException(
                "One or both POPs have no location yet. Wait for geo triangulation or set coordinates on the POP.");
        }

        var fromAgentIds = await ListPopAgentIdsAsync(db, fromPopId, cancellationToken).ConfigureAwait(false);
        var toAgentIds = await ListPopAgentIdsAsync(db, toPopId, cancellationToken).ConfigureAwait(false);

        if (fromAgentIds.Count == 0 || toAgentIds.Count == 0)
        {
            throw new InvalidOperationException("This POP has no mesh agents.");
        }

        // When no representative resolves, the first ordered agent is used: PopSentinel first,
        // then SubnetSentinel, then the earliest created.
        var fromAgentId = await AtlasPopPathTracePlanService.TryResolveRepresentativeAgentIdAsync(
                db, fromPopId, cancellationToken)
            .ConfigureAwait(false) ?? fromAgentIds[0];

        var toAgentId = await AtlasPopPathTracePlanService.TryResolveRepresentativeAgentIdAsync(
                db, toPopId, cancellationToken)
            .ConfigureAwait(false) ?? toAgentIds[0];

        // Agent endpoints use each agent's own profile and POP, so their coordinates can differ
        // from the POP endpoints built below.
        var fromAgent = await BuildEndpointAsync(db, fromAgentId, cancellationToken).ConfigureAwait(false);
        var toAgent = await BuildEndpointAsync(db, toAgentId, cancellationToken).ConfigureAwait(false);

        // One inventory query covers both representatives.
        var egressByAgent = await ResolveLatestPublicEgressByAgentAsync(
                db,
                [fromAgentId, toAgentId],
                cancellationToken)
            .ConfigureAwait(false);
        // An agent with no inventory row leaves its egress null.
        egressByAgent.TryGetValue(fromAgentId, out var fromEgress);
        egressByAgent.TryGetValue(toAgentId, out var toEgress);

        // The null-forgiving Value reads below rely on the coordinate check above, which throws
        // when any of them is null.
        return new PopPathContext(
            FromAgentIds: fromAgentIds,
            ToAgentIds: toAgentIds,
            FromAgentId: fromAgentId,
            ToAgentId: toAgentId,
            FromAgent: fromAgent,
            ToAgent: toAgent,
            FromPopEndpoint: new AtlasPathPopEndpointResponse
            {
                Id = fromPop.Id,
                Name = fromPop.Name,
                Latitude = fromCoords.Latitude!.Value,
                Longitude = fromCoords.Longitude!.Value,
                RepresentativeAgentId = fromAgentId,
                PublicEgressIpv4 = fromEgress
            },
            ToPopEndpoint: new AtlasPathPopEndpointResponse
            {
                Id = toPop.Id,
                Name = toPop.Name,
                Latitude = toCoords.Latitude!.Value,
                Longitude = toCoords.Longitude!.Value,
                RepresentativeAgentId = toAgentId,
                PublicEgressIpv4 = toEgress
            });
    }

    /// <summary>
    /// Carries the resolved state into the response. The agent-id lists are the full role-ordered
    /// lists used for trace search and diagnostics, while FromAgentId and ToAgentId are the single
    /// representatives.
    /// </summary>
    private sealed record PopPathContext(
        IReadOnlyList<Guid> FromAgentIds,
        IReadOnlyList<Guid> ToAgentIds,
        Guid FromAgentId,
        Guid ToAgentId,
        AtlasPathEndpointResponse FromAgent,
        AtlasPathEndpointResponse ToAgent,
        AtlasPathPopEndpointResponse FromPopEndpoint,
        AtlasPathPopEndpointResponse ToPopEndpoint);

    /// <summary>
    /// Representatives are resolved with the same fallback as elsewhere, and the POP ids are passed
    /// to the scheduler along with the agents.
    /// </summary>
    public async Task SchedulePopTraceAsync(Guid fromPopId, Guid toPopId, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var fromAgentId = await ResolveRepresentativeAgentAsync(db, fromPopId, cancellationToken).ConfigureAwait(false);
        var toAgentId = await ResolveRepresentativeAgentAsync(db, toPopId, cancellationToken).ConfigureAwait(false);

        await _pathTraceScheduler.ScheduleBidirectionalTraceAsync(
                fromAgentId,
                toAgentId,
                fromPopId,
                toPopId,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The agent list is read before the representative lookup, so a POP with no profiles always
    /// throws here. Otherwise the representative wins, and index 0 of the ordered list is the
    /// fallback.
    /// </summary>
    private static async Task<Guid> ResolveRepresentativeAgentAsync(
        AlreLioDbContext db,
        Guid popId,
        CancellationToken cancellationToken)
    {
        var agentIds = await ListPopAgentIdsAsync(db, popId, cancellationToken).ConfigureAwait(false);
        if (agentIds.Count == 0)
        {
            throw new InvalidOperationException("This POP has no mesh agents.");
        }

        var representative = await AtlasPopPathTracePlanService
            .TryResolveRepresentativeAgentIdAsync(db, popId, cancellationToken)
            .ConfigureAwait(false);

        return representative ?? agentIds[0];
    }

    /// <summary>
    /// Filtering happens in the database, while ordering happens in memory after loading, through
    /// OrderPopAgentProfiles.
    /// </summary>
    private static async Task<IReadOnlyList<Guid>> ListPopAgentIdsAsync(
        AlreLioDbContext db,
        Guid popId,
        CancellationToken cancellationToken)
    {
        return OrderPopAgentProfiles(await db.AtlasAgentMeshProfiles.AsNoTracking()
            .Where(x => x.IdAtlasPop == popId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false));
    }

    /// <summary>
    /// Order: PopSentinel, then SubnetSentinel, then any other role; ties go to the earliest created. Index
    /// 0 is the fallback representative everywhere.
    /// </summary>
    private static IReadOnlyList<Guid> OrderPopAgentProfiles(
        IEnumerable<AtlasAgentMeshProfileEntity> profiles) =>
        profiles
            .OrderBy(x => x.RoleKind == AtlasMeshRoleKind.PopSentinel ? 0 :
                x.RoleKind == AtlasMeshRoleKind.SubnetSentinel ? 1 : 2)
            .ThenBy(x => x.CreatedAtUtc)
            .Select(x => x.IdAgent)
            .ToList();

    /// <summary>
    /// Returns null when the agent has no mesh profile, which callers treat as having no location.
    /// It uses up to three queries, and coordinates stay null when the profile has no POP or the
    /// POP row is not found.
    /// </summary>
    private static async Task<AtlasPathEndpointResponse?> BuildEndpointAsync(
        AlreLioDbContext db, Guid agentId, CancellationToken cancellationToken)
    {
        var profile = await db.AtlasAgentMeshProfiles.AsNoTracking()
            .FirstOrDefaultAsync(x => x.IdAgent == agentId, cancellationToken).ConfigureAwait(false);
        if (profile == null)
        {
            return null;
        }

        var agent = await db.Agents.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == agentId, cancellationToken).ConfigureAwait(false);

        AtlasPopEntity? pop = null;
        if (profile.IdAtlasPop.HasValue)
        {
            pop = await db.AtlasPops.AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == profile.IdAtlasPop, cancellationToken).ConfigureAwait(false);
        }

        var (lat, lon) = pop is not null ? AtlasPopGeoCoordinates.Effective(pop) : (null, null);

        return new AtlasPathEndpointResponse
        {
            Id = agentId,
            Name = agent?.Name ?? agentId.ToString("N")[..8],
            Latitude = lat,
            Longitude = lon
        };
    }

    /// <summary>
    /// Collects the IPs of both legs into one geolocation request, loads canonical IPs and device
    /// geo once for both, then enriches and heals each leg. Split IPs from both legs are persisted
    /// in a single SaveChanges. New trace objects are returned, and a null leg stays null.
    /// </summary>
    private async Task<(AtlasPathTraceResponse? Outbound, AtlasPathTraceResponse? Return)> EnrichTracesAsync(
        AtlasPathTraceResponse? outbound,
        AtlasPathTraceResponse? returnPath,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        // The ordinal set removes IPs shared by both legs, so a router that appears in both
        // directions is requested once.
        var ips = new HashSet<string>(StringComparer.Ordinal);
        if (outbound is not null)
        {
            CollectHopIps(outbound.Hops, ips);
        }

        if (returnPath is not null)
        {
            CollectHopIps(returnPath.Hops, ips);
        }

        // When every hop is "*", or there are no hops, the geolocation service is not called at
        // all.
        var geo = ips.Count == 0
            ? new Dictionary<string, AtlasTracerouteHopGeoEntity>(StringComparer.Ordinal)
            : await _hopGeolocation.ResolveManyCachedAsync(ips.ToList(), cancellationToken).ConfigureAwait(false);

        // These two lookups run one after the other, each on its own context, and both return
        // empty dictionaries without querying when nothing references them.
        var canonicalHopIpById = await LoadCanonicalHopIpByIdAsync(geo, cancellationToken).ConfigureAwait(false);
        var deviceGeoById = await LoadDeviceGeoByIdAsync(geo, cancellationToken).ConfigureAwait(false);

        IReadOnlyList<AtlasPathHopResponse>? outboundHops = null;
        IReadOnlyList<AtlasPathHopResponse>? returnHops = null;
        // The union across legs sends an IP split in both directions only once.
        var splitHopIps = new HashSet<string>(StringComparer.Ordinal);

        if (outbound is not null)
        {
            outboundHops = EnrichAndHealHops(
                outbound.Hops, geo, canonicalHopIpById, deviceGeoById, warnings, out var outboundSplits);
            splitHopIps.UnionWith(outboundSplits);
        }

        if (returnPath is not null)
        {
            returnHops = EnrichAndHealHops(
                returnPath.Hops, geo, canonicalHopIpById, deviceGeoById, warnings, out var returnSplits);
            splitHopIps.UnionWith(returnSplits);
        }

        // A write happens only when healing changed a canonical assignment, even though the
        // request itself is a read.
        if (splitHopIps.Count > 0)
        {
            await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            await _hopDeviceCluster
                .SplitClustersAndClearGeoAsync(db, splitHopIps.ToList(), cancellationToken)
                .ConfigureAwait(false);
            // Changes that the cluster service makes through db are committed here; without this
            // call they would be lost when db is disposed.
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        // The hop lists are non-null whenever their trace is, because both are set in the same
        // branch above.
        return (
            outbound is null ? null : CloneTrace(outbound, outboundHops!),
            returnPath is null ? null : CloneTrace(returnPath, returnHops!));
    }

    /// <summary>
    /// "*" marks a hop that did not reply, so it has no IP to geolocate.
    /// </summary>
    private static void CollectHopIps(IReadOnlyList<AtlasPathHopResponse> hops, HashSet<string> ips)
    {
        foreach (var hop in hops)
        {
            if (hop.HopIp != "*")
            {
                ips.Add(hop.HopIp);
            }
        }
    }

    /// <summary>
    /// Maps each referenced canonical geo row id to that row's IP, so a hop can report the IP of
    /// the canonical row it points to.
    /// </summary>
    private async Task<IReadOnlyDictionary<Guid, string>> LoadCanonicalHopIpByIdAsync(
        IReadOnlyDictionary<string, AtlasTracerouteHopGeoEntity> geo,
        CancellationToken cancellationToken)
    {
        var canonicalIds = geo.Values
            .Select(x => x.IdCanonicalTracerouteHopGeo)
            .Where(x => x.HasValue)
            .Select(x => x!.Value)
            .Distinct()
            .ToList();

        if (canonicalIds.Count == 0)
        {
            return new Dictionary<Guid, string>();
        }

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        return await db.AtlasTracerouteHopGeos.AsNoTracking()
            .Where(x => canonicalIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.HopIp, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Collects the device id of every geo row and loads those rows keyed by id, so EnrichHops can
    /// overlay device-level location onto individual hops.
    /// </summary>
    private async Task<IReadOnlyDictionary<Guid, AtlasTracerouteHopGeoEntity>> LoadDeviceGeoByIdAsync(
        IReadOnlyDictionary<string, AtlasTracerouteHopGeoEntity> geo,
        CancellationToken cancellationToken)
    {
        var deviceIds = geo.Values
            .Select(AtlasHopDeviceGeoRules.ResolveDeviceId)
            .Distinct()
            .ToList();

        if (deviceIds.Count == 0)
        {
            return new Dictionary<Guid, AtlasTracerouteHopGeoEntity>();
        }

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        return await db.AtlasTracerouteHopGeos.AsNoTracking()
            .Where(x => deviceIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Healing runs on the enriched list, and comparing the two lists index by index finds which
    /// hops were split off; the caller persists those IPs.
    /// </summary>
    private static IReadOnlyList<AtlasPathHopResponse> EnrichAndHealHops(
        IReadOnlyList<AtlasPathHopResponse> hops,
        IReadOnlyDictionary<string, AtlasTracerouteHopGeoEntity> geo,
        IReadOnlyDictionary<Guid, string> canonicalHopIpById,
        IReadOnlyDictionary<Guid, AtlasTracerouteHopGeoEntity> deviceGeoById,
        List<string> warnings,
        out HashSet<string> splitHopIps)
    {
        var enriched = EnrichHops(hops, geo, canonicalHopIpById, deviceGeoById, warnings);
        var healed = AtlasPathHopDeviceHeal.SplitMisassignedCanonicalHops(enriched);
        splitHopIps = CollectHealedSplitHopIps(enriched, healed);
        return healed;
    }

    /// <summary>
    /// A hop with no geo entry passes through unchanged and counts as unknown. That normally
    /// includes "*" hops, which are never requested. A hop with a geo row but no effective
    /// coordinates counts as awaiting geolocation instead.
    /// </summary>
    private static IReadOnlyList<AtlasPathHopResponse> EnrichHops(
        IReadOnlyList<AtlasPathHopResponse> hops,
        IReadOnlyDictionary<string, AtlasTracerouteHopGeoEntity> geo,
        IReadOnlyDictionary<Guid, string> canonicalHopIpById,
        IReadOnlyDictionary<Guid, AtlasTracerouteHopGeoEntity> deviceGeoById,
        List<string> warnings)
    {
        var list = new List<AtlasPathHopResponse>();
        var unknown = 0;
        var awaitingGeo = 0;
        foreach (var hop in hops)
        {
            if (!geo.TryGetValue(hop.HopIp, out var g))
            {
                unknown++;
                list.Add(hop);
                continue;
            }

            // When a device row is loaded, its geo is overlaid on the hop's own row; otherwise the
            // hop's row is used as is.
            var deviceId = AtlasHopDeviceGeoRules.ResolveDeviceId(g);
            deviceGeoById.TryGetValue(deviceId, out var deviceGeo);
            var effective = deviceGeo is null
                ? g
                : AtlasHopDeviceGeoRules.OverlayDeviceGeoForRead(g, deviceGeo);

            if (effective.Latitude is null || effective.Longitude is null)
            {
                awaitingGeo++;
            }

            // Falls back to the hop's own IP when the row has no canonical id or that canonical
            // row was not loaded.
            var canonicalHopIp = g.IdCanonicalTracerouteHopGeo is { } canonicalId &&
                                canonicalHopIpById.TryGetValue(canonicalId, out var canonicalIp)
                ? canonicalIp
                : hop.HopIp;

            // Location and refinement fields come from the effective geo and the hostname prefers
            // the geo row, while RTT and loss always come from the trace hop.
            list.Add(new AtlasPathHopResponse
            {
                HopIndex = hop.HopIndex,
                HopIp = hop.HopIp,
                CanonicalHopIp = canonicalHopIp,
                Hostname = g.Hostname ?? hop.Hostname,
                Latitude = effective.Latitude,
                Longitude = effective.Longitude,
                City = effective.City,
                CountryCode = effective.CountryCode,
                CarrierKind = effective.CarrierKind,
                RefinementStatusKind = effective.RefinementStatusKind,
                RttMs = hop.RttMs,
                LossPercent = hop.LossPercent,
                RefinementSampleCount = effective.SampleCount
            });
        }

        // For example, 3 unmatched hops out of 10 add "3 hops could not be geolocated." once for
        // that leg.
        if (unknown > 0)
        {
            warnings.Add($"{unknown} hops could not be geolocated.");
        }

        if (awaitingGeo > 0)
        {
            warnings.Add($"{awaitingGeo} hops are awaiting geolocation (see Landmarks for traceroute discovery).");
        }

        return list;
    }

    private static HashSet<string> CollectHealedSplitHopIps(
        IReadOnlyList<AtlasPathHopResponse> enriched,
        IReadOnlyList<AtlasPathHopResponse> healed)
    {
        var splits = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < enriched.Count && i < healed.Count; i++)
        {
            var before = enriched[i];
            var after = healed[i];
            // Hops that did not reply cannot belong to a cluster, so they are skipped.
            if (before.HopIp == "*")
            {
                continue;
            }

            var beforeCanonical = before.CanonicalHopIp;
            var afterCanonical = after.CanonicalHopIp;
            if (string.IsNullOrWhiteSpace(beforeCanonical) || beforeCanonical.Equals(afterCanonical, StringComparison.Ordinal))
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(afterCanonical) || !afterCanonical.Equals(after.HopIp, StringComparison.Ordinal))
            {
                continue;
            }

            splits.Add(after.HopIp);
        }

        return splits;
    }

    /// <summary>
    /// Builds a new response carrying only these fields, with the enriched hop list in place of the
    /// original.
    /// </summary>
    private static AtlasPathTraceResponse CloneTrace(AtlasPathTraceResponse trace, IReadOnlyList<AtlasPathHopResponse> hops) =>
        new()
        {
            TraceId = trace.TraceId,
            CapturedAtUtc = trace.CapturedAtUtc,
            StatusKind = trace.StatusKind,
            LossPercent = trace.LossPercent,
            Hops = hops
        };

    /// <summary>
    /// Loads every inventory row for the agents, newest CollectedAtUtc first, and keeps the first
    /// row seen per agent. For example, with two rows for one agent, the newer supplies the IPv4.
    /// </summary>
    private static async Task<IReadOnlyDictionary<Guid, string>> ResolveLatestPublicEgressByAgentAsync(
        AlreLioDbContext db,
        IReadOnlyCollection<Guid> agentIds,
        CancellationToken cancellationToken)
    {
        // An empty agent list returns without querying.
        if (agentIds.Count == 0)
        {
            return new Dictionary<Guid, string>();
        }

        var inventories = await db.AtlasAgentNetworkInventories.AsNoTracking()
            .Where(x => agentIds.Contains(x.IdAgent))
            .OrderByDescending(x => x.CollectedAtUtc)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var byAgent = new Dictionary<Guid, string>();
        foreach (var row in inventories)
        {
            if (byAgent.ContainsKey(row.IdAgent))
            {
                continue;
            }

            byAgent[row.IdAgent] = AtlasMeshPathTraceTaskService.ResolvePublicIpv4(row);
        }

        return byAgent;
    }
}
