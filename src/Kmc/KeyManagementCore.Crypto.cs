/*
 * Encrypts and decrypts one tenant object under its own AES-256-GCM key. The key is derived from
 * the master key, then the tenant, then the object id. Encrypt draws a fresh nonce, binds tenant,
 * secret type, key reference and version into the associated data, and returns everything in an
 * EncryptedBlob. Decrypt checks that envelope, rebuilds the associated data and the object key,
 * and lets GCM verify the tag. Both methods audit Allowed or Failed and wipe the derived keys on
 * every path.
 */
using System.Security.Cryptography;
using System.Text;

namespace AlreLio.Kmc;

public sealed partial class KeyManagementCore
{
    public EncryptedBlob Encrypt(string tenantId, string secretType, string objectId, ReadOnlySpan<byte> plaintext)
    {
        // For tenant "t1" and object "42" this gives "t1:key-42"; Decrypt recovers the object id
        // from it through ExtractObjectId, so both must agree on this shape.
        var keyReference = tenantId + ":key-" + objectId;
        var aad = BuildAad(tenantId, secretType, keyReference, AlgorithmVersion);
        // GCM must never reuse a nonce under one key, and the key is fixed per tenant and object,
        // so every call draws a new random nonce.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagSize];

        // The key lives on the stack rather than the GC heap, so the finally block can wipe the
        // only copy.
        Span<byte> objectKey = stackalloc byte[KeySize];
        try
        {
            DeriveKeys(tenantId, objectId, objectKey);
            using var aes = new AesGcm(objectKey, TagSize);
            aes.Encrypt(nonce, plaintext, ciphertext, tag, aad);
        }
        catch
        {
            // Any failure, including a failure inside key derivation, is audited once, and the
            // original exception is rethrown.
            Audit(tenantId, "Encrypt", keyReference, "Failed");
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(objectKey);
        }

        // The Allowed entry is written only after the try block completes, so a single call never
        // records both results.
        Audit(tenantId, "Encrypt", keyReference, "Allowed");
        return new EncryptedBlob
        {
            TenantId = tenantId,
            SecretType = secretType,
            KeyReference = keyReference,
            Version = AlgorithmVersion,
            Nonce = nonce,
            Aad = aad,
            Ciphertext = ciphertext,
            Tag = tag,
        };
    }

    public byte[] Decrypt(EncryptedBlob blob)
    {
        Span<byte> objectKey = stackalloc byte[KeySize];
        try
        {
            // Version and lengths are checked before any key is derived, so a malformed blob fails
            // as a CryptographicException without touching the master key.
            if (blob.Version != AlgorithmVersion)
                throw new CryptographicException($"Unsupported KMC algorithm version {blob.Version}.");
            if (blob.Nonce.Length != NonceSize || blob.Tag.Length != TagSize)
                throw new CryptographicException("Invalid KMC nonce or tag length.");

            var objectId = ExtractObjectId(blob.KeyReference, blob.TenantId);
            // The AAD is recomputed from the envelope fields, so a row moved to another tenant or
            // secret type fails authentication even if its stored AAD was copied along.
            var aad = BuildAad(blob.TenantId, blob.SecretType, blob.KeyReference, blob.Version);
            // FixedTimeEquals also returns false when the lengths differ.
            if (!CryptographicOperations.FixedTimeEquals(aad, blob.Aad))
                throw new CryptographicException("KMC associated data does not match the envelope.");

            DeriveKeys(blob.TenantId, objectId, objectKey);
            var plaintext = new byte[blob.Ciphertext.Length];
            using var aes = new AesGcm(objectKey, TagSize);
            // A wrong tag, ciphertext or key makes AesGcm throw here, so no plaintext is returned.
            aes.Decrypt(blob.Nonce, blob.Ciphertext, blob.Tag, plaintext, aad);
            Audit(blob.TenantId, "Decrypt", blob.KeyReference, "Allowed");
            return plaintext;
        }
        catch
        {
            Audit(blob.TenantId, "Decrypt", blob.KeyReference, "Failed");
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(objectKey);
        }
    }

    /// <summary>
    /// The caller owns objectKey and wipes it itself; the intermediate tenant key is wiped here.
    /// </summary>
    private void DeriveKeys(string tenantId, string objectId, Span<byte> objectKey)
    {
        Span<byte> tenantKey = stackalloc byte[KeySize];
        try
        {
            DeriveTenantKey(GetOrLoadMasterKey(), tenantId, tenantKey);
            DeriveObjectKey(tenantKey, objectId, objectKey);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(tenantKey);
        }
    }

    /// <summary>
    /// For example, version 1, tenant "t1", type "dns" and reference "t1:key-42" give
    /// "kmc/v1/t1/dns/t1:key-42".
    /// </summary>
    private static byte[] BuildAad(string tenantId, string secretType, string keyReference, byte version) =>
        Encoding.UTF8.GetBytes($"kmc/v{version}/{tenantId}/{secretType}/{keyReference}");

    /// <summary>
    /// Does nothing when no sink is set. Each entry gets its own correlation id.
    /// </summary>
    private void Audit(string tenantId, string operation, string targetObject, string result) =>
        _auditSink?.Write(new KmcAuditEntry
        {
            TimestampUtc = DateTimeOffset.UtcNow,
            RequestingService = _requestingService,
            TenantId = tenantId,
            Operation = operation,
            TargetObject = targetObject,
            AuthorizationResult = result,
            CorrelationId = Guid.NewGuid().ToString("N"),
        });
}
