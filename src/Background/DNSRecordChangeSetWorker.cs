using AlreLio.Api.Licensing;
using AlreLio.Persistence;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AlreLio.Background;

/// <summary>Dedicated background drain for launched DNS record change-set tasks.</summary>
public sealed class DNSRecordChangeSetWorker(
    IHostEnvironment environment,
    IDNSRecordChangeSetService changeSets,
    IAlreLioLicenseChecker licenseChecker,
    ILogger<DNSRecordChangeSetWorker> logger) : PollingTaskWorker(environment, logger)
{
    protected override TimeSpan PollInterval { get; } = TimeSpan.FromSeconds(5);

    protected override bool IsWorkAllowed(CancellationToken ct) =>
        LicenseWorkerGate.IsDNSWorkAllowed(licenseChecker, ct);

    // Pending tasks are run back to back; the wait comes only when none is left.
    protected override void RunPass(CancellationToken ct) => Drain(changeSets.TryExecuteNextPendingTask, ct);
}
