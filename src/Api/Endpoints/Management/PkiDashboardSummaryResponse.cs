/*
 * Defines the JSON shapes for a PKI dashboard summary and converts the domain summary into them.
 * PkiDashboardPresentation.ToResponse walks each section of a PkiDashboardSummary and builds the
 * matching response record. Each collection is materialized into a new list, so the response holds
 * no deferred queries over the source summary.
 */
using System.Text.Json.Serialization;
using AlreLio.Shared.Persistence.Certificate;

namespace AlreLio.Api.Endpoints.Management;

/// <summary>
/// Used for both the full roadmap list and the highlights list, so the two serialize identically.
/// </summary>
public sealed record PkiDashboardRoadmapItemResponse(
    string Title,
    string Description,
    [property: JsonPropertyName("statusKind")] string StatusKind);

/// <summary>
/// OccurredAtUtc is passed through unchanged from the domain activity, so its DateTime kind is
/// whatever the source supplied.
/// </summary>
public sealed record PkiDashboardActivityResponse(
    string Kind,
    string Message,
    [property: JsonPropertyName("resourceLabel")] string ResourceLabel,
    [property: JsonPropertyName("occurredAtUtc")] DateTime OccurredAtUtc);

/// <summary>
/// SharePercent is an integer taken as-is from the domain item, not computed here.
/// </summary>
public sealed record PkiDashboardTopCaResponse(
    string Name,
    [property: JsonPropertyName("issuedCount")] int IssuedCount,
    [property: JsonPropertyName("sharePercent")] int SharePercent);

/// <summary>
/// Only properties with multiword names carry explicit JSON names. Single-word ones like Kpis,
/// Health and Capabilities are named by whatever naming policy the serializer is configured with.
/// </summary>
public sealed record PkiDashboardSummaryResponse(
    IReadOnlyList<PkiDashboardKpiResponse> Kpis,
    [property: JsonPropertyName("issuanceSeries")] PkiDashboardIssuanceSeriesResponse IssuanceSeries,
    PkiDashboardHealthResponse Health,
    IReadOnlyList<PkiDashboardCapabilityResponse> Capabilities,
    [property: JsonPropertyName("roadmapItems")] IReadOnlyList<PkiDashboardRoadmapItemResponse> RoadmapItems,
    [property: JsonPropertyName("roadmapHighlights")] IReadOnlyList<PkiDashboardRoadmapItemResponse> RoadmapHighlights,
    [property: JsonPropertyName("recentActivity")] IReadOnlyList<PkiDashboardActivityResponse> RecentActivity,
    [property: JsonPropertyName("topIssuingCas")] IReadOnlyList<PkiDashboardTopCaResponse> TopIssuingCas);

internal static class PkiDashboardPresentation
{
    /// <summary>
    /// Copies values field by field with no filtering or reordering, so list order and counts match
    /// the summary. A null KPI trend stays null rather than becoming an empty trend object. Each
    /// day point's date becomes a "yyyy-MM-dd" string, for example 2024-03-05, while activity
    /// timestamps stay as DateTime values.
    /// </summary>
    internal static PkiDashboardSummaryResponse ToResponse(PkiDashboardSummary summary) =>
        new(
            summary.Kpis
                .Select(k => new PkiDashboardKpiResponse(
                    k.Key,
                    k.Label,
                    k.Value,
                    k.Trend is null ? null : new PkiDashboardTrendResponse(k.Trend.Label, k.Trend.ToneKind, k.Trend.DirectionKind),
                    k.StatusKind,
                    k.SparklineValues))
                .ToList(),
            new PkiDashboardIssuanceSeriesResponse(
                summary.IssuanceSeries.DailyPoints
                    .Select(p => new PkiDashboardIssuanceDayPointResponse(
                        p.Date.ToString("yyyy-MM-dd"),
                        p.IssuedCount,
                        p.RenewedCount))
                    .ToList(),
                summary.IssuanceSeries.TotalIssuedCount,
                summary.IssuanceSeries.TotalRenewedCount,
                summary.IssuanceSeries.PeriodChangeLabel,
                summary.IssuanceSeries.PeriodLabel),
            new PkiDashboardHealthResponse(
                summary.Health.Score,
                summary.Health.RatingLabel,
                summary.Health.Checks
                    .Select(c => new PkiDashboardHealthCheckResponse(c.Key, c.Label, c.StatusKind))
                    .ToList()),
            summary.Capabilities
                .Select(c => new PkiDashboardCapabilityResponse(
                    c.Key,
                    c.Label,
                    c.Description,
                    c.StatusKind,
                    c.RouteArea,
                    c.IconId))
                .ToList(),
            summary.RoadmapItems
                .Select(r => new PkiDashboardRoadmapItemResponse(r.Title, r.Description, r.StatusKind))
                .ToList(),
            summary.RoadmapHighlights
                .Select(r => new PkiDashboardRoadmapItemResponse(r.Title, r.Description, r.StatusKind))
                .ToList(),
            summary.RecentActivity
                .Select(a => new PkiDashboardActivityResponse(a.Kind, a.Message, a.ResourceLabel, a.OccurredAtUtc))
                .ToList(),
            summary.TopIssuingCas
                .Select(c => new PkiDashboardTopCaResponse(c.Name, c.IssuedCount, c.SharePercent))
                .ToList());
}
