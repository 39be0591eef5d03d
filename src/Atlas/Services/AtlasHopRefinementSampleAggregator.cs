/*
 * Reads recent hop-refinement RTT samples from the ClickHouse table atlas_triangulation_rtt_sample
 * for a set of hop IPs. The two public list methods share the same steps: they drop blank IPs,
 * trim and de-duplicate the rest, and return an empty list when nothing is left or the table does
 * not exist. They then bind one placeholder per IP plus a start time taken from the configured
 * aggregation window, and run one grouped query on a fresh connection. One method returns raw RTT
 * arrays per observer agent. The other returns sample counts per hop, POP and agent.
 */
using System.Data.Common;
using ClickHouse.Client.ADO;
using ClickHouse.Client.ADO.Parameters;
using AlreLio.Atlas.ClickHouse;
using AlreLio.Shared.Configuration;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Holds one source agent's RTT values in milliseconds. When several hop IPs are queried together,
/// the query groups only by agent, so one batch mixes the RTTs of all those hops.
/// </summary>
public sealed record AtlasHopRefinementObserverBatch(
    Guid SourceAgentId,
    IReadOnlyList<double> RttMsValues);

/// <summary>
/// Holds the number of matching samples for one combination of hop IP, POP and source agent. The
/// POP is null when the sample row has none.
/// </summary>
public sealed record AtlasHopRefinementPopSampleRow(
    string HopIp,
    Guid? IdAtlasPop,
    Guid SourceAgentId,
    int SampleCount);

public sealed class AtlasHopRefinementSampleAggregator : IAtlasHopRefinementSampleAggregator
{
    private readonly string _clickHouseConnectionString;
    private readonly AtlasConfig _atlasConfig;

    public AtlasHopRefinementSampleAggregator(string clickHouseConnectionString, AtlasConfig atlasConfig)
    {
        _clickHouseConnectionString = clickHouseConnectionString;
        _atlasConfig = atlasConfig;
    }

    public Task<IReadOnlyList<AtlasHopRefinementObserverBatch>> ListObserverBatchesAsync(
        string hopIp,
        CancellationToken cancellationToken = default)
    {
        // The single-hop entry point throws on a blank IP, whereas the list form returns an empty
        // result for blank input.
        if (string.IsNullOrWhiteSpace(hopIp))
        {
            throw new ArgumentException("Hop IP is required.", nameof(hopIp));
        }

        return ListObserverBatchesForHopIpsAsync(new[] { hopIp.Trim() }, cancellationToken);
    }

    public async Task<IReadOnlyList<AtlasHopRefinementObserverBatch>> ListObserverBatchesForHopIpsAsync(
        IReadOnlyList<string> hopIps,
        CancellationToken cancellationToken = default)
    {
        if (hopIps == null || hopIps.Count == 0)
        {
            return Array.Empty<AtlasHopRefinementObserverBatch>();
        }

        var ips = hopIps
            .Where(ip => !string.IsNullOrWhiteSpace(ip))
            .Select(ip => ip.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (ips.Count == 0)
        {
            return Array.Empty<AtlasHopRefinementObserverBatch>();
        }

        // This check opens its own connection first, so a missing table gives an empty result
        // instead of a query error.
        if (!await TableExistsAsync(cancellationToken).ConfigureAwait(false))
        {
            return Array.Empty<AtlasHopRefinementObserverBatch>();
        }

        // The window is counted back from now: with TriangulationAggregationWindowHours set to 24,
        // only samples from the last 24 hours are read.
        var since = DateTime.UtcNow.AddHours(-_atlasConfig.TriangulationAggregationWindowHours);
        var ipIn = FormatStringInClause(ips);
        var batches = new List<AtlasHopRefinementObserverBatch>();

        await using var conn = new ClickHouseConnection(_clickHouseConnectionString);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Keeps only successful samples with a positive RTT from mesh probes whose test key starts
        // with hop_refinement:. groupArray gathers each agent's RTTs into one array.
        cmd.CommandText = $$"""
            SELECT source_agent_id, groupArray(rtt_ms) AS rtts
            FROM atlas_triangulation_rtt_sample
            WHERE target_kind = 'traceroute_hop'
              AND target_ip IN ({{ipIn}})
              AND timestamp >= {since:DateTime64(3, 'UTC')}
              AND status_kind = 'success'
              AND rtt_ms > 0
              AND probe_source_kind = 'mesh'
              AND startsWith(ifNull(test_key, ''), 'hop_refinement:')
            GROUP BY source_agent_id
            """;
        // Must receive the same ips list used to build ipIn so that each ipN placeholder lines up
        // with its value.
        AddStringInParameters(cmd, ips);
        cmd.Parameters.Add(new ClickHouseDbParameter
        {
            ParameterName = "since",
            Value = AtlasClickHouseTimestamps.WriteUtc(since),
        });

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var sourceAgentId = reader.GetGuid(0);
            var rtts = AtlasTriangulationSampleAggregator.ReadFloat64Array(reader, 1).ToList();
            // Agents whose array comes back empty are skipped.
            if (rtts.Count > 0)
            {
                batches.Add(new AtlasHopRefinementObserverBatch(sourceAgentId, rtts));
            }
        }

        return batches;
    }

