/*
 * Declares cloud host operations: list, get, add for an agent, start provisioning and delete, plus
 * the agent-driven provisioning cycle. In that cycle, ClaimProvisionAsync yields a host and a task
 * id, and ReportProvisionAsync takes the agent, host and task ids back with success or an error.
 */
using AlreLio.Data.Persistence.Cloud;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Shared.Persistence.Cloud;

/// <summary>Implemented by <see cref="CloudHostMutationService" />.</summary>
public interface ICloudHostMutationService
{
    Task<IReadOnlyList<CloudHostListItem>> ListAsync(CancellationToken ct = default);
    Task<CloudHostListItem> GetAsync(Guid id, CancellationToken ct = default);
    Task<CloudHostListItem> AddAsync(Guid idAgent, CancellationToken ct = default);
    Task<CloudHostListItem> StartProvisionAsync(Guid id, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Unlike GetAsync, whose result is non-null, this lookup may return null, so callers must
    /// check it.
    /// </summary>
    Task<CloudHostEntity?> FindEnabledByAgentAsync(Guid idAgent, CancellationToken ct = default);
    Task<(CloudHostEntity Host, Guid TaskId)> ClaimProvisionAsync(Guid idAgent, string? playbookId, string? failError, CancellationToken ct = default);
    Task ReportProvisionAsync(Guid idAgent, Guid idHost, Guid idTask, bool success, string? error, CancellationToken ct = default);
    Task FailStaleProvisionsAsync(TimeSpan maxAge, CancellationToken ct = default);
}
