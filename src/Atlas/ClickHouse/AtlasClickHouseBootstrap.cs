/*
 * Applies ClickHouse schema migrations and then runs one-time data repairs on the Atlas tables.
 * ApplyMigrationsAsync loads .sql scripts from a directory on disk or, if none is found, from
 * embedded resources. It splits each script into single statements and runs them in name order on
 * one open connection. It then rebuilds atlas_path_trace_leg when that table's sort key does not
 * lead with the agent pair, fills the table from recent traceroute probe results if it is empty,
 * and finally fills atlas_triangulation_rtt_sample from several source tables if that table is
 * empty. Each repair step is gated by existence and row-count checks, so a rerun against populated
 * tables skips those copies and inserts.
 */
using System.Data;
using System.Reflection;
using ClickHouse.Client.ADO;
using ClickHouse.Client.Utility;
using AlreLio.Shared.Hosting;

namespace AlreLio.Atlas.ClickHouse;

public static class AtlasClickHouseBootstrap
{
    /// <summary>
    /// Table whose sort key EnsurePathTraceLegSortKeyAsync checks and which
    /// BackfillPathTraceLegIfEmptyAsync fills. It also feeds the last step of the unified RTT
    /// backfill.
    /// </summary>
    private const string PathTraceLegTable = "atlas_path_trace_leg";
    /// <summary>
    /// Staging table used to rebuild the leg table with the agent-pair sort key.
    /// PathTraceLegSortedCreateSql creates it under this same literal name, so the two must stay in
    /// step.
    /// </summary>
    private const string PathTraceLegSortedStagingTable = "atlas_path_trace_leg_sorted";
    /// <summary>
    /// Builds one leg row per trace from traceroute probe results of the last 30 days whose test
    /// key ends in :outbound or :return. argMax takes each column from the row with the latest
    /// timestamp, so a trace reported twice keeps its newest status and loss. The key suffix picks
    /// the direction, e.g. a key ending :return gives 'return'. max_rtt_ms is the trace's largest
    /// hop RTT from the joined subquery, or NULL when the trace has no hops.
    /// </summary>
    private const string PathTraceLegBackfillSql = """
        INSERT INTO atlas_path_trace_leg (
            captured_at, source_agent_id, target_agent_id, direction_kind, trace_id,
            max_rtt_ms, status_kind, loss_percent, test_key)
        SELECT
            max(pr.timestamp) AS captured_at,
            argMax(pr.source_agent_id, pr.timestamp) AS source_agent_id,
            argMax(assumeNotNull(pr.target_agent_id), pr.timestamp) AS target_agent_id,
            argMax(if(endsWith(pr.test_key, ':return'), 'return', 'outbound'), pr.timestamp) AS direction_kind,
            pr.trace_id AS trace_id,
            any(hop.max_rtt_ms) AS max_rtt_ms,
            argMax(pr.status_kind, pr.timestamp) AS status_kind,
            argMax(pr.loss_percent, pr.timestamp) AS loss_percent,
            argMax(pr.test_key, pr.timestamp) AS test_key
        FROM atlas_probe_result AS pr
        LEFT JOIN (
            SELECT trace_id, max(rtt_ms) AS max_rtt_ms
            FROM atlas_traceroute_hop
            GROUP BY trace_id
        ) AS hop ON pr.trace_id = hop.trace_id
        WHERE pr.protocol_kind = 'traceroute'
          AND pr.trace_id IS NOT NULL
          AND pr.target_agent_id IS NOT NULL
          AND (endsWith(pr.test_key, ':outbound') OR endsWith(pr.test_key, ':return'))
          AND pr.timestamp >= now() - INTERVAL 30 DAY
        GROUP BY pr.trace_id, hop.max_rtt_ms
        """;
    /// <summary>
    /// Target layout for the rebuild: ordered by source, target and direction before time, with the
    /// same monthly partitions and 30-day TTL. The copy uses INSERT ... SELECT *, which matches
    /// columns by position, so the source table must have the same columns in this order.
    /// </summary>
    private const string PathTraceLegSortedCreateSql = """
        CREATE TABLE IF NOT EXISTS atlas_path_trace_leg_sorted
        (
            captured_at DateTime64(3, 'UTC'),
            source_agent_id UUID,
            target_agent_id UUID,
            direction_kind LowCardinality(String),
            trace_id UUID,
            max_rtt_ms Nullable(Float64),
            status_kind LowCardinality(String),
            loss_percent Nullable(Float64),
            test_key String,
            path_round_id UUID DEFAULT toUUID('00000000-0000-0000-0000-000000000000')
        )
        ENGINE = MergeTree
        PARTITION BY toYYYYMM(captured_at)
        ORDER BY (source_agent_id, target_agent_id, direction_kind, captured_at, trace_id)
        TTL captured_at + INTERVAL 30 DAY
        """;

