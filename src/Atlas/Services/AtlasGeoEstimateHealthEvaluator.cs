/*
 * Decides whether a stored IP geolocation looks wrong and whether a fresh RTT-triangulated
 * estimate should replace it, using only the supplied input and config thresholds. Evaluate first
 * flags suspicion from the stored residual rate and the stored path-context flag, and returns
 * early when there is no fresh estimate. Otherwise it measures the great-circle shift to the fresh
 * point. A shift beyond the hard cap is reported suspect but is not healed. Otherwise healing
 * needs a qualifying shift or a path-context recovery, plus residual support, and a block reason
 * explains a refusal.
 */
using AlreLio.Atlas.Services;
using AlreLio.Shared.Configuration;

namespace AlreLio.Atlas.Services;

public sealed record AtlasGeoEstimateHealthReport(
  bool IsSuspect,
  bool ShouldHeal,
  double ShiftKm,
  double StoredViolationRate,
  double? FreshViolationRate,
  bool? PathContextValid,
  string? BlockReason);

/// <summary>Pure evaluation of stored IP geolocation vs fresh RTT triangulation (no I/O).</summary>
public static class AtlasGeoEstimateHealthEvaluator {
  /// <summary>Fresh estimate must reduce residual violation rate by at least this margin when stored RTT-refined estimate is suspect.</summary>
  private const double ResidualImprovementMargin = 0.15;

  public static AtlasGeoEstimateHealthReport Evaluate(
    AtlasGeoEstimateHealthInput input,
    AtlasConfig config) {
    ArgumentNullException.ThrowIfNull(config);

    // The residual rate only counts as evidence once enough contributor batches back it, so a high
    // rate from too few batches is not suspect.
    var residualSuspect = input.ContributorBatchCount >= config.GeoSelfHealMinContributorBatches
                          && input.StoredViolationRate >= config.GeoSelfHealResidualViolationRate;

    // A null path context is not treated as invalid; only an explicit false is.
    var storedPathContextInvalid = input.StoredPathContextValid == false;

    var fresh = input.FreshEstimate;
    if (fresh is null) {
      // Without a fresh point nothing can heal, so the shift is reported as 0, and a reason is
      // given only when the stored estimate is already suspect.
      return new AtlasGeoEstimateHealthReport(
        residualSuspect || storedPathContextInvalid,
        false,
        0,
        input.StoredViolationRate,
        input.FreshViolationRate,
        input.StoredPathContextValid,
        residualSuspect || storedPathContextInvalid ? "No fresh RTT estimate available." : null);
    }

    var shiftKm = AtlasGeoTriangulationEstimator.HaversineDistanceKm(
      input.StoredLatitude,
      input.StoredLongitude,
      fresh.Latitude,
      fresh.Longitude);

    // The shift must exceed the larger of the estimate's own radius and the config minimum, e.g.
    // radius 80 and minimum 50 give a threshold of 80 km.
    var divergenceThresholdKm = Math.Max(
      input.GeoRadiusKm ?? 0,
      config.GeoSelfHealMinShiftKm);

    var shiftExceedsDivergenceThreshold = shiftKm > divergenceThresholdKm;
    var shiftWithinHardCap = shiftKm <= config.GeoSelfHealMaxShiftKm;

    // The fresh rate must beat the stored rate by more than 0.15, e.g. stored 0.5 needs fresh
    // below 0.35; a null fresh rate never counts as improving.
    var residualImproves = input.FreshViolationRate is { } freshRate
                           && freshRate + ResidualImprovementMargin < input.StoredViolationRate;

    // True only when the stored context explicitly failed and the fresh one explicitly passed.
    var freshPathContextValid = input.StoredPathContextValid == false
                                && input.FreshPathContextValid == true;

    var candidateMoveSuspect = shiftExceedsDivergenceThreshold
                               && shiftWithinHardCap;

    var suspect = residualSuspect || storedPathContextInvalid || candidateMoveSuspect;

    if (!suspect && shiftWithinHardCap) {
      return new AtlasGeoEstimateHealthReport(
        false,
        false,
        shiftKm,
        input.StoredViolationRate,
        input.FreshViolationRate,
        input.StoredPathContextValid,
        null);
    }

    // Beyond the cap the report is marked suspect regardless of the other checks, and the move is
    // refused.
    if (!shiftWithinHardCap) {
      return new AtlasGeoEstimateHealthReport(
        true,
        false,
        shiftKm,
        input.StoredViolationRate,
        input.FreshViolationRate,
        input.StoredPathContextValid,
        "Stored-vs-fresh shift exceeds GeoSelfHealMaxShiftKm.");
    }

    // Healing needs a reason to move, residual support (improvement, context recovery, or a stored
    // rate already under the suspect threshold), and a fresh context that has not explicitly
    // failed.
    var shouldHeal = (candidateMoveSuspect || freshPathContextValid)
                     && (residualImproves
                         || freshPathContextValid
                         || input.StoredViolationRate < config.GeoSelfHealResidualViolationRate)
                     && input.FreshPathContextValid != false;

    string? blockReason = null;
    if (!shouldHeal) {
      // Reasons are checked in priority order; if none matches, the heal is refused with a null
      // reason.
      if (input.FreshPathContextValid == false) {
        blockReason = "Fresh estimate fails path context validation.";
      } else if (!residualImproves && input.StoredViolationRate >= config.GeoSelfHealResidualViolationRate) {
        blockReason = "Fresh estimate does not improve RTT envelope residuals enough.";
      } else if (!candidateMoveSuspect && !freshPathContextValid) {
        blockReason = "Stored-vs-fresh shift below divergence threshold.";
      }
    }

    return new AtlasGeoEstimateHealthReport(
      suspect,
      shouldHeal,
      shiftKm,
      input.StoredViolationRate,
      input.FreshViolationRate,
      input.StoredPathContextValid,
      blockReason);
  }
}
