/*
 * Executes one claimed domain registration refresh task in its own DbContext. It loads the task,
 * decodes the payload, loads the domain and its registration state row (creating the row if
 * needed) and runs the registration lookup. It then writes the outcome to the state row, saves,
 * reconciles the registration alarms, and completes or fails the task. Four outcomes are told
 * apart: success, unsupported TLD (completed as informational), an InvalidOperationException from
 * the lookup (failed with its message) and any other exception (failed with generic text). In each
 * lookup outcome the state row is saved before alarms are reconciled, and the task is settled
 * last.
 */
using AlreLio.Shared.Persistence.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Data.Persistence.Domain;

public sealed partial class DomainRegistrationRefreshService
{
    /// <summary>
    /// Runs the registration lookup of one claimed task and stores its outcome on the domain's
    /// state row, then reconciles the domain's registration alarms.
    /// </summary>
    private async Task ExecuteClaimedTaskAsync(Guid taskId, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // When the task row is missing the method returns quietly, with nothing to complete or
        // fail.
        var task = await db.Tasks.FirstOrDefaultAsync(t => t.Id == taskId, ct).ConfigureAwait(false);
        if (task is null)
            return;

        DomainRegistrationRefreshTaskPayload payload;
        try
        {
            payload = DomainRegistrationRefreshTaskPayload.Deserialize(task.PayloadJson);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Domain registration refresh task {TaskId} has invalid payload.", taskId);
            // Only generic text goes on the task; the deserialization detail stays in the log.
            await FailTaskAsync(db, task, "The operation could not be completed. Try again or contact support.", ct).ConfigureAwait(false);
            return;
        }

        // Read without tracking, since only the domain's Id is used afterwards.
        var domain = await db.DNSDomains.AsNoTracking().FirstOrDefaultAsync(d => d.Id == payload.DomainId, ct).ConfigureAwait(false);
        if (domain is null)
        {
            await FailTaskAsync(db, task, "Domain was not found.", ct).ConfigureAwait(false);
            return;
        }

        var state = await db.DomainRegistrationStates.Include(s => s.DNSDomain).FirstOrDefaultAsync(s => s.IdDNSDomain == payload.DomainId, ct).ConfigureAwait(false);
        if (state is null)
        {
            // EnsureStateRowAsync commits through its own context; the row is re-read so this
            // context tracks it.
            await EnsureStateRowAsync(payload.DomainId, ct).ConfigureAwait(false);
            // FirstAsync, not FirstOrDefaultAsync: the row must exist now. If it does not, the
            // exception leaves this method before any lookup runs or the task is settled.
            state = await db.DomainRegistrationStates.Include(s => s.DNSDomain).FirstAsync(s => s.IdDNSDomain == payload.DomainId, ct).ConfigureAwait(false);
        }

        // A single instant is used for every timestamp of this run and for alarm reconciliation,
        // so the state row and the alarms agree.
        var now = DateTime.UtcNow;
        try
        {
            var lookup = await _lookup.LookupAsync(domain.Id, ct).ConfigureAwait(false);
            state.RegistrarName = lookup.RegistrarName;
            state.ExpiresAtUtc = lookup.ExpiresAtUtc;
            // A missing transfer lock kind is stored as "unknown" rather than null.
            state.TransferLockKind = lookup.TransferLockKind ?? "unknown";
            state.ContactsSnapshotJson = new DomainRegistrationContactsSnapshot { Contacts = lookup.Contacts.ToList() }.ToJson();
            state.LastCheckedAtUtc = now;
            state.LastCheckError = null;
            state.NextCheckAtUtc = now.AddSeconds(CheckIntervalSeconds);

            // The first usable contacts become the baseline; while that happens no
            // contacts_incomplete alarm is raised against the snapshot itself.
            var hadBaseline = DomainRegistrationAttentionClassifier.HasEstablishedContactsBaseline(state.BaselineContactsSnapshotJson);
            DomainRegistrationAlarmProducer.UpgradeRegistrationContactsBaselineIfNeeded(state, lookup.Contacts);
            DomainRegistrationAlarmProducer.ApplyContactsBaseline(state, lookup.Contacts);
            // True only when this run moved the baseline from absent to established; the flag is
            // passed to reconciliation.
            var establishingBaseline = !hadBaseline
                && DomainRegistrationAttentionClassifier.HasEstablishedContactsBaseline(state.BaselineContactsSnapshotJson);

            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await _alarmProducer.ReconcileFromStateRowAsync(state, now, establishingBaseline, ct).ConfigureAwait(false);
            // The result payload is built after the save, from the updated state row.
            await CompleteTaskAsync(db, task, await ResultPayloadJsonAsync(db, payload, state, now, ct).ConfigureAwait(false), ct).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex) when (DomainRegistrationLookupErrors.IsUnsupportedTld(ex.Message))
        {
            // No source serves this TLD: an informational outcome, settled with no further
            // scheduled checks.
            DomainRegistrationStateMutations.ApplyUnsupportedTldState(state, now);
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await _alarmProducer.ReconcileFromStateRowAsync(state, now, ct: ct).ConfigureAwait(false);
            await CompleteTaskAsync(db, task, await ResultPayloadJsonAsync(db, payload, state, now, ct).ConfigureAwait(false), ct).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogDebug(ex, "Domain registration refresh task {TaskId} failed for domain {DomainId}.", taskId, payload.DomainId);
            state.LastCheckedAtUtc = now;
            state.LastCheckError = ex.Message;
            // A domain no source knows is checked again at the normal interval; other failures
            // are retried within the hour.
            state.NextCheckAtUtc = now.AddSeconds(DomainRegistrationLookupErrors.IsRegistrationNotFound(ex.Message)
                ? CheckIntervalSeconds
                : Math.Min(CheckIntervalSeconds, 3600));

            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await _alarmProducer.ReconcileFromStateRowAsync(state, now, ct: ct).ConfigureAwait(false);
            await FailTaskAsync(db, task, ex.Message, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Domain registration refresh task {TaskId} failed for domain {DomainId}.", taskId, payload.DomainId);
            state.LastCheckedAtUtc = now;
            // A fixed message is stored in place of the exception text, which only reaches the
            // log.
            state.LastCheckError = "Registration lookup could not be completed. Try again later.";
            state.NextCheckAtUtc = now.AddSeconds(Math.Min(CheckIntervalSeconds, 3600));

            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await _alarmProducer.ReconcileFromStateRowAsync(state, now, ct: ct).ConfigureAwait(false);
            await FailTaskAsync(db, task, "The operation could not be completed. Try again or contact support.", ct).ConfigureAwait(false);
        }
    }

    private static async Task<string> ResultPayloadJsonAsync(
        AlreLioDbContext db,
        DomainRegistrationRefreshTaskPayload payload,
        AlreLio.Shared.Persistence.Catalogue.DomainRegistrationStateEntity state,
        DateTime utcNow,
        CancellationToken ct)
    {
        var model = await DomainRegistrationStateQuery.ToModelAsync(state, db, utcNow, ct).ConfigureAwait(false);
        // The stored payload is returned with the computed state model attached as its result.
        return payload.WithResult(model).ToJson();
    }
}
