/*
 * Holds the Atlas settings as mutable properties with defaults, so callers can overwrite any
 * subset before use. RequireForHost is the gate a host calls once the values are populated: it
 * checks the settings in a fixed order and throws InvalidOperationException at the first one out
 * of range, so a single call reports only one problem. The ClickHouse connection and the RIPE API
 * key are each read through a resolver that lets an environment variable override the stored
 * value. IsRipeConfigured and ResolveRipePollOptions build on these values for code that drives
 * RIPE measurements.
 */
namespace AlreLio.Shared.Configuration;

public sealed class AtlasConfig
{
    /// <summary>
    /// Fallback connection string. ResolveClickHouseConnection returns it, trimmed, only when
    /// ATLAS_CLICKHOUSE_CONNECTION is unset or blank.
    /// </summary>
    public string? ClickHouseConnection { get; set; }

    /// <summary>
    /// Hours, default 24. RequireForHost rejects zero or negative values.
    /// </summary>
    public int TriangulationAggregationWindowHours { get; set; } = 24;

    /// <summary>
    /// Must be strictly positive. Only the sign is checked, so a fractional value such as 2.5 is
    /// accepted.
    /// </summary>
    public double TriangulationOutlierMadFactor { get; set; } = 3.0;

    /// <summary>
    /// RequireForHost requires at least 1 for both this and
    /// TriangulationBootstrapMinSamplesPerLandmark. The two are validated independently; their
    /// defaults are 3 and 1.
    /// </summary>
    public int TriangulationMinSamplesPerLandmark { get; set; } = 3;

    public int TriangulationBootstrapMinSamplesPerLandmark { get; set; } = 1;

    /// <summary>
    /// Used only when ATLAS_RIPE_API_KEY is unset or blank; see ResolveRipeApiKey.
    /// </summary>
    public string? RipeApiKey { get; set; }

    /// <summary>Base address of the RIPE Atlas API; a local run may point it at this machine.</summary>
    public string RipeApiBaseUrl { get; set; } = "https://atlas.ripe.net/";

    /// <summary>
    /// Off by default, so IsRipeConfigured stays false until this is set, even when an API key
    /// resolves.
    /// </summary>
    public bool RipeMeasurementsEnabled { get; set; }

    public bool RipeHopGeoPopRttSanityEnabled { get; set; }

    public string? RipeProbeLandmarkSyncCountries { get; set; }

    /// <summary>
    /// RequireForHost checks each of the probe counts here and below (world and refinement stages 1
    /// to 3) only for being at least 1. Their relative sizes are not constrained. The defaults run
    /// 25, 40, 25, 20 and 15 in declaration order.
    /// </summary>
    public int RipeProbeCount { get; set; } = 25;

    public int RipeWorldProbeCount { get; set; } = 40;

    public int RipeRefinementProbeCount { get; set; } = 25;

    public int RipeRefinement2ProbeCount { get; set; } = 20;

    public int RipeRefinement3ProbeCount { get; set; } = 15;

    public int RipeLeadingCountryCount { get; set; } = 10;

    public int RipeGeoRefinementTopProbeCount { get; set; } = 10;

    /// <summary>
    /// Kilometres. This padding and the expand step below must both be strictly positive, so a zero
    /// step is rejected rather than allowed.
    /// </summary>
    public double RipeGeoRefinementBboxPaddingKm { get; set; } = 100.0;

    public double RipeGeoRefinementBboxExpandStepKm { get; set; } = 50.0;

    /// <summary>
    /// Minutes, default 60. Must be at least 1.
    /// </summary>
    public int RipeProbeCatalogCacheTtlMinutes { get; set; } = 60;

    public bool RipeDiscoveryCountrySpreadEnabled { get; set; } = true;

    public bool RipeHopGeoRttPhysicsEnabled { get; set; } = true;

    /// <summary>
    /// Must be strictly positive. Only the sign is checked, so values below 1 also pass validation.
    /// </summary>
    public double RipeHopGeoRttPhysicsSlackFactor { get; set; } = 4.0;

