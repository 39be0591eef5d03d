namespace AlreLio.Shared.Persistence.Domain;

/// <summary>
/// Trend display metadata for one dashboard KPI.
/// </summary>
/// <param name="Label">Short trend text.</param>
/// <param name="ToneKind">Trend tone key.</param>
/// <param name="DirectionKind">Trend direction key.</param>
public sealed record DomainDashboardMetricTrend(
    string Label,
    string ToneKind,
    string DirectionKind);

/// <summary>
/// KPI metadata for the domain dashboard.
/// </summary>
/// <param name="Key">Stable KPI key.</param>
/// <param name="Label">KPI display label.</param>
/// <param name="Value">Primary metric value.</param>
/// <param name="TotalValue">Optional denominator for ratio KPIs.</param>
/// <param name="Trend">Trend indicator.</param>
/// <param name="SparklineValues">Compact trend sample values.</param>
public sealed record DomainDashboardKpiMetric(
    string Key,
    string Label,
    int Value,
    int? TotalValue,
    DomainDashboardMetricTrend Trend,
    IReadOnlyList<int> SparklineValues);

/// <summary>
/// Aggregated domain dashboard KPI metadata.
/// </summary>
/// <param name="Kpis">Dashboard KPI cards.</param>
public sealed record DomainDashboardSummary(
    IReadOnlyList<DomainDashboardKpiMetric> Kpis);
