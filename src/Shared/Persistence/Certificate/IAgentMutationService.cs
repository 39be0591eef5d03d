/*
 * Declares agent record CRUD plus enrollment token issue, credential revocation, setup-failure
 * flag changes and TPM availability updates, each keyed by an agent Guid.
 */
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence.Certificate;

public interface IAgentMutationService
{
  Task<AgentEntity> AddAsync(string name, string description, CancellationToken ct = default);
  Task<AgentEntity> GetAsync(Guid id, CancellationToken ct = default);
  Task<IReadOnlyList<AgentEntity>> ListAsync(CancellationToken ct = default);
  /// <summary>
  /// PatchAsync takes status as a nullable AgentAccessStatus, so callers may pass null for it.
  /// </summary>
  Task PatchAsync(Guid id, string name, string description, AgentAccessStatus? status, CancellationToken ct = default);
  Task DeleteAsync(Guid id, CancellationToken ct = default);

  Task<int> DeleteManyAsync(IReadOnlyList<Guid> ids, CancellationToken ct = default);

  /// <summary>
  /// ttl defaults to null, so callers may omit it. The token is returned as a string.
  /// </summary>
  Task<string> IssueEnrollmentTokenAsync(
    Guid clientId,
    TimeSpan? ttl = null,
    CancellationToken ct = default);

  Task RevokeCredentialAsync(Guid clientId, Guid credentialId, CancellationToken ct = default);

  Task MarkSetupFailedAsync(Guid id, CancellationToken ct = default);

  Task ClearSetupFailedAsync(Guid id, CancellationToken ct = default);

  Task UpdateReportedTpmAvailabilityAsync(
    Guid id,
    bool tpmPkcs11Available,
    bool tpmSealAvailable,
    CancellationToken ct = default);
}
