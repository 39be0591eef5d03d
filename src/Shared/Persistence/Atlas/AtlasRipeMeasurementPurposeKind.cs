namespace AlreLio.Shared.Persistence.Atlas;

/// <summary>
/// Why a RIPE Atlas measurement was requested; stored as probe_landmark_sync, pop_geo_bootstrap,
/// agent_geo, hop_geo_paired, hop_geo_probe_refinement or hop_geolocation (anything else reads as None).
/// </summary>
public enum AtlasRipeMeasurementPurposeKind
{
    None = 0,
    ProbeLandmarkSync = 1,
    PopGeoBootstrap = 2,
    AgentGeo = 3,
    HopGeoPaired = 4,
    HopGeoProbeRefinement = 5,

    /// <summary>Batch hop geolocation jobs, queued and polled apart from the triangulation task's.</summary>
    HopGeolocation = 6,
}
