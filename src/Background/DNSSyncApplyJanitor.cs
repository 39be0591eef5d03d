/*
 * Once a minute, when the DNS licence gate allows it, asks the orphan janitor to mark sync-apply
 * tickets stuck in Accepted longer than 15 minutes.
 */
using AlreLio.Api.Licensing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AlreLio.Background;

/// <summary>Periodically marks sync-apply tickets left in Accepted as FailedOrphan.</summary>
public sealed class DNSSyncApplyJanitor(
    IHostEnvironment environment,
    IDNSSyncApplyOrphanJanitorService janitor,
    IAlreLioLicenseChecker licenseChecker,
    ILogger<DNSSyncApplyJanitor> logger) : PollingTaskWorker(environment, logger)
{
    /// <summary>
    /// Handed to RunOnce as the age limit; with the one-minute poll, a stuck ticket is handled at
    /// about 15 to 16 minutes of age.
    /// </summary>
    private static readonly TimeSpan OrphanThreshold = TimeSpan.FromMinutes(15);

    /// <summary>
    /// The wait comes after each pass, failed or not.
    /// </summary>
    protected override TimeSpan PollInterval { get; } = TimeSpan.FromMinutes(1);

    protected override bool IsWorkAllowed(CancellationToken ct) =>
        LicenseWorkerGate.IsDNSWorkAllowed(licenseChecker, ct);

    /// <summary>
    /// A failed run is logged by the base loop and retried a minute later.
    /// </summary>
    protected override void RunPass(CancellationToken ct) => janitor.RunOnce(OrphanThreshold, ct);
}
