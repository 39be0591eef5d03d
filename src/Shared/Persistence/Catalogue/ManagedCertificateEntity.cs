/*
 * Certificate identity tied to one DNS domain. It holds a primary name plus a JSON list of
 * alternative names that defaults to an empty array, the key source, algorithm and custody, and an
 * optional CA profile.
 */
using AlreLio.Shared.Configuration;

namespace AlreLio.Shared.Persistence.Catalogue;

/// <summary>Logical certificate identity within a DNS domain.</summary>
public sealed class ManagedCertificateEntity
{
    public Guid Id { get; set; }

    public Guid IdDNSDomain { get; set; }
    public DNSDomainEntity DNSDomain { get; set; } = null!;

    public string PrimaryDNSName { get; set; } = string.Empty;
    public string SubjectAlternativeNamesJson { get; set; } = "[]";

    public CertificateKeySourceKind KeySource { get; set; }
    public CertificateKeyAlgorithmKind KeyAlgorithm { get; set; }
    /// <summary>
    /// New instances default to TpmPreferred, while KeySource and KeyAlgorithm start at their
    /// enums' zero values.
    /// </summary>
    public CertificateKeyCustodyKind KeyCustody { get; set; } = CertificateKeyCustodyKind.TpmPreferred;

    public Guid? IdCaProfile { get; set; }
    public CaProfileEntity? CaProfile { get; set; }

    public DateTime? DeletedAt { get; set; }
}