    public async Task<IReadOnlyList<AtlasHopRefinementPopSampleRow>> ListPopHopRefinementSampleCountsAsync(
        IReadOnlyList<string> hopIps,
        CancellationToken cancellationToken = default)
    {
        if (hopIps == null || hopIps.Count == 0)
        {
            return Array.Empty<AtlasHopRefinementPopSampleRow>();
        }

        var ips = hopIps
            .Where(ip => !string.IsNullOrWhiteSpace(ip))
            .Select(ip => ip.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (ips.Count == 0)
        {
            return Array.Empty<AtlasHopRefinementPopSampleRow>();
        }

        if (!await TableExistsAsync(cancellationToken).ConfigureAwait(false))
        {
            return Array.Empty<AtlasHopRefinementPopSampleRow>();
        }

        var since = DateTime.UtcNow.AddHours(-_atlasConfig.TriangulationAggregationWindowHours);
        var ipIn = FormatStringInClause(ips);
        var rows = new List<AtlasHopRefinementPopSampleRow>();

        await using var conn = new ClickHouseConnection(_clickHouseConnectionString);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Grouping by target_ip, id_atlas_pop and source_agent_id produces one count row for each
        // distinct combination.
        cmd.CommandText = $$"""
            SELECT target_ip, id_atlas_pop, source_agent_id, count() AS sample_count
            FROM atlas_triangulation_rtt_sample
            WHERE target_kind = 'traceroute_hop'
              AND target_ip IN ({{ipIn}})
              AND timestamp >= {since:DateTime64(3, 'UTC')}
              AND status_kind = 'success'
              AND rtt_ms > 0
              AND probe_source_kind = 'mesh'
              AND startsWith(ifNull(test_key, ''), 'hop_refinement:')
            GROUP BY target_ip, id_atlas_pop, source_agent_id
            """;
        AddStringInParameters(cmd, ips);
        cmd.Parameters.Add(new ClickHouseDbParameter
        {
            ParameterName = "since",
            Value = AtlasClickHouseTimestamps.WriteUtc(since),
        });

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var hopIp = reader.GetString(0);
            Guid? idAtlasPop = AtlasClickHouseUuid.ReadNullableGuid(reader, 1);
            var sourceAgentId = reader.GetGuid(2);
            // count() comes back as an unsigned integer. Convert.ToInt32 would throw
            // OverflowException for a count above int.MaxValue.
            var sampleCount = Convert.ToInt32(reader.GetValue(3));
            if (sampleCount > 0)
            {
                rows.Add(new AtlasHopRefinementPopSampleRow(hopIp, idAtlasPop, sourceAgentId, sampleCount));
            }
        }

        return rows;
    }

    /// <summary>
    /// Looks the table up by name in system.tables within the connection's current database and
    /// reports true when at least one row matches.
    /// </summary>
    private async Task<bool> TableExistsAsync(CancellationToken cancellationToken)
    {
        await using var conn = new ClickHouseConnection(_clickHouseConnectionString);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT count()
            FROM system.tables
            WHERE database = currentDatabase() AND name = {name:String}
            """;
        cmd.Parameters.Add(new ClickHouseDbParameter
        {
            ParameterName = "name",
            Value = "atlas_triangulation_rtt_sample",
        });

        var scalar = await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // Convert.ToUInt64 accepts whatever numeric type the driver returns for count().
        return Convert.ToUInt64(scalar) > 0;
    }

    /// <summary>
    /// Only the number of values is used. For three values this yields "{ip0:String}, {ip1:String},
    /// {ip2:String}", so IP text never enters the SQL string itself.
    /// </summary>
    private static string FormatStringInClause(IReadOnlyList<string> values)
    {
        return string.Join(", ", values.Select((_, index) => "{ip" + index + ":String}"));
    }

    /// <summary>
    /// Binds values[index] under the name "ip" + index, matching the placeholders produced by
    /// FormatStringInClause for the same list.
    /// </summary>
    private static void AddStringInParameters(DbCommand cmd, IReadOnlyList<string> values)
    {
        for (var index = 0; index < values.Count; index++)
        {
            cmd.Parameters.Add(new ClickHouseDbParameter
            {
                ParameterName = "ip" + index,
                Value = values[index],
            });
        }
    }
}
