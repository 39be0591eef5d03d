/*
 * Every 5 seconds, when the certificate licence gate allows it, runs pending re-key and
 * renew-succession tasks back to back until the rekey service reports none left.
 */
using AlreLio.Api.Licensing;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AlreLio.Background;

/// <summary>Drains pending re-key and renew-succession tasks.</summary>
public sealed class CertificateRekeyWorker(
    IHostEnvironment environment,
    ICertificateRekeyService service,
    IAlreLioLicenseChecker licenseChecker,
    ILogger<CertificateRekeyWorker> logger) : PollingTaskWorker(environment, logger)
{
    /// <summary>
    /// Used only after a drain ends, so a queued task starts within about 5 s of an empty pass.
    /// </summary>
    protected override TimeSpan PollInterval { get; } = TimeSpan.FromSeconds(5);

    protected override bool IsWorkAllowed(CancellationToken ct) =>
        LicenseWorkerGate.IsCertificateWorkAllowed(licenseChecker, ct);

    /// <summary>
    /// A task that throws aborts this drain; the remaining tasks wait for the next pass.
    /// </summary>
    protected override void RunPass(CancellationToken ct) => Drain(service.TryExecuteNextPendingRekeyTask, ct);
}
