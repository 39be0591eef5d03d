/*
 * Yields two hard-coded city landmarks as active triangulation-bootstrap reference rows, each
 * stamped with the caller's timestamp and a fresh Guid. Row numbers them consecutively from
 * startPriority through a shared counter passed by ref.
 */
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Seed;

/// <summary>
/// Additional city landmarks in Italy (IXP and university hosts) seeded as active reference targets.
/// </summary>
internal static class AtlasGeoReferenceCitySupplement
{
    /// <summary>
    /// As an iterator, rows are built lazily, so each enumeration makes new Guids and restarts
    /// numbering: with startPriority 50, Naples gets 50 and Florence 51.
    /// </summary>
    internal static IEnumerable<AtlasGeoReferenceTargetEntity> BuildRows(DateTime now, int startPriority)
    {
        var priority = startPriority;
        yield return Row(now, ref priority, "Naples", "IT", "212.35.202.92", 40.8518, 14.2681, "namex.it", 12637);
        yield return Row(now, ref priority, "Florence", "IT", "150.217.3.39", 43.7696, 11.2558, "unifi.it", 137);
    }

    /// <summary>
    /// Post-increment hands this row the current priority and leaves the next value for the
    /// following call.
    /// </summary>
    private static AtlasGeoReferenceTargetEntity Row(
        DateTime now,
        ref int priority,
        string city,
        string countryCode,
        string ipv4,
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
            Latitude = lat,
            Longitude = lon,
            City = city,
            CountryCode = countryCode,
            Asn = asn,
            Priority = priority++,
            IsActive = true,
            CreatedAtUtc = now,
        };
}
