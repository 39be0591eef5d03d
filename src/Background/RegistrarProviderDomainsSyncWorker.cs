/*
 * Every 5 seconds, when the DNS licence gate allows it, drains pending registrar provider domain
 * inventory syncs back to back until the service reports none left.
 */
using AlreLio.Api.Licensing;
using AlreLio.Shared.Persistence.Domain;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AlreLio.Background;

/// <summary>Drains pending registrar provider domain inventory syncs.</summary>
public sealed class RegistrarProviderDomainsSyncWorker(
    IHostEnvironment environment,
    IRegistrarProviderDomainsSyncService service,
    IAlreLioLicenseChecker licenseChecker,
    ILogger<RegistrarProviderDomainsSyncWorker> logger) : PollingTaskWorker(environment, logger)
{
    /// <summary>
    /// This is used only after a drain, so a queued sync starts within about 5 s of an empty pass.
    /// </summary>
    protected override TimeSpan PollInterval { get; } = TimeSpan.FromSeconds(5);

    protected override bool IsWorkAllowed(CancellationToken ct) =>
        LicenseWorkerGate.IsDNSWorkAllowed(licenseChecker, ct);

    /// <summary>
    /// One failing sync stops the drain; the remaining syncs wait for the next pass.
    /// </summary>
    protected override void RunPass(CancellationToken ct) => Drain(service.TryExecuteNextPendingSyncTask, ct);
}
