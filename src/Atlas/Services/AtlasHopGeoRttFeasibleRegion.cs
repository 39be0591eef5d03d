using AlreLio.Shared.Api.Atlas;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Read-only feasible region from latency-based geolocation probes (triangulation disks).
///
/// Best-anchored shape: the disk of the lowest-latency probe, limited to the parts that also lie
/// in at least one other probe disk (or the whole best disk when that covers it). Observer RTTs
/// serve as distance thresholds.
///
/// Multilateration shape (same API/UI): feasible region from the intersection of all probe disks.
/// </summary>
public static class AtlasHopGeoRttFeasibleRegion
{
    private const double EarthRadiusKm = 6371.0;
    private const int IntersectionRayCount = 72;
    private const int InteriorGridSteps = 32;
    internal const int MaxContributorDisksForIntersection = 48;

    public sealed record ProbeDisk(
        double Latitude,
        double Longitude,
        double RadiusKm,
        double RttMs);

    public sealed record ComputeResult(
        string ShapeKind,
        double? CenterLatitude,
        double? CenterLongitude,
        double? RadiusKm,
        IReadOnlyList<(double Latitude, double Longitude)> Perimeter);

    /// <summary>
    /// RIPE contributors with coordinates and RTT, closest observers first (global minimum latency).
    /// </summary>
    public static IReadOnlyList<AtlasTriangulationContributorListItemResponse>
        SelectContributorsForFeasibleRegion(
            IReadOnlyList<AtlasTriangulationContributorListItemResponse> contributors) =>
        contributors
            .Where(IsEligibleFeasibleRegionContributor)
            .OrderBy(row => row.RttMs)
            .ThenBy(row => row.ObserverLabel, StringComparer.Ordinal)
            .ToList();

    private static bool IsEligibleFeasibleRegionContributor(
        AtlasTriangulationContributorListItemResponse row) =>
        row is { ObserverLatitude: double, ObserverLongitude: double } && row.RttMs > 0;

    /// <summary>
    /// Intersection of the feasibility disks of all contributors with valid coordinates and RTT.
    /// </summary>
    public static ComputeResult? Compute(
        IReadOnlyList<AtlasTriangulationContributorListItemResponse> contributors,
        double? hintLatitude = null,
        double? hintLongitude = null)
    {
        if (contributors.Count == 0)
        {
            return null;
        }

        return Compute(
            BuildProbeDisks(contributors),
            hintLatitude,
            hintLongitude);
    }

    private static List<ProbeDisk> BuildProbeDisks(
        IReadOnlyList<AtlasTriangulationContributorListItemResponse> contributors)
    {
        var disks = new List<ProbeDisk>();

        foreach (var c in contributors)
        {
            if (c.ObserverLatitude is not { } lat
                || c.ObserverLongitude is not { } lon
                || c.RttMs <= 0
                || lat is < -90 or > 90
                || lon is < -180 or > 180)
            {
                continue;
            }

            var radiusKm = AtlasHopGeoRttPhysics.ProbeFeasibleRadiusKm(c.RttMs);
            // A physics radius of zero or less would be an empty disk, so the probe is left out.
            if (radiusKm <= 0)
            {
                continue;
            }

            disks.Add(new ProbeDisk(lat, lon, radiusKm, c.RttMs));
        }

        return disks;
    }

    /// <summary>
    /// Best-anchored feasible region (same API as multilateration), built from the favored probes
    /// by latency up to <see cref="MaxContributorDisksForIntersection"/>.
    /// </summary>
    public static ComputeResult? ComputeBestAnchoredFromContributors(
        IReadOnlyList<AtlasTriangulationContributorListItemResponse> contributors,
        double? hintLatitude = null,
        double? hintLongitude = null)
    {
        if (contributors.Count == 0)
        {
            return null;
        }

        var favored = SelectContributorsForFeasibleRegion(contributors);
        // The cap bounds the cost: outlier filtering runs a full Compute once for each candidate
        // removal. SelectContributorsForFeasibleRegion sorts by RTT, so the disks with the lowest
        // latency are the ones kept.
        if (favored.Count > MaxContributorDisksForIntersection)
        {
            favored = favored.Take(MaxContributorDisksForIntersection).ToList();
        }

        return ComputeBestAnchored(BuildProbeDisks(favored), hintLatitude, hintLongitude);
    }

