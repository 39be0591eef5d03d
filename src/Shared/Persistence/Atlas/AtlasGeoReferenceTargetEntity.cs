/*
 * Plain persistence shape of one landmark row with no behaviour: identity, source (SourceKind,
 * optional CarrierKind and ExternalId), how to reach it (optional Hostname, Ipv4, Ipv6 as text),
 * position, and bookkeeping flags and timestamps.
 */
namespace AlreLio.Shared.Persistence.Atlas;

/// <summary>A geolocated landmark used for RTT triangulation (table <c>atlas_geo_reference_target</c>).</summary>
public sealed class AtlasGeoReferenceTargetEntity
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public AtlasGeoReferenceSourceKind SourceKind { get; set; }

    public AtlasCarrierKind? CarrierKind { get; set; }

    /// <summary>Identity at the source, e.g. the RIPE probe id.</summary>
    public string? ExternalId { get; set; }

    public string? Hostname { get; set; }

    public string? Ipv4 { get; set; }

    public string? Ipv6 { get; set; }

    /// <summary>
    /// Latitude and Longitude are non-nullable doubles, so a row always has a position, and one
    /// that was never set reads as 0.
    /// </summary>
    public double Latitude { get; set; }

    public double Longitude { get; set; }

    public string? City { get; set; }

    public string? CountryCode { get; set; }

    public int? Asn { get; set; }

    public int Priority { get; set; }

    public bool IsActive { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public DateTime? DeletedAt { get; set; }

    public DateTime? RipeLastResponseAtUtc { get; set; }

    public DateTime? RipeLastNoResponseAtUtc { get; set; }
}