    /// <summary>
    /// Seconds between polls. It is copied together with RipeMaxConcurrentMeasurements into the
    /// snapshot that ResolveRipePollOptions builds.
    /// </summary>
    public int RipePollIntervalSeconds { get; set; } = 15;

    /// <summary>
    /// RequireForHost bounds this to 1..64 inclusive; the default of 10 sits well inside that
    /// range.
    /// </summary>
    public int HopGeoMaxConcurrentTriangulationTasks { get; set; } = 10;

    /// <summary>
    /// RequireForHost bounds this to 1..10 inclusive, so the default of 10 is already the largest
    /// accepted value.
    /// </summary>
    public int RipeMaxConcurrentMeasurements { get; set; } = 10;

    /// <summary>Skip RIPE/landmark geo when successful probe stats fall below this threshold.</summary>
    public int RipeHopGeoMinSuccessfulProbes { get; set; } = 10;

    /// <summary>
    /// Must be at least 1; the default is 3.
    /// </summary>
    public int MeshHopGeoMinObservers { get; set; } = 3;

    /// <summary>Size of the low-variance mesh RTT cluster used for geo (Min/Avg/Max triangle).</summary>
    public int MeshHopGeoTopClusterSize { get; set; } = 3;

    /// <summary>
    /// Milliseconds. Must be strictly positive, so 0 cannot be used here.
    /// </summary>
    public double MeshHopGeoTopClusterMaxStdDevMs { get; set; } = 2.0;

    public double HopGeoBestProbeRttSpreadRequireRipeMs { get; set; } = 10.0;

    /// <summary>
    /// Kilometres. Must be strictly positive.
    /// </summary>
    public double RipeHopGeoMaxContextJumpKm { get; set; } = 1500.0;

    public int RipePairedProbeCount { get; set; } = 30;

    public double RipePairedRttCorrelationMin { get; set; } = 0.92;

    /// <summary>Run local landmark RIPE supplements after claim selection (cached probes, per-country caps).</summary>
    public bool RipeProbeLandmarkTriangulationEnabled { get; set; } = true;

    /// <summary>Max landmark probes merged per country in the three-stage RIPE plan.</summary>
    public int RipeProbeLandmarksMaxPerCountryInPlan { get; set; } = 8;

