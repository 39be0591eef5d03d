/*
 * Every 5 seconds, when the certificate licence gate allows it, runs pending CA status refresh
 * tasks back to back through Drain until the service reports none left or shutdown is requested.
 */
using AlreLio.Api.Licensing;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AlreLio.Background;

/// <summary>Drains pending CA status refresh tasks.</summary>
public sealed class CertificateCaStatusRefreshWorker(
    IHostEnvironment environment,
    ICertificateCaStatusRefreshService service,
    IAlreLioLicenseChecker licenseChecker,
    ILogger<CertificateCaStatusRefreshWorker> logger) : PollingTaskWorker(environment, logger)
{
    /// <summary>
    /// This wait comes only after an empty or failed drain, so a newly queued task waits about 5 s
    /// at most.
    /// </summary>
    protected override TimeSpan PollInterval { get; } = TimeSpan.FromSeconds(5);

    protected override bool IsWorkAllowed(CancellationToken ct) =>
        LicenseWorkerGate.IsCertificateWorkAllowed(licenseChecker, ct);

    /// <summary>
    /// If one task throws, the rest of the drain is abandoned until the next pass 5 s later.
    /// </summary>
    protected override void RunPass(CancellationToken ct) => Drain(service.TryExecuteNextPendingRefreshTask, ct);
}
