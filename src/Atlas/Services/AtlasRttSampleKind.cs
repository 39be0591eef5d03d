/*
 * Sorts RTT rows into sample kinds and maps each kind, together with the row's target and
 * direction, to an ingestion label for the feed. One precedence decides the kind: RIPE source
 * first, then a hop-refinement test key, then a trace id, then target kind. That precedence is
 * written out for persistence rows, for list items and as ClickHouse multiIf expressions for
 * queries.
 */
using AlreLio.Atlas.ClickHouse;
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Services;

/// <summary>Classification of RTT rows for the Atlas sample feed and triangulation.</summary>
internal static class AtlasRttSampleKind
{
    internal const string Ripe = "ripe";
    internal const string HopRefinement = "hop_refinement";
    internal const string PathTraceHop = "path_trace_hop";
    internal const string MeshHop = "mesh_hop";
    internal const string PopTriangulation = "pop_triangulation";

    /// <summary>SQL snippet aligned with <see cref="ResolveFromSampleRow" />.</summary>
    internal const string ClickHouseHopSampleKindExpression = """
        multiIf(
            probe_source_kind = 'ripe', 'ripe',
            startsWith(ifNull(test_key, ''), 'hop_refinement:'), 'hop_refinement',
            trace_id IS NOT NULL, 'path_trace_hop',
            'mesh_hop')
        """;

    internal const string ClickHousePopSampleKindExpression = """
        multiIf(
            probe_source_kind = 'ripe', 'ripe',
            'pop_triangulation')
        """;

    /// <summary>
    /// Kind for a whole batch of pop probes: ripe for RIPE sources, pop_triangulation for anything
    /// else.
    /// </summary>
    internal static string ForPopBatch(string probeSourceKind)
        => string.Equals(probeSourceKind, Ripe, StringComparison.Ordinal) ? Ripe : PopTriangulation;

    internal static string ResolveFromSampleRow(AtlasTriangulationRttSampleRow row)
    {
        if (string.Equals(row.ProbeSourceKind, Ripe, StringComparison.Ordinal))
        {
            return Ripe;
        }

        if (!string.IsNullOrWhiteSpace(row.TestKey) &&
            row.TestKey.StartsWith("hop_refinement:", StringComparison.Ordinal))
        {
            return HopRefinement;
        }

        // An empty Guid trace id counts as no trace.
        if (row.TraceId is { } traceId && traceId != Guid.Empty)
        {
            return PathTraceHop;
        }

        return row.Target.TargetKind == AtlasTriangulationTargetKind.Pop
            ? PopTriangulation
            : MeshHop;
    }

    /// <summary>
    /// Arms are tried top to bottom, so sample kind outranks target kind. pop_triangulation maps to
    /// triangulation_rtt whatever the target, and a ripe sample with target pop reaches the pop arm
    /// and gets the same label. The when clause covers both hop_refinement and mesh_hop. Agent
    /// targets with direction outbound or return give path_trace_leg_rtt, other agent targets give
    /// mesh_agent_rtt, and anything unmatched, such as ripe with no target kind, gives rtt_sample.
    /// </summary>
    internal static string ToIngestionKind(
        string sampleKind,
        string? targetKind,
        string? directionKind = null)
    {
        return sampleKind switch
        {
            PopTriangulation => "triangulation_rtt",
            PathTraceHop when targetKind == "traceroute_hop" => "traceroute_hop_rtt",
            HopRefinement or MeshHop when targetKind == "traceroute_hop" => "traceroute_hop_rtt",
            _ when targetKind == "pop" => "triangulation_rtt",
            _ when targetKind == "traceroute_hop" => "traceroute_hop_rtt",
            _ when targetKind == "agent" && (directionKind is "outbound" or "return") => "path_trace_leg_rtt",
            _ when targetKind == "agent" => "mesh_agent_rtt",
            _ => "rtt_sample"
        };
    }

    internal static string ToIngestionKind(AtlasTriangulationRttSampleListItem row)
        => ToIngestionKind(ResolveFromListItem(row), row.TargetKind, row.DirectionKind);

    /// <summary>
    /// Mirrors ResolveFromSampleRow but reads the target kind as a string compared ordinally, so
    /// only lowercase pop selects pop_triangulation.
    /// </summary>
    private static string ResolveFromListItem(AtlasTriangulationRttSampleListItem row)
    {
        if (string.Equals(row.ProbeSourceKind, Ripe, StringComparison.Ordinal))
        {
            return Ripe;
        }

        if (!string.IsNullOrWhiteSpace(row.TestKey) &&
            row.TestKey.StartsWith("hop_refinement:", StringComparison.Ordinal))
        {
            return HopRefinement;
        }

        if (row.TraceId is { } traceId && traceId != Guid.Empty)
        {
            return PathTraceHop;
        }

        if (string.Equals(row.TargetKind, "pop", StringComparison.Ordinal))
        {
            return PopTriangulation;
        }

        if (string.Equals(row.TargetKind, "traceroute_hop", StringComparison.Ordinal))
        {
            return row.TraceId is { } hopTraceId && hopTraceId != Guid.Empty
                ? PathTraceHop
                : MeshHop;
        }

        return MeshHop;
    }
}
