/*
 * Every 5 seconds, when the DNS licence gate allows it, drains pending domain registration refresh
 * tasks one after another until none remain or shutdown is requested.
 */
using AlreLio.Api.Licensing;
using AlreLio.Shared.Persistence.Domain;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AlreLio.Background;

/// <summary>Drains pending domain.registration.refresh tasks.</summary>
public sealed class DomainRegistrationRefreshWorker(
    IHostEnvironment environment,
    IDomainRegistrationRefreshService service,
    IAlreLioLicenseChecker licenseChecker,
    ILogger<DomainRegistrationRefreshWorker> logger) : PollingTaskWorker(environment, logger)
{
    /// <summary>
    /// The pause only follows a drain; queued tasks found during a drain run without waiting.
    /// </summary>
    protected override TimeSpan PollInterval { get; } = TimeSpan.FromSeconds(5);

    protected override bool IsWorkAllowed(CancellationToken ct) =>
        LicenseWorkerGate.IsDNSWorkAllowed(licenseChecker, ct);

    /// <summary>
    /// A throw from one task ends this pass, and the rest wait 5 s for the next.
    /// </summary>
    protected override void RunPass(CancellationToken ct) => Drain(service.TryExecuteNextPendingRefreshTask, ct);
}