    /// <summary>
    /// Unified RTT sample table; the backfill into it runs only while it holds no rows.
    /// </summary>
    private const string TriangulationRttSampleTable = "atlas_triangulation_rtt_sample";

    /// <summary>
    /// Copies every row of atlas_triangulation_sample as a successful mesh sample against a pop.
    /// The test key is rebuilt as 'triangulation:' followed by the landmark id.
    /// </summary>
    private const string LegacyTriangulationSampleBackfillSql = """
        INSERT INTO atlas_triangulation_rtt_sample (
            timestamp, target_kind, id_atlas_pop, id_agent, target_ip,
            id_atlas_traceroute_hop_geo, probe_source_kind, landmark_id,
            source_agent_id, rtt_ms, status_kind, id_atlas_ripe_measurement,
            test_key, protocol_kind, trace_id, hop_index, direction_kind)
        SELECT
            timestamp,
            'pop',
            NULL,
            NULL,
            NULL,
            NULL,
            'mesh',
            landmark_id,
            source_agent_id,
            rtt_ms,
            'success',
            NULL,
            concat('triangulation:', toString(landmark_id)),
            NULL,
            NULL,
            NULL,
            NULL
        FROM atlas_triangulation_sample
        """;

    /// <summary>
    /// Pop triangulation probes with positive RTT. The landmark id is read from the test key after
    /// its 14-character 'triangulation:' prefix; substring is 1-based, so it starts at 15.
    /// </summary>
    private const string ProbeResultPopTriangulationBackfillSql = """
        INSERT INTO atlas_triangulation_rtt_sample (
            timestamp, target_kind, id_atlas_pop, id_agent, target_ip,
            id_atlas_traceroute_hop_geo, probe_source_kind, landmark_id,
            source_agent_id, rtt_ms, status_kind, id_atlas_ripe_measurement,
            test_key, protocol_kind, trace_id, hop_index, direction_kind)
        SELECT
            timestamp,
            'pop',
            NULL,
            NULL,
            NULL,
            NULL,
            'mesh',
            toUUID(substring(test_key, 15)),
            source_agent_id,
            rtt_ms,
            status_kind,
            NULL,
            test_key,
            protocol_kind,
            trace_id,
            NULL,
            NULL
        FROM atlas_probe_result
        WHERE rtt_ms > 0
          AND startsWith(test_key, 'triangulation:')
        """;

