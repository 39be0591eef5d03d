using AlreLio.Atlas.Ripe;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Crash-safe state for phased hop-geo runs (world → region → country → city → IP-city).
/// Each phase stores its MSM id for result collection on the next Atlas tick.
/// </summary>
internal sealed class AtlasRipeHopGeoWorkflowResume
{
    public int? DiscoveryMsmId { get; init; }

    public int? RefinementMsmId { get; init; }

    public int? Refinement2MsmId { get; init; }

    public int? Refinement3MsmId { get; init; }

    /// <summary>
    /// Only a positive id counts, so a stored zero or negative id leaves the resume state looking
    /// empty.
    /// </summary>
    public bool HasAnyMsmId =>
        DiscoveryMsmId is > 0 || RefinementMsmId is > 0 || Refinement2MsmId is > 0 || Refinement3MsmId is > 0;

    /// <summary>
    /// Picks the most advanced phase that has an id: with discovery 101 and refinement 205 set,
    /// this yields 205. Unlike HasAnyMsmId it does not skip zero or negative ids.
    /// </summary>
    public int? LatestMsmId =>
        Refinement3MsmId ?? Refinement2MsmId ?? RefinementMsmId ?? DiscoveryMsmId;
}

/// <summary>
/// Four-phase hop-geo workflow constants (Plan A).
/// </summary>
internal sealed record AtlasRipeHopGeoWorkflowOptions(
    int WorldProbeCount,
    int RefinementProbeCount,
    int Refinement2ProbeCount,
    int Refinement3ProbeCount,
    int LeadingCountryCount,
    int GeoRefinementTopProbeCount,
    double GeoRefinementBboxPaddingKm,
    double GeoRefinementBboxExpandStepKm,
    bool DiscoveryCountrySpreadEnabled);
