/*
 * Joins one certificate policy to one agent group, with a creation time and an optional expiry.
 */
namespace AlreLio.Shared.Persistence.Catalogue;

public sealed class CertificatePolicyGrantEntity
{
    public Guid Id { get; set; }
    public Guid IdAgentGroup { get; set; }
    public AgentGroupEntity AgentGroup { get; set; } = null!;
    public Guid IdCertificatePolicy { get; set; }
    public CertificatePolicyEntity CertificatePolicy { get; set; } = null!;
    public DateTime? ExpiresAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}
