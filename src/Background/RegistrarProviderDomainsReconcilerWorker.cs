/*
 * Once a minute, when the DNS licence gate allows it, asks the registrar provider sync service to
 * queue domain inventory syncs that are due, with a limit of 20.
 * RegistrarProviderDomainsSyncWorker runs them.
 */
using AlreLio.Api.Licensing;
using AlreLio.Shared.Persistence.Domain;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AlreLio.Background;

/// <summary>Queues domain inventory syncs for registrar providers whose next sync is due (up to 20 a minute).</summary>
public sealed class RegistrarProviderDomainsReconcilerWorker(
    IHostEnvironment environment,
    IRegistrarProviderDomainsSyncService service,
    IAlreLioLicenseChecker licenseChecker,
    ILogger<RegistrarProviderDomainsReconcilerWorker> logger) : PollingTaskWorker(environment, logger)
{
    /// <summary>
    /// The wait follows every pass, failed or not.
    /// </summary>
    protected override TimeSpan PollInterval { get; } = TimeSpan.FromMinutes(1);

    protected override bool IsWorkAllowed(CancellationToken ct) =>
        LicenseWorkerGate.IsDNSWorkAllowed(licenseChecker, ct);

    /// <summary>
    /// With 45 due providers, three passes queue 20, 20 and 5.
    /// </summary>
    protected override void RunPass(CancellationToken ct) => service.EnqueueDueScheduledSyncs(20, ct);
}
