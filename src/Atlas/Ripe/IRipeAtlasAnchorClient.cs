/*
 * Declares the contract for listing active RIPE Atlas anchors with caller-supplied credentials.
 */
namespace AlreLio.Atlas.Ripe;

public interface IRipeAtlasAnchorClient
{
    Task<IReadOnlyList<RipeAtlasAnchorRecord>> ListActiveAnchorsAsync(
        RipeAtlasCredentials credentials,
        CancellationToken cancellationToken = default);
}
