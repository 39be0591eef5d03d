/*
 * Computes one PKI dashboard snapshot on a single database context. The result holds KPI counts
 * with 30-day trends and 14-day sparklines, an issuance chart, a weighted health score, capability
 * flags, fixed roadmap lists, recent activity and top issuing CAs. ComputeSummaryAsync takes one
 * UTC "now" and derives every window boundary from it. It then runs its queries one after another
 * and passes the same context to the private static helpers, which run their own read-only
 * queries. A per-day issued/renewed map of certificates created in the window feeds both the
 * issuance chart and the managed-CA sparkline, and the trend formatters turn current and baseline
 * counts into display text plus sentiment and direction strings.
 */
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Certificate;

/// <summary>
/// Holds no state between calls apart from the injected factory and configuration service; each
/// call creates and disposes its own context, so concurrent calls never share one.
/// </summary>
public sealed class PkiDashboardSummaryService : IPkiDashboardSummaryService
{
    /// <summary>
    /// Yields a fresh context per summary call, disposed when ComputeSummaryAsync finishes.
    /// </summary>
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    /// <summary>
    /// Used only to load the configuration whose effective TLS certificates make up the catalogue
    /// count for the inventory capability.
    /// </summary>
    private readonly AlreLio.Shared.Configuration.IAlreLioConfigurationService _configurationService;

    /// <summary>
    /// Forward span for the expiring-soon KPI and sparkline: NotAfterUtc between now and now plus
    /// 30 days.
    /// </summary>
    private const int ExpiringSoonDays = 30;
    /// <summary>
    /// Length of the trend window, the gap between the current and previous issuance windows, and
    /// the N in every "vs last N days" text.
    /// </summary>
    private const int TrendWindowDays = 30;
    /// <summary>
    /// Sparkline length in points; sparklineStart is set 13 days back so the inclusive day loop
    /// from its date to today yields 14 values, matching the flat policy sparkline.
    /// </summary>
    private const int SparklineDays = 14;
    /// <summary>
    /// A CA status counts as fresh for the CRL / OCSP check when it was last checked within this
    /// many days.
    /// </summary>
    private const int CaStatusFreshDays = 7;

