using AlreLio.Shared.Configuration;

namespace AlreLio.Shared.Persistence.Catalogue;

/// <summary>Operator-provisioned authoritative lookup provider integration (e.g. PowerDNS).</summary>
public sealed class DNSProviderEntity
{
    public Guid Id { get; set; }

    /// <summary>
    /// CapabilityKind selects how the provider is controlled; RndcPort and the Tsig fields apply
    /// only to some kinds.
    /// </summary>
    public DNSProviderType ProviderType { get; set; }

    public string? Name { get; set; }

    public string ServerAddress { get; set; } = null!;

    public DNSProviderControlCapabilityKind CapabilityKind { get; set; }

    public int? RndcPort { get; set; }

    public string? TsigAlgorithm { get; set; }

    public string? TsigKeyName { get; set; }

    /// <summary>
    /// Credentials are stored encrypted; null when the provider needs none.
    /// </summary>
    public Guid? IdEncryptedSecret { get; set; }

    public EncryptedSecretEntity? CredentialSecret { get; set; }

    /// <summary>Set after each successful or failed control-path sync attempt.</summary>
    public DateTime? LastSyncedAtUtc { get; set; }

    /// <summary>Set at the start of each control-path sync attempt.</summary>
    public DateTime? LastSyncAttemptAtUtc { get; set; }

    /// <summary>
    /// Holds the outcome of the latest sync attempt.
    /// </summary>
    public DNSProviderSyncStatus ExternalSyncStatus { get; set; }

    /// <summary>Soft-delete; active rows use null.</summary>
    public DateTime? DeletedAt { get; set; }

    public List<DNSDomainEntity> Domains { get; set; } = new();

    public List<DNSDomainProviderLinkEntity> DomainLinks { get; set; } = new();

    public List<DNSRecordEntity> SourcedRecords { get; set; } = new();
}
