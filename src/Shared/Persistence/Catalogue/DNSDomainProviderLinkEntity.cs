namespace AlreLio.Shared.Persistence.Catalogue;

/// <summary>Explicit many-to-many membership between a zone apex and a DNS provider.</summary>
public sealed class DNSDomainProviderLinkEntity
{
    public Guid Id { get; set; }

    /// <summary>
    /// One row per domain and provider pair; a soft-deleted row ends membership without losing its
    /// history.
    /// </summary>
    public Guid IdDNSDomain { get; set; }

    public DNSDomainEntity? DNSDomain { get; set; }

    public Guid IdDNSProvider { get; set; }

    public DNSProviderEntity? DNSProvider { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime? DeletedAt { get; set; }
}
