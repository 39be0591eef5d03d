/*
 * Immutable response records carrying PKI dashboard data: KPI cards with trend and sparkline
 * values, daily issuance and renewal counts with totals, a health score with its checks, and
 * capability tiles. The records nest: a KPI holds a trend record, the issuance series holds its
 * day points, and the health response holds its checks. The property: target puts JsonPropertyName
 * on the generated properties, so those JSON names apply whatever naming policy the serializer
 * uses.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AlreLio.Api.Endpoints.Management;

public sealed record PkiDashboardKpiResponse(
    string Key,
    string Label,
    int Value,
    PkiDashboardTrendResponse Trend,
    [property: JsonPropertyName("statusKind")] string StatusKind,
    [property: JsonPropertyName("sparklineValues")] IReadOnlyList<int> SparklineValues);

/// <summary>
/// Date is a plain string, so its format is set by whoever builds the record.
/// </summary>
public sealed record PkiDashboardIssuanceDayPointResponse(
    string Date,
    [property: JsonPropertyName("issuedCount")] int IssuedCount,
    [property: JsonPropertyName("renewedCount")] int RenewedCount);

public sealed record PkiDashboardIssuanceSeriesResponse(
    [property: JsonPropertyName("dailyPoints")] IReadOnlyList<PkiDashboardIssuanceDayPointResponse> DailyPoints,
    [property: JsonPropertyName("totalIssuedCount")] int TotalIssuedCount,
    [property: JsonPropertyName("totalRenewedCount")] int TotalRenewedCount,
    [property: JsonPropertyName("periodChangeLabel")] string PeriodChangeLabel,
    [property: JsonPropertyName("periodLabel")] string PeriodLabel);

public sealed record PkiDashboardHealthCheckResponse(
    string Key,
    string Label,
    [property: JsonPropertyName("statusKind")] string StatusKind);

/// <summary>
/// Score is an unbounded int; no range is enforced here.
/// </summary>
public sealed record PkiDashboardHealthResponse(
    int Score,
    [property: JsonPropertyName("ratingLabel")] string RatingLabel,
    IReadOnlyList<PkiDashboardHealthCheckResponse> Checks);

public sealed record PkiDashboardCapabilityResponse(
    string Key,
    string Label,
    string Description,
    [property: JsonPropertyName("statusKind")] string StatusKind,
    [property: JsonPropertyName("routeArea")] string RouteArea,
    [property: JsonPropertyName("iconId")] string IconId);
