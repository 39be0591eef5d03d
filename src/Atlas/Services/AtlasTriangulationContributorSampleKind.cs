/*
 * Defines the sample-kind labels for triangulation contributors as C# constants and as ClickHouse
 * SQL expressions that derive the same labels from row columns. Batch and row resolution is passed
 * to AtlasRttSampleKind.
 */
namespace AlreLio.Atlas.Services;

internal static class AtlasTriangulationContributorSampleKind
{
    internal const string Ripe = "ripe";
    internal const string HopRefinement = "hop_refinement";
    internal const string PathTraceHop = "path_trace_hop";
    internal const string MeshHop = "mesh_hop";
    internal const string PopTriangulation = "pop_triangulation";

    /// <summary>
    /// multiIf takes the first true branch, so a RIPE row stays 'ripe' even with a hop_refinement
    /// test_key or trace_id. ifNull turns a null test_key into an empty string before the prefix
    /// check.
    /// </summary>
    internal const string ClickHouseHopSampleKindExpression = "multiIf(\n    probe_source_kind = 'ripe', 'ripe',\n    startsWith(ifNull(test_key, ''), 'hop_refinement:'), 'hop_refinement',\n    trace_id IS NOT NULL, 'path_trace_hop',\n    'mesh_hop')";

    /// <summary>
    /// POP rows have only two kinds: 'ripe' or everything else.
    /// </summary>
    internal const string ClickHousePopSampleKindExpression = "multiIf(\n    probe_source_kind = 'ripe', 'ripe',\n    'pop_triangulation')";

    internal static string ForPopBatch(string probeSourceKind) =>
        AtlasRttSampleKind.ForPopBatch(probeSourceKind);

    internal static string ResolveFromSampleRow(AtlasTriangulationRttSampleRow row) =>
        AtlasRttSampleKind.ResolveFromSampleRow(row);
}
