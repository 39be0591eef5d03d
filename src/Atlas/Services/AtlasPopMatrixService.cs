/*
 * Builds a PoP-by-PoP matrix of link health over the last 24 hours. It loads the live PoPs and the
 * agent-to-PoP mapping from the relational database. Only when at least one agent is mapped does
 * it open one ClickHouse connection and read two per-agent-pair aggregates: probe results and path
 * trace legs. Each agent pair is translated to its source and target PoP and merged into one
 * shared cell dictionary keyed by the PoP pair, so several agent pairs can fold into a single
 * cell. The accumulated cells are then converted to response cells and returned next to the PoP
 * list.
 */
using AlreLio.Atlas.ClickHouse;
using AlreLio.Atlas.Hosting;
using AlreLio.Data;
using AlreLio.Shared.Api.Atlas;
using ClickHouse.Client.ADO;
using ClickHouse.Client.ADO.Parameters;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

/// <summary>
/// PoP-to-PoP matrix over the last day: agent-to-agent probe aggregates from
/// <c>atlas_probe_result</c> and path-trace legs from <c>atlas_path_trace_leg</c>, folded onto the
/// agents' mesh-profile PoPs.
/// </summary>
public sealed class AtlasPopMatrixService(
    IDbContextFactory<AlreLioDbContext> dbFactory,
    AtlasClickHouseOptions clickHouseOptions) : IAtlasPopMatrixService
{
    /// <summary>
    /// Lookback for both ClickHouse queries; AddSince turns it into a "since" bound of now minus 24
    /// hours, computed again for each query.
    /// </summary>
    private static readonly TimeSpan Window = TimeSpan.FromHours(24);

    public async Task<AtlasPopMatrixResponse> ComputeAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Soft-deleted PoPs are dropped and the rest are ordered by name; this list is returned
        // whether or not a PoP has any cell, so a PoP without traffic still appears in the matrix.
        var pops = await db.AtlasPops.AsNoTracking()
            .Where(x => x.DeletedAt == null)
            .OrderBy(x => x.Name)
            .Select(x => new AtlasPopMatrixPopItem { Id = x.Id, Name = x.Name })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Maps each agent to its PoP, using only live mesh profiles that have a PoP set; agents
        // without such a profile cannot be placed, and their ClickHouse rows are skipped later.
        // ToDictionaryAsync throws if two live profiles share one agent id.
        var popByAgent = await db.AtlasAgentMeshProfiles.AsNoTracking()
            .Where(x => x.DeletedAt == null && x.IdAtlasPop != null)
            .ToDictionaryAsync(x => x.IdAgent, x => x.IdAtlasPop!.Value, cancellationToken)
            .ConfigureAwait(false);

        // Keyed by (source PoP, target PoP). Both merge passes write into this one dictionary, so
        // the path trace pass adds to the cells the probe pass created. Two agents in the same PoP
        // produce a cell whose source and target are equal.
        var cells = new Dictionary<(Guid SourcePop, Guid TargetPop), AtlasPopMatrixPopAggregation.PopCellAccumulator>();
        // With no mapped agent, no ClickHouse row could be attributed to a PoP, so the connection
        // is skipped and the response carries the PoPs with no cells.
        if (popByAgent.Count > 0)
        {
            await using var conn = new ClickHouseConnection(clickHouseOptions.ConnectionString);
            await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
            await MergeProbeResultsAsync(conn, popByAgent, cells, cancellationToken).ConfigureAwait(false);
            await MergePathTraceLegsAsync(conn, popByAgent, cells, cancellationToken).ConfigureAwait(false);
        }

        // ToCells turns the accumulators into response cells; the PoP list is independent of which
        // cells exist.
        return new AtlasPopMatrixResponse { Pops = pops, Cells = AtlasPopMatrixPopAggregation.ToCells(cells) };
    }

    private static async Task MergeProbeResultsAsync(
        ClickHouseConnection conn,
        IReadOnlyDictionary<Guid, Guid> popByAgent,
        Dictionary<(Guid SourcePop, Guid TargetPop), AtlasPopMatrixPopAggregation.PopCellAccumulator> cells,
        CancellationToken cancellationToken)
    {
        await using var cmd = conn.CreateCommand();
        // Per agent pair: the average RTT over positive samples only, so zero RTTs do not pull the
        // average down; the total row count; the count of rows whose status is not success; and
        // the RTT of the newest positive ICMP or TCP sample. Traceroute probes and rows without a
        // target agent are excluded, and assumeNotNull removes the Nullable type that the WHERE
        // clause has already filtered.
        cmd.CommandText = """
            SELECT source_agent_id, assumeNotNull(target_agent_id),
                   avgIf(rtt_ms, rtt_ms > 0), toInt32(count()), toInt32(countIf(status_kind != 'success')),
                   argMaxIf(rtt_ms, timestamp, rtt_ms > 0 AND protocol_kind IN ('icmp', 'tcp'))
            FROM atlas_probe_result
            WHERE timestamp >= {since:DateTime64(3, 'UTC')}
              AND target_agent_id IS NOT NULL
              AND protocol_kind != 'traceroute'
            GROUP BY source_agent_id, target_agent_id
            """;
        // Binds the {since} placeholder in the query above.
        AddSince(cmd);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // A row is dropped when either agent has no PoP; an agent is looked up on each side
            // separately, so an agent pair maps to exactly one PoP pair.
            if (!popByAgent.TryGetValue(reader.GetGuid(0), out var sourcePop)
                || !popByAgent.TryGetValue(reader.GetGuid(1), out var targetPop))
            {
                continue;
            }

            double? avgRtt = reader.IsDBNull(2) ? null : Convert.ToDouble(reader.GetValue(2));
            // The counts were cast with toInt32 in SQL, so GetInt32 matches the column type.
            AtlasPopMatrixPopAggregation.MergeProbeAggregate(
                cells, sourcePop, targetPop, avgRtt, reader.GetInt32(3), reader.GetInt32(4));
            AtlasPopMatrixPopAggregation.MergeLatestIcmpTcpRtt(
                cells, sourcePop, targetPop, reader.IsDBNull(5) ? null : Convert.ToDouble(reader.GetValue(5)));
        }
    }

    /// <summary>
    /// Folds in, per agent pair, the max RTT and loss percent of the newest leg by captured_at.
    /// There is no direction filter, so a row takes the newest leg of either direction stored under
    /// that source and target.
    /// </summary>
    private static async Task MergePathTraceLegsAsync(
        ClickHouseConnection conn,
        IReadOnlyDictionary<Guid, Guid> popByAgent,
        Dictionary<(Guid SourcePop, Guid TargetPop), AtlasPopMatrixPopAggregation.PopCellAccumulator> cells,
        CancellationToken cancellationToken)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT source_agent_id, target_agent_id, argMax(max_rtt_ms, captured_at), argMax(loss_percent, captured_at)
            FROM atlas_path_trace_leg
            WHERE captured_at >= {since:DateTime64(3, 'UTC')}
            GROUP BY source_agent_id, target_agent_id
            """;
        AddSince(cmd);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            if (!popByAgent.TryGetValue(reader.GetGuid(0), out var sourcePop)
                || !popByAgent.TryGetValue(reader.GetGuid(1), out var targetPop))
            {
                continue;
            }

            // Both values come from the same newest leg, because both argMax calls order by
            // captured_at.
            AtlasPopMatrixPopAggregation.MergePathTraceRtt(
                cells, sourcePop, targetPop, reader.IsDBNull(2) ? null : Convert.ToDouble(reader.GetValue(2)));
            AtlasPopMatrixPopAggregation.MergePathTraceLoss(
                cells, sourcePop, targetPop, reader.IsDBNull(3) ? null : Convert.ToDouble(reader.GetValue(3)));
        }
    }

    /// <summary>
    /// Bound to now minus Window, formatted by AtlasClickHouseTimestamps.WriteUtc for the
    /// DateTime64(3, 'UTC') placeholder.
    /// </summary>
    private static void AddSince(ClickHouseCommand cmd) =>
        cmd.Parameters.Add(new ClickHouseDbParameter
        {
            ParameterName = "since",
            Value = AtlasClickHouseTimestamps.WriteUtc(DateTime.UtcNow.Subtract(Window)),
        });
}
