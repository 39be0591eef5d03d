/*
 * Keeps stored operator alarms in step with callers: reconciliation opens, updates or
 * auto-resolves the alarms of one resource and source, an operator can close a single alarm, and
 * all alarms of a resource can be stamped as deleted. Each method builds its own context from the
 * factory, loads the rows it needs, changes them in memory, saves once and then disposes the
 * context. OperatorAlarmPolicies decides which alarms each path may close.
 */
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence;

/// <summary>
/// Holds no state but the factory, so calls share no context or tracked entities.
/// </summary>
public sealed class OperatorAlarmMutationService(IDbContextFactory<AlreLioDbContext> dbFactory)
    : IOperatorAlarmMutationService
{
    /// <summary>
    /// Makes the open alarms of one resource and source kind match request.DesiredOpenAlarms in a
    /// single save. Example: open kinds A and B, desired A and C: A gets the new label and
    /// severity, C is added as open, and B becomes resolved_auto only if the policy allows it,
    /// otherwise it stays open.
    /// </summary>
    public async Task ReconcileAsync(
        OperatorAlarmReconcileRequest request,
        CancellationToken ct = default)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.ResourceType))
        {
            throw new ArgumentException("resourceType is required.", nameof(request));
        }

        if (request.ResourceId == Guid.Empty)
        {
            throw new ArgumentException("resourceId is required.", nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.SourceKind))
        {
            throw new ArgumentException("sourceKind is required.", nameof(request));
        }

        // One timestamp is taken, so rows added and resolved in this call share the same time.
        var utcNow = DateTime.UtcNow;
        var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        try
        {
            var existingOpen = await db.OperatorAlarms
                .Where(a =>
                    a.ResourceType == request.ResourceType
                    && a.ResourceId == request.ResourceId
                    && a.SourceKind == request.SourceKind
                    && a.StatusKind == "open")
                .ToListAsync(ct)
                .ConfigureAwait(false);

            // Desired entries are keyed by kind with ordinal comparison; when a kind repeats, the
            // first entry wins and later ones are dropped.
            var desiredByKind = request.DesiredOpenAlarms
                .GroupBy(d => d.AlarmKind, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

            foreach (var desired in desiredByKind.Values)
            {
                // If several open rows share a kind, only the first found is updated, and the
                // resolve loop below skips all of them.
                var existing = existingOpen.FirstOrDefault(
                    a => string.Equals(a.AlarmKind, desired.AlarmKind, StringComparison.Ordinal));
                if (existing is null)
                {
                    db.OperatorAlarms.Add(new OperatorAlarmEntity
                    {
                        Id = Guid.NewGuid(),
                        ResourceType = request.ResourceType,
                        ResourceId = request.ResourceId,
                        ResourceLabel = request.ResourceLabel,
                        AlarmKind = desired.AlarmKind,
                        SourceKind = request.SourceKind,
                        StatusKind = "open",
                        Severity = desired.Severity,
                        OpenedAtUtc = utcNow,
                        CreatedAtUtc = utcNow,
                    });
                }
                else
                {
                    existing.ResourceLabel = request.ResourceLabel;
                    existing.Severity = desired.Severity;
                }
            }

            // An empty desired list sends every open alarm of this resource and source through the
            // auto-resolve check.
            foreach (var existing in existingOpen)
            {
                if (desiredByKind.ContainsKey(existing.AlarmKind))
                {
                    continue;
                }

                // Under the policy, domain_registration alarms auto-resolve unless their kind is
                // contacts_changed, agent_operational alarms always do, and alarms from any other
                // source stay open.
                if (OperatorAlarmPolicies.AllowsAutoResolve(request.SourceKind, existing.AlarmKind))
                {
                    existing.StatusKind = "resolved_auto";
                    existing.ResolvedAtUtc = utcNow;
                    // No user is recorded for an automatic close.
                    existing.ResolvedByUserId = null;
                }
            }

            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Closes one alarm for an operator; the policy allows this only for contacts_changed alarms
    /// from domain_registration.
    /// </summary>
    public async Task ResolveByOperatorAsync(
        Guid alarmId,
        string resolvedByUserId,
        CancellationToken ct = default)
    {
        if (alarmId == Guid.Empty)
        {
            throw new ArgumentException("alarmId is required.", nameof(alarmId));
        }

        if (string.IsNullOrWhiteSpace(resolvedByUserId))
        {
            throw new ArgumentException("resolvedByUserId is required.", nameof(resolvedByUserId));
        }

        var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        try
        {
            var alarm = await db.OperatorAlarms.FirstOrDefaultAsync(a => a.Id == alarmId, ct)
                .ConfigureAwait(false);
            if (alarm is null)
            {
                throw new InvalidOperationException("Alarm was not found.");
            }

            // Already-resolved alarms raise the conflict exception, so a second call fails instead
            // of overwriting the first resolver and time.
            if (!string.Equals(alarm.StatusKind, "open", StringComparison.Ordinal))
            {
                throw new OperatorAlarmResolveConflictException("Only open alarms can be resolved.");
            }

            if (!OperatorAlarmPolicies.AllowsOperatorResolve(alarm.SourceKind, alarm.AlarmKind))
            {
                throw new OperatorAlarmResolveConflictException(
                    "This alarm cannot be resolved manually.");
            }

            var now = DateTime.UtcNow;
            alarm.StatusKind = "resolved_operator";
            alarm.ResolvedAtUtc = now;
            // The id is stored trimmed; empty or whitespace-only ids were rejected above.
            alarm.ResolvedByUserId = resolvedByUserId.Trim();
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task SoftDeleteOpenAlarmsForResourceAsync(
        string resourceType,
        Guid resourceId,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(resourceType))
        {
            throw new ArgumentException("resourceType is required.", nameof(resourceType));
        }

        if (resourceId == Guid.Empty)
        {
            throw new ArgumentException("resourceId is required.", nameof(resourceId));
        }

        var utcNow = DateTime.UtcNow;
        var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        try
        {
            // The query filters on resource only, so alarms of any status or source are stamped.
            var alarms = await db.OperatorAlarms
                .Where(a => a.ResourceType == resourceType && a.ResourceId == resourceId)
                .ToListAsync(ct)
                .ConfigureAwait(false);

            foreach (var alarm in alarms)
            {
                alarm.DeletedAt = utcNow;
            }

            // When nothing matched, the save is skipped and the call costs only the query.
            if (alarms.Count > 0)
            {
                await db.SaveChangesAsync(ct).ConfigureAwait(false);
            }
        }
        finally
        {
            await db.DisposeAsync();
        }
    }
}
