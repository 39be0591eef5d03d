/*
 * Converts plaintext secrets to encrypted catalogue entities and back through the key management
 * core. CreateSecret encrypts under the tenant, secret type and id, then copies the returned blob
 * fields onto a new entity. DecryptUtf8 reverses this by rebuilding a blob from those stored
 * fields, decrypting it, and returning UTF-8 text.
 */
using System.Security.Cryptography;
using System.Text;
using AlreLio.Kmc;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Data.Persistence.Dns;

/// <summary>Encrypt sensitive alrelio fields before they reach the catalogue database.</summary>
public static class EncryptedSecretFactory
{
    public static EncryptedSecretEntity CreateSecret(IKeyManagementCore kmc, string tenantId, string secretType, Guid id, ReadOnlySpan<byte> plaintext)
    {
        // The id is passed as its hyphenated "D" string and also stored as the entity Id, so the
        // row and the encryption call share one identifier.
        EncryptedBlob blob = kmc.Encrypt(tenantId, secretType, id.ToString("D"), plaintext);
        return new EncryptedSecretEntity
        {
            Id = id,
            TenantId = tenantId,
            SecretType = secretType,
            KeyReference = blob.KeyReference,
            AlgorithmVersion = blob.Version,
            Nonce = blob.Nonce,
            Aad = blob.Aad,
            Ciphertext = blob.Ciphertext,
            Tag = blob.Tag,
        };
    }

    public static string DecryptUtf8(EncryptedSecretEntity e, IKeyManagementCore kmc)
    {
        // Every value handed to Decrypt comes from the stored columns, so editing any of them,
        // including TenantId or SecretType, changes what is decrypted or checked.
        byte[] plaintext = kmc.Decrypt(new EncryptedBlob
        {
            TenantId = e.TenantId,
            SecretType = e.SecretType,
            KeyReference = e.KeyReference,
            Version = e.AlgorithmVersion,
            Nonce = e.Nonce,
            Aad = e.Aad,
            Ciphertext = e.Ciphertext,
            Tag = e.Tag,
        });
        try
        {
            return Encoding.UTF8.GetString(plaintext);
        }
        finally
        {
            // The decrypted bytes are wiped even if decoding throws, but the returned string still
            // holds the secret.
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }
}
