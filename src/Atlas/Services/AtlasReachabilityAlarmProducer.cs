/*
 * Turns Atlas incidents into desired operator alarms and passes them to the alarm mutation service
 * for reconciliation. ReconcileIncidentAsync maps the incident's classification to a condition
 * string, picks the POP or the incident as scope, and sends one desired alarm carrying the
 * incident's severity. ReconcileOpenIncidentsAsync loads every incident whose status is "open",
 * looks up each one's POP name, and reconciles them one at a time through the same method.
 */
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Producer edge for the Atlas reachability alarm. The alarm is scoped to the incident's POP when
/// it has one, otherwise to the incident; severity is the incident's severity carried verbatim.
/// </summary>
public sealed class AtlasReachabilityAlarmProducer
{
    private readonly IOperatorAlarmMutationService _alarmMutation;

    public AtlasReachabilityAlarmProducer(IOperatorAlarmMutationService alarmMutation)
    {
        _alarmMutation = alarmMutation;
    }

    public async Task ReconcileIncidentAsync(
        AtlasIncidentEntity incident,
        string popName,
        CancellationToken cancellationToken = default)
    {
        // Classifications without an explicit arm fall back to the generic reachability_degraded
        // condition.
        var condition = incident.ClassificationKind switch
        {
            AtlasIncidentClassificationKind.PopDegraded => "pop_degraded",
            AtlasIncidentClassificationKind.InterPopPathDegraded => "inter_pop_path_degraded",
            AtlasIncidentClassificationKind.SingleAgentIsolated => "single_agent_isolated",
            _ => "reachability_degraded"
        };

        // An incident with IdAtlasPop set is scoped to that POP's id, so incidents on the same POP
        // share one scope; an incident without a POP uses its own Id.
        var scopeType = incident.IdAtlasPop.HasValue ? "atlas_pop" : "atlas_incident";
        var scopeId = incident.IdAtlasPop ?? incident.Id;
        await _alarmMutation.ReconcileAsync(
            new OperatorAlarmReconcileRequest(
            scopeType,
            scopeId,
            popName,
            "atlas_reachability",
            [new OperatorAlarmDesired(condition, incident.Severity)]),
            cancellationToken).ConfigureAwait(false);
    }

    public async Task ReconcileOpenIncidentsAsync(
        Microsoft.EntityFrameworkCore.IDbContextFactory<AlreLio.Data.AlreLioDbContext> dbFactory,
        CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var incidents = await db.AtlasIncidents
            .Where(x => x.StatusKind == "open")
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        foreach (var incident in incidents)
        {
            // A POP id with no matching row yields the label "POP", and an incident without a POP
            // gets "Reachability incident".
            var popName = incident.IdAtlasPop.HasValue
                ? await db.AtlasPops
                    .AsNoTracking()
                    .Where(x => x.Id == incident.IdAtlasPop)
                    .Select(x => x.Name)
                    .FirstOrDefaultAsync(cancellationToken)
                    .ConfigureAwait(false) ?? "POP"
                : "Reachability incident";
            await ReconcileIncidentAsync(incident, popName, cancellationToken).ConfigureAwait(false);
        }
    }
}
