namespace AlreLio.Atlas.Services;

/// <summary>
/// Point-in-time latency sample for one target, with its source and optional landmark.
/// </summary>
public sealed record AtlasTriangulationRttSampleListItem
{
    /// <summary>
    /// Kept as DateTime, so the UTC meaning rests on the name alone; a value with another Kind is
    /// not converted by this record.
    /// </summary>
    public required DateTime TimestampUtc { get; init; }
    public required string TargetKind { get; init; }
    /// <summary>
    /// TargetIp, IdAgent and IdAtlasPop are all optional, so no single one of them always
    /// identifies the target.
    /// </summary>
    public string? TargetIp { get; init; }
    public Guid? IdAgent { get; init; }
    public Guid? IdAtlasPop { get; init; }
    public required string ProbeSourceKind { get; init; }
    public Guid? LandmarkId { get; init; }
    public Guid? SourceAgentId { get; init; }
    /// <summary>
    /// Not required, so a sample built without it carries 0 milliseconds rather than failing.
    /// </summary>
    public double RttMs { get; init; }
    public required string StatusKind { get; init; }
    public string? TestKey { get; init; }
    public string? ProtocolKind { get; init; }
    public Guid? TraceId { get; init; }
    public int? HopIndex { get; init; }
    public string? DirectionKind { get; init; }
}

/// <summary>
/// Best latency observed for one target IP and source, with its total sample count.
/// </summary>
public sealed record AtlasTriangulationContributorBestRttBackfillRow(
    string TargetKind,
    string TargetIp,
    Guid? IdAtlasPop,
    string ProbeSourceKind,
    string SampleKind,
    Guid? SourceAgentId,
    Guid? LandmarkId,
    double BestRttMs,
    DateTime BestDetectedAtUtc,
    int SampleCountTotal);
