namespace AlreLio.Kmc;

/// <summary>
/// One AES-256-GCM sealed object as returned by <see cref="IKeyManagementCore.Encrypt"/>; every field is
/// stored and handed back unchanged to decrypt.
/// </summary>
public sealed class EncryptedBlob
{
    public required string TenantId { get; init; }

    public required string SecretType { get; init; }

    /// <summary><c>{tenantId}:key-{objectId}</c>; names the object key without revealing it.</summary>
    public required string KeyReference { get; init; }

    /// <summary>Equal to <see cref="KeyManagementCore.AlgorithmVersion"/> for blobs sealed by this build.</summary>
    public required byte Version { get; init; }

    /// <summary>12 random bytes.</summary>
    public required byte[] Nonce { get; init; }

    /// <summary>Associated data binding the ciphertext to tenant, secret type, key reference and version.</summary>
    public required byte[] Aad { get; init; }

    public required byte[] Ciphertext { get; init; }

    /// <summary>16-byte GCM tag.</summary>
    public required byte[] Tag { get; init; }
}
