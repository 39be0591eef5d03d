/*
 * Turns a stored agent management row and the agents configuration into API responses, either a
 * list item or a detail view. Both shapes compute their connectivity status through the same
 * private resolver. The resolver passes credential presence, setup failure, last-seen time and the
 * configured running threshold to the shared status logic. When the row flags operational issues,
 * it then turns "running" or "enrolled" into "error".
 */
using System.Linq;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;

namespace AlreLio.Api.Endpoints.Management;

internal static class AgentManagementMapper
{
    public static AgentListItemResponse ToListItem(AgentManagementRow row, AgentsConfig config) =>
        new(
            row.Id,
            row.Name,
            row.Description,
            AgentAccessStatusJsonConverter.ToJsonValue(row.Status),
            ResolveAgentStatus(row, config),
            row.HasOperationalIssues,
            row.LastSeenAtUtc,
            row.LastSeenIp,
            row.CreatedAtUtc);

    /// <summary>
    /// Adds the issue reports to the list item fields, keeping only each report's kind and summary;
    /// an empty issue list gives an empty array.
    /// </summary>
    public static AgentResponse ToDetail(
        AgentManagementRow row,
        AgentsConfig config,
        IReadOnlyList<AgentOperationalIssueReport> issues) =>
        new(
            row.Id,
            row.Name,
            row.Description,
            AgentAccessStatusJsonConverter.ToJsonValue(row.Status),
            ResolveAgentStatus(row, config),
            row.HasOperationalIssues,
            issues.Select(i => new OperationalIssueResponse(i.IssueKind, i.Summary)).ToArray(),
            row.LastSeenAtUtc,
            row.LastSeenIp,
            row.CreatedAtUtc);

    private static string ResolveAgentStatus(AgentManagementRow row, AgentsConfig config)
    {
        var hasKey = row.HasActiveCredential;
        // The threshold comes from config in whole minutes, so a value of 5 becomes a five-minute
        // TimeSpan.
        var status = AgentConnectivityStatus.Resolve(
            hasKey,
            row.SetupFailedAtUtc.HasValue,
            row.LastSeenAtUtc,
            TimeSpan.FromMinutes(config.RunningThresholdMinutes));

        // Operational issues only override "running" and "enrolled".
        if (row.HasOperationalIssues && (status == "running" || status == "enrolled"))
            return "error";

        // Any other resolved status is returned unchanged, even when issues are flagged.
        return status;
    }
}