    internal static ComputeResult? ComputeBestAnchored(
        IReadOnlyList<ProbeDisk> disks,
        double? hintLatitude = null,
        double? hintLongitude = null)
    {
        if (disks.Count == 0)
        {
            return null;
        }

        // Ties on RTT are broken by latitude, then longitude, so the choice of the best disk does
        // not depend on input order.
        var ordered = disks
            .OrderBy(d => d.RttMs)
            .ThenBy(d => d.Latitude)
            .ThenBy(d => d.Longitude)
            .ToList();

        var best = ordered[0];
        var others = ordered.Skip(1).ToList();

        if (others.Count == 0)
        {
            return new ComputeResult(
                "circle",
                best.Latitude,
                best.Longitude,
                best.RadiusKm,
                []);
        }

        // The interior point must lie in the anchored region. Rays cast from it outline the
        // region, so a null here means no region is reported.
        var anchoredInterior = FindBestAnchoredInteriorPoint(best, others, hintLatitude, hintLongitude);
        if (anchoredInterior is null)
        {
            return null;
        }

        var (originLat, originLon) = anchoredInterior.Value;
        var anchoredPerimeter = BuildBestAnchoredPerimeter(originLat, originLon, best, others);
        // Fewer than 3 vertices cannot form a polygon. Rays are dropped when no sample along them
        // is inside.
        if (anchoredPerimeter.Count < 3)
        {
            return null;
        }

        if (IsApproximatelyFullBestDisk(best, anchoredPerimeter))
        {
            return new ComputeResult(
                "circle",
                best.Latitude,
                best.Longitude,
                best.RadiusKm,
                []);
        }

        return new ComputeResult(
            "polygon",
            null,
            null,
            null,
            anchoredPerimeter);
    }

    /// <summary>
    /// Multilateration with one-at-a-time outlier removal when the intersection is empty.
    /// Returns metadata for what we dropped (if anything).
    /// </summary>
    public static ComputeWithOutliersResult? ComputeWithOutlierFiltering(
        IReadOnlyList<AtlasTriangulationContributorListItemResponse> contributors,
        double? hintLatitude = null,
        double? hintLongitude = null)
    {
        if (contributors.Count == 0)
        {
            return new ComputeWithOutliersResult(null, 0);
        }

        var favored = SelectContributorsForFeasibleRegion(contributors);
        if (favored.Count > MaxContributorDisksForIntersection)
        {
            favored = favored.Take(MaxContributorDisksForIntersection).ToList();
        }

        var pool = BuildProbeDisks(favored);

        var droppedOutlierCount = 0;
        var active = pool;

        // At least two disks are needed to drop one. With one disk left, Compute returns that
        // disk's circle.
        while (active.Count >= 2)
        {
            var region = Compute(active, hintLatitude, hintLongitude);
            if (region != null)
            {
                return new ComputeWithOutliersResult(region, droppedOutlierCount);
            }

            var removeIndex = PickBestSingleOutlierToDrop(active, hintLatitude, hintLongitude);
            if (removeIndex < 0 || removeIndex >= active.Count)
            {
                break;
            }

            // Indices are recomputed against the current active list on each pass. removeIndex
            // always refers to the list that was just scored.
            active = active.Where((_, i) => i != removeIndex).ToList();
            droppedOutlierCount++;
        }

        // The loop ended either by reaching a single disk or by an out-of-range pick. This last
        // attempt reports whatever remains, possibly null.
        var finalRegion = Compute(active, hintLatitude, hintLongitude);
        return new ComputeWithOutliersResult(finalRegion, droppedOutlierCount);
    }