    /// <summary>
    /// Validates the numeric settings once they have been populated and throws
    /// InvalidOperationException naming the first offender; checks after a failure are not reached.
    /// Boolean and string settings other than the ClickHouse connection are not examined here.
    /// </summary>
    public void RequireForHost()
    {
        // Goes through the resolver. A non-blank ATLAS_CLICKHOUSE_CONNECTION therefore satisfies
        // this check even when ClickHouseConnection is empty, and a whitespace-only value in
        // either place counts as missing.
        if (string.IsNullOrWhiteSpace(ResolveClickHouseConnection()))
        {
            throw new InvalidOperationException(
                "ATLAS_CLICKHOUSE_CONNECTION is required for Reachability Mesh metrics. Set environment variable ATLAS_CLICKHOUSE_CONNECTION or ClickHouseConnection under <Atlas> in alrelio.conf.");
        }

        if (TriangulationAggregationWindowHours <= 0)
        {
            throw new InvalidOperationException("Atlas TriangulationAggregationWindowHours must be greater than zero.");
        }

        if (TriangulationOutlierMadFactor <= 0)
        {
            throw new InvalidOperationException("Atlas TriangulationOutlierMadFactor must be greater than zero.");
        }

        if (TriangulationMinSamplesPerLandmark <= 0)
        {
            throw new InvalidOperationException("Atlas TriangulationMinSamplesPerLandmark must be greater than zero.");
        }

        if (TriangulationBootstrapMinSamplesPerLandmark <= 0)
        {
            throw new InvalidOperationException("Atlas TriangulationBootstrapMinSamplesPerLandmark must be greater than zero.");
        }

        if (RipeProbeCount <= 0)
        {
            throw new InvalidOperationException("Atlas RipeProbeCount must be greater than zero.");
        }

        if (RipeWorldProbeCount <= 0)
        {
            throw new InvalidOperationException("Atlas RipeWorldProbeCount must be greater than zero.");
        }

        if (RipeRefinementProbeCount <= 0)
        {
            throw new InvalidOperationException("Atlas RipeRefinementProbeCount must be greater than zero.");
        }

        if (RipeRefinement2ProbeCount <= 0)
        {
            throw new InvalidOperationException("Atlas RipeRefinement2ProbeCount must be greater than zero.");
        }

        if (RipeRefinement3ProbeCount <= 0)
        {
            throw new InvalidOperationException("Atlas RipeRefinement3ProbeCount must be greater than zero.");
        }

        if (RipeLeadingCountryCount <= 0)
        {
            throw new InvalidOperationException("Atlas RipeLeadingCountryCount must be greater than zero.");
        }

        if (RipeGeoRefinementTopProbeCount <= 0)
        {
            throw new InvalidOperationException("Atlas RipeGeoRefinementTopProbeCount must be greater than zero.");
        }

        if (RipeGeoRefinementBboxPaddingKm <= 0)
        {
            throw new InvalidOperationException("Atlas RipeGeoRefinementBboxPaddingKm must be greater than zero.");
        }

        if (RipeGeoRefinementBboxExpandStepKm <= 0)
        {
            throw new InvalidOperationException("Atlas RipeGeoRefinementBboxExpandStepKm must be greater than zero.");
        }

        if (RipeProbeCatalogCacheTtlMinutes <= 0)
        {
            throw new InvalidOperationException("Atlas RipeProbeCatalogCacheTtlMinutes must be greater than zero.");
        }

        if (RipeHopGeoRttPhysicsSlackFactor <= 0)
        {
            throw new InvalidOperationException("Atlas RipeHopGeoRttPhysicsSlackFactor must be greater than zero.");
        }

        if (RipePollIntervalSeconds <= 0)
        {
            throw new InvalidOperationException("Atlas RipePollIntervalSeconds must be greater than zero.");
        }

        // The pattern tests both ends: 0 and 11 fail, while 1 through 10 pass.
        if (RipeMaxConcurrentMeasurements is < 1 or > 10)
        {
            throw new InvalidOperationException("Atlas RipeMaxConcurrentMeasurements must be between 1 and 10.");
        }

        if (HopGeoMaxConcurrentTriangulationTasks is < 1 or > 64)
        {
            throw new InvalidOperationException("Atlas HopGeoMaxConcurrentTriangulationTasks must be between 1 and 64.");
        }

        if (RipeHopGeoMinSuccessfulProbes <= 0)
        {
            throw new InvalidOperationException("Atlas RipeHopGeoMinSuccessfulProbes must be greater than zero.");
        }

        if (MeshHopGeoMinObservers <= 0)
        {
            throw new InvalidOperationException("Atlas MeshHopGeoMinObservers must be greater than zero.");
        }

        if (MeshHopGeoTopClusterSize <= 0)
        {
            throw new InvalidOperationException("Atlas MeshHopGeoTopClusterSize must be greater than zero.");
        }

        if (MeshHopGeoTopClusterMaxStdDevMs <= 0)
        {
            throw new InvalidOperationException("Atlas MeshHopGeoTopClusterMaxStdDevMs must be greater than zero.");
        }

        if (HopGeoBestProbeRttSpreadRequireRipeMs <= 0)
        {
            throw new InvalidOperationException("Atlas HopGeoBestProbeRttSpreadRequireRipeMs must be greater than zero.");
        }

        if (RipeHopGeoMaxContextJumpKm <= 0)
        {
            throw new InvalidOperationException("Atlas RipeHopGeoMaxContextJumpKm must be greater than zero.");
        }

        if (RipePairedProbeCount <= 0)
        {
            throw new InvalidOperationException("Atlas RipePairedProbeCount must be greater than zero.");
        }

        // Open at 0 and closed at 1. The default 0.92 passes, 0 and 1.01 are rejected, and exactly
        // 1.0 is allowed.
        if (RipePairedRttCorrelationMin is <= 0 or > 1.0)
        {
            throw new InvalidOperationException("Atlas RipePairedRttCorrelationMin must be between 0 and 1.");
        }

        if (RipeProbeLandmarksMaxPerCountryInPlan <= 0)
        {
            throw new InvalidOperationException("Atlas RipeProbeLandmarksMaxPerCountryInPlan must be greater than zero.");
        }

        if (RipeProbeLandmarkSyncMaxPerRun <= 0)
        {
            throw new InvalidOperationException("Atlas RipeProbeLandmarkSyncMaxPerRun must be greater than zero.");
        }

        if (RipeProbeLandmarkSyncIntervalHours <= 0)
        {
            throw new InvalidOperationException("Atlas RipeProbeLandmarkSyncIntervalHours must be greater than zero.");
        }

        if (RipeProbeIncrementalRefinementMaxMeasurementsPerSync <= 0)
        {
            throw new InvalidOperationException("Atlas RipeProbeIncrementalRefinementMaxMeasurementsPerSync must be greater than zero.");
        }

        if (GeoSelfHealAuditIntervalHours <= 0)
        {
            throw new InvalidOperationException("Atlas GeoSelfHealAuditIntervalHours must be greater than zero.");
        }

        if (GeoSelfHealMaxTargetsPerRun <= 0)
        {
            throw new InvalidOperationException("Atlas GeoSelfHealMaxTargetsPerRun must be greater than zero.");
        }

        if (GeoSelfHealMinShiftKm <= 0)
        {
            throw new InvalidOperationException("Atlas GeoSelfHealMinShiftKm must be greater than zero.");
        }

        // A cross-field rule: the maximum must strictly exceed the minimum, so equal values such
        // as 50 and 50 are rejected. It runs after the minimum has already been checked positive.
        if (GeoSelfHealMaxShiftKm <= GeoSelfHealMinShiftKm)
        {
            throw new InvalidOperationException("Atlas GeoSelfHealMaxShiftKm must be greater than GeoSelfHealMinShiftKm.");
        }

        // Same (0, 1] range as the correlation minimum; the default 0.35 passes.
        if (GeoSelfHealResidualViolationRate is <= 0 or > 1.0)
        {
            throw new InvalidOperationException("Atlas GeoSelfHealResidualViolationRate must be between 0 and 1.");
        }

        if (GeoSelfHealMinContributorBatches <= 0)
        {
            throw new InvalidOperationException("Atlas GeoSelfHealMinContributorBatches must be greater than zero.");
        }

        if (HopGeoRefinementSanityIntervalMinutes <= 0)
        {
            throw new InvalidOperationException("Atlas HopGeoRefinementSanityIntervalMinutes must be greater than zero.");
        }

        if (HopGeoRefinementSanityStaleAfterMinutes <= 0)
        {
            throw new InvalidOperationException("Atlas HopGeoRefinementSanityStaleAfterMinutes must be greater than zero.");
        }

        if (HopGeoRefinementSanityBatchSize <= 0)
        {
            throw new InvalidOperationException("Atlas HopGeoRefinementSanityBatchSize must be greater than zero.");
        }
    }

