/*
 * Builds catalog landmark entities for the seed; each call takes the caller's running priority and
 * advances it, so successive calls get consecutive priorities.
 */
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Seed;

internal static partial class AtlasGeoReferenceRipeAnchorCatalog
{
    /// <summary>
    /// Assigns the current priority and then increments the caller's counter through ref. For
    /// example, three calls starting at 5 get priorities 5, 6 and 7, and leave the counter at 8.
    /// </summary>
    private static AtlasGeoReferenceTargetEntity Row(
        DateTime now,
        ref int priority,
        string city,
        string countryCode,
        string? ipv4,
        string? ipv6,
        double lat,
        double lon,
        string host,
        int asn) =>
        new()
        {
            Id = Guid.NewGuid(),
            Name = host,
            SourceKind = AtlasGeoReferenceSourceKind.TriangulationBootstrap,
            Hostname = host,
            Ipv4 = ipv4,
            Ipv6 = ipv6,
            Latitude = lat,
            Longitude = lon,
            City = city,
            CountryCode = countryCode,
            Asn = asn,
            Priority = priority++,
            IsActive = true,
            CreatedAtUtc = now
        };
}
