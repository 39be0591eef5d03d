/*
 * Turns one stored DNSSEC state row into the set of operator alarms it should carry and passes
 * that set to the alarm mutation service to reconcile. The row's kind, last error and last check
 * time are classified, narrowed to the alarm-driving kinds, and each kind gets its own severity.
 */
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Data.Persistence.Domain;

public sealed class DomainDnssecAlarmProducer
{
    private readonly IOperatorAlarmMutationService _alarmMutation;

    public DomainDnssecAlarmProducer(IOperatorAlarmMutationService alarmMutation)
    {
        _alarmMutation = alarmMutation;
    }

    public async Task ReconcileFromStateRowAsync(
        DomainDnssecStateEntity row,
        CancellationToken ct = default)
    {
        // The domain navigation must be loaded because its DNSName goes into the reconcile
        // request.
        if (row.DNSDomain is null)
        {
            throw new ArgumentException("DNSDomain navigation is required.", nameof(row));
        }

        var kinds = DomainDnssecAttentionClassifier.Classify(
            row.DnssecKind,
            row.LastCheckError,
            row.LastCheckedAtUtc);
        // Severity is ranked per kind, not per row, so lookup_failed plus dnssec_incomplete gives
        // two alarms with severities 0 and 1.
        var desired = DomainDnssecAttentionClassifier.AlarmKinds(kinds)
            .Select(kind => new OperatorAlarmDesired(
                kind,
                DomainDnssecAttentionClassifier.AttentionSeverity([kind])))
            .ToArray();

        await _alarmMutation.ReconcileAsync(
                new OperatorAlarmReconcileRequest(
                    "dns_domain",
                    row.IdDNSDomain,
                    row.DNSDomain.DNSName,
                    "domain_dnssec",
                    desired),
                ct)
            .ConfigureAwait(false);
    }
}
