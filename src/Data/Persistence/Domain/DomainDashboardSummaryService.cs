/*
 * Builds the six KPI tiles of the domain dashboard. Each tile gets a current value, a trend
 * against the state 30 days ago, and a daily sparkline over the last 14 days. ComputeSummaryAsync
 * takes the managed, needs-attention, expiring and lock-off figures from the alarm query. It loads
 * live registration and DNSSEC state rows once and counts monitored and DNSSEC-enabled domains in
 * memory. Past values are rebuilt by replaying alarm open and resolve times and state creation
 * times against a cutoff. All queries share one DbContext created per call, and the helpers are
 * awaited one after another because a DbContext does not allow concurrent operations.
 */
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Domain;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Domain;

public sealed class DomainDashboardSummaryService : IDomainDashboardSummaryService
{
    /// <summary>
    /// Sets the cutoff for every "previous" figure and the day count printed in each trend label.
    /// </summary>
    private const int TrendWindowDays = 30;
    /// <summary>
    /// Number of calendar days each sparkline covers, today included.
    /// </summary>
    private const int SparklineDays = 14;

    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly IOperatorAlarmQuery _alarmQuery;

    public DomainDashboardSummaryService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IOperatorAlarmQuery alarmQuery)
    {
        _dbFactory = dbFactory;
        _alarmQuery = alarmQuery;
    }

    public async Task<DomainDashboardSummary> ComputeSummaryAsync(CancellationToken ct = default)
    {
        var utcNow = DateTime.UtcNow;
        var windowStart = utcNow.AddDays(-TrendWindowDays);
        // Subtracting one less than SparklineDays makes the day loops run over exactly 14 dates.
        // For example, on the 20th they run from the 7th through the 20th.
        var sparklineStart = utcNow.AddDays(-(SparklineDays - 1));

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // Current counts and the total come from the alarm query rather than from the rows below.
        // Percent trends are taken against the previous counts computed here from stored
        // timestamps.
        var attention = await _alarmQuery.GetDomainAttentionSummaryAsync(ct).ConfigureAwait(false);
        var totalDomains = attention.TotalDomains;

        // Only rows without DeletedAt are loaded. The projected list then feeds the current count,
        // the previous count and two sparklines without further queries.
        var registrationRows = await db.DomainRegistrationStates
            .AsNoTracking()
            .Where(s => s.DeletedAt == null)
            .Select(s => new
            {
                s.IdDNSDomain,
                s.CreatedAtUtc,
                s.LastCheckedAtUtc,
                s.LastCheckError,
                s.NextCheckAtUtc,
            })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        var dnssecRows = await db.DomainDnssecStates
            .AsNoTracking()
            .Where(s => s.DeletedAt == null)
            .Select(s => new
            {
                s.IdDNSDomain,
                s.DnssecKind,
                s.CreatedAtUtc,
            })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        var dnssecEnabled = dnssecRows.Count(s =>
            string.Equals(s.DnssecKind, "enabled", StringComparison.Ordinal));
        // A row created before windowStart counts as enabled back then. The test uses the row's
        // present DnssecKind, because no history of that field is kept here.
        var dnssecEnabledPrevious = dnssecRows.Count(s =>
            string.Equals(s.DnssecKind, "enabled", StringComparison.Ordinal)
            && s.CreatedAtUtc < windowStart);

        var registrationMonitored = registrationRows.Count(s =>
            IsRegistrationMonitored(s.LastCheckedAtUtc, s.NextCheckAtUtc, s.LastCheckError));
        // Uses the present monitored status of rows that already existed at windowStart, so a
        // row's monitored status is not dated.
        var registrationMonitoredPrevious = registrationRows.Count(s =>
            IsRegistrationMonitored(s.LastCheckedAtUtc, s.NextCheckAtUtc, s.LastCheckError)
            && s.CreatedAtUtc < windowStart);
        // Counts every live registration row created inside the window, whatever its monitored
        // status. The result is fed to the managed tile as a plain "+N" delta.
        var registrationMonitoredCurrent = registrationRows.Count(s => s.CreatedAtUtc >= windowStart);

        var needsAttentionPrevious = await ComputeNeedsAttentionCountAsync(db, windowStart, ct).ConfigureAwait(false);

        var expiringSoonPrevious = await CountOpenAlarmsAtAsync(
            db, windowStart, "domain_registration", "expiring_soon", ct).ConfigureAwait(false);
        var transferLockOffPrevious = await CountOpenAlarmsAtAsync(
            db, windowStart, "domain_registration", "transfer_lock_off", ct).ConfigureAwait(false);

        // Each of these sparklines counts, per day, the rows created up to that day's end, so
        // values never decrease across the 14 points.
        var dnssecSparkline = BuildCumulativeSparkline(
            dnssecRows.Where(s => string.Equals(s.DnssecKind, "enabled", StringComparison.Ordinal)).Select(s => s.CreatedAtUtc).ToList(),
            sparklineStart,
            utcNow);
        var registrationSparkline = BuildCumulativeSparkline(
            registrationRows
                .Where(s => IsRegistrationMonitored(s.LastCheckedAtUtc, s.NextCheckAtUtc, s.LastCheckError))
                .Select(s => s.CreatedAtUtc)
                .ToList(),
            sparklineStart,
            utcNow);
        var managedSparkline = BuildCumulativeSparkline(
            registrationRows.Select(s => s.CreatedAtUtc).ToList(),
            sparklineStart,
            utcNow);
        // Runs the full needs-attention computation once per day, which is four queries per day
        // for each of the 14 days.
        var attentionSparkline = await BuildAttentionSparklineAsync(db, sparklineStart, utcNow, ct).ConfigureAwait(false);
        var expiringSoonSparkline = await BuildAlarmOpenedSparklineAsync(
            db, sparklineStart, utcNow, "domain_registration", "expiring_soon", ct).ConfigureAwait(false);
        var transferSparkline = await BuildAlarmOpenedSparklineAsync(
            db, sparklineStart, utcNow, "domain_registration", "transfer_lock_off", ct).ConfigureAwait(false);

        // TotalValue is set only for the two ratio tiles, monitored and DNSSEC, and is null for
        // plain counts. lowerIsBetter is true for the three problem tiles, so a drop there reads
        // as positive.
        var metrics = new List<DomainDashboardKpiMetric>
        {
            new(
                Key: "managed",
                Label: "Managed Domains",
                Value: totalDomains,
                TotalValue: null,
                Trend: FormatCountTrend(registrationMonitoredCurrent),
                SparklineValues: managedSparkline),
            new(
                Key: "attention",
                Label: "Needs Attention",
                Value: attention.NeedsAttention,
                TotalValue: null,
                Trend: FormatPercentTrendMetric(attention.NeedsAttention, needsAttentionPrevious, lowerIsBetter: true),
                SparklineValues: attentionSparkline),
            new(
                Key: "expiring",
                Label: "Expiring in 30d",
                Value: attention.ExpiringSoon,
                TotalValue: null,
                Trend: FormatPercentTrendMetric(attention.ExpiringSoon, expiringSoonPrevious, lowerIsBetter: true),
                SparklineValues: expiringSoonSparkline),
            new(
                Key: "auto_renew",
                Label: "Registration Monitored",
                Value: registrationMonitored,
                TotalValue: totalDomains,
                Trend: FormatPercentTrendMetric(registrationMonitored, registrationMonitoredPrevious),
                SparklineValues: registrationSparkline),
            new(
                Key: "lock_off",
                Label: "Transfer Lock Off",
                Value: attention.TransferLockOff,
                TotalValue: null,
                Trend: FormatPercentTrendMetric(attention.TransferLockOff, transferLockOffPrevious, lowerIsBetter: true),
                SparklineValues: transferSparkline),
            new(
                Key: "dnssec",
                Label: "DNSSEC Enabled",
                Value: dnssecEnabled,
                TotalValue: totalDomains,
                Trend: FormatPercentTrendMetric(dnssecEnabled, dnssecEnabledPrevious),
                SparklineValues: dnssecSparkline),
        };

        return new DomainDashboardSummary(metrics);
    }

    /// <summary>
    /// Counts domains that needed attention at asOfUtc. A domain counts if it existed then and had
    /// an open registration or DNSSEC alarm, or was missing a live registration or DNSSEC state
    /// row.
    /// </summary>
    private static async Task<int> ComputeNeedsAttentionCountAsync(
        AlreLioDbContext db,
        DateTime asOfUtc,
        CancellationToken ct)
    {
        // An alarm is open at asOfUtc if it was opened by then and was either never resolved or
        // resolved afterwards. Distinct plus the hash set give one entry per domain and quick
        // lookups below.
        var alarmDomainIds = (await db.OperatorAlarms
                .AsNoTracking()
                .Where(a =>
                    a.ResourceType == "dns_domain"
                    && (a.SourceKind == "domain_registration" || a.SourceKind == "domain_dnssec")
                    && a.OpenedAtUtc <= asOfUtc
                    && (a.ResolvedAtUtc == null || a.ResolvedAtUtc > asOfUtc))
                .Select(a => a.ResourceId)
                .Distinct()
                .ToListAsync(ct)
                .ConfigureAwait(false))
            .ToHashSet();

        var registrationDomainIds = (await db.DomainRegistrationStates
                .AsNoTracking()
                .Where(s => s.DeletedAt == null && s.CreatedAtUtc <= asOfUtc)
                .Select(s => s.IdDNSDomain)
                .ToListAsync(ct)
                .ConfigureAwait(false));

        var dnssecDomainIds = (await db.DomainDnssecStates
                .AsNoTracking()
                .Where(s => s.DeletedAt == null && s.CreatedAtUtc <= asOfUtc)
                .Select(s => s.IdDNSDomain)
                .ToListAsync(ct)
                .ConfigureAwait(false));

        // Domains carry no timestamps of their own, so a domain counts as existing at asOfUtc when
        // it has a live state row created by then; domains added since, or retired, are left out.
        var allDomainIds = await db.DNSDomains
            .AsNoTracking()
            .Where(d => registrationDomainIds.Contains(d.Id) || dnssecDomainIds.Contains(d.Id))
            .Select(d => d.Id)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // An existing domain counts when it has an open alarm, or lacks a live registration state,
        // or lacks a live DNSSEC state as of asOfUtc; domains are counted once even if several
        // conditions hold.
        return allDomainIds.Count(id =>
            alarmDomainIds.Contains(id) || !registrationDomainIds.Contains(id) || !dnssecDomainIds.Contains(id));
    }

    /// <summary>
    /// Counts alarms of one source and kind that were open at asOfUtc, using the same open test as
    /// the needs-attention count, as one server-side COUNT.
    /// </summary>
    private static async Task<int> CountOpenAlarmsAtAsync(
        AlreLioDbContext db,
        DateTime asOfUtc,
        string sourceKind,
        string alarmKind,
        CancellationToken ct)
    {
        return await db.OperatorAlarms
            .AsNoTracking()
            .CountAsync(
                a => a.ResourceType == "dns_domain"
                     && a.SourceKind == sourceKind
                     && a.AlarmKind == alarmKind
                     && a.OpenedAtUtc <= asOfUtc
                     && (a.ResolvedAtUtc == null || a.ResolvedAtUtc > asOfUtc),
                ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Produces one needs-attention figure per calendar day, each taken at the last instant of that
    /// UTC day.
    /// </summary>
    private static async Task<IReadOnlyList<int>> BuildAttentionSparklineAsync(
        AlreLioDbContext db,
        DateTime sparklineStart,
        DateTime utcNow,
        CancellationToken ct)
    {
        var values = new List<int>();
        for (var day = DateOnly.FromDateTime(sparklineStart); day <= DateOnly.FromDateTime(utcNow); day = day.AddDays(1))
        {
            // TimeOnly.MaxValue is the last tick of the day, so anything stamped at any time that
            // day falls within it.
            var endOfDay = day.ToDateTime(TimeOnly.MaxValue, DateTimeKind.Utc);
            values.Add(await ComputeNeedsAttentionCountAsync(db, endOfDay, ct).ConfigureAwait(false));
        }

        return values;
    }

    private static async Task<IReadOnlyList<int>> BuildAlarmOpenedSparklineAsync(
        AlreLioDbContext db,
        DateTime sparklineStart,
        DateTime utcNow,
        string sourceKind,
        string alarmKind,
        CancellationToken ct)
    {
        // Loads only the opening times of matching alarms. The first day holds only alarms opened
        // at or after sparklineStart's time of day, because the filter uses the full timestamp.
        var openedTimes = await db.OperatorAlarms
            .AsNoTracking()
            .Where(
                a => a.ResourceType == "dns_domain"
                     && a.SourceKind == sourceKind
                     && a.AlarmKind == alarmKind
                     && a.OpenedAtUtc >= sparklineStart)
            .Select(a => a.OpenedAtUtc)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Groups by calendar date of the stored time, so each point is the number of alarms opened
        // that day rather than a running total.
        var countsByDay = openedTimes
            .GroupBy(x => DateOnly.FromDateTime(x))
            .ToDictionary(g => g.Key, g => g.Count());

        return FillSparklineDays(sparklineStart, utcNow, countsByDay);
    }

    /// <summary>
    /// Running total: each point counts every event time up to the end of that day, including times
    /// before sparklineStart. With events on days 1 and 3 of the range, the values run 1, 1, 2, 2
    /// and so on.
    /// </summary>
    private static IReadOnlyList<int> BuildCumulativeSparkline(
        IReadOnlyList<DateTime> eventTimes,
        DateTime sparklineStart,
        DateTime utcNow)
    {
        var values = new List<int>();
        for (var day = DateOnly.FromDateTime(sparklineStart); day <= DateOnly.FromDateTime(utcNow); day = day.AddDays(1))
        {
            var endOfDay = day.ToDateTime(TimeOnly.MaxValue, DateTimeKind.Utc);
            values.Add(eventTimes.Count(t => t <= endOfDay));
        }

        return values;
    }

    /// <summary>
    /// Turns the per-day counts into one value per date of the range, writing 0 for days with no
    /// entry so every series has the same length.
    /// </summary>
    private static IReadOnlyList<int> FillSparklineDays(
        DateTime sparklineStart,
        DateTime utcNow,
        IReadOnlyDictionary<DateOnly, int> countsByDay)
    {
        var values = new List<int>();
        for (var day = DateOnly.FromDateTime(sparklineStart); day <= DateOnly.FromDateTime(utcNow); day = day.AddDays(1))
        {
            values.Add(countsByDay.TryGetValue(day, out var count) ? count : 0);
        }

        return values;
    }

    /// <summary>
    /// A registration is monitored only when it has been checked and its last check has no error
    /// text. The shared rule for informational unsupported outcomes must also not apply to it.
    /// </summary>
    private static bool IsRegistrationMonitored(DateTime? lastCheckedAtUtc, DateTime? nextCheckAtUtc, string? lastCheckError)
    {
        return lastCheckedAtUtc is not null
               && string.IsNullOrWhiteSpace(lastCheckError)
               && !DomainRegistrationLookupErrors.IsInformationalUnsupportedOutcome(
                   lastCheckedAtUtc,
                   nextCheckAtUtc,
                   lastCheckError);
    }

    /// <summary>
    /// Produces a signed count label. A delta of 3 gives "+3 vs last 30 days", "positive", "up",
    /// and -2 gives "-2 …", "negative", "down". The minus sign comes from the number's own
    /// formatting.
    /// </summary>
    private static DomainDashboardMetricTrend FormatCountTrend(int delta, bool lowerIsBetter = false)
    {
        if (delta == 0)
        {
            return new DomainDashboardMetricTrend($"No change vs last {TrendWindowDays} days", "neutral", "flat");
        }

        var good = lowerIsBetter ? delta > 0 ? "negative" : "positive" : delta > 0 ? "positive" : "negative";
        var direction = delta > 0 ? "up" : "down";
        var sign = delta > 0 ? "+" : "";
        return new DomainDashboardMetricTrend($"{sign}{delta} vs last {TrendWindowDays} days", good, direction);
    }

    /// <summary>
    /// Pairs the percent label with a tone and a direction. With current 4, previous 5 and
    /// lowerIsBetter, the label is "-20.0%", the tone is "positive" and the direction is "down".
    /// </summary>
    private static DomainDashboardMetricTrend FormatPercentTrendMetric(
        int current,
        int previous,
        bool lowerIsBetter = false)
    {
        var label = FormatPercentTrend(current, previous);
        // Equal values are reported as neutral and flat. FormatPercentTrend already returns the
        // no-change text in that case.
        if (previous == current)
        {
            return new DomainDashboardMetricTrend(label, "neutral", "flat");
        }

        var up = current > previous;
        var good = lowerIsBetter ? (up ? "negative" : "positive") : (up ? "positive" : "negative");
        var direction = up ? "up" : "down";
        return new DomainDashboardMetricTrend(label, good, direction);
    }

    /// <summary>
    /// The callers pass ints, so the half-unit check amounts to an equality test. A previous value
    /// of zero cannot serve as a divisor, so any rise from zero is shown as +100%. Current 6
    /// against previous 4 gives "+50.0% vs last 30 days".
    /// </summary>
    private static string FormatPercentTrend(double current, double previous)
    {
        if (Math.Abs(current - previous) < 0.5)
        {
            return $"No change vs last {TrendWindowDays} days";
        }

        if (previous <= 0)
        {
            return current > 0 ? $"+100% vs last {TrendWindowDays} days" : $"No change vs last {TrendWindowDays} days";
        }

        var delta = (current - previous) / previous * 100;
        var sign = delta >= 0 ? "+" : "";
        return $"{sign}{delta:F1}% vs last {TrendWindowDays} days";
    }
}
