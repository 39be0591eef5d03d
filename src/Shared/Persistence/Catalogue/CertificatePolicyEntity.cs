/*
 * Describes a certificate policy. It holds an enabled flag, a priority, an environment tag, the
 * allowed actions and DNS name constraints (an exact name, a pattern, an optional domain and a
 * wildcard flag). It sets key algorithm, source and custody requirements, optional subject DN
 * fields and an optional CA profile. It owns grants that tie it to agent groups.
 */
using System.Collections.Generic;

namespace AlreLio.Shared.Persistence.Catalogue;

public sealed class CertificatePolicyEntity
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// A new instance starts enabled unless this is set to false.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public int Priority { get; set; }
    public string? EnvironmentTag { get; set; }
    public CertificatePolicyActionKind AllowedActions { get; set; }
    public string? PrimaryDNSNameExact { get; set; }
    public string? DNSNamePattern { get; set; }
    public Guid? IdDNSDomain { get; set; }
    public DNSDomainEntity? DNSDomain { get; set; }
    public bool WildcardAllowed { get; set; }
    public CertificateKeyAlgorithmKind KeyAlgorithm { get; set; }
    /// <summary>Optional CA profile to suggest when this policy auto-approves an agent-origin request.</summary>
    public Guid? IdCaProfile { get; set; }
    public CaProfileEntity? CaProfile { get; set; }
    /// <summary>
    /// KeySource and KeyCustody both start as Either. KeyAlgorithm keeps the enum's default value.
    /// </summary>
    public CertificateKeySourceKind KeySource { get; set; } = CertificateKeySourceKind.Either;
    public CertificateKeyCustodyKind KeyCustody { get; set; } = CertificateKeyCustodyKind.Either;
    // Subject DN constraint fields
    public string? SubjectOrganization { get; set; }
    public string? SubjectOrganizationalUnit { get; set; }
    public string? SubjectLocality { get; set; }
    public string? SubjectState { get; set; }
    public string? SubjectCountry { get; set; }
    public string? SubjectCommonName { get; set; }
    /// <summary>
    /// Each grant row also appears in the granted group's AgentGroupEntity.PolicyGrants, because
    /// CertificatePolicyGrantEntity carries both links.
    /// </summary>
    public ICollection<CertificatePolicyGrantEntity> Grants { get; set; } = new List<CertificatePolicyGrantEntity>();
    public DateTime? DeletedAt { get; set; }
}
