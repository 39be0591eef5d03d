using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Atlas;

/// <summary>Active incident row (`atlas_incident`).</summary>
public sealed class AtlasIncidentEntity
{
    public Guid Id { get; set; }
    /// <summary>
    /// Defaults to "open" so a freshly built row is an open incident without the caller setting a
    /// status.
    /// </summary>
    public string StatusKind { get; set; } = "open";
    public AtlasIncidentClassificationKind ClassificationKind { get; set; }
    public int Severity { get; set; }
    public double Confidence { get; set; }
    public Guid? IdAtlasPop { get; set; }
    /// <summary>
    /// Starts as an empty JSON object rather than null, so readers can always parse the evidence
    /// column.
    /// </summary>
    public string EvidenceJson { get; set; } = "{}";
    public DateTime OpenedAtUtc { get; set; }
    public DateTime? ResolvedAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    /// <summary>
    /// Soft-delete marker; a null value means the row is live.
    /// </summary>
    public DateTime? DeletedAt { get; set; }
}

/// <summary>Planner snapshot (`atlas_measurement_plan_revision`).</summary>
public sealed class AtlasMeasurementPlanRevisionEntity
{
    public Guid Id { get; set; }
    public Guid IdAgent { get; set; }
    public string PlanHash { get; set; } = string.Empty;
    /// <summary>
    /// Empty-object default keeps the stored plan parseable even before a planner fills it in.
    /// </summary>
    public string PlanJson { get; set; } = "{}";
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? DeletedAt { get; set; }
}

/// <summary>Shared ASN lookup cache.</summary>
public sealed class AtlasAsnEnrichmentCacheEntity
{
    public Guid Id { get; set; }
    /// <summary>
    /// Cache key for the lookup; Asn and Hostname stay null when the lookup found nothing, which
    /// still counts as a cached answer until ExpiresAtUtc.
    /// </summary>
    public string LookupKey { get; set; } = string.Empty;
    public int? Asn { get; set; }
    public string? Hostname { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}

/// <summary>
/// One RIPE Atlas measurement the NOC submitted.
/// One row per <c>MsmId</c>; purpose-scoped FKs let a single row back exactly
/// the task payload that was in flight when RIPE's response arrived.
/// </summary>
public sealed class AtlasRipeMeasurementEntity
{
    public Guid Id { get; set; }
    /// <summary>
    /// Stays null until the measurement is submitted and an msm id comes back, so this column does
    /// not identify a row before submission.
    /// </summary>
    public int? MsmId { get; set; }
    public string TargetIpv4 { get; set; } = string.Empty;
    public AtlasRipeMeasurementPurposeKind PurposeKind { get; set; }
    /// <summary>
    /// Purpose-scoped link: set only for the purpose that ties this measurement to a traceroute
    /// hop.
    /// </summary>
    public Guid? IdAtlasTracerouteHopGeo { get; set; }
    public Guid? IdAgent { get; set; }
    public int? RequestedProbeId { get; set; }
    public AtlasRipeMeasurementStatusKind StatusKind { get; set; }
    public DateTime? SubmittedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? DeletedAt { get; set; }
}

/// <summary>Best observed RTT per triangulation contributor and target.</summary>
public sealed class AtlasTriangulationContributorBestRttEntity
{
    public Guid Id { get; set; }
    public string TargetKind { get; set; } = string.Empty;
    public string? TargetIp { get; set; }
    public Guid? IdAtlasPop { get; set; }
    public string ProbeSourceKind { get; set; } = string.Empty;
    public Guid? SourceAgentId { get; set; }
    public Guid? LandmarkId { get; set; }
    public string SampleKind { get; set; } = string.Empty;
    /// <summary>
    /// Lowest RTT seen so far for this contributor and target; BestDetectedAtUtc records when that
    /// minimum was observed.
    /// </summary>
    public double BestRttMs { get; set; }
    public DateTime BestDetectedAtUtc { get; set; }
    /// <summary>
    /// Counts every sample taken, not only those that lowered the best RTT.
    /// </summary>
    public int SampleCountTotal { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}

/// <summary>
/// Canonical geography keyed by <c>hop_ip</c>. One row per IP — same geo and refinement
/// reused by every agent tracing through that hop.
/// </summary>
public sealed class AtlasTracerouteHopGeoEntity
{
    public Guid Id { get; set; }
    public string HopIp { get; set; } = string.Empty;
    /// <summary>
    /// Latitude and longitude are null until the hop has been located.
    /// </summary>
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public string? City { get; set; }
    public string? CountryCode { get; set; }
    public string? Hostname { get; set; }
    public string? NormalizedHostname { get; set; }
    /// <summary>
    /// Number of observations folded into this hop row, since every agent tracing through the IP
    /// shares it.
    /// </summary>
    public int SampleCount { get; set; }
    public int? Asn { get; set; }
    public AtlasCarrierKind? CarrierKind { get; set; }
    /// <summary>parent hop (stage 1→2) or shared canonical row (fan-in).</summary>
    public Guid? IdCanonicalTracerouteHopGeo { get; set; }
    /// <summary>Max anchor RTT triangulation radius (km) applied at discovery stage 1 or 2; null at stage 3.</summary>
    public double? GeoRadiusKm { get; set; }
    /// <summary>
    /// New hop rows start as Pending so they are picked up for refinement by default.
    /// </summary>
    public AtlasHopRefinementStatusKind RefinementStatusKind { get; set; } = AtlasHopRefinementStatusKind.Pending;
    public DateTime? ResolvedAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}

/// <summary>
/// Groups reference source kinds; the legacy anchor and tier-1 wire strings fold into
/// TriangulationBootstrap on read, so one check covers them all.
/// </summary>
public static class AtlasGeoReferenceSourceKinds
{
    /// <summary>
    /// Bootstrap reference pools used to triangulate transit hops and POP exit addresses
    /// (RIPE anchors, NLNOG RING, Tier-1 infrastructure IPs).
    /// </summary>
    public static bool IsTriangulationBootstrap(AtlasGeoReferenceSourceKind kind) =>
        kind == AtlasGeoReferenceSourceKind.TriangulationBootstrap;

