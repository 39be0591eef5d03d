/*
 * Works out why POP-to-POP traceroute results are missing for one pair of POPs and returns
 * readable reasons with duplicates removed. DiagnoseMissingTracesAsync checks in turn whether
 * either POP has mesh agents, whether network inventory holds a public IPv4 for each
 * representative agent, and whether the planner's stored plan has a path_trace entry for each
 * missing leg. It then checks the newest open or failed path trace task for the pair. One database
 * context per call serves the inventory and task queries. A generic waiting hint is returned only
 * when no check finds anything.
 */
using AlreLio.Data;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Atlas;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

public sealed class AtlasPopPathTraceDiagnosticsService : IAtlasPopPathTraceDiagnosticsService
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly IAtlasMeasurementPlanner _planner;

    public AtlasPopPathTraceDiagnosticsService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IAtlasMeasurementPlanner planner)
    {
        _dbFactory = dbFactory;
        _planner = planner;
    }

    public async Task<IReadOnlyList<string>> DiagnoseMissingTracesAsync(
        Guid fromPopId,
        Guid toPopId,
        IReadOnlyList<Guid> fromAgentIds,
        IReadOnlyList<Guid> toAgentIds,
        Guid fromRepresentativeAgentId,
        Guid toRepresentativeAgentId,
        bool outboundMissing,
        bool returnMissing,
        CancellationToken cancellationToken = default)
    {
        // Returns before any database context is created when neither leg is missing.
        if (!outboundMissing && !returnMissing)
        {
            return [];
        }

        var reasons = new List<string>();

        // Disposed when the method returns. The planner lookups in DescribePathPlanIssueAsync do
        // not use it.
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        if (fromAgentIds.Count == 0)
        {
            reasons.Add("The source POP has no mesh agents.");
        }

        if (toAgentIds.Count == 0)
        {
            reasons.Add("The target POP has no mesh agents.");
        }

        // Inventory checks look only at the two representative agents, not at the full agent
        // lists.
        reasons.AddRange(await DescribeInventoryIssuesAsync(
            db,
            fromRepresentativeAgentId,
            toRepresentativeAgentId,
            cancellationToken).ConfigureAwait(false));

        if (outboundMissing)
        {
            // ForLeg derives the canonical direction from the POP order, while uiLeg only chooses
            // the message wording. The return leg swaps both the POP order and the source and
            // target agents.
            var outboundCanonical = AtlasPathTraceCanonicalDirection.ForLeg(fromPopId, toPopId);
            var reason = await DescribePathPlanIssueAsync(
                fromRepresentativeAgentId,
                toRepresentativeAgentId,
                outboundCanonical,
                uiLeg: AtlasPathDirectionKind.Outbound,
                cancellationToken).ConfigureAwait(false);
            if (reason is not null)
            {
                reasons.Add(reason);
            }
        }

        if (returnMissing)
        {
            var returnCanonical = AtlasPathTraceCanonicalDirection.ForLeg(toPopId, fromPopId);
            var reason = await DescribePathPlanIssueAsync(
                toRepresentativeAgentId,
                fromRepresentativeAgentId,
                returnCanonical,
                uiLeg: AtlasPathDirectionKind.Return,
                cancellationToken).ConfigureAwait(false);
            if (reason is not null)
            {
                reasons.Add(reason);
            }
        }

        // Runs whichever leg is missing. Because pairs match in either direction, the result
        // cannot say which leg a task belonged to.
        var taskReason = await DescribeLatestOpenOrFailedTaskAsync(
            db,
            fromRepresentativeAgentId,
            toRepresentativeAgentId,
            cancellationToken).ConfigureAwait(false);
        if (taskReason is not null)
        {
            reasons.Add(taskReason);
        }

        // Reached only when every earlier check passed, for example when plans and inventory look
        // fine but no result is stored yet.
        if (reasons.Count == 0)
        {
            reasons.Add(
                "No stored traceroute was found in the selected time window. POP pair path traces are scheduled every 60 seconds when agents are online; wait one minute and refresh, or use Trace now.");
        }

        // Ordinal Distinct drops exact repeats, such as a failed task's error message that matches
        // another reason.
        return reasons
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    private static async Task<IReadOnlyList<string>> DescribeInventoryIssuesAsync(
        AlreLioDbContext db,
        Guid fromRepresentativeAgentId,
        Guid toRepresentativeAgentId,
        CancellationToken cancellationToken)
    {
        var reasons = new List<string>();
        // Keyed by agent id. If both representative ids are equal, the single row serves both
        // lookups.
        var inventories = await db.AtlasAgentNetworkInventories
            .AsNoTracking()
            .Where(x => x.IdAgent == fromRepresentativeAgentId || x.IdAgent == toRepresentativeAgentId)
            .ToDictionaryAsync(x => x.IdAgent, cancellationToken)
            .ConfigureAwait(false);

        // An agent with no inventory row yields null, which HasPublicIpv4 treats as having no
        // address.
        if (!HasPublicIpv4(inventories.GetValueOrDefault(fromRepresentativeAgentId)))
        {
            reasons.Add("The source POP representative agent has no recent public egress IPv4 in network inventory.");
        }

        if (!HasPublicIpv4(inventories.GetValueOrDefault(toRepresentativeAgentId)))
        {
            reasons.Add("The target POP representative agent has no recent public egress IPv4 in network inventory.");
        }

        return reasons;
    }

    private async Task<string?> DescribePathPlanIssueAsync(
        Guid sourceAgentId,
        Guid targetAgentId,
        AtlasPathDirectionKind canonicalDirection,
        AtlasPathDirectionKind uiLeg,
        CancellationToken cancellationToken)
    {
        // The plan belongs to the leg's source agent. On the return leg that is the target POP's
        // representative, so the message names the target POP.
        var plan = await _planner.GetPersistedPlanAsync(sourceAgentId, cancellationToken).ConfigureAwait(false);
        if (plan is null)
        {
            return uiLeg == AtlasPathDirectionKind.Outbound
                ? "The source POP representative agent has no measurement plan yet."
                : "The target POP representative agent has no measurement plan yet.";
        }

        // A target whose Guid formats with N as 32 hex digits, with direction Return, gives
        // "path:<32 hex>:return".
        var expectedKey = ExpectedPathTestKey(targetAgentId, canonicalDirection);
        // Both the key and the planner's path trace classification must match. An entry with the
        // right key but of another kind still counts as missing.
        if (plan.Entries.Any(entry =>
                string.Equals(entry.TestKey, expectedKey, StringComparison.Ordinal)
                && AtlasMeasurementPlanner.IsPathTraceEntry(entry)))
        {
            return null;
        }

        return uiLeg == AtlasPathDirectionKind.Outbound
            ? "The source POP representative agent is not scheduled to traceroute to the target POP (missing path_trace plan entry)."
            : "The target POP representative agent is not scheduled to traceroute back to the source POP (missing path_trace plan entry).";
    }

    private static async Task<string?> DescribeLatestOpenOrFailedTaskAsync(
        AlreLioDbContext db,
        Guid fromAgentId,
        Guid toAgentId,
        CancellationToken cancellationToken)
    {
        // Scans only the 20 newest pending, running or failed path trace tasks across all pairs,
        // so a matching task older than these is never seen.
        var tasks = await db.Tasks
            .AsNoTracking()
            .Where(t => t.TaskType == "atlas.mesh.path_trace"
                     && (t.Status == AlreLioTaskStatus.Pending
                         || t.Status == AlreLioTaskStatus.Running
                         || t.Status == AlreLioTaskStatus.Failed))
            .OrderByDescending(t => t.CreatedAt)
            .Take(20)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        foreach (var task in tasks)
        {
            AtlasMeshPathTraceTaskPayload payload;
            try
            {
                // A payload that cannot be deserialized is skipped instead of failing the whole
                // diagnosis.
                payload = AtlasMeshPathTraceTaskPayload.Deserialize(task.PayloadJson);
            }
            catch
            {
                continue;
            }

            if (!MatchesPair(payload, fromAgentId, toAgentId))
            {
                continue;
            }

            // The newest matching open task decides at once. A failed task with a blank error
            // message falls through to older matching tasks.
            if (task.Status is AlreLioTaskStatus.Pending or AlreLioTaskStatus.Running)
            {
                return "A mesh path trace task for this POP pair is still queued or running.";
            }

            if (task.Status == AlreLioTaskStatus.Failed && !string.IsNullOrWhiteSpace(task.ErrorMessage))
            {
                return task.ErrorMessage;
            }
        }

        return null;
    }

    private static bool HasPublicIpv4(AtlasAgentNetworkInventoryEntity? inventory)
    {
        // Falls back to PrimaryPublicIpv4 only when the egress address is null. An empty or
        // whitespace egress value is not replaced and counts as missing.
        var ip = inventory?.PublicEgressIpv4;
        if (ip is null)
        {
            ip = inventory?.PrimaryPublicIpv4;
        }

        return !string.IsNullOrWhiteSpace(ip);
    }

    private static string ExpectedPathTestKey(Guid targetAgentId, AtlasPathDirectionKind direction)
    {
        // Any direction other than Return produces the outbound suffix.
        var suffix = direction == AtlasPathDirectionKind.Return ? "return" : "outbound";
        return $"path:{targetAgentId:N}:{suffix}";
    }

    private static bool MatchesPair(AtlasMeshPathTraceTaskPayload payload, Guid fromAgentId, Guid toAgentId)
    {
        // Matches in either direction, so a return-leg task (target to source) also counts for the
        // pair.
        return (payload.IdSourceAgent == fromAgentId && payload.IdTargetAgent == toAgentId)
               || (payload.IdSourceAgent == toAgentId && payload.IdTargetAgent == fromAgentId);
    }
}
