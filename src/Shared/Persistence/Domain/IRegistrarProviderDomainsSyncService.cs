/*
 * Declares the registrar provider domain sync workflow, shaped like the domain refresh services
 * but keyed by provider id. StartSyncAsync requests a sync naming who asked, the trigger and an
 * optional correlation id. Worker calls enqueue due scheduled syncs in batches of batchSize and
 * take the next pending sync task on each call.
 */
using AlreLio.Data.Persistence.Domain;
using AlreLio.Data.Persistence.Tasks;
using AlreLio.DomainRegistration.OpenSrs;
using AlreLio.Shared.Api;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Hosting;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Threading;

namespace AlreLio.Shared.Persistence.Domain;

/// <summary>Implemented by <see cref="RegistrarProviderDomainsSyncService" />.</summary>
public interface IRegistrarProviderDomainsSyncService
{
    Task<StartRegistrarProviderDomainsSyncResult> StartSyncAsync(Guid providerId, string requestedBy, string trigger, string? correlationId, CancellationToken ct = default);
    Task<bool> TryExecuteNextPendingSyncTaskAsync(CancellationToken ct = default);
    Task EnqueueDueScheduledSyncsAsync(int batchSize, CancellationToken ct = default);
    /// <summary>
    /// Blocking counterparts of the two worker calls above, with the same parameters.
    /// </summary>
    bool TryExecuteNextPendingSyncTask(CancellationToken ct = default);
    void EnqueueDueScheduledSyncs(int batchSize, CancellationToken ct = default);
}