    /// <summary>
    /// Picks the disk to drop: prefer dropping the probe whose removal yields the smallest
    /// non-empty feasible region (tightest perimeter). If every single-removal still yields an
    /// empty intersection, falls back to dropping the probe with the smallest radius.
    /// </summary>
    private static int PickBestSingleOutlierToDrop(
        IReadOnlyList<ProbeDisk> disks,
        double? hintLatitude,
        double? hintLongitude)
    {
        if (disks.Count < 2)
        {
            return -1;
        }

        var bestRemoveIndex = -1;
        var bestScore = double.PositiveInfinity;

        for (var i = 0; i < disks.Count; i++)
        {
            var withoutOne = new List<ProbeDisk>(disks.Count - 1);
            for (var j = 0; j < disks.Count; j++)
            {
                if (j != i)
                {
                    withoutOne.Add(disks[j]);
                }
            }

            var shape = Compute(withoutOne, hintLatitude, hintLongitude);
            if (shape == null)
            {
                continue;
            }

            var score = ShapeAreaScore(shape, withoutOne);
            if (score < bestScore)
            {
                bestScore = score;
                bestRemoveIndex = i;
            }
        }

        // The first index with the smallest-area non-empty result wins. Ties keep the earlier
        // index because the comparison is strict.
        if (bestRemoveIndex >= 0)
        {
            return bestRemoveIndex;
        }

        // Fallback: no single removal gives a non-empty region, so the disk with the smallest
        // radius is dropped.
        var smallestRadius = double.PositiveInfinity;
        var smallestIndex = 0;
        for (var i = 0; i < disks.Count; i++)
        {
            if (disks[i].RadiusKm < smallestRadius)
            {
                smallestRadius = disks[i].RadiusKm;
                smallestIndex = i;
            }
        }

        return smallestIndex;
    }

    private static double ShapeAreaScore(ComputeResult result, IReadOnlyList<ProbeDisk> disks)
    {
        if (result.ShapeKind == "circle")
        {
            var r = result.RadiusKm
                ?? disks.Min(d => d.RadiusKm);
            return Math.PI * r * r;
        }

        if (result.Perimeter.Count < 3)
        {
            return double.PositiveInfinity;
        }

        var centerLat = result.Perimeter.Average(p => p.Latitude);
        // This is the number of km per degree of latitude on a 6371 km sphere: 6371 × π / 180.
        const double kmPerDegLat = 111.19492664455873;
        // The same polar floor as in KmToLongitudeDegrees. The polygon is projected onto a flat
        // plane scaled at its mean latitude, so the area is approximate and only used to compare
        // candidates.
        var kmPerDegLon = kmPerDegLat * Math.Max(Math.Cos(DegreesToRadians(centerLat)), 1e-6);

        double shoelaceTwiceArea = 0;
        for (var i = 0; i < result.Perimeter.Count; i++)
        {
            var (la1, lo1) = result.Perimeter[i];
            var (la2, lo2) = result.Perimeter[(i + 1) % result.Perimeter.Count];
            var x1 = lo1 * kmPerDegLon;
            var y1 = la1 * kmPerDegLat;
            var x2 = lo2 * kmPerDegLon;
            var y2 = la2 * kmPerDegLat;
            shoelaceTwiceArea += x1 * y2 - x2 * y1;
        }

        return Math.Abs(shoelaceTwiceArea) / 2.0;
    }

    /// <summary>
    /// Multilateration result with the number of dropped outlier disks.
    /// </summary>
    public sealed record ComputeWithOutliersResult(
        ComputeResult? Region,
        int DroppedOutlierCount);

    public static ComputeResult? Compute(
        IReadOnlyList<ProbeDisk> disks,
        double? hintLatitude = null,
        double? hintLongitude = null)
    {
        if (disks.Count == 0)
        {
            return null;
        }

        if (disks.Count == 1)
        {
            var only = disks[0];
            return new ComputeResult(
                "circle",
                only.Latitude,
                only.Longitude,
                only.RadiusKm,
                []);
        }

        var perimeter = BuildIntersectionPerimeter(disks, hintLatitude, hintLongitude);
        if (perimeter.Count < 3)
        {
            return null;
        }

        return new ComputeResult(
            "polygon",
            null,
            null,
            null,
            perimeter);
    }

    private static bool IsInsideBestAnchoredRegion(
        double latitude,
        double longitude,
        ProbeDisk best,
        IReadOnlyList<ProbeDisk> others)
    {
        var distToBest = HaversineDistanceKm(latitude, longitude, best.Latitude, best.Longitude);
        // The 1.0001 factor (0.01% of the radius) absorbs floating-point error, so points found by
        // bisection right on a boundary still count as inside. The same factor appears in every
        // containment test here.
        if (distToBest > best.RadiusKm * 1.0001)
        {
            return false;
        }

        if (others.Count == 0)
        {
            return true;
        }

        // This region is the best disk intersected with the union of the other disks, not with
        // their intersection. One other disk covering the point is enough.
        foreach (var other in others)
        {
            var dist = HaversineDistanceKm(latitude, longitude, other.Latitude, other.Longitude);
            if (dist <= other.RadiusKm * 1.0001)
            {
                return true;
            }
        }

        return false;
    }