    /// <summary>
    /// Returns the trimmed ATLAS_CLICKHOUSE_CONNECTION value when it has any non-whitespace
    /// content. Otherwise it returns the trimmed ClickHouseConnection, or null when both are null,
    /// empty or whitespace. The environment is read on every call, so a change to the variable is
    /// seen without rebuilding this object.
    /// </summary>
    public string? ResolveClickHouseConnection()
    {
        var fromEnv = Environment.GetEnvironmentVariable("ATLAS_CLICKHOUSE_CONNECTION");
        if (!string.IsNullOrWhiteSpace(fromEnv))
        {
            return fromEnv.Trim();
        }

        return string.IsNullOrWhiteSpace(ClickHouseConnection) ? null : ClickHouseConnection.Trim();
    }

    /// <summary>
    /// Same precedence as ResolveClickHouseConnection, with ATLAS_RIPE_API_KEY taking priority over
    /// RipeApiKey. Null means no usable key was found in either place.
    /// </summary>
    public string? ResolveRipeApiKey()
    {
        var fromEnv = Environment.GetEnvironmentVariable("ATLAS_RIPE_API_KEY");
        if (!string.IsNullOrWhiteSpace(fromEnv))
        {
            return fromEnv.Trim();
        }

        return string.IsNullOrWhiteSpace(RipeApiKey) ? null : RipeApiKey.Trim();
    }

