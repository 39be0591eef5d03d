/*
 * Declares the registration refresh workflow per domain, shaped like the DNSSEC one. It has calls
 * to keep or soft-delete a domain's state row, StartRefreshAsync with who asked, trigger and
 * optional correlation id, and worker calls that enqueue due scheduled refreshes in batches and
 * run the next pending task.
 */
using AlreLio.Data.Persistence.Domain;
using AlreLio.DomainRegistration;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Shared.Persistence.Domain;

/// <summary>Implemented by <see cref="DomainRegistrationRefreshService" />.</summary>
public interface IDomainRegistrationRefreshService
{
    Task EnsureStateRowAsync(Guid domainId, CancellationToken ct = default);
    Task SoftDeleteStateForDomainAsync(Guid domainId, CancellationToken ct = default);
    Task<StartDomainRegistrationRefreshResult> StartRefreshAsync(Guid domainId, string requestedBy, string trigger, string? correlationId, CancellationToken ct = default);
    Task<bool> TryExecuteNextPendingRefreshTaskAsync(CancellationToken ct = default);
    Task EnqueueDueScheduledRefreshesAsync(int batchSize, CancellationToken ct = default);
    /// <summary>
    /// Unlike the scheduled enqueue, this takes no batch size; its name ties it to startup
    /// reconciliation.
    /// </summary>
    Task EnqueueStartupReconciliationRefreshesAsync(CancellationToken ct = default);
    bool TryExecuteNextPendingRefreshTask(CancellationToken ct = default);
    void EnqueueDueScheduledRefreshes(int batchSize, CancellationToken ct = default);
}
