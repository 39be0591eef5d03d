/*
 * Decides from two nullable path hashes whether a path changed.
 */
using AlreLio.Shared.Api.Atlas;

namespace AlreLio.Atlas.Services;

public interface IAtlasPathChangeDetector
{
    bool HasPathChanged(string? previousHash, string? currentHash);
}
