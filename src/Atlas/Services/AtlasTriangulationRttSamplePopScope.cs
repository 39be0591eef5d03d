namespace AlreLio.Atlas.Services;

/// <summary>
/// Restricts ClickHouse triangulation source queries to batches owned by one PoP, or by the
/// PoP's source agents when legacy rows omitted <c>id_atlas_pop</c>.
/// </summary>
internal static class AtlasTriangulationRttSamplePopScope
{
    /// <summary>
    /// With no usable agent ids, only rows tagged with the PoP match. Empty GUIDs are dropped and
    /// duplicates removed before the list is built.
    /// </summary>
    internal static string BuildMatchClause(IReadOnlyList<Guid> sourceAgentIdsForPop)
    {
        if (sourceAgentIdsForPop is null || sourceAgentIdsForPop.Count == 0)
        {
            return "id_atlas_pop = {pop:UUID}";
        }

        var agentIds = sourceAgentIdsForPop
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToList();
        if (agentIds.Count == 0)
        {
            return "id_atlas_pop = {pop:UUID}";
        }

        var agentList = string.Join(", ", agentIds.Select(FormatUuidLiteral));
        return
            "(id_atlas_pop = {pop:UUID} OR "
            + "(id_atlas_pop IS NULL AND source_agent_id IN ("
            + agentList
            + ")))";
    }

    /// <summary>
    /// Guid formats as hex digits and hyphens only, so a quoted literal needs no escaping.
    /// </summary>
    private static string FormatUuidLiteral(Guid value) => $"'{value}'";
}
