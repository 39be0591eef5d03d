/*
 * Stores the certificate authority for agent identities. It keeps the DER certificate bytes, the
 * distinguished name, the SHA-256 thumbprint and the validity window. The CA key is referenced
 * through an EncryptedSecretEntity, and IdPlatformCa links the platform CA that signed it.
 */
namespace AlreLio.Shared.Persistence.Catalogue;

public sealed class AgentIdentityCertificateAuthorityEntity
{
    public Guid Id { get; set; }
    public string DistinguishedName { get; set; } = string.Empty;
    public string ThumbprintSha256 { get; set; } = string.Empty;
    public byte[] CertificateDer { get; set; } = Array.Empty<byte>();
    public DateTime NotBeforeUtc { get; set; }
    public DateTime NotAfterUtc { get; set; }
    public Guid IdCaKeySecret { get; set; }
    public EncryptedSecretEntity CaKeySecret { get; set; } = null!;
    /// <summary>Platform CA that issued/signed this agent identity root.</summary>
    public Guid IdPlatformCa { get; set; }
    public PlatformCertificateAuthorityEntity PlatformCa { get; set; } = null!;
    public DateTime CreatedAtUtc { get; set; }
}