    /// <summary>
    /// Hop refinement probes with positive RTT. The target IP is the rest of the test key after the
    /// 15-character 'hop_refinement:' prefix, hence the start at 16.
    /// </summary>
    private const string ProbeResultHopRefinementBackfillSql = """
        INSERT INTO atlas_triangulation_rtt_sample (
            timestamp, target_kind, id_atlas_pop, id_agent, target_ip,
            id_atlas_traceroute_hop_geo, probe_source_kind, landmark_id,
            source_agent_id, rtt_ms, status_kind, id_atlas_ripe_measurement,
            test_key, protocol_kind, trace_id, hop_index, direction_kind)
        SELECT
            timestamp,
            'traceroute_hop',
            NULL,
            NULL,
            substring(test_key, 16),
            NULL,
            'mesh',
            NULL,
            source_agent_id,
            rtt_ms,
            status_kind,
            NULL,
            test_key,
            protocol_kind,
            trace_id,
            NULL,
            NULL
        FROM atlas_probe_result
        WHERE rtt_ms > 0
          AND startsWith(test_key, 'hop_refinement:')
        """;

    /// <summary>
    /// Remaining agent-to-agent probes. The NOT filters exclude the triangulation and
    /// hop_refinement prefixes and the :outbound/:return suffixes, and traceroute is excluded by
    /// protocol. As a result, this insert takes none of the rows the other three probe-result
    /// inserts select.
    /// </summary>
    private const string ProbeResultMeshAgentBackfillSql = """
        INSERT INTO atlas_triangulation_rtt_sample (
            timestamp, target_kind, id_atlas_pop, id_agent, target_ip,
            id_atlas_traceroute_hop_geo, probe_source_kind, landmark_id,
            source_agent_id, rtt_ms, status_kind, id_atlas_ripe_measurement,
            test_key, protocol_kind, trace_id, hop_index, direction_kind)
        SELECT
            timestamp,
            'agent',
            NULL,
            target_agent_id,
            target_host,
            NULL,
            'mesh',
            NULL,
            source_agent_id,
            rtt_ms,
            status_kind,
            NULL,
            test_key,
            protocol_kind,
            trace_id,
            NULL,
            NULL
        FROM atlas_probe_result
        WHERE rtt_ms > 0
          AND target_agent_id IS NOT NULL
          AND protocol_kind != 'traceroute'
          AND NOT startsWith(test_key, 'triangulation:')
          AND NOT startsWith(test_key, 'hop_refinement:')
          AND NOT (endsWith(test_key, ':outbound') OR endsWith(test_key, ':return'))
        """;

    /// <summary>
    /// Traceroute path legs taken straight from probe results: one sample per probe row with
    /// positive RTT, with direction taken from the key suffix.
    /// </summary>
    private const string ProbeResultPathTraceLegBackfillSql = """
        INSERT INTO atlas_triangulation_rtt_sample (
            timestamp, target_kind, id_atlas_pop, id_agent, target_ip,
            id_atlas_traceroute_hop_geo, probe_source_kind, landmark_id,
            source_agent_id, rtt_ms, status_kind, id_atlas_ripe_measurement,
            test_key, protocol_kind, trace_id, hop_index, direction_kind)
        SELECT
            timestamp,
            'agent',
            NULL,
            target_agent_id,
            NULL,
            NULL,
            'mesh',
            NULL,
            source_agent_id,
            rtt_ms,
            status_kind,
            NULL,
            test_key,
            protocol_kind,
            trace_id,
            NULL,
            if(endsWith(test_key, ':return'), 'return', 'outbound')
        FROM atlas_probe_result
        WHERE rtt_ms > 0
          AND protocol_kind = 'traceroute'
          AND target_agent_id IS NOT NULL
          AND (endsWith(test_key, ':outbound') OR endsWith(test_key, ':return'))
        """;

    /// <summary>
    /// One sample per traceroute hop with positive RTT. It targets the hop IP, keeps hop index and
    /// direction, and always writes status as 'success'.
    /// </summary>
    private const string TracerouteHopRttBackfillSql = """
        INSERT INTO atlas_triangulation_rtt_sample (
            timestamp, target_kind, id_atlas_pop, id_agent, target_ip,
            id_atlas_traceroute_hop_geo, probe_source_kind, landmark_id,
            source_agent_id, rtt_ms, status_kind, id_atlas_ripe_measurement,
            test_key, protocol_kind, trace_id, hop_index, direction_kind)
        SELECT
            timestamp,
            'traceroute_hop',
            NULL,
            target_agent_id,
            hop_ip,
            NULL,
            'mesh',
            NULL,
            source_agent_id,
            rtt_ms,
            'success',
            NULL,
            test_key,
            'traceroute',
            trace_id,
            hop_index,
            direction_kind
        FROM atlas_traceroute_hop
        WHERE rtt_ms > 0
        """;

