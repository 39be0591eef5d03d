namespace AlreLio.Atlas.Services;

/// <summary>
/// Speed-of-light envelope constraints for hop geo search (probe → PoP anchor ≤ RTT×300 km; generic path trilateration ≤ RTT×250 km).
/// </summary>
public static class AtlasHopGeoRttPhysics
{
    /// <summary>One-way great-circle distance per RTT millisecond (1 ms RTT → 300 km; PoP ↔ intermediate hop anchors).</summary>
    public const double PopAnchorOneWayKmPerRttMs = 300d;

    /// <summary>Generic valid-probe search radius: RTT (ms) × 125 km per millisecond of round-trip time.</summary>
    public const double ProbeFeasibleKmPerRttMs = 125d;

    /// <summary>One-way generic probe geometry: RTT (ms) ÷ 2 × 250 km per millisecond.</summary>
    public const double ProbeFeasibleHalfRttKmPerMs = 250d;

    /// <summary>
    /// One-way path kilometres per RTT millisecond before slack; 10 ms delta with slack 1.5 gives
    /// 10 × 250 × 1.5 = 3750 km.
    /// </summary>
    private const double PathSegmentKmPerRttMs = 250d;

    /// <summary>RTT slack added before the RTT×300 km outer band ceiling is applied.</summary>
    public const double PopRttGeoOuterToleranceMs = 5d;

    /// <summary>
    /// Horizontal slack for PoP RTT band checks, aligned with inner-hop intersection floor tolerance so
    /// optimizer outputs near the 300 km/ms ceiling are not rejected by floating-point noise.
    /// </summary>
    public const double PopRttGeoBandToleranceMs = 5.0d;

    /// <summary>One-way distance equivalent of <paramref name="rttMs"/> at 300 km per RTT millisecond.</summary>
    public static double OneWayDistanceKmForRttMs(double rttMs)
    {
        // Negated comparison so NaN as well as zero and negative RTT fall through to 0 km.
        if (!(rttMs > 0d))
        {
            return 0d;
        }

        // 20 ms RTT gives 6000 km of one-way reach from the anchor.
        return rttMs * PopAnchorOneWayKmPerRttMs;
    }

    /// <summary>Maximum valid unicast probe distance at <paramref name="rttMs"/> (RTT×125 km).</summary>
    public static double ProbeFeasibleRadiusKm(double rttMs)
    {
        // NaN, zero and negative RTT all yield an empty radius.
        if (!(rttMs > 0d))
        {
            return 0d;
        }

        // 20 ms RTT gives a 2500 km disk.
        return rttMs * ProbeFeasibleKmPerRttMs;
    }

    /// <summary>
    /// Generic search disk for traceroute path selection: (RTT+5ms)×125 km with no trilateration slack beyond the published map.
    /// </summary>
    public static double ProbeFeasibleSearchRadiusKm(double rttMs)
    {
        if (!(rttMs > 0d))
        {
            return 0d;
        }

        // Band slack is added to the RTT before scaling, so 20 ms searches 25 ms × 125 = 3125 km.
        return ProbeFeasibleRadiusKm(rttMs + PopRttGeoBandToleranceMs);
    }

    /// <summary>
    /// True when the PoP anchor must not claim this proposed point because proposed↔anchor distance exceeds one-way
    /// RTT×300 km (outer band). Intermediate-hop trilateration uses <see cref="ViolatesRttEnvelope"/> separately.
    /// </summary>
    public static bool ViolatesPopRttGeoBand(
        double proposedLatitude,
        double proposedLongitude,
        double anchorLatitude,
        double anchorLongitude,
        double rttMs)
    {
        return DescribePopRttGeoBandViolation(proposedLatitude, proposedLongitude, anchorLatitude, anchorLongitude, rttMs) is not null;
    }

