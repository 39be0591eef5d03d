
/*
 * Reports a change only when a current hash exists and differs ordinally from the previous hash,
 * so an empty current hash never counts.
 */
namespace AlreLio.Atlas.Services;

public sealed class AtlasPathChangeDetector : IAtlasPathChangeDetector
{
    public bool HasPathChanged(string previousHash, string currentHash)
    {
        return !string.IsNullOrEmpty(currentHash)
            && !string.Equals(previousHash, currentHash, StringComparison.Ordinal);
    }
}
