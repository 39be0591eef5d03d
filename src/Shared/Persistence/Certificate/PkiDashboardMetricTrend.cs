namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>Compare the current period against the prior window to show whether risk is growing or easing.</summary>
public sealed record PkiDashboardMetricTrend(string Label, string ToneKind, string DirectionKind);
