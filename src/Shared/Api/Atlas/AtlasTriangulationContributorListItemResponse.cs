/*
 * Evidence behind a triangulated location. The contributors response identifies its target through
 * the POP fields or the hop IP fields, and it carries the stored position, the RIPE task state and
 * an optional RTT-feasible region. It also holds one item per contributing probe source, with that
 * source's RTT, sample count and observer position.
 */
using System;
using System.Collections.Generic;

namespace AlreLio.Shared.Api.Atlas;

/// <summary>
/// Because this is a record, two items with equal property values compare equal, unlike the
/// class-based responses in this file.
/// </summary>
public sealed record AtlasTriangulationContributorListItemResponse
{
    public required string ProbeSourceKind { get; init; }
    public double RttMs { get; init; }
    public int SampleCount { get; init; }
    public string? CountryCode { get; init; }
    public string? ObserverLabel { get; init; }
    public double? ObserverLatitude { get; init; }
    public double? ObserverLongitude { get; init; }
    public string? SourceLabel { get; init; }
    public string? SampleKind { get; init; }
    /// <summary>
    /// Kept as a string, unlike StoredResolvedAtUtc on the parent response, which is a DateTime.
    /// </summary>
    public string? LastSampleDetectedAtUtc { get; init; }
}
public sealed class AtlasTriangulationContributorsResponse
{
    public required string TargetKind { get; init; }
    public int AggregationWindowHours { get; init; }
    public Guid? IdAtlasPop { get; init; }
    public string? PopName { get; init; }
    public string? HopIp { get; init; }
    /// <summary>
    /// Carried separately from HopIp, like HopIp and MeasurementHopIp on the launch response.
    /// </summary>
    public string? ProbeDataHopIp { get; init; }
    public AlreLio.Shared.Persistence.Atlas.AtlasHopRefinementStatusKind? RefinementStatusKind { get; init; }
    public string? Hostname { get; init; }
    public string? City { get; init; }
    public string? CountryCode { get; init; }
    public double? StoredLatitude { get; init; }
    public double? StoredLongitude { get; init; }
    public DateTime? StoredResolvedAtUtc { get; init; }
    public int? StoredSampleCount { get; init; }
    public Guid? RipeGeoTaskId { get; init; }
    public bool RipeConfigured { get; init; }
    public string? RipeHopGeoMeasurementStage { get; init; }
    public AtlasRttFeasibleRegionResponse? RttFeasibleRegion { get; init; }
    /// <summary>
    /// Defaults to an empty array, so the list is not null unless a caller sets it to null.
    /// </summary>
    public IReadOnlyList<AtlasTriangulationContributorListItemResponse> Contributors { get; init; } =
        Array.Empty<AtlasTriangulationContributorListItemResponse>();
}
public sealed class AtlasRttFeasibleRegionResponse
{
    /// <summary>
    /// ShapeKind is a plain string. The center and radius are nullable and Perimeter defaults to an
    /// empty array, so any of them may be absent.
    /// </summary>
    public required string ShapeKind { get; init; }
    public double? CenterLatitude { get; init; }
    public double? CenterLongitude { get; init; }
    public double? RadiusKm { get; init; }
    public IReadOnlyList<AtlasRttFeasibleRegionPointResponse> Perimeter { get; init; } =
        Array.Empty<AtlasRttFeasibleRegionPointResponse>();
}
public sealed class AtlasRttFeasibleRegionPointResponse
{
    public double Latitude { get; init; }
    public double Longitude { get; init; }
}
