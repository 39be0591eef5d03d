/*
 * Every 5 seconds, when the certificate licence gate allows it, drains pending certificate
 * issuance tasks one after another until the service reports none left.
 */
using AlreLio.Api.Licensing;
using AlreLio.Data.Persistence.Certificate;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AlreLio.Background;

/// <summary>Drains pending certificate.issue tasks.</summary>
public sealed class CertificateIssuanceWorker(
    IHostEnvironment environment,
    ICertificateIssuanceTaskService service,
    IAlreLioLicenseChecker licenseChecker,
    ILogger<CertificateIssuanceWorker> logger) : PollingTaskWorker(environment, logger)
{
    /// <summary>
    /// This pause applies only between drains; tasks found during a drain run without delay.
    /// </summary>
    protected override TimeSpan PollInterval { get; } = TimeSpan.FromSeconds(5);

    protected override bool IsWorkAllowed(CancellationToken ct) =>
        LicenseWorkerGate.IsCertificateWorkAllowed(licenseChecker, ct);

    /// <summary>
    /// A false result ends the pass, and an exception from one task stops the drain until the next
    /// interval.
    /// </summary>
    protected override void RunPass(CancellationToken ct) => Drain(service.TryExecuteNextPending, ct);
}
