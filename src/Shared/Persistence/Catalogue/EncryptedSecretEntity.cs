/*
 * Stores one encrypted payload as separate nonce, AAD, ciphertext and tag byte fields. It also
 * holds a key reference, an algorithm version, a tenant id and a secret type.
 */
namespace AlreLio.Shared.Persistence.Catalogue;

/// <summary>Envelope-encrypted payload stored in the catalogue.</summary>
public sealed class EncryptedSecretEntity
{
    public Guid Id { get; set; }

    public string TenantId { get; set; } = string.Empty;

    public string SecretType { get; set; } = string.Empty;

    public string KeyReference { get; set; } = string.Empty;

    /// <summary>
    /// A single byte, so the version ranges from 0 to 255.
    /// </summary>
    public byte AlgorithmVersion { get; set; }

    /// <summary>
    /// Byte fields default to empty arrays, never null.
    /// </summary>
    public byte[] Nonce { get; set; } = Array.Empty<byte>();

    public byte[] Aad { get; set; } = Array.Empty<byte>();

    public byte[] Ciphertext { get; set; } = Array.Empty<byte>();

    public byte[] Tag { get; set; } = Array.Empty<byte>();
}
