namespace AlreLio.Atlas.Services;

/// <summary>
/// Clamps a hop placement onto the closest-RTT probe's reachability disc when the estimated point
/// lies outside the speed-of-light radius for the minimum-RTT observer (or when using the observer
/// coordinates directly for small RTTs).
/// </summary>
internal static class AtlasHopGeoBestProbeDiskConstrain
{
	/// <summary>
	/// Only a global best RTT strictly below this limit (and above zero) triggers any local
	/// adjustment.
	/// </summary>
	private const double LocalPlacementMaxRttMs = 2.0;

	/// <summary>
	/// Below this RTT the feasible disc is small enough that the observer position itself is used.
	/// </summary>
	private const double SnapToObserverMaxRttMs = 0.5;

	/// <summary>
	/// Applies local best-probe placement rules per class thresholds: RTT below
	/// <see cref="SnapToObserverMaxRttMs"/> → observer
	/// coordinates; RTT below <see cref="LocalPlacementMaxRttMs"/> with excess
	/// beyond the speed-of-light radius → project onto that radius.
	/// </summary>
	/// <param name="latitude">Current estimate latitude.</param>
	/// <param name="longitude">Current estimate longitude.</param>
	/// <param name="globalBestSample">Global minimum-RTT sample across all contributors.</param>
	/// <returns>Unchanged coordinates unless a local rule moves the point.</returns>
	internal static (double Latitude, double Longitude) ConstrainWhenLocal(
		double latitude,
		double longitude,
		AtlasRttTriangulationSample globalBestSample)
	{
		if (globalBestSample.RttMs <= 0d || globalBestSample.RttMs >= LocalPlacementMaxRttMs)
		{
			return (latitude, longitude);
		}

		var radiusKm = AtlasHopGeoRttPhysics.ProbeFeasibleRadiusKm(globalBestSample.RttMs);
		if (radiusKm <= 0d)
		{
			return (latitude, longitude);
		}

		var centerDistanceKm = AtlasGeoTriangulationEstimator.HaversineDistanceKm(
			latitude,
			longitude,
			globalBestSample.ObserverLatitude,
			globalBestSample.ObserverLongitude);
		// The 0.01% tolerance stops points already on the boundary from being moved by rounding.
		if (centerDistanceKm <= radiusKm * 1.0001d)
		{
			return (latitude, longitude);
		}

		if (globalBestSample.RttMs < SnapToObserverMaxRttMs)
		{
			return (globalBestSample.ObserverLatitude, globalBestSample.ObserverLongitude);
		}

		// Pulls the point toward the observer to 99% of the radius, landing just inside the disc.
		// Example: radius 100 km, distance 300 km gives shrink 0.33. Scaling raw latitude and
		// longitude offsets is approximate over such short distances.
		var shrink = (radiusKm * 0.99d) / centerDistanceKm;
		var adjustedLatitude = globalBestSample.ObserverLatitude + ((latitude - globalBestSample.ObserverLatitude) * shrink);
		var adjustedLongitude = globalBestSample.ObserverLongitude + ((longitude - globalBestSample.ObserverLongitude) * shrink);
		return (adjustedLatitude, adjustedLongitude);
	}
}
