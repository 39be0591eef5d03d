/*
 * Lets an operator accept a reported contacts change for one domain. It finds the open
 * contacts_changed alarm, makes the current contacts snapshot the new baseline, resolves that
 * alarm under the operator's id, and reconciles the domain's alarms again. An exception at any
 * step stops the later ones, so a failed save leaves the alarm unresolved.
 */
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Domain;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Domain;

public sealed class DomainRegistrationContactsAcknowledgeService : IDomainRegistrationStateMutationService
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly IOperatorAlarmQuery _alarmQuery;
    private readonly IOperatorAlarmMutationService _alarmMutation;
    private readonly DomainRegistrationAlarmProducer _alarmProducer;

    public DomainRegistrationContactsAcknowledgeService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IOperatorAlarmQuery alarmQuery,
        IOperatorAlarmMutationService alarmMutation,
        DomainRegistrationAlarmProducer alarmProducer)
    {
        _dbFactory = dbFactory;
        _alarmQuery = alarmQuery;
        _alarmMutation = alarmMutation;
        _alarmProducer = alarmProducer;
    }

    public async Task AcknowledgeContactsChangeAsync(
        Guid domainId,
        string resolvedByUserId,
        CancellationToken ct = default)
    {
        if (domainId == Guid.Empty)
            throw new ArgumentException("domainId is required.", nameof(domainId));
        if (string.IsNullOrWhiteSpace(resolvedByUserId))
            throw new ArgumentException("resolvedByUserId is required.", nameof(resolvedByUserId));

        var alarms = await _alarmQuery
            .ListOpenByResourceAsync(
                "dns_domain",
                domainId,
                "domain_registration",
                ct)
            .ConfigureAwait(false);

        var contactsChanged = alarms.FirstOrDefault(a =>
            string.Equals(
                a.AlarmKind,
                "contacts_changed",
                StringComparison.Ordinal));

        // Without an open contacts_changed alarm there is nothing to accept, so the call fails
        // with a conflict instead of moving the baseline.
        if (contactsChanged is null)
        {
            throw new DomainRegistrationContactsAcknowledgeConflictException(
                "No contact change is pending acknowledgment for this domain.");
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // DNSDomain is included because the final reconcile throws when that navigation is null.
        var stateRow = await db.DomainRegistrationStates
            .Include(s => s.DNSDomain)
            .FirstOrDefaultAsync(s => s.IdDNSDomain == domainId, ct)
            .ConfigureAwait(false);
        if (stateRow is null)
            throw new InvalidOperationException("Domain registration state was not found.");

        DomainRegistrationAlarmProducer.AcceptContactsBaseline(stateRow);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        await _alarmMutation
            .ResolveByOperatorAsync(contactsChanged.Id, resolvedByUserId, ct)
            .ConfigureAwait(false);

        // With the baseline now equal to the current snapshot, contacts_changed is no longer
        // added, while the rest of the row is classified again at the current time.
        await _alarmProducer
            .ReconcileFromStateRowAsync(stateRow, DateTime.UtcNow, ct: ct)
            .ConfigureAwait(false);
    }
}
