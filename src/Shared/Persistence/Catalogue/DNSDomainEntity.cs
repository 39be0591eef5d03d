namespace AlreLio.Shared.Persistence.Catalogue;

/// <summary>
/// A zone apex with its providers, records, sync applies and certificates.
/// </summary>
public sealed class DNSDomainEntity
{
    public Guid Id { get; set; }
    /// <summary>Registrable apex (for example <c>example.com</c>), not a trailing-dot FQDN.</summary>
    public string DNSName { get; set; } = string.Empty;
    /// <summary>Optional mailbox for the operator (for example registration contact).</summary>
    public string? Email { get; set; }
    /// <summary>
    /// Null when no registrar integration is linked.
    /// </summary>
    public Guid? IdRegistrarProvider { get; set; }
    public RegistrarProviderEntity? RegistrarProvider { get; set; }
    /// <summary>Monotonic document version for the Operator UI; bumped on database-only and provider mutations.</summary>
    public long DesiredStateRevision { get; set; }

    /// <summary>
    /// Providers and ProviderLinks both describe provider membership; keep them consistent when
    /// changing either.
    /// </summary>
    public List<DNSProviderEntity> Providers { get; set; } = new();
    public List<DNSDomainProviderLinkEntity> ProviderLinks { get; set; } = new();
    public List<DNSRecordEntity> Records { get; set; } = new();
    public List<DNSSyncApplyEntity> SyncApplies { get; set; } = new();
    public List<ManagedCertificateEntity> Certificates { get; set; } = new();
}