    private static (double Lat, double Lon)? FindBestAnchoredInteriorPoint(
        ProbeDisk best,
        IReadOnlyList<ProbeDisk> others,
        double? hintLatitude,
        double? hintLongitude)
    {
        if (hintLatitude is { } hintLat
            && hintLongitude is { } hintLon
            && IsInsideBestAnchoredRegion(hintLat, hintLon, best, others))
        {
            return (hintLat, hintLon);
        }

        if (IsInsideBestAnchoredRegion(best.Latitude, best.Longitude, best, others))
        {
            return (best.Latitude, best.Longitude);
        }

        foreach (var other in others)
        {
            if (IsInsideBestAnchoredRegion(other.Latitude, other.Longitude, best, others))
            {
                return (other.Latitude, other.Longitude);
            }
        }

        // The grid covers the bounding box of the best disk only, since the region always lies
        // inside that disk. There are 33 × 33 samples, and the first hit is returned.
        var dLat = KmToLatitudeDegrees(best.RadiusKm);
        var dLon = KmToLongitudeDegrees(best.RadiusKm, best.Latitude);
        var minLat = best.Latitude - dLat;
        var maxLat = best.Latitude + dLat;
        var minLon = best.Longitude - dLon;
        var maxLon = best.Longitude + dLon;

        for (var i = 0; i <= InteriorGridSteps; i++)
        {
            var lat = minLat + ((maxLat - minLat) * i / InteriorGridSteps);
            for (var j = 0; j <= InteriorGridSteps; j++)
            {
                var lon = minLon + ((maxLon - minLon) * j / InteriorGridSteps);
                if (IsInsideBestAnchoredRegion(lat, lon, best, others))
                {
                    return (lat, lon);
                }
            }
        }

        return null;
    }

    private static List<(double Latitude, double Longitude)> BuildBestAnchoredPerimeter(
        double originLatitude,
        double originLongitude,
        ProbeDisk best,
        IReadOnlyList<ProbeDisk> others)
    {
        var perimeter = new List<(double Latitude, double Longitude)>(IntersectionRayCount);

        for (var i = 0; i < IntersectionRayCount; i++)
        {
            var bearingRad = (2.0 * Math.PI * i) / IntersectionRayCount;

            var maxDistance = MaxDistanceInBestDiskAlongRay(
                originLatitude,
                originLongitude,
                bearingRad,
                best);
            if (maxDistance <= 0)
            {
                continue;
            }

            // The region is a best disk clipped by a union, so along one ray it can be non-convex
            // and need not be one interval. A linear scan that keeps the farthest inside sample is
            // used instead of bisection. With 50 steps over a 100 km reach, samples are 2 km
            // apart.
            var safeDistance = 0.0;
            const int steps = 50;
            // Both ends are included (step 0 through 50). A sample at distance 0 that is inside
            // still leaves safeDistance at 0, so the ray is skipped.
            for (var step = 0; step <= steps; step++)
            {
                var candidateDistance = maxDistance * step / steps;
                var (lat, lon) = DestinationPoint(
                    originLatitude,
                    originLongitude,
                    candidateDistance,
                    bearingRad);
                if (IsInsideBestAnchoredRegion(lat, lon, best, others))
                {
                    safeDistance = candidateDistance;
                }
            }

            if (safeDistance <= 0)
            {
                continue;
            }

            var vertex = DestinationPoint(
                originLatitude,
                originLongitude,
                safeDistance,
                bearingRad);
            perimeter.Add(vertex);
        }

        return EnsureCounterClockwiseWinding(perimeter);
    }