    /// <summary>
    /// Copies the two poll settings as they are at call time and does not validate them; only
    /// RequireForHost enforces the 1..10 concurrency bound.
    /// </summary>
    public RipeAtlasMeasurementPollOptionsSnapshot ResolveRipePollOptions() =>
        new(RipePollIntervalSeconds, RipeMaxConcurrentMeasurements);

    /// <summary>
    /// True only when RIPE measurements are switched on and a non-blank key resolves from either
    /// source. It is evaluated on each read, so it follows changes to the environment variable.
    /// </summary>
    public bool IsRipeConfigured =>
        RipeMeasurementsEnabled && !string.IsNullOrWhiteSpace(ResolveRipeApiKey());

    public bool StartupCompleteHopRttDiskAuditEnabled { get; set; } = true;

    public int StartupCompleteHopRttDiskAuditBatchSize { get; set; } = 100;

    // --- Geo Self-Heal Configuration ---

    /// <summary>Globally enables background probe self-healing audits.</summary>
    public bool GeoSelfHealEnabled { get; set; } = true;

    /// <summary>Interval in hours between full mesh auditing passes.</summary>
    public int GeoSelfHealAuditIntervalHours { get; set; } = 24;

    /// <summary>Upper bound of stored probes checked per audit wave.</summary>
    public int GeoSelfHealMaxTargetsPerRun { get; set; } = 50;

    /// <summary>Represent the low-end dynamic adjustment in kilometers (triggers migration).</summary>
    public double GeoSelfHealMinShiftKm { get; set; } = 50.0;

    /// <summary>Represent the maximum absolute sanity cap shift in kilometers.</summary>
    public double GeoSelfHealMaxShiftKm { get; set; } = 2_000.0;

    /// <summary>Weighted fractional tolerance between 0 and 1 before flagging a probe as inconsistent.</summary>
    public double GeoSelfHealResidualViolationRate { get; set; } = 0.35;

    /// <summary>Minimum active supporting batches required to trust a mesh delta adjustment.</summary>
    public int GeoSelfHealMinContributorBatches { get; set; } = 5;

    /// <summary>Enable background geometric trust auditor for existing refined hops.</summary>
    public bool HopGeoRefinementSanityEnabled { get; set; } = true;

    /// <summary>Interval in minutes between refinement sanity sweep passes.</summary>
    public int HopGeoRefinementSanityIntervalMinutes { get; set; } = 15;

    /// <summary>Age threshold in minutes before flagging an active refinement task as stale.</summary>
    public int HopGeoRefinementSanityStaleAfterMinutes { get; set; } = 30;

    /// <summary>Upper bound of physical hop rows audited per spatial geometry pass.</summary>
    public int HopGeoRefinementSanityBatchSize { get; set; } = 50;

    /// <summary>Automatically release stale claimed tasks when they hit the unbootstrap fence.</summary>
    public bool HopGeoRefinementSanityStaleTaskReleaseEnabled { get; set; } = true;

    /// <summary>
    /// Must be at least 1. RequireForHost checks this and the numeric settings after it even though
    /// they are declared below that method, because member order in a class does not matter.
    /// </summary>
    public int RipeProbeLandmarkSyncMaxPerRun { get; set; } = 500;

    public int RipeProbeLandmarkSyncIntervalHours { get; set; } = 24;

    public bool RipeProbeIncrementalRefinementEnabled { get; set; } = true;

    /// <summary>
    /// Must be at least 1. RequireForHost does not consult RipeProbeIncrementalRefinementEnabled,
    /// so this count is validated even when incremental refinement is switched off.
    /// </summary>
    public int RipeProbeIncrementalRefinementMaxMeasurementsPerSync { get; set; } = 20;
}
