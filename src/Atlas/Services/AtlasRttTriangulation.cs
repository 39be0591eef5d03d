/*
 * Holds the threshold sets that govern RTT triangulation, plus the record for a single
 * measurement. Each static factory builds an immutable profile from AtlasConfig. Most limits are
 * hard-coded in the factories; the outlier MAD factor and some probe counts come from config. The
 * PoP profiles use strict gates, the provisional variant loosens only the count minimums, and the
 * hop profiles turn off country inference and catalog anchor checks. The two obsolete hop
 * factories point callers to AtlasRttTriangulationEstimator.ComputeHop.
 */
using AlreLio.Atlas.Ripe;
using AlreLio.Shared.Configuration;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Acceptance thresholds for RTT triangulation. PoP triangulation uses stricter gates than
/// hop-local estimates (see <see cref="PopTriangulation"/>).
/// </summary>
public sealed class AtlasRttTriangulationProfile
{
    /// <summary>
    /// Members marked required must be set in every object initializer. The members without it (the
    /// cluster fallback and high-RTT gap settings) default to false or 0 when a factory omits them.
    /// This minimum is 3 in most profiles, 1 in the provisional PoP profile, and comes from config
    /// in the obsolete RIPE hop profile.
    /// </summary>
    public required int MinSuccessfulSamples { get; init; }
    /// <summary>
    /// Set to 3 for the PoP and RIPE hop profiles, 1 for provisional PoP, and 0 for the plain hop
    /// and mesh profiles.
    /// </summary>
    public required int MinDistinctCountries { get; init; }

    /// <summary>Minimum observers in the inferred country.</summary>
    public required int MinObserversInInferredCountry { get; init; }

    /// <summary>Distinct observer keys required.</summary>
    public required int MinDistinctObserverKeys { get; init; }

    /// <summary>
    /// Every factory copies config.TriangulationOutlierMadFactor here, so a change to that config
    /// value affects all profiles at once.
    /// </summary>
    public required double OutlierMadFactor { get; init; }
    /// <summary>
    /// The three distance limits are identical in all five factories: 800 km centroid distance and
    /// a 50–300 km radius range. A change meant for one profile must be made in each factory
    /// separately.
    /// </summary>
    public required double MaxCentroidDistanceKm { get; init; }
    public required double MinGeoRadiusKm { get; init; }
    public required double MaxGeoRadiusKm { get; init; }
    /// <summary>
    /// True for both PoP profiles and the obsolete RIPE hop profile. False for the plain hop and
    /// mesh profiles, which also disable the catalog anchor check and the cluster fallback.
    /// </summary>
    public required bool RequireCountryInference { get; init; }
    public required bool RequireCatalogAnchorCheck { get; init; }

    /// <summary>Whether the geographic-cluster country fallback may be used.</summary>
    public bool AllowGeographicClusterCountryFallback { get; init; }

    /// <summary>Number of top samples considered by the geographic-cluster fallback.</summary>
    public int GeographicClusterTopSampleCount { get; init; }

    /// <summary>Maximum pairwise spread of competitive geolocated probes before fallback is skipped.</summary>
    public double GeographicClusterMaxSpreadKm { get; init; }

    /// <summary>RTT threshold above which the high-RTT country gap floor applies.</summary>
    public double HighRttCountryGapThresholdMs { get; init; }

    /// <summary>Absolute gap floor used when <see cref="HighRttCountryGapThresholdMs"/> applies.</summary>
    public double HighRttMinAbsoluteCountryGapMs { get; init; }

    /// <summary>
    /// PoP triangulation: strict evidence gates (multi-VP, outlier MAD, catalog anchors).
    /// </summary>
    public static AtlasRttTriangulationProfile PopTriangulation(AtlasConfig config) =>
        new()
        {
            MinSuccessfulSamples = 3,
            MinDistinctCountries = 3,
            MinObserversInInferredCountry = 2,
            MinDistinctObserverKeys = 0,
            OutlierMadFactor = config.TriangulationOutlierMadFactor,
            MaxCentroidDistanceKm = 800d,
            MinGeoRadiusKm = 50d,
            MaxGeoRadiusKm = 300d,
            RequireCountryInference = true,
            RequireCatalogAnchorCheck = true,
            AllowGeographicClusterCountryFallback = true,
            GeographicClusterTopSampleCount = Math.Max(
                5,
                config.RipeGeoRefinementTopProbeCount),
            GeographicClusterMaxSpreadKm = 500d,
            HighRttCountryGapThresholdMs = 40d,
            HighRttMinAbsoluteCountryGapMs = 3d
        };