    private static double MaxDistanceInBestDiskAlongRay(
        double originLatitude,
        double originLongitude,
        double bearingRad,
        ProbeDisk best)
    {
        var lo = 0.0;
        // The upper bound of 2 × radius is the longest chord of the disk. From any origin inside
        // the best disk, the exit point lies within this range.
        var hi = best.RadiusKm * 2.0;

        // Forty halvings shrink the bracket by 2^40, so a 1000 km bracket resolves to roughly a
        // nanometre.
        for (var iteration = 0; iteration < 40; iteration++)
        {
            var mid = (lo + hi) / 2.0;
            var (lat, lon) = DestinationPoint(originLatitude, originLongitude, mid, bearingRad);
            var distToBest = HaversineDistanceKm(lat, lon, best.Latitude, best.Longitude);
            if (distToBest <= best.RadiusKm * 1.0001)
            {
                lo = mid;
            }
            else
            {
                hi = mid;
            }
        }

        return lo;
    }

    private static bool IsApproximatelyFullBestDisk(
        ProbeDisk best,
        IReadOnlyList<(double Latitude, double Longitude)> perimeter)
    {
        // The perimeter drops rays with no inside sample. A near-full disk needs nearly all 72
        // rays, so fewer than 68 vertices rules out the circle shape.
        if (perimeter.Count < IntersectionRayCount - 4)
        {
            return false;
        }

        var nearBoundary = 0;
        foreach (var (lat, lon) in perimeter)
        {
            var dist = HaversineDistanceKm(lat, lon, best.Latitude, best.Longitude);
            // The boundary tolerance is 5% of the radius with a floor of 1 km. For a 100 km disk,
            // vertices within 5 km of the rim count as near the boundary.
            if (Math.Abs(dist - best.RadiusKm) <= Math.Max(1.0, best.RadiusKm * 0.05))
            {
                nearBoundary++;
            }
        }

        // When at least 90% of the vertices lie on the best disk's rim, the other disks do not
        // clip it meaningfully, so the plain circle is reported.
        return nearBoundary >= perimeter.Count * 0.9;
    }

    private static List<(double Latitude, double Longitude)> BuildIntersectionPerimeter(
        IReadOnlyList<ProbeDisk> disks,
        double? hintLatitude,
        double? hintLongitude)
    {
        var interior = FindInteriorPoint(disks, hintLatitude, hintLongitude);
        if (interior is null)
        {
            return [];
        }

        var perimeter = new List<(double Latitude, double Longitude)>(IntersectionRayCount);

        for (var i = 0; i < IntersectionRayCount; i++)
        {
            var bearingRad = (2.0 * Math.PI * i) / IntersectionRayCount;
            perimeter.Add(FindIntersectionBoundaryAlongRay(
                interior.Value.Lat,
                interior.Value.Lon,
                bearingRad,
                disks));
        }

        return EnsureCounterClockwiseWinding(perimeter);
    }

    private static (double Lat, double Lon)? FindInteriorPoint(
        IReadOnlyList<ProbeDisk> disks,
        double? hintLatitude,
        double? hintLongitude)
    {
        if (hintLatitude is { } hintLat && hintLongitude is { } hintLon
            && InsideAllDisks(hintLat, hintLon, disks))
        {
            return (hintLat, hintLon);
        }

        // The centroid is a plain average of degrees. It can be wrong for disks that straddle
        // ±180° longitude, so the disk centres and the grid are tried next.
        var centroidLat = disks.Average(d => d.Latitude);
        var centroidLon = disks.Average(d => d.Longitude);
        if (InsideAllDisks(centroidLat, centroidLon, disks))
        {
            return (centroidLat, centroidLon);
        }

        foreach (var disk in disks)
        {
            if (InsideAllDisks(disk.Latitude, disk.Longitude, disks))
            {
                return (disk.Latitude, disk.Longitude);
            }
        }

        var (minLat, maxLat, minLon, maxLon) = IntersectionSearchBounds(disks);
        if (minLat > maxLat || minLon > maxLon)
        {
            return null;
        }

        // This is a 33 × 33 grid scan, and the first inside point wins. A thin intersection can
        // fall between samples and give null.
        for (var i = 0; i <= InteriorGridSteps; i++)
        {
            var lat = minLat + ((maxLat - minLat) * i / InteriorGridSteps);
            for (var j = 0; j <= InteriorGridSteps; j++)
            {
                var lon = minLon + ((maxLon - minLon) * j / InteriorGridSteps);
                if (InsideAllDisks(lat, lon, disks))
                {
                    return (lat, lon);
                }
            }
        }

        return null;
    }

