/*
 * Result shapes for resetting hop geolocation on a POP pair. The accepted response returns only a
 * task id, and the result response counts the runs, hops, tasks and measurements the reset
 * touched. The launch response describes one hop's triangulation start, including the optional
 * RIPE task id.
 */
namespace AlreLio.Shared.Api.Atlas;

public sealed class AtlasPopPairHopGeoResetAcceptedResponse
{
    public required Guid TaskId { get; init; }
}

public sealed class AtlasPopPairHopGeoResetResponse
{
    public int TraceRunCount { get; init; }

    public int DistinctHopCount { get; init; }

    public int HopsReset { get; init; }

    public int HopsSkippedProtected { get; init; }

    public int OpenTasksFailed { get; init; }

    public int RipeMeasurementsSoftDeleted { get; init; }

    public int RipeGeoTasksEnqueued { get; init; }
}

public sealed class AtlasHopGeoTriangulationLaunchResponse
{
    public required string HopIp { get; init; }

    public required string MeasurementHopIp { get; init; }

    public bool MeshRefinementRegistered { get; init; }

    public bool RipeConfigured { get; init; }

    public Guid? RipeGeoTaskId { get; init; }

    public AlreLio.Shared.Persistence.Atlas.AtlasHopRefinementStatusKind RefinementStatusKind { get; init; }
}
