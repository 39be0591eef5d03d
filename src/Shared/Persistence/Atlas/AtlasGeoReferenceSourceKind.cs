using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Atlas;

/// <summary>Wire provenance for rows in <c>atlas_geo_reference_table</c>.</summary>
[JsonConverter(typeof(AtlasGeoReferenceSourceKindJsonConverter))]
public enum AtlasGeoReferenceSourceKind
{
    /// <summary>NLnog IATA-coded server (tier-1 bootstrap).</summary>
    TriangulationBootstrap = 0,

    /// <summary>RTT-relaxation winner from a real traceroute hop.</summary>
    TracerouteDiscovered = 1,

    /// <summary>Individual NLnog-anchored ping leg.</summary>
    NlnogRing = 2,

    /// <summary>Operator-supplied reference (awaits /operator-reference-resolution).</summary>
    OperatorCustom = 3,

    /// <summary>RIPE Atlas full-mesh probe — producer of OperatorCustom references; future rows with smaller footprint.</summary>
    RipeProbe = 4,

    /// <summary>Storage reading of retired source names (ripe_atlas_anchor, tier1_router, ...).</summary>
    Unknown = 5,
}
