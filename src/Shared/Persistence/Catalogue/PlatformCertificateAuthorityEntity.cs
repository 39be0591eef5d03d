/*
 * Stores the CA certificate as DER bytes with its distinguished name, validity window and SHA-256
 * thumbprint. The private key is kept in a linked encrypted secret.
 */
namespace AlreLio.Shared.Persistence.Catalogue;

/// <summary>Platform (non-tenant) certificate authority material; CA private key PEM is envelope-encrypted.</summary>
public sealed class PlatformCertificateAuthorityEntity
{
    public Guid Id { get; set; }

    public string DistinguishedName { get; set; } = string.Empty;

    public DateTime NotBeforeUtc { get; set; }

    public DateTime NotAfterUtc { get; set; }

    public string ThumbprintSha256 { get; set; } = string.Empty;

    public byte[] CertificateDer { get; set; } = Array.Empty<byte>();

    public Guid IdCaKeySecret { get; set; }

    /// <summary>
    /// The null! initializer only silences nullable warnings; it is null until loaded.
    /// </summary>
    public EncryptedSecretEntity CaKeySecret { get; set; } = null!;

    public DateTime CreatedAtUtc { get; set; }
}