    /// <summary>
    /// One agent sample per leg row, using the leg's largest hop RTT. Legs whose max_rtt_ms is NULL
    /// drop out, since NULL &gt; 0 does not pass the filter.
    /// </summary>
    private const string PathTraceLegRttBackfillSql = """
        INSERT INTO atlas_triangulation_rtt_sample (
            timestamp, target_kind, id_atlas_pop, id_agent, target_ip,
            id_atlas_traceroute_hop_geo, probe_source_kind, landmark_id,
            source_agent_id, rtt_ms, status_kind, id_atlas_ripe_measurement,
            test_key, protocol_kind, trace_id, hop_index, direction_kind)
        SELECT
            captured_at,
            'agent',
            NULL,
            target_agent_id,
            NULL,
            NULL,
            'mesh',
            NULL,
            source_agent_id,
            max_rtt_ms,
            status_kind,
            NULL,
            test_key,
            'traceroute',
            trace_id,
            NULL,
            direction_kind
        FROM atlas_path_trace_leg
        WHERE max_rtt_ms > 0
        """;

    /// <summary>
    /// Returns without connecting for a blank connection string, and also when no scripts are
    /// found, in which case the repair steps are skipped too. Any failing statement throws and
    /// stops everything after it.
    /// </summary>
    public static async Task ApplyMigrationsAsync(
        string connectionString,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
            return;

        var scripts = ResolveMigrationScripts();
        if (scripts.Count == 0)
            return;

        await using var conn = new ClickHouseConnection(connectionString);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        foreach (var script in scripts)
        {
            // Each statement from SplitStatements runs as its own command, in script order.
            foreach (var statement in SplitStatements(script))
            {
                await using var cmd = conn.CreateCommand();
                cmd.CommandText = statement;
                await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        // The leg backfill must come before the unified backfill, because the unified backfill's
        // last step reads atlas_path_trace_leg.
        await EnsurePathTraceLegSortKeyAsync(conn, cancellationToken).ConfigureAwait(false);
        await BackfillPathTraceLegIfEmptyAsync(conn, cancellationToken).ConfigureAwait(false);
        await BackfillUnifiedRttSampleIfEmptyAsync(conn, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Disk scripts take precedence over embedded ones, and the two sources are never mixed.
    /// Ordering is ordinal, so '10_x.sql' runs before '9_x.sql', while zero-padded names such as
    /// '009' and '010' keep numeric order.
    /// </summary>
    internal static IReadOnlyList<string> ResolveMigrationScripts()
    {
        var directory = ResolveMigrationsDirectory();
        if (directory != null)
        {
            return Directory.GetFiles(directory, "*.sql")
                .OrderBy(x => x, StringComparer.Ordinal)
                .Select(path => File.ReadAllText(path))
                .ToList();
        }

        return LoadEmbeddedMigrationScripts();
    }

    /// <summary>
    /// Looks first beside the running binary, then four directories up under AlreLio.Atlas. For
    /// example, a base of /r/a/b/c/d/ resolves to /r/AlreLio.Atlas/Migrations/ClickHouse. Returns
    /// null when neither directory exists.
    /// </summary>
    private static string? ResolveMigrationsDirectory()
    {
        var runtime = Path.Combine(AppContext.BaseDirectory, "Migrations", "ClickHouse");
        if (Directory.Exists(runtime))
            return runtime;

        var sourceCandidate = Path.GetFullPath(Path.Combine(
            AppContext.BaseDirectory, "..", "..", "..", "..", "AlreLio.Atlas", "Migrations", "ClickHouse"));
        return Directory.Exists(sourceCandidate) ? sourceCandidate : null;
    }

    /// <summary>
    /// Selects resources whose name contains 'Migrations.ClickHouse.' and ends in .sql in any
    /// letter case, sorted ordinally by full resource name.
    /// </summary>
    private static IReadOnlyList<string> LoadEmbeddedMigrationScripts()
    {
        var assembly = typeof(AtlasClickHouseBootstrap).Assembly;
        return assembly.GetManifestResourceNames()
            .Where(name => name.Contains("Migrations.ClickHouse.", StringComparison.Ordinal)
                && name.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
            .OrderBy(name => name, StringComparer.Ordinal)
            .Select(ReadEmbeddedScript)
            .ToList();
    }

    /// <summary>
    /// Throws when the named resource yields no stream. Names come from GetManifestResourceNames,
    /// so each is expected to resolve.
    /// </summary>
    private static string ReadEmbeddedScript(string resourceName)
    {
        using var stream = typeof(AtlasClickHouseBootstrap).Assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Embedded ClickHouse migration resource not found: {resourceName}");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Splits on newlines and ends a statement at any line whose trimmed text ends in ';'. Lines
    /// starting with '--' are dropped whole, and a semicolon in the middle of a line does not split
    /// it. Example: '-- note\nCREATE TABLE t (x UInt8);\n;\nSELECT 1' yields 'CREATE TABLE t (x
    /// UInt8)' and then 'SELECT 1'.
    /// </summary>
    internal static IEnumerable<string> SplitStatements(string script)
    {
        var current = new System.Text.StringBuilder();
        foreach (var line in script.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith("--", StringComparison.Ordinal))
                continue;

            current.AppendLine(line);
            if (trimmed.EndsWith(";", StringComparison.Ordinal))
            {
                var statement = current.ToString().Trim();
                current.Clear();
                // A statement that is only ';' has length 1 and is skipped.
                if (statement.Length > 1)
                    yield return statement.TrimEnd(';').Trim();
            }
        }

        // Text after the last semicolon still counts as a statement, so a script need not end with
        // ';'. A blank tail yields nothing.
        var leftover = current.ToString().Trim();
        if (leftover.Length > 0)
            yield return leftover.TrimEnd(';').Trim();
    }
    /// <summary>
    /// Runs only while the unified table exists and is empty, then appends from each existing
    /// source in a fixed order. Any row already in the unified table skips every source.
    /// </summary>
    private static async Task BackfillUnifiedRttSampleIfEmptyAsync(
        ClickHouseConnection conn,
        CancellationToken cancellationToken)
    {
        if (!await TableExistsAsync(conn, TriangulationRttSampleTable, cancellationToken).ConfigureAwait(false))
            return;

        var unifiedCount = await ScalarUInt64Async(conn, $"SELECT count() FROM {TriangulationRttSampleTable}", cancellationToken)
            .ConfigureAwait(false);
        if (unifiedCount > 0)
            return;

        // The legacy copy also requires rows in its source. The other sources run their inserts
        // even when empty, which then add nothing.
        if (await TableExistsAsync(conn, "atlas_triangulation_sample", cancellationToken).ConfigureAwait(false))
        {
            var legacyCount = await ScalarUInt64Async(conn, "SELECT count() FROM atlas_triangulation_sample", cancellationToken)
                .ConfigureAwait(false);
            if (legacyCount > 0)
                await ExecuteBackfillAsync(conn, LegacyTriangulationSampleBackfillSql, cancellationToken)
                    .ConfigureAwait(false);
        }

        if (await TableExistsAsync(conn, "atlas_probe_result", cancellationToken).ConfigureAwait(false))
        {
            await ExecuteBackfillAsync(conn, ProbeResultPopTriangulationBackfillSql, cancellationToken)
                .ConfigureAwait(false);
            await ExecuteBackfillAsync(conn, ProbeResultHopRefinementBackfillSql, cancellationToken)
                .ConfigureAwait(false);
            await ExecuteBackfillAsync(conn, ProbeResultMeshAgentBackfillSql, cancellationToken)
                .ConfigureAwait(false);
            await ExecuteBackfillAsync(conn, ProbeResultPathTraceLegBackfillSql, cancellationToken)
                .ConfigureAwait(false);
        }

        if (await TableExistsAsync(conn, "atlas_traceroute_hop", cancellationToken).ConfigureAwait(false))
            await ExecuteBackfillAsync(conn, TracerouteHopRttBackfillSql, cancellationToken).ConfigureAwait(false);

        if (await TableExistsAsync(conn, PathTraceLegTable, cancellationToken).ConfigureAwait(false))
            await ExecuteBackfillAsync(conn, PathTraceLegRttBackfillSql, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs one backfill INSERT and discards the result. A server error propagates and stops the
    /// backfills that follow.
    /// </summary>
    private static async Task ExecuteBackfillAsync(
        ClickHouseConnection conn,
        string sql,
        CancellationToken cancellationToken)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Fills atlas_path_trace_leg only when it exists and has zero rows; existing legs are never
    /// touched.
    /// </summary>
    private static async Task BackfillPathTraceLegIfEmptyAsync(
        ClickHouseConnection conn,
        CancellationToken cancellationToken)
    {
        if (!await TableExistsAsync(conn, PathTraceLegTable, cancellationToken).ConfigureAwait(false))
            return;

        var legCount = await ScalarUInt64Async(conn, $"SELECT count() FROM {PathTraceLegTable}", cancellationToken)
            .ConfigureAwait(false);
        if (legCount > 0)
            return;

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = PathTraceLegBackfillSql;
        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Rebuilds atlas_path_trace_leg when its sort key does not put target_agent_id before
    /// direction_kind. Steps: create staging, copy rows, swap names, then drop the old data, which
    /// by then sits under the staging name.
    /// </summary>
    private static async Task EnsurePathTraceLegSortKeyAsync(
        ClickHouseConnection conn,
        CancellationToken cancellationToken)
    {
        if (!await TableExistsAsync(conn, PathTraceLegTable, cancellationToken).ConfigureAwait(false))
            return;

        var sortingKey = await ReadSortingKeyAsync(conn, PathTraceLegTable, cancellationToken).ConfigureAwait(false);
        if (HasAgentPairSortKey(sortingKey))
            return;

        await using (var create = conn.CreateCommand())
        {
            create.CommandText = PathTraceLegSortedCreateSql;
            await create.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // A staging table that already has rows, e.g. from a run stopped before the swap, is
        // reused as is and the copy is skipped.
        var stagingCount = await ScalarUInt64Async(
            conn,
            $"SELECT count() FROM {PathTraceLegSortedStagingTable}",
            cancellationToken).ConfigureAwait(false);
        if (stagingCount == 0)
        {
            var sourceCount = await ScalarUInt64Async(
                conn,
                $"SELECT count() FROM {PathTraceLegTable}",
                cancellationToken).ConfigureAwait(false);
            if (sourceCount > 0)
            {
                await using var copy = conn.CreateCommand();
                copy.CommandText = $"INSERT INTO {PathTraceLegSortedStagingTable} SELECT * FROM {PathTraceLegTable}";
                await copy.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        var rebuiltCount = await ScalarUInt64Async(
            conn,
            $"SELECT count() FROM {PathTraceLegSortedStagingTable}",
            cancellationToken).ConfigureAwait(false);
        // When nothing was copied there is nothing to swap. The empty staging table stays, and the
        // old table keeps its key until it has rows.
        if (rebuiltCount == 0)
            return;

        // EXCHANGE TABLES swaps the two names in one statement, so the leg table name points at
        // the rebuilt data.
        await using (var exchange = conn.CreateCommand())
        {
            exchange.CommandText = $"EXCHANGE TABLES {PathTraceLegTable} AND {PathTraceLegSortedStagingTable}";
            await exchange.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // After the swap the staging name holds the old table, which is dropped.
        await using var drop = conn.CreateCommand();
        drop.CommandText = $"DROP TABLE IF EXISTS {PathTraceLegSortedStagingTable}";
        await drop.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// True when target_agent_id appears and either comes before direction_kind or direction_kind
    /// is absent. For 'source_agent_id, target_agent_id, direction_kind, captured_at, trace_id',
    /// target is at 17 and direction at 34, so the result is true; 'direction_kind, captured_at,
    /// target_agent_id' gives false. Matching is by substring, and a null or blank key gives false,
    /// which triggers a rebuild.
    /// </summary>
    internal static bool HasAgentPairSortKey(string? sortingKey)
    {
        if (string.IsNullOrWhiteSpace(sortingKey))
            return false;

        var targetIndex = sortingKey.IndexOf("target_agent_id", StringComparison.Ordinal);
        if (targetIndex < 0)
            return false;

        var directionIndex = sortingKey.IndexOf("direction_kind", StringComparison.Ordinal);
        return directionIndex < 0 || targetIndex < directionIndex;
    }

    /// <summary>
    /// Counts matching rows in system.tables for the connection's current database. The name is
    /// bound to the {name:String} query parameter rather than spliced into the SQL.
    /// </summary>
    private static async Task<bool> TableExistsAsync(
        ClickHouseConnection conn,
        string tableName,
        CancellationToken cancellationToken)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT count()
            FROM system.tables
            WHERE database = currentDatabase() AND name = {name:String}
            """;
        cmd.Parameters.Add(new global::ClickHouse.Client.ADO.Parameters.ClickHouseDbParameter
        {
            ParameterName = "name",
            Value = tableName
        });

        var count = await ScalarUInt64Async(cmd, cancellationToken).ConfigureAwait(false);
        return count != 0;
    }

    /// <summary>
    /// Returns the table's sorting_key text from system.tables, or null when no row matches or the
    /// value is NULL.
    /// </summary>
    private static async Task<string?> ReadSortingKeyAsync(
        ClickHouseConnection conn,
        string tableName,
        CancellationToken cancellationToken)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT sorting_key
            FROM system.tables
            WHERE database = currentDatabase() AND name = {name:String}
            LIMIT 1
            """;
        cmd.Parameters.Add(new global::ClickHouse.Client.ADO.Parameters.ClickHouseDbParameter
        {
            ParameterName = "name",
            Value = tableName
        });

        var result = await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return result == null || result is DBNull ? null : Convert.ToString(result);
    }

    /// <summary>
    /// Runs a scalar query and converts the result to ulong, treating null or DBNull as 0; used for
    /// count() queries.
    /// </summary>
    private static async Task<ulong> ScalarUInt64Async(
        ClickHouseConnection conn,
        string sql,
        CancellationToken cancellationToken)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        var result = await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return result == null || result is DBNull ? 0 : Convert.ToUInt64(result);
    }

    /// <summary>
    /// Same conversion, for a command that already carries its parameters.
    /// </summary>
    private static async Task<ulong> ScalarUInt64Async(System.Data.Common.DbCommand cmd, CancellationToken cancellationToken)
    {
        var result = await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return result == null || result is DBNull ? 0 : Convert.ToUInt64(result);
    }

    /// <summary>
    /// Blocking entry point that runs ApplyMigrationsAsync through SyncOverAsync.Run with the same
    /// arguments.
    /// </summary>
    public static void ApplyMigrations(string connectionString, CancellationToken cancellationToken = default)
    {
        SyncOverAsync.Run(() => ApplyMigrationsAsync(connectionString, cancellationToken));
    }
}
