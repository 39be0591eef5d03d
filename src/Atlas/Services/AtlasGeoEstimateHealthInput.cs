namespace AlreLio.Atlas.Services;

/// <summary>
/// Input frame for building geo health response.
/// </summary>
/// <param name="StoredLatitude">POP row estimated latitude.</param>
/// <param name="StoredLongitude">POP row estimated longitude.</param>
/// <param name="GeoRadiusKm">POP radius for the violation hint.</param>
/// <param name="FreshEstimate">Recomputed solver output.</param>
/// <param name="StoredViolationRate">Violation rate from stored fields.</param>
/// <param name="ContributorBatchCount">Contributor count across recent batches.</param>
/// <param name="FreshViolationRate">Violation rate for the fresh estimate (optional).</param>
/// <param name="StoredPathContextValid">Stored path context validity.</param>
/// <param name="FreshPathContextValid">Fresh path context validity.</param>
public sealed record AtlasGeoEstimateHealthInput(
    double StoredLatitude,
    double StoredLongitude,
    double? GeoRadiusKm,
    AtlasRttGeoEstimate FreshEstimate,
    double StoredViolationRate,
    int ContributorBatchCount,
    double? FreshViolationRate,
    bool? StoredPathContextValid,
    bool? FreshPathContextValid);
