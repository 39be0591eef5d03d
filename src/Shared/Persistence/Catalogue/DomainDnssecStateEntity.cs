namespace AlreLio.Shared.Persistence.Catalogue;

/// <summary>Tracks domain-level DNSSEC visibility from the parent zone side: child DNSKEY exists and registrar DS is published.</summary>
public sealed class DomainDnssecStateEntity
{
    public Guid Id { get; set; }

    public Guid IdDNSDomain { get; set; }

    public DNSDomainEntity? DNSDomain { get; set; }

    /// <summary>
    /// String vocabularies; "unknown" means no check has yet decided.
    /// </summary>
    public string DnssecKind { get; set; } = "unknown";

    public string LookupSourceKind { get; set; } = "authoritative_dns";

    public bool HasDnskey { get; set; }

    public bool HasDs { get; set; }

    /// <summary>
    /// LastCheckError holds the error from the latest failed check; NextCheckAtUtc schedules the
    /// next.
    /// </summary>
    public DateTime? LastCheckedAtUtc { get; set; }

    public string? LastCheckError { get; set; }

    public DateTime? NextCheckAtUtc { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public DateTime? DeletedAt { get; set; }
}
