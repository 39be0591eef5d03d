using System.Security.Cryptography;

namespace AlreLio.Kmc;

/// <summary>Placeholder for a TPM-backed provider; never supplies a key.</summary>
public sealed class StubTpmMasterKeyProvider : IMasterKeyProvider
{
    /// <summary>
    /// Always null, so a composite chain falls through to the next provider.
    /// </summary>
    public byte[]? TryGetMasterKey() => null;
}
