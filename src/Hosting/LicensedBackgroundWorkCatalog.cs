/*
 * Maps each background worker type to the licensed product that owns it, and starts or stops those
 * workers as licensing allows. The catalog builds the worker-to-product table once, in its static
 * constructor. The coordinator walks the product list and asks the validation coordinator whether
 * each product is enabled. It then starts or stops that product's dedicated-thread workers. A
 * per-type record of the resolved worker and its running flag stops repeated calls from starting a
 * worker twice or stopping one that was never started.
 */
using Aurora.Licensing.ClientSDK;
using AlreLio.Atlas.Background;
using AlreLio.Atlas.Hosting;
using AlreLio.Background;
using AlreLio.Configuration;
using AlreLio.Core.Renewal;
using AlreLio.Persistence;
using AlreLio.Shared.Licensing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AlreLio.Hosting;

/// <summary>
/// A null ProductSlug marks a worker that belongs to no licensed product, so GetWorkersForProduct
/// never returns it for a non-null slug.
/// </summary>
public sealed record LicensedWorkerEntry(Type WorkerType, string? ProductSlug);

internal sealed class LicensedBackgroundWorkCatalog : ILicensedBackgroundWorkRegistry
{
    private static readonly LicensedWorkerEntry[] Entries;

    /// <summary>
    /// Runs before the first instance is built, so Entries is already filled when the
    /// AlwaysOnWorkers initializer reads it.
    /// </summary>
    static LicensedBackgroundWorkCatalog()
    {
        // Ten types are listed under alrelio-dns, seven under alrelio-certificate and three with
        // no product.
        var entries = new List<LicensedWorkerEntry>
        {
            new(typeof(DNSZoneApplyWorker), "alrelio-dns"),
            new(typeof(DNSSyncApplyJanitor), "alrelio-dns"),
            new(typeof(DNSZoneTransferService), "alrelio-dns"),
            new(typeof(DNSRecordChangeSetWorker), "alrelio-dns"),
            new(typeof(DomainRegistrationRefreshWorker), "alrelio-dns"),
            new(typeof(DomainRegistrationReconcilerWorker), "alrelio-dns"),
            new(typeof(DomainDnssecRefreshWorker), "alrelio-dns"),
            new(typeof(DomainDnssecReconcilerWorker), "alrelio-dns"),
            new(typeof(RegistrarProviderDomainsSyncWorker), "alrelio-dns"),
            new(typeof(RegistrarProviderDomainsReconcilerWorker), "alrelio-dns"),
            new(typeof(CertificateIssuanceWorker), "alrelio-certificate"),
            new(typeof(CertificateRevokeWorker), "alrelio-certificate"),
            new(typeof(CertificateCaStatusRefreshWorker), "alrelio-certificate"),
            new(typeof(CertificateCaStateReconcilerWorker), "alrelio-certificate"),
            new(typeof(CertificateRekeyWorker), "alrelio-certificate"),
            new(typeof(CertificateRenewalService), "alrelio-certificate"),
            new(typeof(AgentGroupRefreshWorker), "alrelio-certificate"),
            new(typeof(TaskRetentionJanitor), null),
            new(typeof(DeferredHubLicenseValidationWorker), null),
            new(typeof(CloudHostProvisionTimeoutWorker), null)
        };

        // Atlas workers come from their registration list rather than being named here, so the
        // atlas entry count follows that list.
        entries.AddRange(
            AtlasWorkerRegistration.WorkerTypes.Select(t => new LicensedWorkerEntry(t, "alrelio-atlas")));

        Entries = entries.ToArray();
    }

    /// <summary>
    /// Computed once per instance from the static table, giving the three null-slug entries listed
    /// above.
    /// </summary>
    public IReadOnlyList<LicensedWorkerEntry> AlwaysOnWorkers { get; } =
        Entries.Where(e => e.ProductSlug is null).ToArray();

