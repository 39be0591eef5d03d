/*
 * Once a minute, when the DNS licence gate allows it, asks the DNSSEC refresh service to queue
 * refreshes for domains that are due, with a limit of 50. DomainDnssecRefreshWorker drains them.
 */
using AlreLio.Api.Licensing;
using AlreLio.Shared.Persistence.Domain;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AlreLio.Background;

/// <summary>Queues DNSSEC refreshes for domains whose next check is due (up to 50 a minute).</summary>
public sealed class DomainDnssecReconcilerWorker(
    IHostEnvironment environment,
    IDomainDnssecRefreshService service,
    IAlreLioLicenseChecker licenseChecker,
    ILogger<DomainDnssecReconcilerWorker> logger) : PollingTaskWorker(environment, logger)
{
    /// <summary>
    /// The wait follows every pass, failed or not.
    /// </summary>
    protected override TimeSpan PollInterval { get; } = TimeSpan.FromMinutes(1);

    protected override bool IsWorkAllowed(CancellationToken ct) =>
        LicenseWorkerGate.IsDNSWorkAllowed(licenseChecker, ct);

    /// <summary>
    /// With 130 due domains, three passes queue 50, 50 and 30, taking about three minutes.
    /// </summary>
    protected override void RunPass(CancellationToken ct) => service.EnqueueDueScheduledRefreshes(50, ct);
}
