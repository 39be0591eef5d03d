/*
 * Ingests batches of probe results reported by one source agent into ClickHouse, then feeds the
 * derived RTT samples into triangulation stores and refinement services. Traceroute results with
 * hops also get their hop rows stored, and their public IPv4 hops are geolocated, registered for
 * refinement, sanity-checked and queued for triangulation. One ingest call shares a single
 * ClickHouse connection across the bulk inserts, the RTT sample store and the traceroute store.
 * The count and list queries read the atlas_probe_result table back with optional filters. The
 * label helper converts kind enums to the lowercase strings kept in the table and parses them
 * back, falling back to a default on unknown text.
 */
using ClickHouse.Client.ADO;
using ClickHouse.Client.ADO.Parameters;
using AlreLio.Atlas.ClickHouse;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Services;

internal static class AtlasProbeKindLabels
{
    /// <summary>
    /// Any value without its own case, including Icmp itself, is labeled "icmp".
    /// </summary>
    internal static string Protocol(AtlasProtocolKind kind) => kind switch
    {
        AtlasProtocolKind.Tcp => "tcp",
        AtlasProtocolKind.Dns => "dns",
        AtlasProtocolKind.Http => "http",
        AtlasProtocolKind.Https => "https",
        AtlasProtocolKind.Tls => "tls",
        AtlasProtocolKind.Udp => "udp",
        AtlasProtocolKind.Traceroute => "traceroute",
        _ => "icmp"
    };

    /// <summary>
    /// Every value other than Ipv6 is labeled "ipv4".
    /// </summary>
    internal static string IpVersion(AtlasIpVersionKind kind) =>
        kind == AtlasIpVersionKind.Ipv6 ? "ipv6" : "ipv4";

    /// <summary>
    /// Success and any value without its own case are labeled "success".
    /// </summary>
    internal static string Status(AtlasProbeStatusKind kind) => kind switch
    {
        AtlasProbeStatusKind.DnsFailure => "dns_failure",
        AtlasProbeStatusKind.TlsFailure => "tls_failure",
        AtlasProbeStatusKind.Timeout => "timeout",
        AtlasProbeStatusKind.Unreachable => "unreachable",
        AtlasProbeStatusKind.Error => "error",
        _ => "success"
    };

    /// <summary>
    /// Unknown or misspelled labels read back as Success, not as an error.
    /// </summary>
    internal static AtlasProbeStatusKind ParseStatus(string raw) => raw switch
    {
        "dns_failure" => AtlasProbeStatusKind.DnsFailure,
        "tls_failure" => AtlasProbeStatusKind.TlsFailure,
        "timeout" => AtlasProbeStatusKind.Timeout,
        "unreachable" => AtlasProbeStatusKind.Unreachable,
        "error" => AtlasProbeStatusKind.Error,
        _ => AtlasProbeStatusKind.Success
    };

    /// <summary>
    /// Parsing ignores case, so both "tcp" and "TCP" give Tcp; text that does not parse gives Icmp.
    /// </summary>
    internal static AtlasProtocolKind ParseProtocol(string raw) =>
        Enum.TryParse<AtlasProtocolKind>(raw, ignoreCase: true, out var kind) ? kind : AtlasProtocolKind.Icmp;
}

public sealed class AtlasProbeResultIngestionService : IAtlasProbeResultIngestionService
{
    /// <summary>
    /// Each public method opens its own connection from this string and disposes it when the method
    /// ends.
    /// </summary>
    private readonly string _clickHouseConnectionString;
    private readonly IAtlasTracerouteStoreService _tracerouteStore;
    private readonly IAtlasTracerouteHopGeolocationService _hopGeolocation;
    private readonly IAtlasHopGeoPopRttSanityService _hopGeoPopRttSanity;
    private readonly IAtlasGeoTriangulationTaskService _geoTriangulationTasks;
    private readonly IAtlasHopTriangulationService _hopTriangulation;
    private readonly IAtlasHopRefinementPlanner _hopRefinementPlanner;
    private readonly IAtlasAgentMeshProfileService _meshProfileService;
    private readonly IAtlasTriangulationRttSampleStore _triangulationRttSampleStore;
    private readonly IAtlasTriangulationContributorBestRttService _contributorBestRtt;
    private readonly IAtlasGeoTriangulationService _geoTriangulation;

