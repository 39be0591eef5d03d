using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Services;

/// <summary>Declared-first display coordinates for maps and API.</summary>
public static partial class AtlasPopGeoCoordinates
{
    /// <summary>
    /// Minimum spacing between community PoP map re-triangulations when measurements changed and coordinates are still triangulated
    /// (not measurement-declared). Keeps automatic refresh bounded without client polling.
    /// </summary>
    public static readonly TimeSpan TriangulationRetriangulationMinInterval = TimeSpan.FromDays(1);

    public static bool HasKnownGeoPosition(AtlasPopEntity pop)
        => HasDeclaredCoordinates(pop) || HasPersistedTriangulationEstimate(pop);

    /// <summary>
    /// Declared coordinates win over the triangulated estimate. A pair is only used when both
    /// latitude and longitude are set, so a half-set pair falls through.
    /// </summary>
    public static (double? Latitude, double? Longitude) Effective(AtlasPopEntity pop)
    {
        if (pop.DeclaredLatitude is { } declaredLat && pop.DeclaredLongitude is { } declaredLon)
        {
            return (declaredLat, declaredLon);
        }

        if (pop.EstimatedLatitude is { } estimatedLat && pop.EstimatedLongitude is { } estimatedLon)
        {
            return (estimatedLat, estimatedLon);
        }

        return (null, null);
    }

    /// <summary>
    /// Hop lines and RTT geometry: while a pop is still <see cref="AtlasGeoTriangulationStatusKind.Pending"/> and has no
    /// import-declared coordinates, omit placeholder/estimate lat/lon so observer legs are not drawn against sea-level rows.
    /// </summary>
    public static (double? Latitude, double? Longitude) EffectiveForHopObserver(AtlasPopEntity pop)
    {
        if (pop.DeclaredLatitude is { } declaredLat && pop.DeclaredLongitude is { } declaredLon)
        {
            return (declaredLat, declaredLon);
        }

        if (pop.EstimatedLatitude is not { } estimatedLat || pop.EstimatedLongitude is not { } estimatedLon)
        {
            return (null, null);
        }

        // The declared check here is always true, because declared coordinates already returned
        // above. In practice any Pending pop hides its estimate.
        if (pop.GeoTriangulationStatusKind == AtlasGeoTriangulationStatusKind.Pending && !HasDeclaredCoordinates(pop))
        {
            return (null, null);
        }

        return (estimatedLat, estimatedLon);
    }

    /// <summary>Both declared (import or operator) coordinates are set.</summary>
    public static bool HasDeclaredCoordinates(AtlasPopEntity pop)
        => pop.DeclaredLatitude is not null && pop.DeclaredLongitude is not null;

    /// <summary>A triangulated estimate is stored: both coordinates and the time it was made.</summary>
    public static bool HasPersistedTriangulationEstimate(AtlasPopEntity pop)
        => pop.EstimatedLatitude is not null && pop.EstimatedLongitude is not null && pop.GeoTriangulatedAtUtc is not null;

    public static bool HasSavedTriangulationEstimate(AtlasPopEntity pop)
        => pop.GeoTriangulationStatusKind == AtlasGeoTriangulationStatusKind.Complete && HasPersistedTriangulationEstimate(pop);

    /// <summary>
    /// Declared pops never refresh. A pop without a saved Complete estimate is always due.
    /// Otherwise it is due once a full interval has passed, e.g. triangulated at 10:00 on one day
    /// means due from 10:00 the next.
    /// </summary>
    public static bool IsTriangulationRefreshDue(AtlasPopEntity pop, DateTime utcNow)
    {
        if (HasDeclaredCoordinates(pop))
        {
            return false;
        }

        if (!HasSavedTriangulationEstimate(pop))
        {
            return true;
        }

        // The null-forgiving access holds because HasSavedTriangulationEstimate passed above,
        // which requires a persisted estimate.
        return pop.GeoTriangulatedAtUtc!.Value <= utcNow - TriangulationRetriangulationMinInterval;
    }

    /// <summary>
    /// Whether <see cref="AlreLio.Shared.Api.Atlas.AtlasPopDirectoryDto"/> should include map bootstrap observation
    /// points for this community pop. Declared lat/lon short-circuits. Otherwise <c>null</c> or unsaved evidence
    /// (<see cref="AtlasGeoTriangulationStatusKind.Pending"/>) always
    /// bootstraps so map clients retry without waiting on a misleading triangulation-age window. Rows already marked
    /// <see cref="AtlasGeoTriangulationStatusKind.Complete"/> wait until the 24h refresh window.
    /// </summary>
    public static bool ShouldIncludeTriangulationBootstrap(AtlasPopEntity? pop, DateTime utcNow)
    {
        // A missing pop row bootstraps so clients can gather the first evidence.
        if (pop is null)
        {
            return true;
        }

        if (HasDeclaredCoordinates(pop))
        {
            return false;
        }

        if (pop.GeoTriangulationStatusKind == AtlasGeoTriangulationStatusKind.Pending)
        {
            return true;
        }

        return IsTriangulationRefreshDue(pop, utcNow);
    }

    /// <summary>
    /// Resets the pop to Pending and drops the estimate, radius and timestamp, so
    /// IsTriangulationRefreshDue reports true on the next check.
    /// </summary>
    public static void ClearTriangulationEstimate(AtlasPopEntity pop)
    {
        pop.GeoTriangulationStatusKind = AtlasGeoTriangulationStatusKind.Pending;
        pop.EstimatedLatitude = null;
        pop.EstimatedLongitude = null;
        pop.GeoRadiusKm = null;
        pop.GeoTriangulatedAtUtc = null;
        // A CityHint country code is cleared together with the estimate. Other confidence kinds
        // keep theirs.
        if (pop.PopConfidenceKind == AtlasPopConfidenceKind.High)
        {
            pop.CountryCode = null;
        }
    }

}