    /// <summary>Details when a proposed PoP sits outside the published RTT×300 km anchor band.</summary>
    public static PopRttGeoBandViolation? DescribePopRttGeoBandViolation(
        double proposedLatitude,
        double proposedLongitude,
        double anchorLatitude,
        double anchorLongitude,
        double rttMs)
    {
        // Without a positive RTT there is no band to test, so the point is never rejected.
        if (rttMs <= 0d)
        {
            return null;
        }

        var distanceKm = AtlasGeoTriangulationEstimator.HaversineDistanceKm(
            proposedLatitude,
            proposedLongitude,
            anchorLatitude,
            anchorLongitude);

        // Tolerance widens the band by 5 ms × 300 = 1500 km; 20 ms RTT allows up to 7500 km.
        var outerBandKm = OneWayDistanceKmForRttMs(rttMs + PopRttGeoOuterToleranceMs);
        // A non-positive band cannot contain any point, so the whole distance is reported as
        // excess.
        if (outerBandKm <= 0d)
        {
            return new PopRttGeoBandViolation(
                distanceKm,
                0d,
                outerBandKm,
                PopRttGeoBandViolationSide.TooFar,
                distanceKm);
        }

        // The inner band is never checked here, so only TooFar is ever reported and InnerBandKm
        // stays 0.
        if (distanceKm > outerBandKm)
        {
            return new PopRttGeoBandViolation(
                distanceKm,
                0d,
                outerBandKm,
                PopRttGeoBandViolationSide.TooFar,
                distanceKm - outerBandKm);
        }

        return null;
    }

    /// <summary>RTT milliseconds converted to one-way path kilometers using the path-segment factor and slack.</summary>
    public static double MaxFeasibleDistanceKm(double rttDeltaMs, double slackFactor)
    {
        // A zero or negative RTT delta, e.g. a later hop answering faster, yields no cap rather
        // than a negative radius.
        if (rttDeltaMs <= 0d || slackFactor <= 0d)
        {
            return 0d;
        }

        return rttDeltaMs * PathSegmentKmPerRttMs * slackFactor;
    }

    /// <summary>Tightens an estimate radius using the smallest positive RTT-envelope cap seen in batch segments.</summary>
    public static double RefineRadiusKm(double estimateRadiusKm, IReadOnlyList<double> segmentMaximaKm)
    {
        if (segmentMaximaKm.Count == 0)
        {
            return estimateRadiusKm;
        }

        // Non-positive maxima are ignored; infinity stands in only when every entry was filtered
        // out.
        var cap = segmentMaximaKm.Where(x => x > 0d).DefaultIfEmpty(double.PositiveInfinity).Min();
        if (cap != double.PositiveInfinity)
        {
            return Math.Min(estimateRadiusKm, cap);
        }

        return estimateRadiusKm;
    }

    /// <summary>True when the proposed point's geodesic to the anchor hop lies outside the RTT-derived envelope.</summary>
    public static bool ViolatesRttEnvelope(
        double proposedLatitude,
        double proposedLongitude,
        double anchorLatitude,
        double anchorLongitude,
        double rttDeltaMs,
        double slackFactor)
    {
        // A non-positive delta gives no usable envelope, so the point is accepted.
        if (rttDeltaMs <= 0d)
        {
            return false;
        }

        var maxDistanceKm = MaxFeasibleDistanceKm(rttDeltaMs, slackFactor);
        // Reached only with a non-positive slack factor; such an envelope admits no point, so it
        // always violates.
        if (maxDistanceKm <= 0d)
        {
            return true;
        }

        var dKmActual = AtlasGeoTriangulationEstimator.HaversineDistanceKm(
            proposedLatitude,
            proposedLongitude,
            anchorLatitude,
            anchorLongitude);

        return dKmActual > maxDistanceKm;
    }

    /// <summary>Slides the proposed point along the great-circle toward the anchor until it fits inside the cap.</summary>
    public static (double latitude, double longitude) ConstrainTowardAnchor(
        double proposedLatitude,
        double proposedLongitude,
        double anchorLatitude,
        double anchorLongitude,
        double maxDistanceKm)
    {
        // A zero cap collapses the estimate onto the anchor itself.
        if (maxDistanceKm <= 0d)
        {
            return (anchorLatitude, anchorLongitude);
        }

        var dKmActual = AtlasGeoTriangulationEstimator.HaversineDistanceKm(
            proposedLatitude,
            proposedLongitude,
            anchorLatitude,
            anchorLongitude);

        // The zero-distance guard keeps the scale division below from dividing by zero.
        if (dKmActual <= maxDistanceKm || dKmActual <= 0d)
        {
            return (proposedLatitude, proposedLongitude);
        }

        // Scaling is linear in degrees, not along the true great circle, so the result lands near
        // but not exactly at the cap distance; a point 400 km out with a 100 km cap moves a
        // quarter of the way in degree space.
        var scale = maxDistanceKm / dKmActual;
        var constrainedLat = anchorLatitude + ((proposedLatitude - anchorLatitude) * scale);
        var constrainedLon = anchorLongitude + ((proposedLongitude - anchorLongitude) * scale);

        return (constrainedLat, constrainedLon);
    }

