/*
 * Holds three mutable task payload classes that are stored as JSON, each with a ToJson and
 * Deserialize pair that goes through the source-generated AtlasTaskJsonContext type info for that
 * class. Deserialize throws InvalidOperationException when the JSON text yields null, such as the
 * literal null, instead of returning null. The mesh path trace payload can also build a fresh copy
 * that carries outbound and return trace results.
 */
using System.Text.Json;

namespace AlreLio.Shared.Persistence.Atlas;

/// <summary>
/// JSON payloads for atlas task types.
/// </summary>
public sealed class AtlasMeshPathTraceTaskPayload
{
    public Guid IdSourceAgent { get; set; }

    public Guid IdTargetAgent { get; set; }

    public Guid? IdSourcePop { get; set; }

    public Guid? IdTargetPop { get; set; }

    /// <summary>
    /// When this is missing from the JSON, the initializer's value is kept, so it reads as
    /// "scheduled".
    /// </summary>
    public string Trigger { get; set; } = "scheduled";

    public Guid? ResultOutboundTraceId { get; set; }

    public Guid? ResultReturnTraceId { get; set; }

    /// <summary>Round last returned by the path-trace store; sent back on the next poll.</summary>
    public int ObservationRound { get; set; }

    /// <summary>Final path trace and POP-pair correlation, written when the task completes.</summary>
    public Guid? PathTraceId { get; set; }

    public Guid? IdPopPairMtrCorrelation { get; set; }

    public string ToJson() =>
        JsonSerializer.Serialize(this, AtlasTaskJsonContext.Default.AtlasMeshPathTraceTaskPayload);

    /// <summary>
    /// A JSON object with unknown or missing members still deserializes, and missing members keep
    /// their defaults.
    /// </summary>
    public static AtlasMeshPathTraceTaskPayload Deserialize(string json) =>
        JsonSerializer.Deserialize(json, AtlasTaskJsonContext.Default.AtlasMeshPathTraceTaskPayload)
            ?? throw new InvalidOperationException("Invalid atlas mesh path trace task payload.");

    /// <summary>
    /// Builds a new instance rather than changing this one. ObservationRound, PathTraceId and
    /// IdPopPairMtrCorrelation are not copied, so the copy has 0 and null for them. The identity
    /// fields, Trigger and the two result ids are set.
    /// </summary>
    public AtlasMeshPathTraceTaskPayload WithResults(Guid? outboundTraceId, Guid? returnTraceId) =>
        new()
        {
            IdSourceAgent = IdSourceAgent,
            IdTargetAgent = IdTargetAgent,
            IdSourcePop = IdSourcePop,
            IdTargetPop = IdTargetPop,
            Trigger = Trigger,
            ResultOutboundTraceId = outboundTraceId,
            ResultReturnTraceId = returnTraceId,
        };
}

public sealed class AtlasPopPairHopGeoResetTaskPayload
{
    public Guid IdFromPop { get; set; }

    public Guid IdToPop { get; set; }

    public int? MaxAgeHours { get; set; }

    public int? TraceRunLimit { get; set; }

    public int? TraceRunCount { get; set; }

    public int? DistinctHopCount { get; set; }

    public int? HopsReset { get; set; }

    public int? HopsSkippedProtected { get; set; }

    public int? OpenTasksFailed { get; set; }

    public int? RipeMeasurementsSoftDeleted { get; set; }

    public int? RipeGeoTasksEnqueued { get; set; }

    public string ToJson() =>
        JsonSerializer.Serialize(this, AtlasTaskJsonContext.Default.AtlasPopPairHopGeoResetTaskPayload);

    /// <summary>
    /// Every counter is nullable, so a value that was never written serializes as null rather than
    /// 0.
    /// </summary>
    public static AtlasPopPairHopGeoResetTaskPayload Deserialize(string json) =>
        JsonSerializer.Deserialize(json, AtlasTaskJsonContext.Default.AtlasPopPairHopGeoResetTaskPayload)
            ?? throw new InvalidOperationException("Invalid atlas POP pair hop geo reset task payload.");
}

public sealed class AtlasPopPairHopRipeCorrelationTaskPayload
{
    public Guid IdSourceAgent { get; set; }

    public Guid IdTargetAgent { get; set; }

    public Guid? OutboundTraceId { get; set; }

    public Guid? ReturnTraceId { get; set; }

    public int? CalibrationMsmId { get; set; }

    public int PendingHopIndex { get; set; }

    /// <summary>
    /// Starts as an empty list, so a payload whose JSON leaves it out still has a non-null list.
    /// </summary>
    public List<int> PinnedProbeIds { get; set; } = [];

    public List<string> HopIps { get; set; } = [];

    /// <summary>
    /// Keys are compared ordinally, which makes lookups exact and case-sensitive.
    /// </summary>
    public Dictionary<string, int> HopMsmIds { get; set; } =
        new(StringComparer.Ordinal);

    public string ToJson() =>
        JsonSerializer.Serialize(this, AtlasTaskJsonContext.Default.AtlasPopPairHopRipeCorrelationTaskPayload);

    public static AtlasPopPairHopRipeCorrelationTaskPayload Deserialize(string json) =>
        JsonSerializer.Deserialize(json, AtlasTaskJsonContext.Default.AtlasPopPairHopRipeCorrelationTaskPayload)
            ?? throw new InvalidOperationException("Invalid atlas POP pair hop RIPE correlation task payload.");
}
