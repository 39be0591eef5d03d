/*
 * Async contract that reads the agent licence quota snapshot and any reason that agent creation is
 * denied.
 */
using System.Threading;
using System.Threading.Tasks;

namespace AlreLio.Api.Licensing;

public interface IAgentLicenseQuotaService
{
  Task<AgentLicenseQuotaSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default);

  Task<string?> GetAgentCreateDenialReasonAsync(CancellationToken cancellationToken = default);
}
