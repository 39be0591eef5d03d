using AlreLio.Kmc;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Host;

/// <summary>Persists every KMC audit entry as an append-only row in the audit log table.</summary>
public sealed class KmcAuditLogSink : IKmcAuditSink
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly Lock _lock = new();

    public KmcAuditLogSink(IDbContextFactory<AlreLioDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Synchronous by interface; the lock serializes writes so only one audit insert runs at a time
    /// in this sink.
    /// </summary>
    public void Write(in KmcAuditEntry entry)
    {
        // AUDIT FAILURE MODE: fail open (swallow and continue). KMC correctness and secret operations
        // must not fail because the audit store is temporarily unavailable. Best-effort delivery.
        try
        {
            lock (_lock)
            {
                // A new short-lived context per entry, so a failed save cannot leave pending
                // entities behind for the next entry.
                using var db = _dbFactory.CreateDbContext();
                db.KmcAuditLogs.Add(new KmcAuditLogEntity
                {
                    Id                  = Guid.NewGuid(),
                    TimestampUtc        = entry.TimestampUtc,
                    RequestingService   = entry.RequestingService,
                    TenantId            = entry.TenantId,
                    Operation           = entry.Operation,
                    TargetObject        = entry.TargetObject,
                    AuthorizationResult = entry.AuthorizationResult,
                    CorrelationId       = entry.CorrelationId
                });
                db.SaveChanges();
            }
        }
        catch
        {
            // Do not propagate: audit databases that are temporarily unreachable must not
            // break security operations (decrypt, wrap, grant, etc.).
        }
    }

    void IKmcAuditSink.Write(in KmcAuditEntry entry) => Write(in entry);
}
