/*
 * Holds the ClickHouse table names that Atlas code refers to as constants, plus a fixed agent
 * identifier, so all queries share one spelling of each name.
 */
namespace AlreLio.Atlas.ClickHouse;

/// <summary>Single source of truth for Atlas ClickHouse table names.</summary>
internal static class AtlasClickHouseTableNames
{
    internal const string ProbeResult = "atlas_probe_result";
    internal const string ProbeResultHourlyRollup = "atlas_probe_result_1h";
    internal const string RttSampleAgentHourlyRollup = "atlas_rtt_sample_agent_1h";
    internal const string TriangulationSample = "atlas_triangulation_sample";
    internal const string TriangulationRttSample = "atlas_triangulation_rtt_sample";
    internal const string PathTraceLeg = "atlas_path_trace_leg";
    internal static readonly Guid ZeroAgentId = Guid.Empty;
}