    private static (double MinLat, double MaxLat, double MinLon, double MaxLon)
        IntersectionSearchBounds(IReadOnlyList<ProbeDisk> disks)
    {
        // The search box is the overlap of each disk's bounding box: the largest minimum and the
        // smallest maximum. If the boxes do not overlap, minLat > maxLat or minLon > maxLon, and
        // the search returns null without a grid scan.
        var minLat = disks.Max(d => d.Latitude - KmToLatitudeDegrees(d.RadiusKm));
        var maxLat = disks.Min(d => d.Latitude + KmToLatitudeDegrees(d.RadiusKm));
        var minLon = disks.Max(d => d.Longitude - KmToLongitudeDegrees(d.RadiusKm, d.Latitude));
        var maxLon = disks.Min(d => d.Longitude + KmToLongitudeDegrees(d.RadiusKm, d.Latitude));

        return (minLat, maxLat, minLon, maxLon);
    }

    private static (double Latitude, double Longitude) FindIntersectionBoundaryAlongRay(
        double originLatitude,
        double originLongitude,
        double bearingRad,
        IReadOnlyList<ProbeDisk> disks)
    {
        var maxDistance = 0.0;
        foreach (var disk in disks)
        {
            var distToCenter = HaversineDistanceKm(
                originLatitude,
                originLongitude,
                disk.Latitude,
                disk.Longitude);
            // From the origin, no point of any disk lies farther than (distance to its centre +
            // its radius). This gives a safe upper bound for the bisection.
            maxDistance = Math.Max(maxDistance, distToCenter + disk.RadiusKm);
        }

        var lo = 0.0;
        var hi = maxDistance;

        for (var iteration = 0; iteration < 40; iteration++)
        {
            var mid = (lo + hi) / 2.0;
            var (lat, lon) = DestinationPoint(originLatitude, originLongitude, mid, bearingRad);

            // A single bisection assumes that points along the ray are inside up to one crossing
            // and outside after it. An intersection of disks is convex, so this holds here.
            if (InsideAllDisks(lat, lon, disks))
            {
                lo = mid;
            }
            else
            {
                hi = mid;
            }
        }

        return DestinationPoint(originLatitude, originLongitude, lo, bearingRad);
    }

    private static List<(double Latitude, double Longitude)> EnsureCounterClockwiseWinding(
        List<(double Latitude, double Longitude)> polygon)
    {
        if (polygon.Count < 3)
        {
            return polygon;
        }

        double signedArea = 0;
        for (var i = 0; i < polygon.Count; i++)
        {
            var (lat1, lon1) = polygon[i];
            var (lat2, lon2) = polygon[(i + 1) % polygon.Count];
            // Shoelace sum in degree space with longitude on the x axis. A positive total means
            // clockwise order, so the list is reversed in place to make it counter-clockwise.
            signedArea += (lon2 - lon1) * (lat2 + lat1);
        }

        if (signedArea > 0)
        {
            polygon.Reverse();
        }

        return polygon;
    }

    private static double KmToLatitudeDegrees(double km) =>
        (km / EarthRadiusKm) * (180.0 / Math.PI);

    /// <summary>
    /// The cosine is floored at 1e-6 so the division stays finite at the poles. Near a pole the
    /// longitude span becomes huge rather than infinite.
    /// </summary>
    private static double KmToLongitudeDegrees(double km, double latitudeDeg) =>
        (km / EarthRadiusKm) * (180.0 / Math.PI) / Math.Max(Math.Cos(DegreesToRadians(latitudeDeg)), 1e-6);

    private static (double Latitude, double Longitude) DestinationPoint(
        double latitudeDeg,
        double longitudeDeg,
        double distanceKm,
        double bearingRad)
    {
        var lat1 = DegreesToRadians(latitudeDeg);
        var lon1 = DegreesToRadians(longitudeDeg);
        var angularDistance = distanceKm / EarthRadiusKm;

        var lat2 = Math.Asin(
            (Math.Sin(lat1) * Math.Cos(angularDistance))
            + (Math.Cos(lat1) * Math.Sin(angularDistance) * Math.Cos(bearingRad)));

        // NormalizeLongitude below keeps the result in [-180, 180] after crossing the
        // antimeridian.
        var lon2 = lon1 + Math.Atan2(
            Math.Sin(bearingRad) * Math.Sin(angularDistance) * Math.Cos(lat1),
            Math.Cos(angularDistance) - (Math.Sin(lat1) * Math.Sin(lat2)));

        return (
            RadiansToDegrees(lat2),
            NormalizeLongitude(RadiansToDegrees(lon2)));
    }

