/*
 * Turns the persisted domain dashboard summary into the records the API returns as JSON.
 * ToResponse copies each KPI field by field, keeping the summary's KPI order, and builds a trend
 * record only when the KPI has one.
 */
namespace AlreLio.Api.Endpoints.Management;

using System.Text.Json.Serialization;
using AlreLio.Shared.Persistence.Domain;

public sealed record DomainDashboardTrendResponse(
    string Label,
    [property: JsonPropertyName("toneKind")] string ToneKind,
    [property: JsonPropertyName("directionKind")] string DirectionKind);

/// <summary>
/// TotalValue and Trend may be null; SparklineValues is passed through as given.
/// </summary>
public sealed record DomainDashboardKpiResponse(
    string Key,
    string Label,
    int Value,
    [property: JsonPropertyName("totalValue")] int? TotalValue,
    DomainDashboardTrendResponse? Trend,
    [property: JsonPropertyName("sparklineValues")]
        IReadOnlyList<int> SparklineValues);

public sealed record DomainDashboardSummaryResponse(
    IReadOnlyList<DomainDashboardKpiResponse> Kpis);

internal static class DomainDashboardPresentation
{
    internal static DomainDashboardSummaryResponse ToResponse(DomainDashboardSummary summary)
    {
        // A KPI with no trend maps to a null Trend, not to an empty trend object.
        return new DomainDashboardSummaryResponse(
            summary.Kpis.Select(k => new DomainDashboardKpiResponse(
                k.Key,
                k.Label,
                k.Value,
                k.TotalValue,
                k.Trend == null
                    ? null
                    : new DomainDashboardTrendResponse(k.Trend.Label, k.Trend.ToneKind, k.Trend.DirectionKind),
                k.SparklineValues))
            .ToList());
    }
}