    /// <summary>Router hops learned from egress traceroutes — geo is estimated, never lookup-seeded.</summary>
    public static bool IsTracerouteDiscovered(AtlasGeoReferenceSourceKind kind) =>
        kind == AtlasGeoReferenceSourceKind.TracerouteDiscovered;
}

/// <summary>RIPE geo triangulation queue payload (POP exit IP or discovered traceroute hop IP).</summary>
public sealed class AtlasGeoTriangulateTaskPayload
{
    /// <summary><c>pop</c> or <c>traceroute_hop</c>.</summary>
    public string TargetKind { get; set; } = "pop";
    /// <summary>
    /// Set for POP targets (see ForPop); hop targets carry the source and target agents instead.
    /// </summary>
    public Guid? IdAgent { get; set; }
    public Guid? IdAtlasPop { get; set; }
    public string? TargetIpv4 { get; set; }
    public Guid? IdAtlasTracerouteHopGeo { get; set; }
    /// <summary>Mesh agent that traced to this hop (first pair in geo mesh).</summary>
    public Guid IdSourceAgent { get; set; }
    /// <summary>Second mesh agent — required for symmetric traceroute on aux subtasks.</summary>
    public Guid? IdTargetAgent { get; set; }
    /// <summary>
    /// Defaults to "scheduled"; ForTracerouteHop always overrides it with "operator".
    /// </summary>
    public string Trigger { get; set; } = "scheduled";
    /// <summary>
    /// RIPE antecedent-measurement workflow marker — set by
    /// <see cref="AlreLio.Shared.Constants.AtlasGeoTriangulationRipeWorkflowStatus"/>.
    /// NULL for legacy callers.
    /// </summary>
    public string? RipeWorkflowStatus { get; set; }
    /// <summary>
    /// Recovery cursor for <see cref="AlreLio.Shared.Constants.AtlasGeoTriangulationRipeWorkflowStatus.TracerouteScheduled"/>:
    /// the row id of the <see cref="AtlasRipeMeasurementEntity"/> the executor
    /// materialised for this subtask. Lets the handler resume after a worker
    /// crash without re-running the materialisation step.
    /// </summary>
    public Guid? IdAtlasRipeMeasurement { get; set; }
    /// <summary>Stage 1 traceroute msm id (POP discovery leg 1).</summary>
    public int? DiscoveryMsmId { get; set; }
    /// <summary>Stage 2 refinement msm id (POP discovery leg 2).</summary>
    public int? RefinementMsmId { get; set; }
    /// <summary>Stage 2 symmetric aux msm id (target → source direction).</summary>
    public int? Refinement2MsmId { get; set; }
    /// <summary>Stage 3 finalize msm id (geo discovery leg 3).</summary>
    public int? Refinement3MsmId { get; set; }

