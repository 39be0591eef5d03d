using AlreLio.Shared.Configuration;

namespace AlreLio.Shared.Persistence.Catalogue;

/// <summary>A DNS record of a zone apex in the catalogue (table <c>dns_record</c>).</summary>
public sealed class DNSRecordEntity
{
    public Guid Id { get; set; }

    public Guid IdDNSDomain { get; set; }

    public DNSDomainEntity? DNSDomain { get; set; }

    /// <summary>Provider the record was imported from (source_provider_id); null for records made here.</summary>
    public Guid? IdDNSProvider { get; set; }

    public DNSProviderEntity? SourceProvider { get; set; }

    public string Name { get; set; } = string.Empty;

    public string RecordType { get; set; } = string.Empty;

    public string Content { get; set; } = string.Empty;

    public int? TtlSeconds { get; set; }

    public int? Priority { get; set; }

    public DNSRecordOrigin Origin { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }

    public DateTime? DeletedAt { get; set; }
}
