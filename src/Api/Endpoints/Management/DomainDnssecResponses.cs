namespace AlreLio.Api.Endpoints.Management;

using AlreLio.Data.Persistence.Domain;
using AlreLio.Shared.Persistence.Domain;

public sealed record DomainDnssecStateResponse(
    string DnssecKind,
    bool HasDnskey,
    bool HasDs,
    IReadOnlyList<string> StatusKinds,
    string LookupSourceKind,
    DateTime? LastCheckedAtUtc,
    string? LastCheckError);

/// <summary>
/// Maps persisted DNSSEC posture rows into the management API response DTOs.
/// </summary>
public static class DomainDnssecMapper
{
    /// <summary>
    /// A missing posture yields a filled "unknown" response rather than null, so clients always get
    /// the same shape.
    /// </summary>
    public static DomainDnssecStateResponse ToResponse(DomainDnssecState? state)
    {
        if (state == null)
        {
            // Defaults to no DNSKEY, no DS, an empty status list, never checked and no error, with
            // authoritative_dns as the lookup source.
            return new DomainDnssecStateResponse(
                DnssecKind: "unknown",
                HasDnskey: false,
                HasDs: false,
                StatusKinds: Array.Empty<string>(),
                LookupSourceKind: "authoritative_dns",
                LastCheckedAtUtc: null,
                LastCheckError: null);
        }

        return new DomainDnssecStateResponse(
            DnssecKind: state.DnssecKind,
            HasDnskey: state.HasDnskey,
            HasDs: state.HasDs,
            StatusKinds: state.StatusKinds,
            LookupSourceKind: state.LookupSourceKind,
            LastCheckedAtUtc: state.LastCheckedAtUtc,
            LastCheckError: state.LastCheckError);
    }

    /// <summary>
    /// Numeric severity rank derived from the alarm status kinds of the posture; a missing
    /// posture is ranked as having no status kinds. Suitable for sorting rows by attention order.
    /// </summary>
    public static int AttentionSortKey(DomainDnssecState? state)
    {
        // Ranking a missing posture as an empty status list keeps it in line with a posture that
        // has no alarms.
        if (state == null)
        {
            return DomainDnssecAttentionClassifier.AttentionSeverity(Array.Empty<string>());
        }

        // Only the alarm kinds filtered from StatusKinds feed the severity, so non-alarm statuses
        // do not change the order.
        return DomainDnssecAttentionClassifier.AttentionSeverity(
            DomainDnssecAttentionClassifier.AlarmKinds(state.StatusKinds));
    }
}