    /// <summary>Optional: written when processing succeeds (POP).</summary>
    public AtlasGeoTriangulationStatusKind? ResultPopGeoTriangulationStatusKind { get; set; }

    /// <summary>Optional: triangulated geo for traceroute_hop.</summary>
    public double? ResultLatitude { get; set; }
    public double? ResultLongitude { get; set; }
    public double? ResultRadiusKm { get; set; }

    /// <summary>
    /// Uses the source-generated context, so any property added here must also be serializable
    /// through AtlasTaskJsonContext.
    /// </summary>
    public string ToJson() =>
        JsonSerializer.Serialize(this, AtlasTaskJsonContext.Default.AtlasGeoTriangulateTaskPayload);

    /// <summary>
    /// A JSON literal null deserializes to null and becomes an exception, so callers never receive
    /// a null payload.
    /// </summary>
    public static AtlasGeoTriangulateTaskPayload Deserialize(string json) =>
        JsonSerializer.Deserialize(
            json,
            AtlasTaskJsonContext.Default.AtlasGeoTriangulateTaskPayload)
        ?? throw new InvalidOperationException("Invalid atlas geo triangulate task payload.");

    /// <summary>
    /// Builds a POP target; hop-only fields stay at their defaults and IdSourceAgent stays
    /// Guid.Empty.
    /// </summary>
    public static AtlasGeoTriangulateTaskPayload ForPop(Guid idAgent, Guid idAtlasPop, string trigger) =>
        new()
        {
            TargetKind = "pop",
            IdAgent = idAgent,
            IdAtlasPop = idAtlasPop,
            Trigger = trigger,
        };

    /// <summary>
    /// Builds a hop target; the hop geo id may be null when no hop row exists yet.
    /// </summary>
    public static AtlasGeoTriangulateTaskPayload ForTracerouteHop(
        string targetIpv4,
        Guid? idAtlasTracerouteHopGeo,
        Guid idSourceAgent,
        Guid? idTargetAgent) =>
        new()
        {
            TargetKind = "traceroute_hop",
            TargetIpv4 = targetIpv4,
            IdAtlasTracerouteHopGeo = idAtlasTracerouteHopGeo,
            IdSourceAgent = idSourceAgent,
            IdTargetAgent = idTargetAgent,
            Trigger = "operator",
        };

    /// <summary>
    /// Copies every field except ResultRadiusKm, so a POP result never carries a radius. The POP id
    /// comes from the entity only when the current id equals Guid.Empty; a null id is kept as null.
    /// </summary>
    public AtlasGeoTriangulateTaskPayload WithPopResult(AtlasPopEntity pop) =>
        new()
        {
            TargetKind = TargetKind,
            IdAgent = IdAgent,
            IdAtlasPop = IdAtlasPop != Guid.Empty ? IdAtlasPop : pop.Id,
            TargetIpv4 = TargetIpv4,
            IdAtlasTracerouteHopGeo = IdAtlasTracerouteHopGeo,
            IdSourceAgent = IdSourceAgent,
            IdTargetAgent = IdTargetAgent,
            Trigger = Trigger,
            ResultPopGeoTriangulationStatusKind = pop.GeoTriangulationStatusKind,
            ResultLatitude = pop.EstimatedLatitude,
            ResultLongitude = pop.EstimatedLongitude,
            RipeWorkflowStatus = RipeWorkflowStatus,
            IdAtlasRipeMeasurement = IdAtlasRipeMeasurement,
            DiscoveryMsmId = DiscoveryMsmId,
            RefinementMsmId = RefinementMsmId,
            Refinement2MsmId = Refinement2MsmId,
            Refinement3MsmId = Refinement3MsmId,
        };