    /// <summary>
    /// Uses an ordinal, case-sensitive match. "alrelio-dns" returns the ten DNS entries, while
    /// "Alrelio-DNS" or an unknown slug returns an empty array.
    /// </summary>
    public IReadOnlyList<LicensedWorkerEntry> GetWorkersForProduct(string productSlug) =>
        Entries.Where(e => string.Equals(e.ProductSlug, productSlug, StringComparison.Ordinal)).ToArray();

    /// <summary>
    /// The coordinator starts and stops products in this order, so DNS workers go first and atlas
    /// last.
    /// </summary>
    public IReadOnlyList<string> LicensedProductSlugs { get; } = new[]
    {
        "alrelio-dns",
        "alrelio-certificate",
        "alrelio-atlas"
    };
}

internal sealed class LicensedBackgroundWorkCoordinator(
    IServiceProvider serviceProvider,
    ILicensedBackgroundWorkRegistry registry,
    IAlreLioLicensingOptions licensingOptions,
    IHubLicenseValidationCoordinator coordinator,
    ILogger<LicensedBackgroundWorkCoordinator> logger) : ILicensedBackgroundWorkCoordinator
{
    /// <summary>
    /// Guards _tracked and _atlasBootstrapCompleted, which are read and changed only inside
    /// lock(_gate).
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Pause between worker starts so that many workers are not started at the same instant.
    /// </summary>
    private static readonly TimeSpan WorkerStaggerInterval =
        TimeSpan.FromMilliseconds(150);

    private static readonly TimeSpan StopJoinTimeout = TimeSpan.FromSeconds(30);
    private readonly Dictionary<Type, TrackedWorker> _tracked = new();
    /// <summary>
    /// Becomes true after the first atlas bootstrap, so later atlas starts run reconciliation
    /// instead.
    /// </summary>
    private bool _atlasBootstrapCompleted;

    /// <summary>
    /// If licensing is not configured or the coordinator allows everything, every product's workers
    /// start. Otherwise each product is started or stopped according to IsProductEnabled. Calling
    /// again changes nothing for workers already in the wanted state, because start and stop both
    /// check the tracked IsRunning flag.
    /// </summary>
    public void ApplyLicensedWorkerState(CancellationToken hostStoppingToken)
    {
        if (!licensingOptions.Current.IsConfigured || coordinator is AllowAllHubLicenseValidationCoordinator)
        {
            StartAllLicensedWorkers(hostStoppingToken);
            return;
        }

        lock (_gate)
        {
            foreach (var productSlug in registry.LicensedProductSlugs)
            {
                if (coordinator.IsProductEnabled(productSlug))
                {
                    StartProductWorkers(productSlug, hostStoppingToken);
                }
                else
                {
                    StopProductWorkers(productSlug);
                }
            }
        }
    }

    public void StopAllLicensedWorkers()
    {
        lock (_gate)
        {
            foreach (var productSlug in registry.LicensedProductSlugs)
            {
                StopProductWorkers(productSlug);
            }
        }
    }

    private void StartAllLicensedWorkers(CancellationToken hostStoppingToken)
    {
        lock (_gate)
        {
            foreach (var productSlug in registry.LicensedProductSlugs)
            {
                StartProductWorkers(productSlug, hostStoppingToken);
            }
        }
    }

    private void StartProductWorkers(string productSlug, CancellationToken hostStoppingToken)
    {
        if (string.Equals(productSlug, "alrelio-atlas", StringComparison.Ordinal))
        {
            StartAtlasLicensedWork(hostStoppingToken);
        }

        // Counts only workers this call actually started, so no log line is written when all were
        // already running.
        var started = 0;
        foreach (var entry in registry.GetWorkersForProduct(productSlug))
        {
            if (StartWorkerIfStopped(entry.WorkerType, hostStoppingToken))
            {
                started++;
            }
        }

        if (started > 0)
        {
            logger.LogInformation(
                "Licensed background workers started for {Product} ({Count}).",
                AlreLioProductSlugs.ModuleLabel(productSlug),
                started);
        }
    }

    private void StopProductWorkers(string productSlug)
    {
        // Atlas-level stop runs only when atlas options are registered, which is the same check
        // that gates the atlas start.
        if (string.Equals(productSlug, "alrelio-atlas", StringComparison.Ordinal) &&
            serviceProvider.GetService<AtlasClickHouseOptions>() is not null)
        {
            AtlasBackgroundStartup.Stop();
        }

        var stopped = 0;
        foreach (var entry in registry.GetWorkersForProduct(productSlug))
        {
            if (StopWorkerIfRunning(entry.WorkerType))
            {
                stopped++;
            }
        }

        if (stopped > 0)
        {
            logger.LogInformation(
                "Licensed background workers stopped for {Product} ({Count}).",
                AlreLioProductSlugs.ModuleLabel(productSlug),
                stopped);
        }
    }

    private void StartAtlasLicensedWork(CancellationToken hostStoppingToken)
    {
        if (serviceProvider.GetService<AtlasClickHouseOptions>() is null)
        {
            return;
        }

        if (!_atlasBootstrapCompleted)
        {
            AtlasBackgroundStartup.StartBootstrap(serviceProvider, hostStoppingToken);
            _atlasBootstrapCompleted = true;
        }
        else
        {
            AtlasBackgroundStartup.StartReconciliation(serviceProvider, hostStoppingToken);
        }
    }

    /// <summary>
    /// Returns true only when it started the worker. A type that does not resolve to a
    /// DedicatedThreadWorker is skipped and never tracked.
    /// </summary>
    private bool StartWorkerIfStopped(Type workerType, CancellationToken hostStoppingToken)
    {
        var worker = ResolveWorker(workerType);
        if (worker is null)
        {
            return false;
        }

        var tracked = GetOrCreateTracked(workerType, worker);
        if (tracked.IsRunning)
        {
            return false;
        }

        logger.LogInformation("Starting licensed background worker {Worker}.", workerType.Name);
        worker.Start(hostStoppingToken);
        // The stagger delay runs while the lock is still held. Starting ten DNS workers therefore
        // keeps the lock for about 1.5 seconds (10 × 150 ms) plus their own start time.
        tracked.IsRunning = true;

        // Short pause before the next worker starts; the host stopping token ends the wait early.
        AlreLio.Shared.Hosting.WorkerThreadDelay.Wait(hostStoppingToken, WorkerStaggerInterval);
        return true;
    }

    /// <summary>
    /// Only workers that this coordinator started and still marks as running get stopped; a type it
    /// never started returns false.
    /// </summary>
    private bool StopWorkerIfRunning(Type workerType)
    {
        if (!_tracked.TryGetValue(workerType, out var tracked) || !tracked.IsRunning)
        {
            return false;
        }

        // A failing Stop is logged, yet the worker is still marked stopped and counted, so a later
        // start calls Start on it again.
        try
        {
            tracked.Worker.Stop(StopJoinTimeout);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Licensed background worker stop failed ({Worker}).", workerType.Name);
        }

        tracked.IsRunning = false;
        return true;
    }

    /// <summary>
    /// The as-cast gives null both when the type is unregistered and when it resolves to something
    /// other than a DedicatedThreadWorker.
    /// </summary>
    private AlreLio.Shared.Hosting.DedicatedThreadWorker? ResolveWorker(Type workerType)
        => serviceProvider.GetService(workerType) as AlreLio.Shared.Hosting.DedicatedThreadWorker;

    private TrackedWorker GetOrCreateTracked(
        Type workerType,
        AlreLio.Shared.Hosting.DedicatedThreadWorker worker)
    {
        // Keeps the first resolved instance, and every later Stop call goes to that instance.
        if (_tracked.TryGetValue(workerType, out var existing))
        {
            return existing;
        }

        var tracked = new TrackedWorker(worker);
        _tracked[workerType] = tracked;
        return tracked;
    }

    private sealed class TrackedWorker(AlreLio.Shared.Hosting.DedicatedThreadWorker worker)
    {
        public AlreLio.Shared.Hosting.DedicatedThreadWorker Worker { get; } = worker;
        public bool IsRunning { get; set; }
    }
}
