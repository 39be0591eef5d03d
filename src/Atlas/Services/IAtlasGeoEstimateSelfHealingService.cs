namespace AlreLio.Atlas.Services;

public interface IAtlasGeoEstimateSelfHealingService
{
    /// <summary>
    /// Self-heals one bounded batch of hops and POPs; returns how many were corrected.
    /// </summary>
    Task<int> RunScheduledAuditAsync(CancellationToken cancellationToken = default);

    Task<bool> TryAuditHopAsync(string hopIp, CancellationToken cancellationToken = default);

    Task<bool> TryAuditPopAsync(Guid popId, CancellationToken cancellationToken = default);

    int RunScheduledAudit(CancellationToken cancellationToken = default);
}