    /// <summary>
    /// Identical to PopTriangulation except that the sample, country and in-country observer
    /// minimums drop from 3, 3 and 2 to 1 each. A single sample from one country can therefore meet
    /// these count thresholds, while the anchor and inference requirements stay on.
    /// </summary>
    public static AtlasRttTriangulationProfile PopTriangulationProvisional(AtlasConfig config) =>
        new()
        {
            MinSuccessfulSamples = 1,
            MinDistinctCountries = 1,
            MinObserversInInferredCountry = 1,
            MinDistinctObserverKeys = 0,
            OutlierMadFactor = config.TriangulationOutlierMadFactor,
            MaxCentroidDistanceKm = 800d,
            MinGeoRadiusKm = 50d,
            MaxGeoRadiusKm = 300d,
            RequireCountryInference = true,
            RequireCatalogAnchorCheck = true,
            AllowGeographicClusterCountryFallback = true,
            GeographicClusterTopSampleCount = Math.Max(
                5,
                config.RipeGeoRefinementTopProbeCount),
            GeographicClusterMaxSpreadKm = 500d,
            HighRttCountryGapThresholdMs = 40d,
            HighRttMinAbsoluteCountryGapMs = 3d
        };

    /// <summary>
    /// Hop triangulation: relaxed gates without country inference or catalog anchor checks.
    /// </summary>
    public static AtlasRttTriangulationProfile HopTriangulation(AtlasConfig config) =>
        new()
        {
            MinSuccessfulSamples = 3,
            MinDistinctCountries = 0,
            MinObserversInInferredCountry = 0,
            MinDistinctObserverKeys = 0,
            OutlierMadFactor = config.TriangulationOutlierMadFactor,
            MaxCentroidDistanceKm = 800d,
            MinGeoRadiusKm = 50d,
            MaxGeoRadiusKm = 300d,
            RequireCountryInference = false,
            RequireCatalogAnchorCheck = false,
            AllowGeographicClusterCountryFallback = false,
            GeographicClusterTopSampleCount = 0,
            GeographicClusterMaxSpreadKm = 0d,
            HighRttCountryGapThresholdMs = 0d,
            HighRttMinAbsoluteCountryGapMs = 0d
        };

    /// <summary>
    /// Takes its sample minimum from RipeHopGeoMinSuccessfulProbes. It uses
    /// RipeGeoRefinementTopProbeCount directly, without the floor of 5 that the PoP profiles apply
    /// through Math.Max. For example, with a config value of 3 the PoP profiles consider 5 top
    /// samples and this one considers 3. Its cluster spread limit is 200 km rather than 500 km.
    /// </summary>
    [Obsolete("Use AtlasRttTriangulationEstimator.ComputeHop — one estimator for all hop probe sources.")]
    public static AtlasRttTriangulationProfile HopRipeTriangulation(AtlasConfig config) =>
        new()
        {
            MinSuccessfulSamples = config.RipeHopGeoMinSuccessfulProbes,
            MinDistinctCountries = 3,
            MinObserversInInferredCountry = 2,
            MinDistinctObserverKeys = 0,
            OutlierMadFactor = config.TriangulationOutlierMadFactor,
            MaxCentroidDistanceKm = 800d,
            MinGeoRadiusKm = 50d,
            MaxGeoRadiusKm = 300d,
            RequireCountryInference = true,
            RequireCatalogAnchorCheck = true,
            AllowGeographicClusterCountryFallback = true,
            GeographicClusterTopSampleCount = config.RipeGeoRefinementTopProbeCount,
            GeographicClusterMaxSpreadKm = 200d,
            HighRttCountryGapThresholdMs = 40d,
            HighRttMinAbsoluteCountryGapMs = 3d
        };

    /// <summary>
    /// Matches HopTriangulation except that MinDistinctObserverKeys is 3. It is the only factory
    /// that sets a nonzero observer-key minimum.
    /// </summary>
    [Obsolete("Use AtlasRttTriangulationEstimator.ComputeHop — one estimator for all hop probe sources.")]
    public static AtlasRttTriangulationProfile HopMeshTriangulation(AtlasConfig config) =>
        new()
        {
            MinSuccessfulSamples = 3,
            MinDistinctCountries = 0,
            MinObserversInInferredCountry = 0,
            MinDistinctObserverKeys = 3,
            OutlierMadFactor = config.TriangulationOutlierMadFactor,
            MaxCentroidDistanceKm = 800d,
            MinGeoRadiusKm = 50d,
            MaxGeoRadiusKm = 300d,
            RequireCountryInference = false,
            RequireCatalogAnchorCheck = false,
            AllowGeographicClusterCountryFallback = false,
            GeographicClusterTopSampleCount = 0,
            GeographicClusterMaxSpreadKm = 0d,
            HighRttCountryGapThresholdMs = 0d,
            HighRttMinAbsoluteCountryGapMs = 0d
        };
}

/// <summary>
/// One RTT measurement: the observer's coordinates and country code plus the measured round-trip
/// time in milliseconds. ObserverKey is optional and defaults to null. As a positional record, two
/// samples with equal fields compare equal.
/// </summary>
public sealed record AtlasRttTriangulationSample(
    double ObserverLatitude,
    double ObserverLongitude,
    string CountryCode,
    double RttMs,
    string? ObserverKey = null);
