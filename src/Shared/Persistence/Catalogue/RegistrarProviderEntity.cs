using AlreLio.Shared.Configuration;

namespace AlreLio.Shared.Persistence.Catalogue;

/// <summary>Operator-provisioned domain registrar integration (Porkbun partner API, etc.); mirrors authoritative DNS provider patterns first.</summary>
public sealed class RegistrarProviderEntity
{
    public Guid Id { get; set; }

    public RegistrarProviderType ProviderType { get; set; }

    public string? Name { get; set; }

    public string ServerAddress { get; set; } = null!;

    /// <summary>Reseller account username at the registrar.</summary>
    public string ResellerUsername { get; set; } = string.Empty;

    public Guid? IdEncryptedSecret { get; set; }

    public EncryptedSecretEntity? CredentialSecret { get; set; }

    /// <summary>Normalized environment (for example <c>prod</c>).</summary>
    public string EnvironmentKind { get; set; } = string.Empty;

    /// <summary>
    /// NextDomainsSyncAtUtc schedules the next domain inventory pull; DomainsSyncError holds the
    /// latest failure.
    /// </summary>
    public DateTime? LastDomainsSyncAtUtc { get; set; }

    public DateTime? NextDomainsSyncAtUtc { get; set; }

    /// <summary>Reused for registrar domain-inventory sync lifecycle (<see cref="DNSProviderSyncStatus"/>).</summary>
    public DNSProviderSyncStatus DomainsSyncStatus { get; set; }

    public string? DomainsSyncError { get; set; }

    public DateTime? DeletedAt { get; set; }
}
