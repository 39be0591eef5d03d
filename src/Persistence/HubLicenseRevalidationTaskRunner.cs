/*
 * Runs licence revalidation as tracked tasks under a one-slot semaphore, so manual and scheduled
 * runs queue behind each other rather than overlap. The scheduled tick first checks that licensing
 * is configured and that some binding is due. Inside the tracked task, every binding is
 * revalidated, then the licensed workers are started or stopped to match. A JSON summary of
 * bindings, product phases and server validation becomes the task's result.
 */
using System.Text.Json;
using Aurora.Licensing.ClientSDK;
using AlreLio.Api.Endpoints.Management;
using AlreLio.Configuration;
using AlreLio.Configuration.Json;
using AlreLio.Hosting;
using AlreLio.Shared.Hosting;
using AlreLio.Shared.Persistence;
using Microsoft.Extensions.Hosting;

namespace AlreLio.Persistence;

/// <summary>
/// Revalidates every hub binding as one task ("licensing.revalidate", or
/// "licensing.revalidate.tick" when scheduled), then starts or stops the licensed workers to match
/// the new licence state. Runs never overlap.
/// </summary>
public sealed class HubLicenseRevalidationTaskRunner(
    IAlreLioLicensingOptions licensingOptions,
    IHubLicenseValidationCoordinator coordinator,
    LicensingHubService hub,
    ITaskTrackingService tasks,
    ILicensedBackgroundWorkCoordinator workers,
    IHostApplicationLifetime lifetime) : IHubLicenseRevalidationTaskRunner
{
    /// <summary>
    /// A second caller waits for the slot instead of skipping, so two requests run twice in
    /// sequence.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public Task RunFullRevalidationAsync(string requestedBy, string trigger, CancellationToken cancellationToken = default)
        => RunTrackedAsync("licensing.revalidate", requestedBy, trigger, cancellationToken);

    /// <summary>
    /// Revalidates only when licensing is configured and a binding is due: its refresh time has
    /// passed, or it has no validation state yet.
    /// </summary>
    public async Task RunScheduledTickAsync(CancellationToken cancellationToken = default)
    {
        // Returns without creating a task record when licensing is not configured.
        if (!licensingOptions.Current.IsConfigured)
        {
            return;
        }

        var bindings = await hub.ListActiveBindingsAsync(cancellationToken).ConfigureAwait(false);
        var statuses = coordinator.GetBindingStatusSnapshot();
        var now = DateTime.UtcNow;
        // A run is due when any active binding has no status yet, or any known status has no
        // refresh time or one at or before now.
        var due = bindings.Any(b => coordinator.GetBindingStatus(b.IdSubscription) is null)
                  || statuses.Any(s => s.NextRefreshDueUtc is null || s.NextRefreshDueUtc <= now);
        if (!due)
        {
            return;
        }

        await RunTrackedAsync("licensing.revalidate.tick", "system", LicensingRevalidateTriggers.Scheduled, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Blocking wrappers over the async methods, for callers that cannot await.
    /// </summary>
    public void RunFullRevalidation(string requestedBy, string trigger, CancellationToken cancellationToken = default)
        => SyncOverAsync.Run(() => RunFullRevalidationAsync(requestedBy, trigger, cancellationToken));

    public void RunScheduledTick(CancellationToken cancellationToken = default)
        => SyncOverAsync.Run(() => RunScheduledTickAsync(cancellationToken));

    private async Task RunTrackedAsync(string taskType, string requestedBy, string trigger, CancellationToken cancellationToken)
    {
        // The wait happens before the try block, so a cancelled wait never releases a slot it did
        // not take.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await tasks.TrackAsync(
                taskType,
                requestedBy,
                null,
                null,
                async () =>
                {
                    await coordinator.RevalidateAllAsync(cancellationToken).ConfigureAwait(false);
                    // Worker state follows the host's stopping token, not this call's token, so
                    // the started workers outlive the request that triggered the run.
                    workers.ApplyLicensedWorkerState(lifetime.ApplicationStopping);
                    // Serialized with the source-generated context so the payload type needs no
                    // reflection-based serialization.
                    return JsonSerializer.Serialize(BuildPayload(trigger), AppJsonContext.Default.LicensingRevalidateTaskPayload);
                },
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns the binding count, each product's phase as text, and whether server validation
    /// succeeded; a null mapping counts as false.
    /// </summary>
    private LicensingRevalidateTaskPayload BuildPayload(string trigger)
        => new(
            trigger,
            coordinator.GetBindingStatusSnapshot().Count,
            coordinator.GetStatusSnapshot()
                .Select(p => new LicensingRevalidateProductSummary(p.ProductSlug, p.Phase.ToString()))
                .ToList(),
            LicensingServerValidationMapper.Map(coordinator, licensingConfigured: true)?.Succeeded ?? false);
}
