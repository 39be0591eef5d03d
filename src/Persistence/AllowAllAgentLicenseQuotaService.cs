using AlreLio.Api.Licensing;

namespace AlreLio.Persistence;

/// <summary>Quota service that never enforces limits.</summary>
public sealed class AllowAllAgentLicenseQuotaService : IAgentLicenseQuotaService
{
    /// <summary>
    /// A single shared snapshot instance is returned to every caller.
    /// </summary>
    private static readonly AgentLicenseQuotaSnapshot Unenforced = new() { Enforced = false };

    public Task<AgentLicenseQuotaSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(Unenforced);

    public Task<string?> GetAgentCreateDenialReasonAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<string?>(null);
}
