/*
 * Every 300 seconds, when the DNS licence gate allows it, runs one zone transfer cycle inside
 * BackgroundWorkerCycleTracker. The tracker receives the service provider, the DNSAxfrPoll task
 * type, this worker's name, the logger and the shutdown token.
 */
using AlreLio.Api.Licensing;
using AlreLio.Persistence;
using AlreLio.Shared.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AlreLio.Background;

/// <summary>Periodic AXFR poll of every Bind/Rfc2136 zone link, one tracked "dns.axfr.poll" task per cycle.</summary>
public sealed class DNSZoneTransferService(
    IServiceProvider services,
    IHostEnvironment environment,
    IDNSZoneTransferCycleService cycle,
    IAlreLioLicenseChecker licenseChecker,
    ILogger<DNSZoneTransferService> logger) : PollingTaskWorker(environment, logger)
{
    /// <summary>
    /// This one constant sets both the poll wait and the interval passed to RunCycle, so the two
    /// stay equal; 300 s is five minutes.
    /// </summary>
    private const int IntervalSeconds = 300;

    protected override TimeSpan PollInterval { get; } = TimeSpan.FromSeconds(IntervalSeconds);

    /// <summary>
    /// This uses the DNS gate, not the certificate one, so certificate licensing does not affect
    /// zone polling.
    /// </summary>
    protected override bool IsWorkAllowed(CancellationToken ct) =>
        LicenseWorkerGate.IsDNSWorkAllowed(licenseChecker, ct);

    /// <summary>
    /// The cycle takes the token the tracker supplies rather than ct directly.
    /// </summary>
    protected override void RunPass(CancellationToken ct) =>
        BackgroundWorkerCycleTracker.Run(services, AlreLioTaskTypes.DNSAxfrPoll, nameof(DNSZoneTransferService),
            logger, ct, token => cycle.RunCycle(IntervalSeconds, token));
}
