/*
 * Once an hour, when the certificate licence gate allows it, runs one renewal check-and-renew
 * cycle directly on the worker thread, with no task queue.
 */
using AlreLio.Api.Licensing;
using AlreLio.Core.Renewal;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AlreLio.Background;

/// <summary>Runs the automatic certificate renewal check every hour.</summary>
public sealed class CertificateRenewalService(
    IHostEnvironment environment,
    ICertificateRenewalCycleService renewalCycle,
    IAlreLioLicenseChecker licenseChecker,
    ILogger<CertificateRenewalService> logger) : PollingTaskWorker(environment, logger)
{
    /// <summary>
    /// The hour is counted after every pass, failed or not, so a cycle that throws is not retried
    /// for an hour.
    /// </summary>
    protected override TimeSpan PollInterval { get; } = TimeSpan.FromHours(1);

    protected override bool IsWorkAllowed(CancellationToken ct) =>
        LicenseWorkerGate.IsCertificateWorkAllowed(licenseChecker, ct);

    /// <summary>
    /// The whole cycle runs in one call, and cancellation is passed through.
    /// </summary>
    protected override void RunPass(CancellationToken ct) => renewalCycle.CheckAndRenewCertificates(ct);
}
