/*
 * Turns a stored domain registration row into the operator alarms wanted for that domain, and
 * maintains the baseline contacts that change alarms are measured against.
 * ReconcileFromStateRowAsync classifies the row, adds contacts_changed from a baseline comparison,
 * and sends one reconcile request for the dns_domain resource under the domain_registration
 * source. The baseline helpers only edit BaselineContactsSnapshotJson on the entity and leave the
 * save to the caller. They must run before reconciling, because the contacts_changed decision
 * reads that field.
 */
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Domain;

namespace AlreLio.Data.Persistence.Domain;

public sealed class DomainRegistrationAlarmProducer
{
    private readonly IOperatorAlarmMutationService _alarmMutation;

    public DomainRegistrationAlarmProducer(IOperatorAlarmMutationService alarmMutation)
    {
        _alarmMutation = alarmMutation;
    }

    /// <summary>
    /// Setting establishingContactsBaseline to true switches off the contacts_incomplete check, and
    /// utcNow drives the expiry day count.
    /// </summary>
    public async Task ReconcileFromStateRowAsync(
        DomainRegistrationStateEntity row,
        DateTime utcNow,
        bool establishingContactsBaseline = false,
        CancellationToken ct = default)
    {
        // DNSName is sent with each request, so the row must be loaded with DNSDomain included.
        if (row.DNSDomain is null)
            throw new ArgumentException("DNSDomain navigation is required.", nameof(row));

        // An outcome that the lookup rules mark as informational unsupported skips classification
        // and sends an empty desired list.
        if (DomainRegistrationLookupErrors.IsInformationalUnsupportedOutcome(
                row.LastCheckedAtUtc,
                row.NextCheckAtUtc,
                row.LastCheckError))
        {
            await _alarmMutation.ReconcileAsync(
                    new OperatorAlarmReconcileRequest(
                        "dns_domain",
                        row.IdDNSDomain,
                        row.DNSDomain.DNSName,
                        "domain_registration",
                        []),
                    ct)
                .ConfigureAwait(false);
            return;
        }

        var contactSnapshot = DomainRegistrationContactsSnapshot.FromJson(row.ContactsSnapshotJson);
        var kinds = DomainRegistrationAttentionClassifier
            .Classify(
                row.ExpiresAtUtc,
                row.TransferLockKind,
                contactSnapshot.Contacts,
                row.LastCheckError,
                row.LastCheckedAtUtc,
                utcNow,
                row.BaselineContactsSnapshotJson,
                evaluateContactsIncomplete: !establishingContactsBaseline)
            .Where(k => k != "unsupported")
            .ToList();

        // contacts_changed comes from the baseline comparison, not from Classify.
        if (ShouldIncludeContactsChanged(row, contactSnapshot.Contacts))
            kinds.Add("contacts_changed");

        // Each kind gets the severity it would have alone, so expiring_soon keeps 1 even when
        // expired is also present.
        var desired = kinds
            .Distinct(StringComparer.Ordinal)
            .Select(kind => new OperatorAlarmDesired(
                kind,
                DomainRegistrationAttentionClassifier.AttentionSeverity([kind])))
            .ToArray();

        await _alarmMutation.ReconcileAsync(
                new OperatorAlarmReconcileRequest(
                    "dns_domain",
                    row.IdDNSDomain,
                    row.DNSDomain.DNSName,
                    "domain_registration",
                    desired),
                ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Requests exactly one alarm kind, registration_incomplete at severity 4, for a domain known
    /// only by its id and name.
    /// </summary>
    public async Task ReconcileRegistrationIncompleteForDomainAsync(
        Guid domainId,
        string dnsName,
        CancellationToken ct = default)
    {
        await _alarmMutation.ReconcileAsync(
                new OperatorAlarmReconcileRequest(
                    "dns_domain",
                    domainId,
                    dnsName,
                    "domain_registration",
                    [
                        new OperatorAlarmDesired(
                            "registration_incomplete",
                            DomainRegistrationAttentionClassifier.AttentionSeverity([
                                "registration_incomplete"
                            ]))
                    ]),
                ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// True only when a baseline exists, that baseline covers technical plus administrative or
    /// registrant, and its per-role fingerprints differ from the current contacts.
    /// </summary>
    internal static bool ShouldIncludeContactsChanged(
        DomainRegistrationStateEntity row,
        IReadOnlyList<DomainRegistrationContactSnapshot> currentContacts)
    {
        if (!DomainRegistrationAttentionClassifier.HasEstablishedContactsBaseline(
                row.BaselineContactsSnapshotJson))
            return false;

        var baseline = DomainRegistrationContactsSnapshot
            .FromJson(row.BaselineContactsSnapshotJson)
            .Contacts;
        if (!DomainRegistrationAttentionClassifier.HasMonitoredRegistrationContactRoles(baseline))
            return false;

        return DomainRegistrationAttentionClassifier.ContactsDifferFromBaseline(baseline, currentContacts);
    }

    /// <summary>
    /// Replaces a stored baseline that lacks the monitored roles once the current contacts have
    /// them; a missing baseline is left alone, as is one that already has the roles.
    /// </summary>
    internal static void UpgradeRegistrationContactsBaselineIfNeeded(
        DomainRegistrationStateEntity stateRow,
        IReadOnlyList<DomainRegistrationContactSnapshot> currentContacts)
    {
        if (!DomainRegistrationAttentionClassifier.HasEstablishedContactsBaseline(
                stateRow.BaselineContactsSnapshotJson))
            return;

        if (!DomainRegistrationAttentionClassifier.HasMonitoredRegistrationContactRoles(currentContacts))
            return;

        var baseline = DomainRegistrationContactsSnapshot
            .FromJson(stateRow.BaselineContactsSnapshotJson)
            .Contacts;
        if (DomainRegistrationAttentionClassifier.HasMonitoredRegistrationContactRoles(baseline))
            return;

        stateRow.BaselineContactsSnapshotJson = new DomainRegistrationContactsSnapshot
        {
            Contacts = currentContacts.ToList()
        }.ToJson();
    }

    /// <summary>
    /// Sets the first baseline only when none is stored and the current contacts carry the
    /// monitored roles, so a partial lookup result never becomes the baseline.
    /// </summary>
    internal static void ApplyContactsBaseline(
        DomainRegistrationStateEntity stateRow,
        IReadOnlyList<DomainRegistrationContactSnapshot> currentContacts)
    {
        if (DomainRegistrationAttentionClassifier.HasEstablishedContactsBaseline(
                stateRow.BaselineContactsSnapshotJson))
            return;

        if (!DomainRegistrationAttentionClassifier.HasMonitoredRegistrationContactRoles(currentContacts))
            return;

        stateRow.BaselineContactsSnapshotJson = new DomainRegistrationContactsSnapshot
        {
            Contacts = currentContacts.ToList()
        }.ToJson();
    }

    /// <summary>
    /// Copies the current snapshot JSON verbatim, so ShouldIncludeContactsChanged then compares two
    /// parses of the same text.
    /// </summary>
    internal static void AcceptContactsBaseline(DomainRegistrationStateEntity stateRow)
    {
        stateRow.BaselineContactsSnapshotJson = stateRow.ContactsSnapshotJson;
    }
}
