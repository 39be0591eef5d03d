using AlreLio.Shared.Hosting;
using AlreLio.Shared.Persistence.Cloud;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AlreLio.Background;

/// <summary>
/// Fails cloud host provisioning that an agent claimed (or was offered) and never reported within
/// 30 minutes. Runs regardless of licensing.
/// </summary>
public sealed class CloudHostProvisionTimeoutWorker(
    IHostEnvironment environment,
    ICloudHostMutationService cloudHosts,
    ILogger<CloudHostProvisionTimeoutWorker> logger) : PollingTaskWorker(environment, logger)
{
    private static readonly TimeSpan ProvisionMaxAge = TimeSpan.FromMinutes(30);

    protected override TimeSpan PollInterval { get; } = TimeSpan.FromMinutes(1);

    protected override void RunPass(CancellationToken ct) =>
        SyncOverAsync.Run(() => cloudHosts.FailStaleProvisionsAsync(ProvisionMaxAge, ct));
}