    /// <summary>Applies the same path-plausibility snap as the live estimator, using override coordinates only for the middle hop.</summary>
    public static (double latitude, double longitude, double radiusKm)? ConstrainEstimate(
        IReadOnlyList<AtlasHopGeoPathContextHop> orderedHops,
        int candidateIndex,
        double proposedLatitude,
        double proposedLongitude,
        double proposedRadiusKm,
        double slackFactor)
    {
        // An empty path or out-of-range index gives null rather than an unconstrained estimate.
        if (orderedHops.Count == 0 || candidateIndex < 0 || candidateIndex >= orderedHops.Count)
        {
            return null;
        }

        var latitude = proposedLatitude;
        var longitude = proposedLongitude;
        var segmentMaxima = new List<double>();

        var previous = candidateIndex > 0 ? orderedHops[candidateIndex - 1] : null;
        var candidate = orderedHops[candidateIndex];
        var next = candidateIndex < orderedHops.Count - 1 ? orderedHops[candidateIndex + 1] : null;

        // The previous hop only constrains when it has coordinates and both hops have trace RTTs.
        if (previous?.Latitude is { } previousLatitude &&
            previous.Longitude is { } previousLongitude &&
            candidate.TraceRttMs is { } candidateRttMs &&
            previous.TraceRttMs is { } previousRttMs)
        {
            // The candidate's RTT minus the previous hop's bounds the segment between them.
            var rttDelta = candidateRttMs - previousRttMs;
            var maxDistanceKm = MaxFeasibleDistanceKm(rttDelta, slackFactor);
            if (maxDistanceKm > 0d)
            {
                segmentMaxima.Add(maxDistanceKm);
                (latitude, longitude) = ConstrainTowardAnchor(
                    latitude,
                    longitude,
                    previousLatitude,
                    previousLongitude,
                    maxDistanceKm);
            }
        }

        // The next-hop snap starts from the already snapped point, so applying previous then next
        // in that order can leave the point outside the first cap.
        if (next?.Latitude is { } nextLatitude &&
            next.Longitude is { } nextLongitude &&
            candidate.TraceRttMs is { } candidateRttMs2 &&
            next.TraceRttMs is { } nextRttMs)
        {
            // Next minus candidate RTT bounds the outgoing segment.
            var rttDelta = nextRttMs - candidateRttMs2;
            var maxDistanceKm = MaxFeasibleDistanceKm(rttDelta, slackFactor);
            if (maxDistanceKm > 0d)
            {
                segmentMaxima.Add(maxDistanceKm);
                (latitude, longitude) = ConstrainTowardAnchor(
                    latitude,
                    longitude,
                    nextLatitude,
                    nextLongitude,
                    maxDistanceKm);
            }
        }

        // The radius shrinks to the tighter of the caps actually applied.
        var radiusKm = RefineRadiusKm(proposedRadiusKm, segmentMaxima);
        return (latitude, longitude, radiusKm);
    }

    /// <summary>Which side of the PoP band failed (for diagnostics and tests).</summary>
    public enum PopRttGeoBandViolationSide
    {
        /// <summary>Proposed PoP is within 5 ms RTT equivalent (1500 km) of the anchor.</summary>
        TooClose = 0,

        /// <summary>Proposed PoP exceeds the tolerant one-way RTT×300 km band from the anchor.</summary>
        TooFar = 1
    }

    /// <param name="DistanceKm">Measured proposed↔anchor great-circle distance.</param>
    /// <param name="InnerBandKm">RTT−5 ms one-way band (0 when unavailable).</param>
    /// <param name="OuterBandKm">RTT+5 ms one-way band.</param>
    /// <param name="ViolationSide">Whether the distance exceeded inner or outer RTT envelope.</param>
    /// <param name="BandExcessKm">Overshoot beyond the violated band.</param>
    public sealed record PopRttGeoBandViolation(
        double DistanceKm,
        double InnerBandKm,
        double OuterBandKm,
        PopRttGeoBandViolationSide ViolationSide,
        double BandExcessKm);
}
