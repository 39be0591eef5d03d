/*
 * Measures how often a candidate location lies farther from an observer than that observer's RTT
 * allows, returning that fraction together with the number of usable samples. Samples whose RTT
 * gives no positive feasible distance are skipped, and too few usable samples give a rate of 0.
 */
using AlreLio.Atlas.Services;

namespace AlreLio.Atlas.Services;

/// <summary>Computes RTT-envelope violation rates for a geolocation estimate against triangulation samples.</summary>
internal static class AtlasGeoEstimateResidualEvaluator {
  internal static (double ViolationRate, int ContributorBatchCount) ComputeViolationRate(
    double targetLatitude,
    double targetLongitude,
    IReadOnlyList<AtlasRttTriangulationSample> observerSamples,
    double rttPhysicsSlackFactor,
    int minContributorBatches) {
    // Empty input or a non-positive minimum returns (0, 0) without scanning.
    if (observerSamples.Count == 0 || minContributorBatches <= 0) {
      return (0, 0);
    }

    var contributorBatchCount = 0;
    var trustedObserverCount = 0;

    foreach (var sample in observerSamples) {
      var maxFeasibleKm = AtlasHopGeoRttPhysics.MaxFeasibleDistanceKm(
        sample.RttMs,
        rttPhysicsSlackFactor);

      if (maxFeasibleKm <= 0) {
        continue;
      }

      contributorBatchCount++;

      var distanceKm = AtlasGeoTriangulationEstimator.HaversineDistanceKm(
        targetLatitude,
        targetLongitude,
        sample.ObserverLatitude,
        sample.ObserverLongitude);

      // Counts samples where the candidate lies outside the feasible radius.
      if (distanceKm > maxFeasibleKm) {
        trustedObserverCount++;
      }
    }

    // Below the minimum the rate is 0, but the usable count is still returned.
    if (contributorBatchCount < minContributorBatches) {
      return (0, contributorBatchCount);
    }

    // E.g. 3 violations out of 8 usable samples gives 0.375.
    return ((double)trustedObserverCount / contributorBatchCount, contributorBatchCount);
  }
}