    public AtlasProbeResultIngestionService(
        string clickHouseConnectionString,
        IAtlasTracerouteStoreService tracerouteStore,
        IAtlasTracerouteHopGeolocationService hopGeolocation,
        IAtlasHopGeoPopRttSanityService hopGeoPopRttSanity,
        IAtlasGeoTriangulationTaskService geoTriangulationTasks,
        IAtlasHopTriangulationService hopTriangulation,
        IAtlasHopRefinementPlanner hopRefinementPlanner,
        IAtlasAgentMeshProfileService meshProfileService,
        IAtlasTriangulationRttSampleStore triangulationRttSampleStore,
        IAtlasTriangulationContributorBestRttService contributorBestRtt,
        IAtlasGeoTriangulationService geoTriangulation)
    {
        _clickHouseConnectionString = clickHouseConnectionString;
        _tracerouteStore = tracerouteStore;
        _hopGeolocation = hopGeolocation;
        _hopGeoPopRttSanity = hopGeoPopRttSanity;
        _geoTriangulationTasks = geoTriangulationTasks;
        _hopTriangulation = hopTriangulation;
        _hopRefinementPlanner = hopRefinementPlanner;
        _meshProfileService = meshProfileService;
        _triangulationRttSampleStore = triangulationRttSampleStore;
        _contributorBestRtt = contributorBestRtt;
        _geoTriangulation = geoTriangulation;
    }

