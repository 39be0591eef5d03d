namespace AlreLio.Kmc;

/// <summary>
/// Tries providers in order until a 32-byte key is returned (e.g. env var, then TPM, then file dev fallback).
/// </summary>
public sealed class CompositeMasterKeyProvider : IMasterKeyProvider
{
    private readonly IMasterKeyProvider[] _providers;

    public CompositeMasterKeyProvider(params IMasterKeyProvider[] providers) => _providers = providers;

    public byte[]? TryGetMasterKey()
    {
        foreach (var p in _providers)
        {
            var k = p.TryGetMasterKey();
            // A provider returning a key of any other length is skipped rather than failing the
            // chain, so later providers still get a chance.
            if (k is { Length: 32 })
                return k;
        }

        return null;
    }
}
