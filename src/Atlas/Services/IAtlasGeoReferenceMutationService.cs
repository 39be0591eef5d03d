/*
 * Declares four ways to obtain a stored geo reference target. Three return the entity: one built
 * from a parsed carrier location seen at a traceroute hop, one from an operator's API request, and
 * one from a RIPE Atlas anchor record. The fourth takes a batch of RIPE probe ping samples and
 * returns only a count of changed landmarks.
 */
using AlreLio.Atlas.Ripe;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Services;

public interface IAtlasGeoReferenceMutationService
{
    /// <summary>
    /// The hop address is required and the hostname may be null, so implementations must cope with
    /// hops that have no name.
    /// </summary>
    Task<AtlasGeoReferenceTargetEntity> UpsertDiscoveredLandmarkAsync(
        ParsedCarrierLocation location,
        string hopIp,
        string? hostname,
        CancellationToken cancellationToken = default);

    Task<AtlasGeoReferenceTargetEntity> AddOperatorCustomLandmarkAsync(
        CreateAtlasGeoReferenceTargetRequest request,
        CancellationToken cancellationToken = default);

    Task<AtlasGeoReferenceTargetEntity> UpsertBootstrapLandmarkAsync(
        RipeAtlasAnchorRecord anchor,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns how many probe landmarks were added or updated.
    /// </summary>
    Task<int> UpsertRipeProbeLandmarksAsync(
        IReadOnlyList<RipeAtlasProbePingSample> samples,
        CancellationToken cancellationToken = default);
}
