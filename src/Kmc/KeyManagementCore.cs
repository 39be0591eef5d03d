using System.Security.Cryptography;
using System.Text;

namespace AlreLio.Kmc;

/// <summary>
/// KMC: per-tenant keys derived from a master key (HKDF-SHA256), per-object AES-256-GCM blobs.
/// Nonces are cryptographically random (12 bytes). Callers never receive raw keys.
/// </summary>
public sealed partial class KeyManagementCore : IKeyManagementCore
{
    public const byte AlgorithmVersion = 1;

    private const int NonceSize = 12;
    private const int KeySize = 32;
    private const int TagSize = 16;

    // HKDF-SHA256 info strings must be stable across releases.
    private static void DeriveTenantKey(ReadOnlySpan<byte> masterKey, string tenantId, Span<byte> destination)
    {
        // Changing this prefix or the tenant encoding changes every derived key and makes existing
        // blobs undecryptable.
        var info = Encoding.UTF8.GetBytes("kmc/tenant/" + tenantId);
        // Empty salt; the info string alone separates tenants, e.g. tenant "a" uses
        // "kmc/tenant/a".
        HKDF.DeriveKey(HashAlgorithmName.SHA256, masterKey, destination, default, info);
    }

    private static void DeriveObjectKey(ReadOnlySpan<byte> tenantKey, string objectId, Span<byte> destination)
    {
        // Object keys chain from the tenant key, so the same objectId under two tenants yields
        // different keys.
        var info = Encoding.UTF8.GetBytes("kmc/object/" + objectId);
        HKDF.DeriveKey(HashAlgorithmName.SHA256, tenantKey, destination, default, info);
    }

    private readonly IMasterKeyProvider _masterKeyProvider;
    private readonly IKmcAuditSink? _auditSink;
    private readonly string _requestingService;

    private byte[]? _masterKey;

    /// <param name="masterKeyProvider">Source of the 32-byte master key.</param>
    /// <param name="auditSink">Optional structured security log (e.g. stderr NDJSON appendix).</param>
    /// <param name="requestingService">Logical caller id for audit rows.</param>
    public KeyManagementCore(IMasterKeyProvider masterKeyProvider, IKmcAuditSink? auditSink = null, string requestingService = "AlreLio")
    {
        _masterKeyProvider = masterKeyProvider;
        _auditSink = auditSink;
        _requestingService = requestingService;
    }

    private byte[] GetOrLoadMasterKey()
    {
        // A zeroized key is set to null, so the next call reloads it from the provider.
        if (_masterKey is { Length: KeySize })
            return _masterKey;

        var key = _masterKeyProvider.TryGetMasterKey();
        if (key is not { Length: KeySize })
            throw new InvalidOperationException($"KMC master key is not available. Set {EnvironmentMasterKeyProvider.Base64EnvVar} (standard base64 for a 32-byte key).");

        // The provider's array is kept and later zeroed in place, so the provider must return a
        // copy.
        _masterKey = key;
        return _masterKey;
    }

    private static string ExtractObjectId(string keyReference, string tenantId)
    {
        // For tenant "t1" and "t1:key-abc", the object id is "abc"; the ordinal match stops
        // another tenant's reference from resolving here.
        var prefix = tenantId + ":key-";
        if (!keyReference.StartsWith(prefix, StringComparison.Ordinal))
            throw new FormatException($"Invalid key_reference format: {keyReference}");
        return keyReference[prefix.Length..];
    }

    public void ZeroizeAll()
    {
        if (_masterKey is null)
            return;

        // Zeroing before dropping the reference clears the bytes even if other references to the
        // array remain.
        CryptographicOperations.ZeroMemory(_masterKey);
        _masterKey = null;
    }

    public void Dispose() => ZeroizeAll();
}
