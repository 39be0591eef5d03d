/*
 * Defines immutable records for round-trip-time data: single samples with their target, source,
 * status and optional trace or hop details, and batches of RTT values grouped per observer or per
 * landmark.
 */
using System.Net.Sockets;
using ClickHouse.Client.ADO;
using ClickHouse.Client.ADO.Parameters;
using Npgsql;

namespace AlreLio.Atlas.Services;

public sealed record AtlasTriangulationRttSampleRow
{
    public required DateTime TimestampUtc { get; init; }
    public required AtlasTriangulationTarget Target { get; init; }
    public required string ProbeSourceKind { get; init; }
    public Guid? LandmarkId { get; init; }
    public Guid? SourceAgentId { get; init; }
    public required double RttMs { get; init; }
    public required string StatusKind { get; init; }
    public Guid? IdAtlasTracerouteHopGeo { get; init; }
    public Guid? IdAtlasRipeMeasurement { get; init; }
    public string TestKey { get; init; }
    public string ProtocolKind { get; init; }
    public Guid? TraceId { get; init; }
    public int? HopIndex { get; init; }
    public string DirectionKind { get; init; }
}

public sealed record AtlasTriangulationContributorObserverBatch(
    string ProbeSourceKind,
    Guid? LandmarkId,
    Guid? SourceAgentId,
    IReadOnlyList<double> RttMsValues,
    string SampleKind = "",
    DateTime? LastSampleDetectedAtUtc = null,
    int WindowSampleCount = 0)
{
    /// <summary>
    /// A positive WindowSampleCount wins over the list size: 12 with three values gives 12, while 0
    /// or a negative value with five values gives 5.
    /// </summary>
    internal int EffectiveSampleCount => WindowSampleCount > 0
        ? WindowSampleCount
        : RttMsValues.Count;
}

/// <summary>
/// Unlike the observer batch, both the landmark and the agent ids are required here.
/// </summary>
public sealed record AtlasPopTriangulationLandmarkBatch(
    Guid LandmarkId,
    Guid SourceAgentId,
    IReadOnlyList<double> RttMsValues,
    DateTime? LastSampleDetectedAtUtc = null);