    internal static double NormalizeLongitude(double longitudeDeg)
    {
        while (longitudeDeg > 180)
        {
            longitudeDeg -= 360;
        }

        while (longitudeDeg < -180)
        {
            longitudeDeg += 360;
        }

        return longitudeDeg;
    }

    private static double RadiansToDegrees(double radians) => radians * 180.0 / Math.PI;

    private static bool InsideAllDisks(double latitude, double longitude, IReadOnlyList<ProbeDisk> disks)
    {
        foreach (var disk in disks)
        {
            var distance = HaversineDistanceKm(
                latitude,
                longitude,
                disk.Latitude,
                disk.Longitude);
            if (distance > disk.RadiusKm * 1.0001)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>True if the point lies inside every feasibility disk (same tolerance as region compute).</summary>
    public static bool IsInsideIntersection(double latitude, double longitude, IReadOnlyList<ProbeDisk> disks) =>
        InsideAllDisks(latitude, longitude, disks);

    public static AtlasRttFeasibleRegionResponse? ToResponse(ComputeResult? result)
    {
        if (result == null)
        {
            return null;
        }

        return new AtlasRttFeasibleRegionResponse
        {
            ShapeKind = result.ShapeKind,
            CenterLatitude = result.CenterLatitude,
            CenterLongitude = result.CenterLongitude,
            RadiusKm = result.RadiusKm,
            Perimeter = result.Perimeter
                .Select(p => new AtlasRttFeasibleRegionPointResponse
                {
                    Latitude = p.Latitude,
                    Longitude = p.Longitude
                })
                .ToList()
        };
    }

    public static bool ContainsPoint(
        ComputeResult region,
        double latitude,
        double longitude)
    {
        if (region == null)
        {
            return false;
        }

        // A circle without centre or radius falls through and ends up returning false.
        if (region.ShapeKind == "circle"
            && region.CenterLatitude is { } centerLat
            && region.CenterLongitude is { } centerLon
            && region.RadiusKm is { } radiusKm)
        {
            var dist = HaversineDistanceKm(centerLat, centerLon, latitude, longitude);
            return dist <= radiusKm * 1.0001;
        }

        if (region.ShapeKind == "polygon" && region.Perimeter.Count >= 3)
        {
            return PointInPolygon(latitude, longitude, region.Perimeter);
        }

        return false;
    }

    private static double HaversineDistanceKm(double lat1, double lon1, double lat2, double lon2)
    {
        var dLat = DegreesToRadians(lat2 - lat1);
        var dLon = DegreesToRadians(lon2 - lon1);
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
            + (Math.Cos(DegreesToRadians(lat1))
                * Math.Cos(DegreesToRadians(lat2))
                * Math.Sin(dLon / 2)
                * Math.Sin(dLon / 2));
        // The atan2 form stays stable for very small and near-antipodal distances.
        var c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        return EarthRadiusKm * c;
    }

    private static bool PointInPolygon(
        double latitude,
        double longitude,
        IReadOnlyList<(double Latitude, double Longitude)> polygon)
    {
        var inside = false;
        var j = polygon.Count - 1;

        for (var i = 0; i < polygon.Count; i++)
        {
            var (lat1, lon1) = polygon[i];
            var (lat2, lon2) = polygon[j];

            // Ray casting treats latitude and longitude as planar coordinates. Polygons that cross
            // the antimeridian are not handled specially.
            var crossesLatitude = (lat1 > latitude) != (lat2 > latitude);
            if (crossesLatitude)
            {
                // crossesLatitude guarantees lat1 ≠ lat2, so this division never divides by zero.
                var longitudeIntersection =
                    ((lon2 - lon1) * (latitude - lat1) / (lat2 - lat1)) + lon1;
                if (longitude < longitudeIntersection)
                {
                    inside = !inside;
                }
            }

            j = i;
        }

        return inside;
    }

    private static double DegreesToRadians(double degrees) => degrees * Math.PI / 180.0;
}
