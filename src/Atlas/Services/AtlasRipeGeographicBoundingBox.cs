namespace AlreLio.Atlas.Services;

/// <summary>
/// Rectangular search region derived from source/destination seed coordinates with kilometer padding.
/// The bbox is built from seeds and can be expanded by a discrete kilometer step.
/// </summary>
public sealed class AtlasRipeGeographicBoundingBox
{
    public AtlasRipeGeographicBoundingBox(
        double minLatitude,
        double maxLatitude,
        double minLongitude,
        double maxLongitude)
    {
        MinLatitude = minLatitude;
        MaxLatitude = maxLatitude;
        MinLongitude = minLongitude;
        MaxLongitude = maxLongitude;
    }

    public double MinLatitude { get; }
    public double MaxLatitude { get; }
    public double MinLongitude { get; }
    public double MaxLongitude { get; }

    /// <summary>
    /// Creates a bbox spanning min/max lat/lon of the supplied seeds, then pads by <paramref name="paddingKm"/>
    /// in latitude and longitude (longitude step scaled by cos(latitude)).
    /// </summary>
    public static AtlasRipeGeographicBoundingBox FromSeedCoordinates(
        IReadOnlyList<(double Latitude, double Longitude)> seeds,
        double paddingKm)
    {
        // Min, Max and Average would throw on an empty list, so this gives a clearer argument
        // error.
        if (seeds.Count == 0)
        {
            throw new ArgumentException("At least one seed coordinate is required.", nameof(seeds));
        }

        var minLat = seeds.Min(s => s.Latitude);
        var maxLat = seeds.Max(s => s.Latitude);
        var minLon = seeds.Min(s => s.Longitude);
        var maxLon = seeds.Max(s => s.Longitude);

        var centerLat = seeds.Average(s => s.Latitude);
        var centerLon = seeds.Average(s => s.Longitude);

        var padLat = KmToLatitudeDegrees(paddingKm);
        // Longitude padding uses the mean seed latitude, so seeds far apart in latitude get one
        // padding for the whole box.
        var padLon = KmToLongitudeDegrees(paddingKm, centerLat);

        return new AtlasRipeGeographicBoundingBox(
            minLat - padLat,
            maxLat + padLat,
            minLon - padLon,
            maxLon + padLon);
    }

    /// <summary>Expand the bbox by an additional kilometer step on every side.</summary>
    public AtlasRipeGeographicBoundingBox Expand(double expandKm)
    {
        // Expansion scales longitude at the box midpoint latitude, which can differ from the seed
        // mean used at construction.
        var centerLat = (MinLatitude + MaxLatitude) / 2.0;
        var padLat = KmToLatitudeDegrees(expandKm);
        var padLon = KmToLongitudeDegrees(expandKm, centerLat);

        return new AtlasRipeGeographicBoundingBox(
            MinLatitude - padLat,
            MaxLatitude + padLat,
            MinLongitude - padLon,
            MaxLongitude + padLon);
    }

    /// <summary>
    /// Plain min/max comparison; a box crossing the antimeridian is not treated as wrapping.
    /// </summary>
    public bool Contains(double latitude, double longitude) =>
        latitude >= MinLatitude &&
        latitude <= MaxLatitude &&
        longitude >= MinLongitude &&
        longitude <= MaxLongitude;

    /// <summary>
    /// About 111 km per degree; e.g. 222 km pads 2 degrees.
    /// </summary>
    private static double KmToLatitudeDegrees(double km) => km / 111.0;

    private static double KmToLongitudeDegrees(double km, double latitude)
    {
        var cos = Math.Cos(latitude * Math.PI / 180.0);
        // Near the poles the cosine is clamped to 0.01, capping longitude padding at about 100
        // times the latitude padding instead of dividing by near zero.
        if (cos < 0.01)
        {
            cos = 0.01;
        }

        return km / (111.0 * cos);
    }
}
