/*
 * Derives a 32-byte wrapping key with HKDF-SHA256 and uses it to seal and unseal data with
 * AES-256-GCM. Seal produces a self-contained blob laid out as nonce, then ciphertext, then tag.
 * Unseal splits the blob back apart at those offsets, so both calls must use the same key from
 * DeriveWrappingKey.
 */
using System.Security.Cryptography;
using System.Text;

namespace AlreLio.Shared.Keys;

/// <summary>
/// AES-256-GCM and HKDF helpers for rung-1 software_sealed custody (no TPM 2.0).
/// </summary>
public static class SoftwareSealedKeyCrypto
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeySize = 32;

    public static byte[] DeriveWrappingKey(string machineId, ReadOnlySpan<byte> installSecret)
    {
        if (string.IsNullOrWhiteSpace(machineId))
        {
            throw new ArgumentException("machine id is required.", nameof(machineId));
        }

        if (installSecret.IsEmpty)
        {
            throw new ArgumentException("install secret is required.", nameof(installSecret));
        }

        // Changing this info string or the trimmed machine id yields a different key, and
        // previously sealed blobs can then no longer be unsealed.
        var info = Encoding.UTF8.GetBytes("alrelio-agent-identity-v1");
        var salt = Encoding.UTF8.GetBytes(machineId.Trim());
        // The machine id serves as the HKDF salt and the install secret as the input keying
        // material.
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, salt, KeySize, installSecret.ToArray(), info);
    }

    public static byte[] Seal(ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> wrappingKey)
    {
        if (wrappingKey.Length != KeySize)
        {
            throw new ArgumentException("wrapping key must be 32 bytes.", nameof(wrappingKey));
        }

        // A fresh random 12-byte nonce on each call means sealing the same plaintext twice gives
        // different blobs.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagSize];
        using var aes = new AesGcm(wrappingKey, TagSize);
        aes.Encrypt(nonce, plaintext, ciphertext, tag);
        // Example: 100 bytes of plaintext give a blob of 12 + 100 + 16 = 128 bytes.
        var blob = new byte[NonceSize + ciphertext.Length + TagSize];
        nonce.CopyTo(blob, 0);
        ciphertext.CopyTo(blob, NonceSize);
        tag.CopyTo(blob, NonceSize + ciphertext.Length);
        return blob;
    }

    public static byte[] Unseal(ReadOnlySpan<byte> sealedBlob, ReadOnlySpan<byte> wrappingKey)
    {
        if (wrappingKey.Length != KeySize)
        {
            throw new ArgumentException("wrapping key must be 32 bytes.", nameof(wrappingKey));
        }

        // 28 bytes is the minimum length, and a blob of exactly that size decodes to an empty
        // plaintext.
        if (sealedBlob.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("sealed blob is too short.");
        }

        var nonce = sealedBlob[..NonceSize];
        var tagOffset = sealedBlob.Length - TagSize;
        var ciphertext = sealedBlob[NonceSize..tagOffset];
        var tag = sealedBlob[tagOffset..];
        var plaintext = new byte[ciphertext.Length];
        using var aes = new AesGcm(wrappingKey, TagSize);
        // Throws a CryptographicException when the key is wrong or any byte of the blob was
        // altered, because the tag then fails to verify.
        aes.Decrypt(nonce, ciphertext, tag, plaintext);
        return plaintext;
    }

    public static string ComputePublicKeyFingerprintSha256(byte[] spkiDer)
    {
        // Yields 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(spkiDer)).ToLowerInvariant();
    }
}
