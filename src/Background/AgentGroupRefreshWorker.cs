/*
 * Once a minute, when the certificate licence gate allows it, runs a refresh of all dynamic agent
 * groups on the shared PollingTaskWorker loop.
 */
using AlreLio.Api.Licensing;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AlreLio.Background;

/// <summary>Re-evaluates the membership of every dynamic agent group once a minute.</summary>
public sealed class AgentGroupRefreshWorker(
    IHostEnvironment environment,
    IAgentGroupMutationService service,
    IAlreLioLicenseChecker licenseChecker,
    ILogger<AgentGroupRefreshWorker> logger) : PollingTaskWorker(environment, logger)
{
    /// <summary>
    /// The wait starts after a pass ends, so a 20 s refresh puts about 80 s between pass starts.
    /// </summary>
    protected override TimeSpan PollInterval { get; } = TimeSpan.FromMinutes(1);

    protected override bool IsWorkAllowed(CancellationToken ct) =>
        LicenseWorkerGate.IsCertificateWorkAllowed(licenseChecker, ct);

    /// <summary>
    /// A throw ends only this pass; the base loop logs it and tries again a minute later.
    /// </summary>
    protected override void RunPass(CancellationToken ct) => service.RefreshAllDynamicGroups(ct);
}
