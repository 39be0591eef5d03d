using AlreLio.Atlas.Seed;
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Rules for geo reference landmarks: hostname plus IPv4.
/// </summary>
public static class AtlasGeoReferenceTargetRequirements
{
    /// <summary>True when both hostname and IPv4 are present.</summary>
    public static bool HasProbeAddress(string hostname, string ipv4) =>
        !string.IsNullOrWhiteSpace(hostname) && !string.IsNullOrWhiteSpace(ipv4);

    /// <summary>
    /// True when the row is eligible for a new ping test: hostname+IPv4 present
    /// and the landmark is not forbidden.
    /// </summary>
    public static bool IsEligibleLandmark(string hostname, string ipv4, int? asn = null) =>
        HasProbeAddress(hostname, ipv4)
        && !AtlasGeoReferenceForbiddenLandmarkPolicy.IsForbiddenLandmark(hostname, ipv4, asn);

    /// <summary>
    /// A soft-deleted or inactive row is never probeable, even if its hostname, IPv4 and ASN pass
    /// the landmark policy.
    /// </summary>
    public static bool IsProbeable(AtlasGeoReferenceTargetEntity row) =>
        !row.DeletedAt.HasValue && row.IsActive && IsEligibleLandmark(row.Hostname, row.Ipv4, row.Asn);

    /// <summary>
    /// Hostname is checked first, so when both are blank the exception names "hostname".
    /// </summary>
    public static void RequireProbeAddress(string hostname, string ipv4)
    {
        if (string.IsNullOrWhiteSpace(hostname))
        {
            throw new System.ArgumentException("Hostname is required for a geo reference landmark.", "hostname");
        }
        if (string.IsNullOrWhiteSpace(ipv4))
        {
            throw new System.ArgumentException("IPv4 address is required for a geo reference landmark.", "ipv4");
        }
    }

    /// <summary>Requires hostname+IPv4 and rejects forbidden landmarks (hostname, IPv4, or ASN).</summary>
    public static void RequireAllowedLandmark(string hostname, string ipv4, int? asn = default) 
    {
        // Address presence is checked before the forbidden-landmark policy, so a blank value never
        // reaches that policy.
        RequireProbeAddress(hostname, ipv4);
        AtlasGeoReferenceForbiddenLandmarkPolicy.RequireAllowedLandmark(hostname, ipv4, asn);
    }

    /// <summary>
    /// Bounds are inclusive; NaN fails every comparison and therefore passes this check.
    /// </summary>
    public static void RequireCoordinates(double latitude, double longitude)
    {
        if (latitude < -90d || latitude > 90d)
        {
            throw new System.ArgumentException("Latitude must be between -90 and 90.", "latitude");
        }
        if (longitude < -180d || longitude > 180d)
        {
            throw new System.ArgumentException("Longitude must be between -180 and 180.", "longitude");
        }
    }
}