    /// <summary>
    /// Copies every field but drops ResultPopGeoTriangulationStatusKind, so a hop result never
    /// carries a POP status.
    /// </summary>
    public AtlasGeoTriangulateTaskPayload WithHopResult(
        double latitude,
        double longitude,
        double radiusKm) =>
        new()
        {
            TargetKind = TargetKind,
            IdAgent = IdAgent,
            IdAtlasPop = IdAtlasPop,
            TargetIpv4 = TargetIpv4,
            IdAtlasTracerouteHopGeo = IdAtlasTracerouteHopGeo,
            IdSourceAgent = IdSourceAgent,
            IdTargetAgent = IdTargetAgent,
            Trigger = Trigger,
            ResultLatitude = latitude,
            ResultLongitude = longitude,
            ResultRadiusKm = radiusKm,
            RipeWorkflowStatus = RipeWorkflowStatus,
            IdAtlasRipeMeasurement = IdAtlasRipeMeasurement,
            DiscoveryMsmId = DiscoveryMsmId,
            RefinementMsmId = RefinementMsmId,
            Refinement2MsmId = Refinement2MsmId,
            Refinement3MsmId = Refinement3MsmId,
        };

    /// <summary>
    /// Carry the RIPE workflow cursor forward across phase transitions.
    /// </summary>
    public AtlasGeoTriangulateTaskPayload WithRipeWorkflow(
        string? ripeWorkflowStatus,
        Guid? idAtlasRipeMeasurement = null) =>
        new()
        {
            TargetKind = TargetKind,
            IdAgent = IdAgent,
            IdAtlasPop = IdAtlasPop,
            TargetIpv4 = TargetIpv4,
            IdAtlasTracerouteHopGeo = IdAtlasTracerouteHopGeo,
            IdSourceAgent = IdSourceAgent,
            IdTargetAgent = IdTargetAgent,
            Trigger = Trigger,
            ResultPopGeoTriangulationStatusKind = ResultPopGeoTriangulationStatusKind,
            ResultLatitude = ResultLatitude,
            ResultLongitude = ResultLongitude,
            ResultRadiusKm = ResultRadiusKm,
            RipeWorkflowStatus = ripeWorkflowStatus,
            IdAtlasRipeMeasurement = idAtlasRipeMeasurement ?? IdAtlasRipeMeasurement,
            DiscoveryMsmId = DiscoveryMsmId,
            RefinementMsmId = RefinementMsmId,
            Refinement2MsmId = Refinement2MsmId,
            Refinement3MsmId = Refinement3MsmId,
        };

    /// <summary>
    /// Adds the recovery cursor on top of an existing
    /// <see cref="WithRipeWorkflow(string?, Guid?)"/> result.
    /// </summary>
    public AtlasGeoTriangulateTaskPayload WithRipeRecovery(
        Guid idAtlasRipeMeasurement,
        int? discoveryMsmId = null,
        int? refinementMsmId = null,
        int? refinement2MsmId = null,
        int? refinement3MsmId = null) =>
        new()
        {
            TargetKind = TargetKind,
            IdAgent = IdAgent,
            IdAtlasPop = IdAtlasPop,
            TargetIpv4 = TargetIpv4,
            IdAtlasTracerouteHopGeo = IdAtlasTracerouteHopGeo,
            IdSourceAgent = IdSourceAgent,
            IdTargetAgent = IdTargetAgent,
            Trigger = Trigger,
            ResultPopGeoTriangulationStatusKind = ResultPopGeoTriangulationStatusKind,
            ResultLatitude = ResultLatitude,
            ResultLongitude = ResultLongitude,
            ResultRadiusKm = ResultRadiusKm,
            RipeWorkflowStatus = RipeWorkflowStatus,
            IdAtlasRipeMeasurement = idAtlasRipeMeasurement,
            DiscoveryMsmId = discoveryMsmId ?? DiscoveryMsmId,
            RefinementMsmId = refinementMsmId ?? RefinementMsmId,
            Refinement2MsmId = refinement2MsmId ?? Refinement2MsmId,
            Refinement3MsmId = refinement3MsmId ?? Refinement3MsmId,
        };

    /// <summary>
    /// Ordinal match: "POP" or "Pop" is neither a POP nor a hop target.
    /// </summary>
    public bool IsPopTarget =>
        string.Equals(TargetKind, "pop", StringComparison.Ordinal);

    /// <summary>
    /// "manual_ip" counts as a hop target even though no factory here produces it.
    /// </summary>
    public bool IsHopTarget =>
        string.Equals(TargetKind, "traceroute_hop", StringComparison.Ordinal)
        || string.Equals(TargetKind, "manual_ip", StringComparison.Ordinal);
}