    public PkiDashboardSummaryService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        AlreLio.Shared.Configuration.IAlreLioConfigurationService configurationService)
    {
        _dbFactory = dbFactory;
        _configurationService = configurationService;
    }

    public async Task<PkiDashboardSummary> ComputeSummaryAsync(CancellationToken ct = default)
    {
        // One timestamp anchors every boundary so the counts agree with each other; with now at
        // noon on day D, windowStart is noon on D-30, sparklineStart noon on D-13,
        // previousWindowStart noon on D-60 and expiringThreshold noon on D+30.
        var utcNow = DateTime.UtcNow;
        var windowStart = utcNow.AddDays(-TrendWindowDays);
        var sparklineStart = utcNow.AddDays(-(SparklineDays - 1));
        var previousWindowStart = utcNow.AddDays(-TrendWindowDays * 2);
        var expiringThreshold = utcNow.AddDays(ExpiringSoonDays);

        // This context serves every query below and all the helpers; each query is awaited before
        // the next starts, because an EF Core context does not support parallel operations on one
        // instance.
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // Counts live backends whose profile is also live, so a profile with two live backends
        // counts twice.
        var managedCaCount = await db.CaProfileBackends
            .AsNoTracking()
            .CountAsync(b => b.DeletedAt == null && b.CaProfile.DeletedAt == null, ct)
            .ConfigureAwait(false);

        // For each CA profile with at least one successful, completed request, this finds the
        // completion time of its first success.
        var caFirstIssuedAt = await db.CertificateRequests
            .AsNoTracking()
            .Where(r => r.Status == CertificateRequestStatusKind.Succeeded
                && r.IdCaProfile != null
                && r.CompletedAtUtc != null)
            .GroupBy(r => r.IdCaProfile!.Value)
            .Select(g => g.Min(r => r.CompletedAtUtc))
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Profiles whose first success falls within the last 30 days make up the managed-CA trend,
        // shown as a plain +N count.
        var managedCaCountAddedInWindow = caFirstIssuedAt.Count(at => at >= windowStart);

        var activeCertificateCount = await db.Certificates
            .AsNoTracking()
            .CountAsync(c => c.DeletedAt == null, ct)
            .ConfigureAwait(false);

        // Baseline for the active-certificate trend: certificates live now that already existed
        // before the window began.
        var activeCertificateCountAtWindowStart = await db.Certificates
            .AsNoTracking()
            .CountAsync(c => c.DeletedAt == null && c.CreatedAtUtc < windowStart, ct)
            .ConfigureAwait(false);

        // Counts certificates whose NotAfterUtc lies between now and the 30-day threshold, both
        // ends inclusive; already expired ones are excluded.
        var expiringSoonCount = await db.Certificates
            .AsNoTracking()
            .CountAsync(c =>
                c.DeletedAt == null
                && c.NotAfterUtc >= utcNow
                && c.NotAfterUtc <= expiringThreshold, ct)
            .ConfigureAwait(false);

        // Uses the same 30-day expiry span as the current count but anchored at windowStart
        // (30 days back), so the baseline covers the span that was upcoming at the window start.
        var expiringSoonCountAtWindowStart = await db.Certificates
            .AsNoTracking()
            .CountAsync(c =>
                c.DeletedAt == null
                && c.NotAfterUtc >= windowStart
                && c.NotAfterUtc <= windowStart.AddDays(ExpiringSoonDays), ct)
            .ConfigureAwait(false);

        // Open means Pending or Issuing, whatever the request's age.
        var pendingRequestCount = await db.CertificateRequests
            .AsNoTracking()
            .CountAsync(r => r.Status == CertificateRequestStatusKind.Pending
                || r.Status == CertificateRequestStatusKind.Issuing, ct)
            .ConfigureAwait(false);

        // Counts the requests open at the window start: created before it and either still open
        // or completed since; the difference feeds the pending KPI as a plain count delta.
        var pendingRequestCountAtWindowStart = await db.CertificateRequests
            .AsNoTracking()
            .CountAsync(r => r.CreatedAtUtc < windowStart
                && (r.Status == CertificateRequestStatusKind.Pending
                    || r.Status == CertificateRequestStatusKind.Issuing
                    || r.CompletedAtUtc >= windowStart), ct)
            .ConfigureAwait(false);

        // Counts enabled, non-deleted policies; BuildPolicySparklineAsync runs the same count
        // again for its flat line.
        var enrollmentPolicyCount = await db.CertificatePolicies
            .AsNoTracking()
            .CountAsync(p => p.DeletedAt == null && p.Enabled, ct)
            .ConfigureAwait(false);

        // Loads the configuration synchronously; this count only decides whether the inventory
        // capability shows as live.
        var catalogueCount = AlreLio.Shared.Configuration.AppConfigExtensions
            .EnumerateEffectiveTlsCertificates(_configurationService.LoadConfiguration()).Count();

        var agentCount = await db.Agents
            .AsNoTracking()
            .CountAsync(a => a.DeletedAt == null, ct)
            .ConfigureAwait(false);

        // True when any live backend on a live profile uses one of the two system CA kinds named
        // here; this drives the ACME capability.
        var hasAcmeBackend = await db.CaProfileBackends
            .AsNoTracking()
            .AnyAsync(b => b.DeletedAt == null
                && b.CaProfile.DeletedAt == null
                && (b.SystemCaKind == "lets_encrypt_production"
                    || b.SystemCaKind == "lets_encrypt_staging"), ct)
            .ConfigureAwait(false);

        // Any task of the auto-renew type, in any status, marks renewal automation as live.
        var renewalAutomationLive = await db.Tasks
            .AsNoTracking()
            .AnyAsync(t => t.TaskType == "certificate.renew.auto", ct)
            .ConfigureAwait(false);

        // Loads certificates created inside the window, each flagged as a renewal when its
        // predecessor's successor kind is Renew; all others, including certificates without a
        // predecessor, count as issued.
        var certificatesForTrends = await db.Certificates
            .AsNoTracking()
            .Where(c => c.DeletedAt == null && c.CreatedAtUtc >= windowStart)
            .Select(c => new
            {
                c.CreatedAtUtc,
                IsRenewal = c.IdPredecessorCertificate != null
                    && c.PredecessorCertificate!.SuccessorKind == CertificateSuccessorKind.Renew,
            })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Pre-seeds every calendar day from the window start date to today with zero counts, so
        // days without certificates still appear in the chart.
        var dailyMap = BuildDailySeries(windowStart, utcNow);
        foreach (var cert in certificatesForTrends)
        {
            // Buckets by the calendar date of CreatedAtUtc; a timestamp dated after today has no
            // key and is skipped rather than added.
            var day = DateOnly.FromDateTime(cert.CreatedAtUtc);
            if (!dailyMap.TryGetValue(day, out var counts))
                continue;
            // Tuples are values, so the updated pair is written back into the map instead of
            // changing counts in place.
            dailyMap[day] = cert.IsRenewal
                ? (counts.issued, counts.renewed + 1)
                : (counts.issued + 1, counts.renewed);
        }

        // Totals come from the full list, not the map, so they include any row skipped above.
        var issuedTotal = certificatesForTrends.Count(c => !c.IsRenewal);
        var renewedTotal = certificatesForTrends.Count(c => c.IsRenewal);

        // Counts still-live certificates created in the 30 days before the window, the baseline
        // for the issuance chart's percent trend.
        var previousWindowCertificateCount = await db.Certificates
            .AsNoTracking()
            .CountAsync(c => c.DeletedAt == null
                && c.CreatedAtUtc >= previousWindowStart
                && c.CreatedAtUtc < windowStart, ct)
            .ConfigureAwait(false);

        // Equals the number of rows in certificatesForTrends.
        var currentWindowCertificateCount = issuedTotal + renewedTotal;

        // Gives total creations per day for the last 14 days, read from the daily map; the
        // managed-CA tile carries this line.
        var issuanceSparkline = BuildSparklineFromDaily(
            dailyMap,
            sparklineStart,
            utcNow,
            counts => counts.issued + counts.renewed);

        // Each sparkline helper runs its own query on the shared context and returns one value per
        // day from sparklineStart's date to today.
        var certificateSparkline = await BuildCertificateSparklineAsync(
            db,
            sparklineStart,
            utcNow,
            ct).ConfigureAwait(false);

        var expiringSparkline = await BuildExpiringSparklineAsync(
            db,
            sparklineStart,
            utcNow,
            ct).ConfigureAwait(false);

        var pendingSparkline = await BuildPendingSparklineAsync(
            db,
            sparklineStart,
            utcNow,
            ct).ConfigureAwait(false);

        var policySparkline = await BuildPolicySparklineAsync(
            db,
            sparklineStart,
            ct).ConfigureAwait(false);

        // The health summary needs the active count both to short-circuit an empty estate and as
        // the denominator of its percentages.
        var health = await ComputeHealthAsync(db, utcNow, activeCertificateCount, ct).ConfigureAwait(false);
        var recentActivity = await BuildRecentActivityAsync(db, ct).ConfigureAwait(false);
        var topIssuingCas = await BuildTopIssuingCasAsync(db, ct).ConfigureAwait(false);

        // Builds five KPI tiles in display order. The managed-CA tile gets the text "live" when
        // any CA exists, and the policy tile always passes a zero delta, so its trend always reads
        // as no change.
        var kpiMetrics = new List<PkiDashboardKpiMetric>
        {
            new(
                "managed_cas",
                "Managed CAs",
                managedCaCount,
                FormatCountTrend(managedCaCountAddedInWindow),
                managedCaCount > 0 ? "live" : null,
                issuanceSparkline),
            new(
                "active_certificates",
                "Active Certificates",
                activeCertificateCount,
                FormatPercentTrendMetric(activeCertificateCount, activeCertificateCountAtWindowStart),
                null,
                certificateSparkline),
            new(
                "expiring_soon",
                "Expiring Soon",
                expiringSoonCount,
                FormatPercentTrendMetric(expiringSoonCount, expiringSoonCountAtWindowStart, lowerIsBetter: true),
                null,
                expiringSparkline),
            new(
                "pending_requests",
                "Pending Requests",
                pendingRequestCount,
                FormatCountTrend(pendingRequestCount - pendingRequestCountAtWindowStart, lowerIsBetter: true),
                null,
                pendingSparkline),
            new(
                "enrollment_policies",
                "Enrollment Policies",
                enrollmentPolicyCount,
                FormatCountTrend(0),
                null,
                policySparkline),
        };

        // Each capability is marked live or planned from the counts and flags gathered above.
        var capabilities = BuildCapabilities(
            managedCaCount,
            activeCertificateCount,
            catalogueCount,
            hasAcmeBackend,
            agentCount,
            enrollmentPolicyCount,
            renewalAutomationLive);

        var roadmapItems = BuildRoadmapItems();
        var roadmapHighlights = BuildRoadmapHighlights();

        // Dictionary order is not guaranteed, so days are sorted before becoming chart points; a
        // 30-day window always yields 31 points.
        var issuanceDays = dailyMap
            .OrderBy(x => x.Key)
            .Select(x => new PkiDashboardIssuanceDayPoint(x.Key, x.Value.issued, x.Value.renewed))
            .ToList();

        // The chart's trend compares all certificates created in this window with the previous
        // window.
        var issuanceSeries = new PkiDashboardIssuanceSeries(
            issuanceDays,
            issuedTotal,
            renewedTotal,
            FormatPercentTrend(currentWindowCertificateCount, previousWindowCertificateCount),
            $"Last {TrendWindowDays} days");

        return new PkiDashboardSummary(
            kpiMetrics,
            issuanceSeries,
            health,
            capabilities,
            roadmapItems,
            roadmapHighlights,
            recentActivity,
            topIssuingCas);
    }

    /// <summary>
    /// Returns one zeroed entry per calendar date from windowStart's date to utcNow's date
    /// inclusive; the time of day is dropped, so the first day only collects certificates created
    /// after windowStart's time of day.
    /// </summary>
    private static Dictionary<DateOnly, (int issued, int renewed)> BuildDailySeries(
        DateTime windowStart,
        DateTime utcNow)
    {
        var map = new Dictionary<DateOnly, (int issued, int renewed)>();
        for (var day = DateOnly.FromDateTime(windowStart);
             day <= DateOnly.FromDateTime(utcNow);
             day = day.AddDays(1))
        {
            map[day] = (0, 0);
        }

        return map;
    }

    /// <summary>
    /// Projects the daily map onto the sparkline days through the selector; sparklineStart is later
    /// than windowStart, so every sparkline day has a map entry, and a missing one would yield 0.
    /// </summary>
    private static IReadOnlyList<int> BuildSparklineFromDaily(
        Dictionary<DateOnly, (int issued, int renewed)> dailyMap,
        DateTime sparklineStart,
        DateTime utcNow,
        Func<(int issued, int renewed), int> selector)
    {
        var values = new List<int>();
        for (var day = DateOnly.FromDateTime(sparklineStart);
             day <= DateOnly.FromDateTime(utcNow);
             day = day.AddDays(1))
        {
            values.Add(dailyMap.TryGetValue(day, out var counts) ? selector(counts) : 0);
        }

        return values;
    }

    /// <summary>
    /// Counts new live certificates per creation day over the sparkline span; only creation times
    /// are fetched, and grouping happens in memory.
    /// </summary>
    private static async Task<IReadOnlyList<int>> BuildCertificateSparklineAsync(
        AlreLioDbContext db,
        DateTime sparklineStart,
        DateTime utcNow,
        CancellationToken ct)
    {
        var dayCounts = await db.Certificates
            .AsNoTracking()
            .Where(c => c.DeletedAt == null && c.CreatedAtUtc >= sparklineStart)
            .Select(c => c.CreatedAtUtc)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Groups by calendar date after the timestamps are loaded, not in the database.
        var byDay = dayCounts
            .GroupBy(x => DateOnly.FromDateTime(x))
            .ToDictionary(g => g.Key, g => g.Count());

        return FillSparklineDays(sparklineStart, utcNow, byDay);
    }

    /// <summary>
    /// Counts live certificates per expiry date, fetching expiry dates from sparklineStart up to 30
    /// days ahead; FillSparklineDays reads only dates up to today, so future expiry dates fetched
    /// here never reach the line.
    /// </summary>
    private static async Task<IReadOnlyList<int>> BuildExpiringSparklineAsync(
        AlreLioDbContext db,
        DateTime sparklineStart,
        DateTime utcNow,
        CancellationToken ct)
    {
        var expiring = await db.Certificates
            .AsNoTracking()
            .Where(c => c.DeletedAt == null
                && c.NotAfterUtc >= sparklineStart
                && c.NotAfterUtc <= utcNow.AddDays(ExpiringSoonDays))
            .Select(c => c.NotAfterUtc)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        var byDay = expiring
            .GroupBy(x => DateOnly.FromDateTime(x))
            .ToDictionary(g => g.Key, g => g.Count());

        return FillSparklineDays(sparklineStart, utcNow, byDay);
    }

    /// <summary>
    /// Counts requests still open today, grouped by the day they were created; open requests
    /// created before sparklineStart are left out of the line, though the KPI value counts them.
    /// </summary>
    private static async Task<IReadOnlyList<int>> BuildPendingSparklineAsync(
        AlreLioDbContext db,
        DateTime sparklineStart,
        DateTime utcNow,
        CancellationToken ct)
    {
        var pending = await db.CertificateRequests
            .AsNoTracking()
            .Where(r => r.CreatedAtUtc >= sparklineStart
                && (r.Status == CertificateRequestStatusKind.Pending
                    || r.Status == CertificateRequestStatusKind.Issuing))
            .Select(r => r.CreatedAtUtc)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        var byDay = pending
            .GroupBy(x => DateOnly.FromDateTime(x))
            .ToDictionary(g => g.Key, g => g.Count());

        return FillSparklineDays(sparklineStart, utcNow, byDay);
    }

    /// <summary>
    /// Repeats today's enabled policy count 14 times, since no history of policy counts is read.
    /// </summary>
    private static async Task<IReadOnlyList<int>> BuildPolicySparklineAsync(
        AlreLioDbContext db,
        DateTime sparklineStart,
        CancellationToken ct)
    {
        var currentCount = await db.CertificatePolicies
            .AsNoTracking()
            .CountAsync(p => p.DeletedAt == null && p.Enabled, ct)
            .ConfigureAwait(false);

        return Enumerable.Repeat(currentCount, SparklineDays).ToList();
    }

    /// <summary>
    /// Turns a per-date count map into a dense list with one entry per date from sparklineStart to
    /// today and 0 for dates with no entry; counts on only the 3rd and 10th day give zeros for the
    /// other twelve.
    /// </summary>
    private static IReadOnlyList<int> FillSparklineDays(
        DateTime sparklineStart,
        DateTime utcNow,
        IReadOnlyDictionary<DateOnly, int> countsByDay)
    {
        var values = new List<int>();
        for (var day = DateOnly.FromDateTime(sparklineStart);
             day <= DateOnly.FromDateTime(utcNow);
             day = day.AddDays(1))
        {
            values.Add(countsByDay.TryGetValue(day, out var count) ? count : 0);
        }

        return values;
    }

    /// <summary>
    /// Combines four percentages into a weighted score: CA health 35%, issuance 30%, CRL / OCSP
    /// 20%, automation 15%; each check's status comes from its own percentage through
    /// ToHealthStatus.
    /// </summary>
    private static async Task<PkiDashboardHealthSummary> ComputeHealthAsync(
        AlreLioDbContext db,
        DateTime utcNow,
        int activeCertificateCount,
        CancellationToken ct)
    {
        // An empty estate reports full health; returning here also keeps the CA-health and CRL /
        // OCSP divisions by activeCertificateCount from dividing by zero.
        if (activeCertificateCount == 0)
        {
            return new PkiDashboardHealthSummary(
                100,
                "Good",
                new List<PkiDashboardHealthCheck>
                {
                    new("ca_health", "CA Health", "healthy"),
                    new("issuance", "Issuance", "healthy"),
                    new("crl_ocsp", "CRL / OCSP", "healthy"),
                    new("automation", "Automation", "healthy"),
                });
        }

        // Counts distinct live certificates with at least one live CA state whose status is
        // neither valid nor unsupported; Distinct keeps a certificate with several such states
        // from counting twice.
        var unhealthyCaStates = await db.CertificateCaStates
            .AsNoTracking()
            .Where(s => s.DeletedAt == null
                && s.StatusKind != "valid"
                && s.StatusKind != "unsupported")
            .Join(
                db.Certificates.AsNoTracking().Where(c => c.DeletedAt == null),
                s => s.IdCertificate,
                c => c.Id,
                (s, _) => s.IdCertificate)
            .Distinct()
            .CountAsync(ct)
            .ConfigureAwait(false);

        // Counts CA state rows, not certificates, for live certificates, so a certificate with
        // several live states adds several.
        var trackedCaStates = await db.CertificateCaStates
            .AsNoTracking()
            .Where(s => s.DeletedAt == null)
            .Join(
                db.Certificates.AsNoTracking().Where(c => c.DeletedAt == null),
                s => s.IdCertificate,
                c => c.Id,
                (s, _) => s)
            .CountAsync(ct)
            .ConfigureAwait(false);

        // Example: 40 active and 3 unhealthy give 37 * 100 / 40 = 92.5, which Math.Round's default
        // to-even rounding turns into 92.
        var healthyCertificates = activeCertificateCount - unhealthyCaStates;
        var caHealthPercent = (int)Math.Round(
            healthyCertificates * 100d / activeCertificateCount);

        var windowStart = utcNow.AddDays(-TrendWindowDays);
        // Reads statuses of requests completed within the last 30 days; with none, issuance
        // reports 100.
        var recentRequests = await db.CertificateRequests
            .AsNoTracking()
            .Where(r => r.CompletedAtUtc != null && r.CompletedAtUtc >= windowStart)
            .Select(r => r.Status)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        var issuancePercent = recentRequests.Count == 0
            ? 100
            : (int)Math.Round(
                recentRequests.Count(s => s == CertificateRequestStatusKind.Succeeded) * 100d
                / recentRequests.Count);

        var statusFreshThreshold = utcNow.AddDays(-CaStatusFreshDays);
        int crlOcspPercent;
        // With no tracked states, the check reports 100 without querying freshness.
        if (trackedCaStates == 0)
        {
            crlOcspPercent = 100;
        }
        else
        {
            // Counts live states on live certificates that were checked within the last seven
            // days.
            var freshStatusStates = await db.CertificateCaStates
                .AsNoTracking()
                .Where(s => s.DeletedAt == null
                    && s.LastCheckedAtUtc != null
                    && s.LastCheckedAtUtc >= statusFreshThreshold)
                .Join(
                    db.Certificates.AsNoTracking().Where(c => c.DeletedAt == null),
                    s => s.IdCertificate,
                    c => c.Id,
                    (s, _) => s)
                .CountAsync(ct)
                .ConfigureAwait(false);

            // Certificates without a tracked state count as fresh. Example: 50 active, 40 tracked
            // and 30 fresh give (30 + 10) * 100 / 50 = 80.
            var untrackedCertificates = Math.Max(0, activeCertificateCount - trackedCaStates);
            crlOcspPercent = (int)Math.Round(
                (freshStatusStates + untrackedCertificates) * 100d
                / activeCertificateCount);
        }

        // Reads statuses of every task of the three certificate task types with no time limit; the
        // Completed share becomes the automation percentage, which is 100 when there are none.
        var taskStatuses = await db.Tasks
            .AsNoTracking()
            .Where(t => t.TaskType == "certificate.renew.auto"
                || t.TaskType == "certificate.issue"
                || t.TaskType == "certificate.revoke")
            .Select(t => t.Status)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        var automationPercent = taskStatuses.Count == 0
            ? 100
            : (int)Math.Round(
                taskStatuses.Count(s => s == AlreLioTaskStatus.Completed) * 100d
                / taskStatuses.Count);

        // Example: 90, 100, 80 and 50 give 31.5 + 30 + 16 + 7.5 = 85, labelled Fair.
        var score = (int)Math.Round(
            caHealthPercent * 0.35
            + issuancePercent * 0.30
            + crlOcspPercent * 0.20
            + automationPercent * 0.15);

        // Clamps the weighted sum to 0 through 100 before it is labelled.
        score = Math.Clamp(score, 0, 100);

        // Score bands: 90 and above is Good, 75 to 89 Fair, 50 to 74 Needs attention, below 50
        // Critical.
        var label = score switch
        {
            >= 90 => "Good",
            >= 75 => "Fair",
            >= 50 => "Needs attention",
            _ => "Critical",
        };

        return new PkiDashboardHealthSummary(
            score,
            label,
            new List<PkiDashboardHealthCheck>
            {
                new("ca_health", "CA Health", ToHealthStatus(caHealthPercent)),
                new("issuance", "Issuance", ToHealthStatus(issuancePercent)),
                new("crl_ocsp", "CRL / OCSP", ToHealthStatus(crlOcspPercent)),
                new("automation", "Automation", ToHealthStatus(automationPercent)),
            });
    }

    /// <summary>
    /// Per-check status bands: 85 and up is healthy, 60 to 84 warning, below 60 critical, so 80 is
    /// a warning.
    /// </summary>
    private static string ToHealthStatus(int percent)
    {
        return percent switch
        {
            >= 85 => "healthy",
            >= 60 => "warning",
            _ => "critical",
        };
    }

    /// <summary>
    /// Collects up to 8 succeeded requests and 6 each of renewed, revoked and pending items (26 at
    /// most), merges them newest first and keeps 8, so one kind can fill the whole list.
    /// </summary>
    private static async Task<IReadOnlyList<PkiDashboardActivityItem>> BuildRecentActivityAsync(
        AlreLioDbContext db,
        CancellationToken ct)
    {
        var activity = new List<PkiDashboardActivityItem>();

        // Takes the most recently completed successful requests, timed by their completion.
        var succeededRequests = await db.CertificateRequests
            .AsNoTracking()
            .Where(r => r.Status == CertificateRequestStatusKind.Succeeded
                && r.CompletedAtUtc != null)
            .OrderByDescending(r => r.CompletedAtUtc)
            .Take(8)
            .Select(r => new
            {
                r.PrimaryDNSName,
                At = r.CompletedAtUtc!.Value,
            })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        foreach (var row in succeededRequests)
        {
            activity.Add(new PkiDashboardActivityItem(
                "issued",
                $"Certificate issued for {row.PrimaryDNSName}",
                row.PrimaryDNSName!,
                row.At));
        }

        // Renewals are live certificates whose predecessor's successor kind is Renew, timed by the
        // new certificate's creation.
        var renewedCertificates = await db.Certificates
            .AsNoTracking()
            .Where(c => c.DeletedAt == null
                && c.IdPredecessorCertificate != null
                && c.PredecessorCertificate!.SuccessorKind == CertificateSuccessorKind.Renew)
            .OrderByDescending(c => c.CreatedAtUtc)
            .Take(6)
            .Select(c => new
            {
                c.PrimaryDNSName,
                At = c.CreatedAtUtc,
            })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        foreach (var row in renewedCertificates)
        {
            activity.Add(new PkiDashboardActivityItem(
                "renewed",
                $"Certificate renewed for {row.PrimaryDNSName}",
                row.PrimaryDNSName,
                row.At));
        }

        // Revoked certificates are ordered and timed by their creation time, since no revocation
        // time is read here.
        var revokedCertificates = await db.Certificates
            .AsNoTracking()
            .Where(c => c.DeletedAt == null
                && c.OperationalStatusKind == CertificateOperationalStatusKind.Revoked)
            .OrderByDescending(c => c.CreatedAtUtc)
            .Take(6)
            .Select(c => new
            {
                c.PrimaryDNSName,
                At = c.CreatedAtUtc,
            })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        foreach (var row in revokedCertificates)
        {
            activity.Add(new PkiDashboardActivityItem(
                "revoked",
                $"Revoked certificate for {row.PrimaryDNSName}",
                row.PrimaryDNSName,
                row.At));
        }

        // Open requests are timed by creation, and their description names the requesting agent
        // through the Agent navigation.
        var pendingRequests = await db.CertificateRequests
            .AsNoTracking()
            .Where(r => r.Status == CertificateRequestStatusKind.Pending
                || r.Status == CertificateRequestStatusKind.Issuing)
            .OrderByDescending(r => r.CreatedAtUtc)
            .Take(6)
            .Select(r => new
            {
                r.PrimaryDNSName,
                r.CreatedAtUtc,
                AgentName = r.Agent.Name,
            })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        foreach (var row in pendingRequests)
        {
            activity.Add(new PkiDashboardActivityItem(
                "pending",
                $"Pending request from {row.AgentName}",
                row.PrimaryDNSName!,
                row.CreatedAtUtc));
        }

        // OrderByDescending is a stable sort, so at equal times items keep insertion order:
        // issued, then renewed, revoked and pending.
        return activity
            .OrderByDescending(x => x.OccurredAtUtc)
            .Take(8)
            .ToList();
    }

    /// <summary>
    /// Ranks CA profiles by successful request count, keeps the top six and reports each one's
    /// share of those six combined, not of all issuance.
    /// </summary>
    private static async Task<IReadOnlyList<PkiDashboardTopCaItem>> BuildTopIssuingCasAsync(
        AlreLioDbContext db,
        CancellationToken ct)
    {
        // Grouping, ordering and the limit run in the database, so only six id and count pairs
        // come back.
        var issuedByProfile = await db.CertificateRequests
            .AsNoTracking()
            .Where(r => r.Status == CertificateRequestStatusKind.Succeeded && r.IdCaProfile != null)
            .GroupBy(r => r.IdCaProfile!.Value)
            .Select(g => new { IdCaProfile = g.Key, Count = g.Count() })
            .OrderByDescending(x => x.Count)
            .Take(6)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        if (issuedByProfile.Count == 0)
            return Array.Empty<PkiDashboardTopCaItem>();

        var profileIds = issuedByProfile.Select(x => x.IdCaProfile).ToList();
        // Looks up names for the selected profiles only; a profile that is not found is shown as
        // "Unknown CA".
        var names = await db.CaProfiles
            .AsNoTracking()
            .Where(p => profileIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name })
            .ToDictionaryAsync(x => x.Id, x => x.Name, ct)
            .ConfigureAwait(false);

        var total = issuedByProfile.Sum(x => x.Count);
        return issuedByProfile
            .Select(x =>
            {
                var name = names.TryGetValue(x.IdCaProfile, out var caName)
                    ? caName
                    : "Unknown CA";
                // Example: counts of 30 and 10 give a total of 40 and shares of 75 and 25.
                var percent = total == 0
                    ? 0
                    : (int)Math.Round(x.Count * 100d / total);
                return new PkiDashboardTopCaItem(name, x.Count, percent);
            })
            .ToList();
    }

    /// <summary>
    /// Maps the gathered counts and flags to eight capability cards; each is live or planned,
    /// except downloads and audit trail, which are always live.
    /// </summary>
    private static IReadOnlyList<PkiDashboardCapability> BuildCapabilities(
        int managedCaCount,
        int activeCertificateCount,
        int catalogueCount,
        bool hasAcmeBackend,
        int agentCount,
        int enrollmentPolicyCount,
        bool renewalAutomationLive)
    {
        string Status(bool live) => live ? "live" : "planned";

        // Renewal automation shows as live when any auto-renew task exists or any live certificate
        // exists; inventory shows as live on live certificates or configured catalogue entries.
        return new List<PkiDashboardCapability>
        {
            new(
                "ca_profiles",
                "CA Profiles",
                "Configure and manage CAs.",
                Status(managedCaCount > 0),
                "ca-profile",
                "caProfile"),
            new(
                "certificate_inventory",
                "Certificate Inventory",
                "Search, filter, and monitor all certificates.",
                Status(activeCertificateCount > 0 || catalogueCount > 0),
                "certificate-version",
                "certificateCard"),
            new(
                "acme_automation",
                "ACME Automation",
                "Automate certificate issuance using the ACME protocol.",
                Status(hasAcmeBackend),
                "ca-profile",
                "shieldCheck"),
            new(
                "key_protection",
                "Key Protection",
                "Management of TPM-backed agents.",
                Status(agentCount > 0),
                "agent",
                "agents"),
            new(
                "certificate_downloads",
                "Certificate Downloads",
                "Support for PEM, PFX, JKS, CRT, and DER formats.",
                "live",
                "certificate-version",
                "download"),
            new(
                "audit_trail",
                "Audit Trail",
                "Tracking all PKI-related events.",
                "live",
                "task",
                "clock"),
            new(
                "renewal_automation",
                "Renewal Automation",
                "Auto-renewal of certificates before they expire.",
                Status(renewalAutomationLive || activeCertificateCount > 0),
                "certificate",
                "refresh"),
            new(
                "issuance_templates",
                "Issuance Templates",
                "Standardizing certificate requests.",
                Status(enrollmentPolicyCount > 0),
                "certificate-policy",
                "policyDocument"),
        };
    }

    /// <summary>
    /// Returns a fixed roadmap list in display order, each item with a title, description and stage
    /// (roadmap, planned or idea); nothing here depends on data.
    /// </summary>
    private static IReadOnlyList<PkiDashboardRoadmapItem> BuildRoadmapItems()
    {
        return new List<PkiDashboardRoadmapItem>
        {
            new("Trust bundles for mTLS", "Curated trust stores for mutual TLS workloads.", "roadmap"),
            new("Device and workload identity", "Identity-aware issuance for services and devices.", "roadmap"),
            new("Attestation-aware issuance", "Issue only when platform attestation checks pass.", "roadmap"),
            new("HSM integrations", "Hardware-backed key custody for CA and end-entity keys.", "planned"),
            new("CT log monitoring", "Track certificate transparency visibility and anomalies.", "planned"),
            new("Compliance score", "Policy-aligned posture reporting across the estate.", "planned"),
            new("Service mesh PKI", "Mesh-native CA and rotation workflows.", "planned"),
            new("Air-gapped issuance", "Offline issuance paths for isolated environments.", "idea"),
            new("Delegated RA", "Role-separated registration authority workflows.", "idea"),
            new("SSH certificates", "Short-lived SSH credentials from the same alrelio.", "idea"),
        };
    }

    /// <summary>
    /// Returns a fixed list of highlights in the same shape as the roadmap items.
    /// </summary>
    private static IReadOnlyList<PkiDashboardRoadmapItem> BuildRoadmapHighlights()
    {
        return new List<PkiDashboardRoadmapItem>
        {
            new("Approval workflows", "Multi-step issuance approval and separation of duties.", "roadmap"),
            new("SCEP and EST gateway", "Enterprise enrollment protocols for devices and services.", "planned"),
            new("Short-lived certificates", "Automated rotation for high-churn workloads.", "idea"),
        };
    }

    /// <summary>
    /// Formats a plain count change, where lowerIsBetter flips the sentiment but not the arrow;
    /// pending requests down by 3 give "-3 vs last 30 days", positive and down, with the minus
    /// coming from the number itself.
    /// </summary>
    private static PkiDashboardMetricTrend FormatCountTrend(int delta, bool lowerIsBetter = false)
    {
        // A zero delta is neutral and flat, which is always the result for the enrollment policy
        // tile.
        if (delta == 0)
            return new PkiDashboardMetricTrend($"No change vs last {TrendWindowDays} days", "neutral", "flat");

        var desired = lowerIsBetter ? delta > 0 ? "negative" : "positive" : delta > 0 ? "positive" : "negative";
        var direction = delta > 0 ? "up" : "down";
        var prefix = delta > 0 ? "+" : "";
        return new PkiDashboardMetricTrend(
            $"{prefix}{delta} vs last {TrendWindowDays} days",
            desired,
            direction);
    }

    /// <summary>
    /// Takes the percent text from FormatPercentTrend and the sentiment and direction from
    /// comparing the raw counts. Example: expiring soon at 12 against 8 gives "+50.0% vs last 30
    /// days", negative because lower is better, and up.
    /// </summary>
    private static PkiDashboardMetricTrend FormatPercentTrendMetric(
        int current,
        int previous,
        bool lowerIsBetter = false)
    {
        var text = FormatPercentTrend(current, previous);
        if (previous == current)
            return new PkiDashboardMetricTrend(text, "neutral", "flat");

        // Direction follows whether the count rose; lowerIsBetter only swaps the sentiment.
        var goodDirection = current > previous;
        var desired = lowerIsBetter
            ? goodDirection ? "negative" : "positive"
            : goodDirection ? "positive" : "negative";
        var direction = goodDirection ? "up" : "down";
        return new PkiDashboardMetricTrend(text, desired, direction);
    }

    /// <summary>
    /// Gives the relative change with one decimal: 120 against 100 gives +20.0%, and 75 against 100
    /// gives -25.0%.
    /// </summary>
    private static string FormatPercentTrend(double current, double previous)
    {
        // Callers pass integers, so a gap under 0.5 means the values are equal.
        if (Math.Abs(current - previous) < 0.5)
            return $"No change vs last {TrendWindowDays} days";

        // A zero baseline cannot be divided by, so any growth from zero shows as +100%.
        if (previous <= 0)
            return current <= 0 ? $"No change vs last {TrendWindowDays} days" : $"+100% vs last {TrendWindowDays} days";

        var percent = (current - previous) / previous * 100;
        // A drop already carries its minus sign from number formatting, so the prefix is added
        // only for growth.
        var prefix = percent >= 0 ? "+" : "";
        return $"{prefix}{percent:F1}% vs last {TrendWindowDays} days";
    }
}
