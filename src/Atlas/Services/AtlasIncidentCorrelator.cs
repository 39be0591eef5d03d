/*
 * Opens degraded-PoP incidents for PoPs whose geo triangulation has failed. Failed PoPs are read
 * without tracking. Any PoP lacking an open incident gets a new one with a fixed confidence and a
 * derived severity, and the alarm producer is told about it before the batch is saved. A
 * synchronous wrapper blocks on the async reconciliation.
 */
using AlreLio.Shared.Persistence.Atlas;
using AlreLio.Data;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

public sealed class AtlasIncidentCorrelator : IAtlasIncidentCorrelator
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly IAtlasConfidenceScorer _confidenceScorer;
    private readonly IAtlasSeverityCalculator _severityCalculator;
    private readonly AtlasReachabilityAlarmProducer _alarmProducer;
    public AtlasIncidentCorrelator(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IAtlasConfidenceScorer confidenceScorer,
        IAtlasSeverityCalculator severityCalculator,
        AtlasReachabilityAlarmProducer alarmProducer)
    {
        _dbFactory = dbFactory;
        _confidenceScorer = confidenceScorer;
        _severityCalculator = severityCalculator;
        _alarmProducer = alarmProducer;
    }

    public async Task ReconcileOpenIncidentsAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var pops = await db.AtlasPops.AsNoTracking().Where(x => x.GeoTriangulationStatusKind == AtlasGeoTriangulationStatusKind.Failed).ToListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var pop in pops)
        {
            // An incident counts as existing only when it is linked to the PoP and its status
            // string is exactly "open"; existing incidents are left unchanged.
            var existing = await db.AtlasIncidents.FirstOrDefaultAsync(x => x.IdAtlasPop == pop.Id && x.StatusKind == "open", cancellationToken).ConfigureAwait(false);
            // The raw score is fixed at 0.7. With the scorer and calculator shown here, clamping
            // keeps it at 0.7 and the severity calculator maps 0.7 to 3.
            var confidence = _confidenceScorer.Score(AtlasIncidentClassificationKind.PopDegraded, 0.7);
            var severity = _severityCalculator.Calculate(AtlasIncidentClassificationKind.PopDegraded, confidence);
            if (existing is null)
            {
                var incident = new AtlasIncidentEntity
                {
                    Id = Guid.NewGuid(),
                    ClassificationKind = AtlasIncidentClassificationKind.PopDegraded,
                    StatusKind = "open",
                    Confidence = confidence,
                    Severity = severity,
                    IdAtlasPop = pop.Id,
                    EvidenceJson = "{}",
                    OpenedAtUtc = DateTime.UtcNow,
                    CreatedAtUtc = DateTime.UtcNow
                };
                db.AtlasIncidents.Add(incident);
                // The alarm producer sees the incident before it is saved, since the save happens
                // only after the loop.
                await _alarmProducer.ReconcileIncidentAsync(incident, pop.Name, cancellationToken).ConfigureAwait(false);
            }
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public void ReconcileOpenIncidents(CancellationToken cancellationToken = default)
    {
        // Blocks the caller on the async version through the shared sync-over-async helper.
        AlreLio.Shared.Hosting.SyncOverAsync.Run(() => ReconcileOpenIncidentsAsync(cancellationToken));
    }
}