    public async Task IngestBatchAsync(
        Guid sourceAgentId,
        AtlasProbeResultBatchRequest batch,
        CancellationToken cancellationToken = default)
    {
        // An empty batch returns before any connection is opened, so nothing is written and no
        // collaborator is called.
        if (batch.Results.Count == 0)
            return;

        await using var conn = new ClickHouseConnection(_clickHouseConnectionString);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        // Raw results are written first, then the path-trace legs, both on the same open
        // connection.
        await AtlasClickHouseBulkInserter.InsertProbeResultsAsync(conn, sourceAgentId, batch.Results, cancellationToken)
            .ConfigureAwait(false);
        await AtlasClickHouseBulkInserter.InsertPathTraceLegsAsync(conn, sourceAgentId, batch.Results, cancellationToken)
            .ConfigureAwait(false);

        // The profile may be missing; a null PoP id is then passed on when the RTT rows are built.
        var sourceProfile = await _meshProfileService.FindProfileAsync(sourceAgentId, cancellationToken).ConfigureAwait(false);
        // The RTT rows are built from every result in the batch; the sample insert, best-RTT
        // upsert and PoP refinement below run only if at least one row comes out.
        var triangulationRows = AtlasClickHouseBulkInserter.BuildAllRttRows(sourceAgentId, sourceProfile?.IdAtlasPop, batch.Results);
        if (triangulationRows.Count > 0)
        {
            await _triangulationRttSampleStore.InsertSamplesAsync(conn, triangulationRows, cancellationToken).ConfigureAwait(false);
            await _contributorBestRtt.UpsertFromSampleRowsAsync(triangulationRows, cancellationToken).ConfigureAwait(false);
            // PoP refinement reads the samples just inserted, so it must stay after
            // InsertSamplesAsync, and it runs only if some result counts as a triangulation
            // sample.
            if (batch.Results.Any(AtlasGeoTriangulationEstimator.IsTriangulationSample))
                await _geoTriangulation.RefinePopFromClickHouseSamplesAsync(sourceAgentId, cancellationToken).ConfigureAwait(false);
        }

        // Hop refinement does not depend on how many RTT rows were built; any hop-refinement
        // sample in the batch triggers it.
        if (batch.Results.Any(AtlasRttTriangulationAdapters.IsHopRefinementSample))
            await _hopTriangulation.RefineFromSamplesAsync(sourceAgentId, batch.Results, cancellationToken).ConfigureAwait(false);

        foreach (var r in batch.Results)
        {
            if (r.ProtocolKind != AtlasProtocolKind.Traceroute)
                continue;
            // A traceroute result with null or empty hops is skipped entirely.
            if (r.Hops is not { Count: > 0 })
                continue;

            // Hops are stored before the filters below, so traceroutes with no public IPv4 hop or
            // a "path:" test key are still saved.
            await _tracerouteStore.IngestHopsAsync(conn, sourceAgentId, r, cancellationToken).ConfigureAwait(false);

            // Only public routable IPv4 hop addresses go on to geolocation; duplicates within one
            // traceroute are kept.
            var hopIps = r.Hops
                .Where(h => AtlasTracerouteHopGeolocationService.IsPublicRoutableIpv4(h.HopIp))
                .Select(h => h.HopIp)
                .ToList();
            if (hopIps.Count == 0)
                continue;
            // A null test key becomes an empty string and is not skipped; a key starting with
            // "path:" after trimming stops processing here.
            if ((r.TestKey?.Trim() ?? string.Empty).StartsWith("path:", StringComparison.Ordinal))
                continue;
            await _hopGeolocation.ResolveManyAsync(hopIps, cancellationToken).ConfigureAwait(false);
            await _hopRefinementPlanner.RegisterHopsForRefinementAsync(hopIps, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            // Sanitizing and enqueueing receive the full hop list, not only the filtered IPs,
            // after the IPs have been resolved and registered.
            await _hopGeoPopRttSanity
                .SanitizeHopsAfterTracerouteAsync(sourceAgentId, r.TargetAgentId, r.Hops, cancellationToken)
                .ConfigureAwait(false);
            await _geoTriangulationTasks.EnqueueHopIpsAfterTracerouteAsync(
                hopIps,
                sourceAgentId,
                r.TargetAgentId,
                r.Hops,
                cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Counts rows whose timestamp is at or after now minus the window; for example, a one-hour
    /// window at 12:00 UTC counts rows from 11:00 UTC on.
    /// </summary>
    public async Task<int> CountRecentAsync(
        TimeSpan window,
        bool excludeInternalTestRows = false,
        CancellationToken cancellationToken = default)
    {
        await using var conn = new ClickHouseConnection(_clickHouseConnectionString);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        var filters = new List<string> { "timestamp >= {since:DateTime64(3, 'UTC')}" };
        // This filter text matches the one in BuildOperatorWhereClause, so the count and the list
        // drop the same perf-test: and perf-batch: rows.
        if (excludeInternalTestRows)
            filters.Add("NOT (startsWith(test_key, 'perf-test:') OR startsWith(test_key, 'perf-batch:'))");
        cmd.CommandText = "SELECT count() FROM atlas_probe_result WHERE " + string.Join(" AND ", filters);
        cmd.Parameters.Add(new ClickHouseDbParameter
        {
            ParameterName = "since",
            Value = AtlasClickHouseTimestamps.WriteUtc(DateTime.UtcNow.Subtract(window))
        });
        var scalar = await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // If the scalar exceeds int.MaxValue, Convert.ToInt32 throws an OverflowException instead
        // of returning a count.
        return Convert.ToInt32(scalar);
    }

    public async Task<IReadOnlyList<AtlasProbeResultItem>> ListRecentAsync(
        int limit,
        Guid? sourceAgentId = null,
        bool excludeInternalTestRows = false,
        string? targetIp = null,
        CancellationToken cancellationToken = default)
    {
        var rows = new List<AtlasProbeResultItem>();

        await using var conn = new ClickHouseConnection(_clickHouseConnectionString);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // The clause names {src} and {ip} only under the same conditions that add those parameters
        // below, so the two checks must change together.
        var where = BuildOperatorWhereClause(excludeInternalTestRows, sourceAgentId, targetIp);
        cmd.CommandText = "SELECT timestamp, test_key, protocol_kind, ip_version_kind, status_kind, target_host, target_agent_id, rtt_ms, loss_percent, source_agent_id FROM atlas_probe_result"
                          + where + " ORDER BY timestamp DESC LIMIT {lim:UInt32}";
        if (sourceAgentId is not null)
        {
            cmd.Parameters.Add(new ClickHouseDbParameter {ParameterName = "src", Value = sourceAgentId.Value});
        }

        if (!string.IsNullOrWhiteSpace(targetIp))
        {
            // The parameter value is trimmed, while the whitespace-only check matches the one that
            // adds the {ip} filter.
            cmd.Parameters.Add(new ClickHouseDbParameter {ParameterName = "ip", Value = targetIp.Trim()});
        }

        // The limit is clamped to 1..500; for example, 0 becomes 1 and 1000 becomes 500.
        cmd.Parameters.Add(new ClickHouseDbParameter
        {
            ParameterName = "lim",
            Value = (uint)Math.Clamp(limit, 1, 500),
        });
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Column ordinals follow the SELECT list order; any stored version other than "ipv6"
            // reads as Ipv4, and NULL host, RTT and loss stay null.
            rows.Add(new AtlasProbeResultItem
            {
                TimestampUtc = AtlasClickHouseTimestamps.ReadDateTime64UtcColumn(reader, 0),
                TestKey = reader.GetString(1),
                ProtocolKind = AtlasProbeKindLabels.ParseProtocol(reader.GetString(2)),
                IpVersionKind = reader.GetString(3) == "ipv6" ? AtlasIpVersionKind.Ipv6 : AtlasIpVersionKind.Ipv4,
                StatusKind = AtlasProbeKindLabels.ParseStatus(reader.GetString(4)),
                TargetHost = reader.IsDBNull(5) ? null : reader.GetString(5),
                TargetAgentId = AtlasClickHouseUuid.ReadNullableGuid(reader, 6),
                RttMs = reader.IsDBNull(7) ? null : reader.GetDouble(7),
                LossPercent = reader.IsDBNull(8) ? null : reader.GetDouble(8),
                SourceAgentId = AtlasClickHouseUuid.ReadNullableGuid(reader, 9)
            });
        }

        return rows;
    }

    private static string BuildOperatorWhereClause(
        bool excludeInternalTestRows,
        Guid? sourceAgentId,
        string? targetIp = null)
    {
        var filters = new List<string>();
        if (excludeInternalTestRows)
            filters.Add("NOT (startsWith(test_key, 'perf-test:') OR startsWith(test_key, 'perf-batch:'))");
        if (sourceAgentId is not null)
            filters.Add("source_agent_id = {src:UUID}");
        if (!string.IsNullOrWhiteSpace(targetIp))
            filters.Add("(positionCaseInsensitive(coalesce(target_host, ''), {ip:String}) > 0 OR positionCaseInsensitive(test_key, {ip:String}) > 0)");
        return filters.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", filters);
    }
}
