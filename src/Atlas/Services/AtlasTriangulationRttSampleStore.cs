/*
 * Reads and writes round-trip-time samples in one ClickHouse table for triangulating traceroute
 * hops and POPs. Inserts turn each row into SQL literals and join them into a single multi-row
 * INSERT. The read methods filter to successful samples with positive RTT, mostly inside a window
 * that looks back a configured number of hours, and return median, count or best-RTT aggregates.
 * Deletes run as ALTER TABLE DELETE statements. Nearly every operation first checks that the table
 * exists in the current database and returns empty or does nothing if it does not; most public
 * methods open their own connection for that check and another for the main statement.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using ClickHouse.Client.ADO;
using ClickHouse.Client.ADO.Parameters;
using AlreLio.Atlas.ClickHouse;
using AlreLio.Shared.Configuration;

namespace AlreLio.Atlas.Services;

/// <summary>
/// The connection string is used to open a fresh ClickHouse connection per call, and the config
/// supplies the look-back window in hours that the windowed queries subtract from the current UTC
/// time.
/// </summary>
public sealed class AtlasTriangulationRttSampleStore(
    string clickHouseConnectionString,
    AtlasConfig atlasConfig) : IAtlasTriangulationRttSampleStore
{
    private readonly string _clickHouseConnectionString = clickHouseConnectionString;
    private readonly AtlasConfig _atlasConfig = atlasConfig;

    /// <summary>
    /// Used in every statement below and in the existence check against system.tables, so renaming
    /// the table means changing only this value.
    /// </summary>
    internal const string TableName = "atlas_triangulation_rtt_sample";

    /// <summary>
    /// Returns before opening any connection when there is nothing to write; otherwise opens a
    /// connection that is disposed when this method returns and hands it to the overload that
    /// builds the statement.
    /// </summary>
    public async Task InsertSamplesAsync(
        IReadOnlyList<AtlasTriangulationRttSampleRow> rows,
        CancellationToken cancellationToken = default)
    {
        if (rows.Count == 0)
        {
            return;
        }

        await using var conn = new ClickHouseConnection(_clickHouseConnectionString);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        await InsertSamplesAsync(conn, rows, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Callers that already hold an open connection use this overload directly; its existence check
    /// runs on that same connection. If the table is missing, the rows are dropped without an
    /// error.
    /// </summary>
    public async Task InsertSamplesAsync(
        ClickHouseConnection connection,
        IReadOnlyList<AtlasTriangulationRttSampleRow> rows,
        CancellationToken cancellationToken = default)
    {
        if (rows.Count == 0)
        {
            return;
        }

        if (!await TableExistsAsync(connection, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        var sql = new StringBuilder();
        // The column order here must match the order of the values appended per row below: there
        // are 17 columns and 17 appended values, and any mismatch would shift values into the
        // wrong columns or fail the insert.
        sql.Append($"""
            INSERT INTO {TableName} (
                timestamp, target_kind, id_atlas_pop, id_agent, target_ip,
                id_atlas_traceroute_hop_geo, probe_source_kind, landmark_id,
                source_agent_id, rtt_ms, status_kind, id_atlas_ripe_measurement,
                test_key, protocol_kind, trace_id, hop_index, direction_kind)
            VALUES
            """);

        // All rows go into one VALUES list, with a comma before every tuple except the first, so a
        // batch of three rows produces (..),(..),(..) and is sent in a single round trip.
        for (var i = 0; i < rows.Count; i++)
        {
            if (i > 0)
            {
                sql.Append(',');
            }

            var row = rows[i];
            // Target kind, POP id, agent id and target IP come from the nested target object;
            // every other column comes from the row itself.
            var target = row.Target;
            sql.Append('(');
            sql.Append(AtlasClickHouseSqlLiterals.DateTime64Utc(row.TimestampUtc)).Append(',');
            sql.Append(AtlasClickHouseSqlLiterals.StringLiteral(target.TargetKindLabel)).Append(',');
            sql.Append(AtlasClickHouseSqlLiterals.NullableUuid(target.IdAtlasPop)).Append(',');
            sql.Append(AtlasClickHouseSqlLiterals.NullableUuid(target.IdAgent)).Append(',');
            sql.Append(AtlasClickHouseSqlLiterals.StringLiteral(target.TargetIp)).Append(',');
            sql.Append(AtlasClickHouseSqlLiterals.NullableUuid(row.IdAtlasTracerouteHopGeo)).Append(',');
            sql.Append(AtlasClickHouseSqlLiterals.StringLiteral(row.ProbeSourceKind)).Append(',');
            sql.Append(AtlasClickHouseSqlLiterals.NullableUuid(row.LandmarkId)).Append(',');
            sql.Append(AtlasClickHouseSqlLiterals.NullableUuid(row.SourceAgentId)).Append(',');
            // Formatted with the invariant culture so that 12.5 is written as 12.5 under any
            // thread culture; a comma decimal separator would split the value into two columns
            // inside the VALUES tuple.
            sql.Append(row.RttMs.ToString(CultureInfo.InvariantCulture)).Append(',');
            sql.Append(AtlasClickHouseSqlLiterals.StringLiteral(row.StatusKind)).Append(',');
            sql.Append(AtlasClickHouseSqlLiterals.NullableUuid(row.IdAtlasRipeMeasurement)).Append(',');
            sql.Append(AtlasClickHouseSqlLiterals.StringLiteral(row.TestKey)).Append(',');
            sql.Append(AtlasClickHouseSqlLiterals.StringLiteral(row.ProtocolKind)).Append(',');
            sql.Append(AtlasClickHouseSqlLiterals.NullableUuid(row.TraceId)).Append(',');
            sql.Append(AtlasClickHouseSqlLiterals.NullableInt32(row.HopIndex)).Append(',');
            sql.Append(AtlasClickHouseSqlLiterals.StringLiteral(row.DirectionKind));
            sql.Append(')');
        }

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql.ToString();
        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Default-window overload: with a 24-hour setting, samples since now minus 24 hours are
    /// counted, and there is no upper bound.
    /// </summary>
    public Task<IReadOnlyList<AtlasTriangulationContributorObserverBatch>> ListHopContributorBatchesAsync(
        IReadOnlyList<string> hopIps,
        CancellationToken cancellationToken = default) =>
        ListHopContributorBatchesAsync(
            hopIps,
            DateTime.UtcNow.AddHours(-_atlasConfig.TriangulationAggregationWindowHours),
            samplesUntilUtc: null,
            cancellationToken: cancellationToken);

    public async Task<IReadOnlyList<AtlasTriangulationContributorObserverBatch>> ListHopContributorBatchesAsync(
        IReadOnlyList<string> hopIps,
        DateTime samplesSinceUtc,
        DateTime? samplesUntilUtc,
        CancellationToken cancellationToken = default)
    {
        if (hopIps is null || hopIps.Count == 0)
        {
            return [];
        }

        var ips = hopIps
            .Where(ip => !string.IsNullOrWhiteSpace(ip))
            .Select(ip => ip.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();

        if (ips.Count == 0)
        {
            return [];
        }

        return await QueryUnifiedHopContributorBatchesAsync(ips, samplesSinceUtc, samplesUntilUtc, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Cheap SQL-aggregated median per (target_ip, probe_source, landmark, source_agent)
    /// for traceroute hops.
    /// </summary>
    public async Task<IReadOnlyList<AtlasHopObserverRttMedian>> ListHopObserverRttMediansAsync(
        IReadOnlyList<string> hopIps,
        CancellationToken cancellationToken = default)
    {
        if (hopIps is null || hopIps.Count == 0)
        {
            return [];
        }

        var ips = hopIps
            .Where(ip => !string.IsNullOrWhiteSpace(ip))
            .Select(ip => ip.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();

        if (ips.Count == 0)
        {
            return [];
        }

        if (!await TableExistsAsync(cancellationToken).ConfigureAwait(false))
        {
            return [];
        }

        // The window is measured from the moment of the call; with a setting of 6 hours, only
        // samples from the last six hours are included in the medians.
        var since = DateTime.UtcNow.AddHours(-_atlasConfig.TriangulationAggregationWindowHours);
        // The requested IPs are written as quoted literals into the IN list, while the time bound
        // is passed as a typed parameter.
        var ipIn = FormatStringInClause(ips);
        var medians = new List<AtlasHopObserverRttMedian>();

        await using var conn = new ClickHouseConnection(_clickHouseConnectionString);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText =
            $$"""
            SELECT
                target_ip,
                probe_source_kind,
                landmark_id,
                source_agent_id,
                median(rtt_ms) AS rtt_ms
            FROM {{TableName}}
            WHERE target_kind = 'traceroute_hop'
              AND target_ip IN ({{ipIn}})
              AND timestamp >= {since:DateTime64(3, 'UTC')}
              AND status_kind = 'success'
              AND rtt_ms > 0
            GROUP BY target_ip, probe_source_kind, landmark_id, source_agent_id
            """;
        cmd.Parameters.Add(new ClickHouseDbParameter
        {
            ParameterName = "since",
            Value = AtlasClickHouseTimestamps.WriteUtc(since),
        });

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Groups whose target IP is NULL are skipped, so every returned median has a hop IP.
            if (reader.IsDBNull(0))
            {
                continue;
            }

            // Landmark and source agent may be NULL in the table and stay null here; the median is
            // taken per IP, probe source, landmark and source agent over successful samples with
            // positive RTT.
            medians.Add(new AtlasHopObserverRttMedian(
                HopIp: reader.GetString(0),
                ProbeSourceKind: reader.GetString(1),
                LandmarkId: reader.IsDBNull(2) ? null : reader.GetGuid(2),
                SourceAgentId: reader.IsDBNull(3) ? null : reader.GetGuid(3),
                RttMs: reader.GetDouble(4)));
        }

        return medians;
    }

    /// <summary>
    /// Unlike the median query, this one does not group by target IP, so each batch counts samples
    /// across all requested IPs together for one probe source, landmark, source agent and sample
    /// kind.
    /// </summary>
    private async Task<IReadOnlyList<AtlasTriangulationContributorObserverBatch>>
        QueryUnifiedHopContributorBatchesAsync(
            IReadOnlyList<string> ips,
            DateTime sinceUtc,
            DateTime? untilUtc,
            CancellationToken cancellationToken)
    {
        if (!await TableExistsAsync(cancellationToken).ConfigureAwait(false))
        {
            return [];
        }

        var ipIn = FormatStringInClause(ips);
        var batches = new List<AtlasTriangulationContributorObserverBatch>();
        // The upper-bound condition and its parameter are added under the same check, so the until
        // placeholder never appears in the SQL without a bound value.
        var untilClause = untilUtc.HasValue
            ? " AND timestamp <= {until:DateTime64(3, 'UTC')}"
            : string.Empty;

        await using var conn = new ClickHouseConnection(_clickHouseConnectionString);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using var cmd = conn.CreateCommand();
        // The multiIf picks the first matching branch: a ripe row with a test key of
        // hop_refinement:x is classed as ripe, not hop_refinement. Beside traceroute_hop rows, pop
        // rows probed by ripe whose target IP is in the list are counted too. Rows whose test key
        // starts with perf-test: or perf-batch: are excluded.
        cmd.CommandText =
            $$"""
            SELECT
                probe_source_kind,
                landmark_id,
                source_agent_id,
                multiIf(
                probe_source_kind = 'ripe', 'ripe',
                startsWith(ifNull(test_key, ''), 'hop_refinement:'), 'hop_refinement',
                trace_id IS NOT NULL, 'path_trace_hop',
                'mesh_hop') AS sample_kind,
                count() AS sample_count,
                max(timestamp) AS last_sample_at
            FROM {{TableName}}
            WHERE (
                (target_kind = 'traceroute_hop' AND target_ip IN ({{ipIn}}))
                OR (target_kind = 'pop' AND probe_source_kind = 'ripe' AND target_ip IN ({{ipIn}}))
              )
              AND timestamp >= {since:DateTime64(3, 'UTC')}{{untilClause}}
              AND status_kind = 'success'
              AND rtt_ms > 0
              AND (test_key IS NULL OR NOT (startsWith(test_key, 'perf-test:') OR startsWith(test_key, 'perf-batch:')))
            GROUP BY probe_source_kind, landmark_id, source_agent_id, sample_kind
            """;
        cmd.Parameters.Add(new ClickHouseDbParameter
        {
            ParameterName = "since",
            Value = AtlasClickHouseTimestamps.WriteUtc(sinceUtc),
        });

        if (untilUtc.HasValue)
        {
            cmd.Parameters.Add(new ClickHouseDbParameter
            {
                ParameterName = "until",
                Value = AtlasClickHouseTimestamps.WriteUtc(untilUtc.Value),
            });
        }

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var probeSourceKind = reader.GetString(0);
            var landmarkId = reader.IsDBNull(1) ? (Guid?)null : reader.GetGuid(1);
            var sourceAgentId = reader.IsDBNull(2) ? (Guid?)null : reader.GetGuid(2);
            // multiIf always returns one of its strings; the mesh_hop fallback matches its final
            // branch.
            var sampleKind = reader.IsDBNull(3) ? "mesh_hop" : reader.GetString(3);
            // count() arrives as an unsigned integer; Convert.ToInt32 throws OverflowException if
            // a group ever exceeds int.MaxValue.
            var sampleCount = Convert.ToInt32(reader.GetValue(4));
            if (sampleCount <= 0)
            {
                continue;
            }

            var lastSampleAt = reader.IsDBNull(5)
                ? (DateTime?)null
                : AtlasClickHouseTimestamps.ReadDateTime64UtcColumn(reader, 5);
            // The batches carry the sample count and last-sample time but an empty RTT list; the
            // individual RTT values are not read by this query.
            batches.Add(new AtlasTriangulationContributorObserverBatch(
                probeSourceKind,
                landmarkId,
                sourceAgentId,
                Array.Empty<double>(),
                sampleKind,
                lastSampleAt,
                sampleCount));
        }

        return batches;
    }

    /// <summary>
    /// An empty POP id returns nothing before any connection is opened. Samples are limited to
    /// pop-targeted rows with a landmark, matched through the scope clause built from the given
    /// source agents.
    /// </summary>
    public async Task<IReadOnlyList<AtlasTriangulationContributorObserverBatch>> ListPopContributorBatchesAsync(
        Guid idAtlasPop,
        IReadOnlyList<Guid> sourceAgentIdsForPop,
        CancellationToken cancellationToken = default)
    {
        if (idAtlasPop == Guid.Empty)
        {
            return [];
        }

        if (!await TableExistsAsync(cancellationToken).ConfigureAwait(false))
        {
            return [];
        }

        var since = DateTime.UtcNow.AddHours(-_atlasConfig.TriangulationAggregationWindowHours);
        // The scope clause text is spliced into the WHERE clause as it stands; it is the only part
        // of the query that can refer to the pop parameter bound below.
        var popScope = AtlasTriangulationRttSamplePopScope.BuildMatchClause(sourceAgentIdsForPop);
        var batches = new List<AtlasTriangulationContributorObserverBatch>();

        await using var conn = new ClickHouseConnection(_clickHouseConnectionString);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using var cmd = conn.CreateCommand();
        // Here only two sample kinds exist: ripe for rows probed by ripe and pop_triangulation for
        // everything else.
        cmd.CommandText =
            $$"""
            SELECT
                probe_source_kind,
                landmark_id,
                source_agent_id,
                multiIf(
                probe_source_kind = 'ripe', 'ripe',
                'pop_triangulation') AS sample_kind,
                count() AS sample_count,
                max(timestamp) AS last_sample_at
            FROM {{TableName}}
            WHERE target_kind = 'pop'
              AND {{popScope}}
              AND timestamp >= {since:DateTime64(3, 'UTC')}
              AND status_kind = 'success'
              AND rtt_ms > 0
              AND landmark_id IS NOT NULL
            GROUP BY probe_source_kind, landmark_id, source_agent_id, sample_kind
            """;
        cmd.Parameters.Add(new ClickHouseDbParameter { ParameterName = "pop", Value = idAtlasPop });
        cmd.Parameters.Add(new ClickHouseDbParameter
        {
            ParameterName = "since",
            Value = AtlasClickHouseTimestamps.WriteUtc(since),
        });

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var probeSourceKind = reader.GetString(0);
            // Read without a null check because the WHERE clause already requires landmark_id IS
            // NOT NULL.
            var landmarkId = reader.GetGuid(1);
            var sourceAgentId = reader.IsDBNull(2) ? (Guid?)null : reader.GetGuid(2);
            var sampleKind = reader.IsDBNull(3) ? "pop_triangulation" : reader.GetString(3);
            var sampleCount = Convert.ToInt32(reader.GetValue(4));
            if (sampleCount <= 0)
            {
                continue;
            }

            var lastSampleAt = reader.IsDBNull(5)
                ? (DateTime?)null
                : AtlasClickHouseTimestamps.ReadDateTime64UtcColumn(reader, 5);
            batches.Add(new AtlasTriangulationContributorObserverBatch(
                probeSourceKind,
                landmarkId,
                sourceAgentId,
                Array.Empty<double>(),
                sampleKind,
                lastSampleAt,
                sampleCount));
        }

        return batches;
    }

    public Task<IReadOnlyList<AtlasPopTriangulationLandmarkBatch>> ListPopLandmarkBatchesAsync(
        Guid idAtlasPop,
        IReadOnlyList<Guid> sourceAgentIdsForPop,
        CancellationToken cancellationToken = default) =>
        ListPopLandmarkBatchesFromContributorBatchesAsync(idAtlasPop, sourceAgentIdsForPop, "mesh", cancellationToken);

    public Task<IReadOnlyList<AtlasPopTriangulationLandmarkBatch>> ListPopRipeObserverBatchesAsync(
        Guid idAtlasPop,
        IReadOnlyList<Guid> sourceAgentIdsForPop,
        CancellationToken cancellationToken = default) =>
        ListPopLandmarkBatchesFromContributorBatchesAsync(idAtlasPop, sourceAgentIdsForPop, "ripe", cancellationToken);

    /// <summary>
    /// Runs the full contributor query and keeps only batches whose probe source equals the given
    /// kind (mesh or ripe, compared ordinally), so each of the two wrappers above issues its own
    /// database query.
    /// </summary>
    private async Task<IReadOnlyList<AtlasPopTriangulationLandmarkBatch>> ListPopLandmarkBatchesFromContributorBatchesAsync(
        Guid idAtlasPop,
        IReadOnlyList<Guid> sourceAgentIdsForPop,
        string probeSourceKind,
        CancellationToken cancellationToken)
    {
        return (await ListPopContributorBatchesAsync(idAtlasPop, sourceAgentIdsForPop, cancellationToken)
            .ConfigureAwait(false))
            .Where(batch => string.Equals(
                batch.ProbeSourceKind,
                probeSourceKind,
                StringComparison.Ordinal))
            .Select(batch => new AtlasPopTriangulationLandmarkBatch(
                batch.LandmarkId ?? Guid.Empty,
                batch.SourceAgentId ?? Guid.Empty,
                batch.RttMsValues,
                batch.LastSampleDetectedAtUtc))
            .ToList();
    }

    public Task<IReadOnlyList<AtlasTriangulationLandmarkBatch>> ListPopLandmarkBatchesForAgentAsync(
        Guid sourceAgentId,
        CancellationToken cancellationToken = default) =>
        ListPopLandmarkBatchesForAgentCoreAsync(sourceAgentId, cancellationToken);

    /// <summary>
    /// The input is cleaned the same way as in the read methods, and the existence check is skipped
    /// when nothing remains after cleaning.
    /// </summary>
    public async Task DeleteForHopIpsAsync(
        IReadOnlyList<string> hopIps,
        CancellationToken cancellationToken = default)
    {
        if (hopIps is null || hopIps.Count == 0)
        {
            return;
        }

        var ips = hopIps
            .Where(ip => !string.IsNullOrWhiteSpace(ip))
            .Select(ip => ip.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();

        if (ips.Count == 0 || !await TableExistsAsync(cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        await using var conn = new ClickHouseConnection(_clickHouseConnectionString);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        var ipIn = FormatStringInClause(ips);
        await using var cmd = conn.CreateCommand();
        // Only traceroute_hop rows are removed; pop rows with the same target IP stay. ClickHouse
        // runs ALTER TABLE DELETE as a mutation, which by default completes in the background
        // after the statement returns.
        cmd.CommandText =
            $"""
            ALTER TABLE {TableName} DELETE
            WHERE target_kind = 'traceroute_hop'
              AND target_ip IN ({ipIn})
            """;

        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// One delete statement is issued per distinct, non-empty source agent id, all on the same
    /// connection; an empty list returns before the existence check.
    /// </summary>
    public async Task DeletePopSamplesForSourceAgentsAsync(
        IReadOnlyList<Guid> sourceAgentIds,
        CancellationToken cancellationToken = default)
    {
        if (sourceAgentIds.Count == 0)
        {
            return;
        }

        if (!await TableExistsAsync(cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        await using var conn = new ClickHouseConnection(_clickHouseConnectionString);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        foreach (var sourceAgentId in sourceAgentIds.Distinct())
        {
            if (sourceAgentId == Guid.Empty)
            {
                continue;
            }

            await using var cmd = conn.CreateCommand();
            cmd.CommandText =
                $$"""
                ALTER TABLE {{TableName}} DELETE
                WHERE target_kind = 'pop'
                  AND source_agent_id = {src:UUID}
                """;
            cmd.Parameters.Add(new ClickHouseDbParameter { ParameterName = "src", Value = sourceAgentId });
            await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns the raw RTTs per landmark for one source agent inside the configured window, using
    /// groupArray instead of an aggregate so the caller receives every value.
    /// </summary>
    private async Task<IReadOnlyList<AtlasTriangulationLandmarkBatch>> ListPopLandmarkBatchesForAgentCoreAsync(
        Guid sourceAgentId,
        CancellationToken cancellationToken)
    {
        if (sourceAgentId == Guid.Empty)
        {
            return [];
        }

        if (!await TableExistsAsync(cancellationToken).ConfigureAwait(false))
        {
            return [];
        }

        var since = DateTime.UtcNow.AddHours(-_atlasConfig.TriangulationAggregationWindowHours);
        var batches = new List<AtlasTriangulationLandmarkBatch>();

        await using var conn = new ClickHouseConnection(_clickHouseConnectionString);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText =
            $$"""
            SELECT landmark_id, groupArray(rtt_ms) AS rtts
            FROM {{TableName}}
            WHERE target_kind = 'pop'
              AND source_agent_id = {src:UUID}
              AND timestamp >= {since:DateTime64(3, 'UTC')}
              AND status_kind = 'success'
              AND rtt_ms > 0
              AND landmark_id IS NOT NULL
            GROUP BY landmark_id
            """;
        cmd.Parameters.Add(new ClickHouseDbParameter { ParameterName = "src", Value = sourceAgentId });
        cmd.Parameters.Add(new ClickHouseDbParameter
        {
            ParameterName = "since",
            Value = AtlasClickHouseTimestamps.WriteUtc(since),
        });

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var landmarkId = reader.GetGuid(0);
            // Groups that yield no values are skipped, so each returned batch has at least one
            // RTT.
            var rtts = AtlasTriangulationSampleAggregator.ReadFloat64Array(reader, 1).ToList();
            if (rtts.Count == 0)
            {
                continue;
            }

            batches.Add(new AtlasTriangulationLandmarkBatch(landmarkId, rtts));
        }

        return batches;
    }

    /// <summary>
    /// Each optional filter adds one condition and, further down, its parameter under the same
    /// test, keeping the placeholders and bound values paired. Filters are joined with AND, and
    /// with no filters the WHERE keyword is left out entirely.
    /// </summary>
    public async Task<IReadOnlyList<AtlasTriangulationRttSampleListItem>> ListRecentAsync(
        int limit,
        Guid? sourceAgentId = null,
        string? targetIp = null,
        string? probeSourceKind = null,
        string? targetKind = null,
        bool excludeInternalTestRows = true,
        CancellationToken cancellationToken = default)
    {
        if (!await TableExistsAsync(cancellationToken).ConfigureAwait(false))
        {
            return [];
        }

        var rows = new List<AtlasTriangulationRttSampleListItem>();
        var filters = new List<string>();
        if (sourceAgentId is not null)
        {
            filters.Add("source_agent_id = {src:UUID}");
        }

        if (!string.IsNullOrWhiteSpace(targetIp))
        {
            filters.Add("positionCaseInsensitive(coalesce(target_ip, ''), {ip:String}) > 0");
        }

        if (!string.IsNullOrWhiteSpace(probeSourceKind))
        {
            filters.Add("probe_source_kind = {probeSource:String}");
        }

        if (!string.IsNullOrWhiteSpace(targetKind))
        {
            filters.Add("target_kind = {targetKind:String}");
        }

        // By default, rows whose test key starts with perf-test: or perf-batch: are hidden;
        // passing false lists them too.
        if (excludeInternalTestRows)
        {
            filters.Add(
                "(test_key IS NULL OR NOT (startsWith(test_key, 'perf-test:') OR startsWith(test_key, 'perf-batch:')))");
        }

        var whereClause = filters.Count == 0 ? string.Empty : $" WHERE {string.Join(" AND ", filters)}";

        await using var conn = new ClickHouseConnection(_clickHouseConnectionString);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText =
            $$"""
            SELECT timestamp, target_kind, target_ip, id_agent, id_atlas_pop, probe_source_kind,
                   landmark_id, source_agent_id, rtt_ms, status_kind, test_key, protocol_kind,
                   trace_id, hop_index, direction_kind
            FROM {{TableName}}{{whereClause}} ORDER BY timestamp DESC LIMIT {lim:UInt32}
            """;
        if (sourceAgentId is not null)
        {
            cmd.Parameters.Add(new ClickHouseDbParameter { ParameterName = "src", Value = sourceAgentId.Value });
        }

        if (!string.IsNullOrWhiteSpace(targetIp))
        {
            cmd.Parameters.Add(new ClickHouseDbParameter { ParameterName = "ip", Value = targetIp.Trim() });
        }

        if (!string.IsNullOrWhiteSpace(probeSourceKind))
        {
            cmd.Parameters.Add(new ClickHouseDbParameter { ParameterName = "probeSource", Value = probeSourceKind.Trim() });
        }

        if (!string.IsNullOrWhiteSpace(targetKind))
        {
            cmd.Parameters.Add(new ClickHouseDbParameter { ParameterName = "targetKind", Value = targetKind.Trim() });
        }

        // The limit is clamped into 1..500, so 0 or a negative value returns at most one row and
        // 1000 returns at most 500.
        cmd.Parameters.Add(new ClickHouseDbParameter
        {
            ParameterName = "lim",
            Value = (uint)Math.Clamp(limit, 1, 500),
        });

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            rows.Add(new AtlasTriangulationRttSampleListItem
            {
                TimestampUtc = AtlasClickHouseTimestamps.ReadDateTime64UtcColumn(reader, 0),
                TargetKind = reader.GetString(1),
                TargetIp = reader.IsDBNull(2) ? null : reader.GetString(2),
                IdAgent = AtlasClickHouseUuid.ReadNullableGuid(reader, 3),
                IdAtlasPop = AtlasClickHouseUuid.ReadNullableGuid(reader, 4),
                ProbeSourceKind = reader.GetString(5),
                LandmarkId = AtlasClickHouseUuid.ReadNullableGuid(reader, 6),
                SourceAgentId = AtlasClickHouseUuid.ReadNullableGuid(reader, 7),
                RttMs = reader.GetDouble(8),
                StatusKind = reader.GetString(9),
                TestKey = reader.IsDBNull(10) ? null : reader.GetString(10),
                ProtocolKind = reader.IsDBNull(11) ? null : reader.GetString(11),
                TraceId = AtlasClickHouseUuid.ReadNullableGuid(reader, 12),
                HopIndex = reader.IsDBNull(13) ? null : reader.GetInt32(13),
                DirectionKind = reader.IsDBNull(14) ? null : reader.GetString(14),
            });
        }

        return rows;
    }

    /// <summary>
    /// Unlike the windowed queries, this one has no time bound and covers every stored successful
    /// sample for the requested hop IPs. For each group it returns the smallest RTT, the timestamp
    /// of that minimum via argMin, and the group's sample count.
    /// </summary>
    public async Task<IReadOnlyList<AtlasTriangulationContributorBestRttBackfillRow>>
        ListHopBestRttForBackfillAsync(
            IReadOnlyList<string> hopIps,
            CancellationToken cancellationToken = default)
    {
        if (hopIps is null || hopIps.Count == 0)
        {
            return [];
        }

        var ips = hopIps
            .Where(ip => !string.IsNullOrWhiteSpace(ip))
            .Select(ip => ip.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();

        if (ips.Count == 0)
        {
            return [];
        }

        if (!await TableExistsAsync(cancellationToken).ConfigureAwait(false))
        {
            return [];
        }

        var ipIn = FormatStringInClause(ips);
        var rows = new List<AtlasTriangulationContributorBestRttBackfillRow>();

        await using var conn = new ClickHouseConnection(_clickHouseConnectionString);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText =
            $$"""
            SELECT
                target_ip,
                probe_source_kind,
                landmark_id,
                source_agent_id,
                multiIf(
                probe_source_kind = 'ripe', 'ripe',
                startsWith(ifNull(test_key, ''), 'hop_refinement:'), 'hop_refinement',
                trace_id IS NOT NULL, 'path_trace_hop',
                'mesh_hop') AS sample_kind,
                min(rtt_ms) AS best_rtt_ms,
                argMin(timestamp, rtt_ms) AS best_detected_at,
                count() AS sample_count
            FROM {{TableName}}
            WHERE target_kind = 'traceroute_hop'
              AND target_ip IN ({{ipIn}})
              AND status_kind = 'success'
              AND rtt_ms > {minRtt:Float64}
              AND (test_key IS NULL OR NOT (startsWith(test_key, 'perf-test:') OR startsWith(test_key, 'perf-batch:')))
            GROUP BY target_ip, probe_source_kind, landmark_id, source_agent_id, sample_kind
            """;
        // The RTT lower bound is passed as a Float64 parameter with value 0, so only strictly
        // positive RTTs are considered.
        cmd.Parameters.Add(new ClickHouseDbParameter
        {
            ParameterName = "minRtt",
            Value = 0d,
        });

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            if (reader.IsDBNull(0))
            {
                continue;
            }

            var bestRttMs = reader.GetDouble(5);
            // Groups whose best RTT is not positive are dropped before they become backfill rows.
            if (bestRttMs <= 0)
            {
                continue;
            }

            // Every row is labelled traceroute_hop with no POP id, matching the target kind the
            // query filters on.
            rows.Add(new AtlasTriangulationContributorBestRttBackfillRow(
                TargetKind: "traceroute_hop",
                TargetIp: reader.GetString(0),
                IdAtlasPop: null,
                ProbeSourceKind: reader.GetString(1),
                SampleKind: reader.IsDBNull(4) ? "mesh_hop" : reader.GetString(4),
                SourceAgentId: reader.IsDBNull(3) ? null : reader.GetGuid(3),
                LandmarkId: reader.IsDBNull(2) ? null : reader.GetGuid(2),
                BestRttMs: bestRttMs,
                BestDetectedAtUtc: AtlasClickHouseTimestamps.ReadDateTime64UtcColumn(reader, 6),
                SampleCountTotal: Convert.ToInt32(reader.GetValue(7))));
        }

        return rows;
    }

    /// <summary>
    /// Alternate observed hop IPs in ClickHouse that agree on forward octets 3–4 with the requested address.
    /// </summary>
    public async Task<IReadOnlyList<string>> FindAlternateHopTargetIpsByLastTwoOctetsAsync(
        string requestedHopIp,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(requestedHopIp))
        {
            return [];
        }

        var trimmed = requestedHopIp.Trim();
        var parts = trimmed.Split('.');
        // Only the last two parts must parse as a byte (0–255); the first two are not checked, so
        // a.b.20.30 is still accepted.
        if (parts.Length != 4
            || !byte.TryParse(parts[2], out _)
            || !byte.TryParse(parts[3], out _))
        {
            return [];
        }

        if (!await TableExistsAsync(cancellationToken).ConfigureAwait(false))
        {
            return [];
        }

        var sinceUtc = DateTime.UtcNow.AddHours(-_atlasConfig.TriangulationAggregationWindowHours);
        var alternateIps = new List<string>();

        await using var conn = new ClickHouseConnection(_clickHouseConnectionString);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using var cmd = conn.CreateCommand();
        // ClickHouse arrays are 1-based, so elements 3 and 4 of splitByChar are the third and
        // fourth octets. The comparison is textual, so 020 in the request does not match 20 in a
        // stored address.
        cmd.CommandText =
            $$"""
            SELECT target_ip
            FROM {{TableName}}
            WHERE target_ip != {requested:String}
              AND splitByChar('.', target_ip)[3] = {octet3:String}
              AND splitByChar('.', target_ip)[4] = {octet4:String}
              AND timestamp >= {since:DateTime64(3, 'UTC')}
              AND status_kind = 'success'
              AND rtt_ms > 0
              AND (
                target_kind = 'traceroute_hop'
                OR (target_kind = 'pop' AND probe_source_kind = 'ripe')
              )
              AND (test_key IS NULL OR NOT (startsWith(test_key, 'perf-test:') OR startsWith(test_key, 'perf-batch:')))
            GROUP BY target_ip
            ORDER BY count() DESC
            LIMIT 5
            """;
        cmd.Parameters.Add(new ClickHouseDbParameter
        {
            ParameterName = "requested",
            Value = trimmed,
        });
        // The original text of each part is bound, not the parsed byte.
        cmd.Parameters.Add(new ClickHouseDbParameter
        {
            ParameterName = "octet3",
            Value = parts[2],
        });
        cmd.Parameters.Add(new ClickHouseDbParameter
        {
            ParameterName = "octet4",
            Value = parts[3],
        });
        cmd.Parameters.Add(new ClickHouseDbParameter
        {
            ParameterName = "since",
            Value = AtlasClickHouseTimestamps.WriteUtc(sinceUtc),
        });

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            if (reader.IsDBNull(0))
            {
                continue;
            }

            var candidate = reader.GetString(0).Trim();
            // The requested address is excluded again after trimming the stored value, which
            // covers stored IPs that differ from the request only by surrounding whitespace.
            if (candidate.Length > 0 && !string.Equals(candidate, trimmed, StringComparison.Ordinal))
            {
                alternateIps.Add(candidate);
            }
        }

        return alternateIps;
    }

    /// <summary>
    /// Opens a separate connection only for the check, so callers that use this overload open one
    /// connection for the check and another for their own query.
    /// </summary>
    private async Task<bool> TableExistsAsync(CancellationToken cancellationToken)
    {
        await using var conn = new ClickHouseConnection(_clickHouseConnectionString);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        return await TableExistsAsync(conn, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<bool> TableExistsAsync(
        ClickHouseConnection conn,
        CancellationToken cancellationToken) =>
        await TableExistsAsync(conn, TableName, cancellationToken).ConfigureAwait(false);

    private static async Task<bool> TableExistsAsync(
        ClickHouseConnection conn,
        string tableName,
        CancellationToken cancellationToken)
    {
        // Looks only in the connection's current database, matching how the other statements refer
        // to the table without a database prefix.
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT count()
            FROM system.tables
            WHERE database = currentDatabase() AND name = {name:String}
            """;
        cmd.Parameters.Add(new ClickHouseDbParameter { ParameterName = "name", Value = tableName });
        var scalar = await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // True only when exactly one matching row is counted; a count of 0 means the table is
        // absent, and callers then return empty or skip their write.
        return Convert.ToUInt64(scalar) == 1;
    }

    /// <summary>
    /// Each value is wrapped in single quotes after doubling backslashes and single quotes, so
    /// O'Brien becomes 'O''Brien' and a\b becomes 'a\\b'; the items are joined with a comma and a
    /// space for use inside an IN list.
    /// </summary>
    private static string FormatStringInClause(IReadOnlyList<string> values) =>
        string.Join(", ", values.Select(value => "'" + value
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("'", "''", StringComparison.Ordinal) + "'"));
}
