/*
 * Once a minute, when the certificate licence gate allows it, asks the CA status refresh service
 * to queue due refreshes with a limit of 50. CertificateCaStatusRefreshWorker runs that queue
 * through the same service.
 */
using AlreLio.Api.Licensing;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AlreLio.Background;

/// <summary>Queues CA status refreshes for certificates whose CA state is due (up to 50 a minute).</summary>
public sealed class CertificateCaStateReconcilerWorker(
    IHostEnvironment environment,
    ICertificateCaStatusRefreshService service,
    IAlreLioLicenseChecker licenseChecker,
    ILogger<CertificateCaStateReconcilerWorker> logger) : PollingTaskWorker(environment, logger)
{
    /// <summary>
    /// The wait follows every pass, failed or not.
    /// </summary>
    protected override TimeSpan PollInterval { get; } = TimeSpan.FromMinutes(1);

    protected override bool IsWorkAllowed(CancellationToken ct) =>
        LicenseWorkerGate.IsCertificateWorkAllowed(licenseChecker, ct);

    /// <summary>
    /// At 50 per pass, a backlog of 120 due certificates needs three passes (50, 50, 20), or about
    /// three minutes.
    /// </summary>
    protected override void RunPass(CancellationToken ct) => service.EnqueueDueScheduledRefreshes(50, ct);
}
