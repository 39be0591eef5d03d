namespace AlreLio.Kmc;

/// <summary>
/// KMC operations without a transport layer (for unit tests and in-process use).
/// </summary>
public interface IKeyManagementCore : IDisposable
{
    /// <summary>
    /// Each call derives a fresh object key from the tenant key and objectId, so equal inputs give
    /// the same key but a new nonce.
    /// </summary>
    EncryptedBlob Encrypt(string tenantId, string secretType, string objectId, ReadOnlySpan<byte> plaintext);

    byte[] Decrypt(EncryptedBlob blob);

    /// <summary>Clears master key material from memory (best-effort).</summary>
    void ZeroizeAll();
}
