/*
 * Once a minute, when the DNS licence gate allows it, asks the registration refresh service to
 * queue refreshes for domains that are due, with a limit of 50. DomainRegistrationRefreshWorker
 * runs the queued tasks.
 */
using AlreLio.Api.Licensing;
using AlreLio.Shared.Persistence.Domain;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AlreLio.Background;

/// <summary>Queues registration refreshes for domains whose next check is due (up to 50 a minute).</summary>
public sealed class DomainRegistrationReconcilerWorker(
    IHostEnvironment environment,
    IDomainRegistrationRefreshService service,
    IAlreLioLicenseChecker licenseChecker,
    ILogger<DomainRegistrationReconcilerWorker> logger) : PollingTaskWorker(environment, logger)
{
    /// <summary>
    /// The wait is counted after every pass, failed or not.
    /// </summary>
    protected override TimeSpan PollInterval { get; } = TimeSpan.FromMinutes(1);

    protected override bool IsWorkAllowed(CancellationToken ct) =>
        LicenseWorkerGate.IsDNSWorkAllowed(licenseChecker, ct);

    /// <summary>
    /// With 75 due domains, the first pass queues 50 and the next, a minute later, queues the last
    /// 25.
    /// </summary>
    protected override void RunPass(CancellationToken ct) => service.EnqueueDueScheduledRefreshes(50, ct);
}
