/*
 * Declares the DNSSEC refresh workflow per domain. Two calls keep a domain's state row in place or
 * soft-delete it. StartRefreshAsync requests a refresh naming who asked, the trigger and an
 * optional correlation id. Worker calls enqueue due scheduled refreshes in batches of batchSize
 * and take the next pending refresh task on each call.
 */
using AlreLio.Data.Persistence.Domain;
using AlreLio.Data.Persistence.Tasks;
using AlreLio.Shared.Api;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Hosting;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace AlreLio.Shared.Persistence.Domain;

/// <summary>Implemented by <see cref="DomainDnssecRefreshService" />.</summary>
public interface IDomainDnssecRefreshService
{
    Task EnsureStateRowAsync(Guid domainId, CancellationToken ct = default);
    Task SoftDeleteStateForDomainAsync(Guid domainId, CancellationToken ct = default);
    Task<StartDomainDnssecRefreshResult> StartRefreshAsync(Guid domainId, string requestedBy, string trigger, string? correlationId, CancellationToken ct = default);
    Task<bool> TryExecuteNextPendingRefreshTaskAsync(CancellationToken ct = default);
    Task EnqueueDueScheduledRefreshesAsync(int batchSize, CancellationToken ct = default);
    /// <summary>
    /// Blocking counterparts of the two worker calls above, with the same parameters.
    /// </summary>
    bool TryExecuteNextPendingRefreshTask(CancellationToken ct = default);
    void EnqueueDueScheduledRefreshes(int batchSize, CancellationToken ct = default);
}
