/*
 * Declares seven agent-facing service contracts in one file: identity CA setup and trust-chain
 * retrieval, operational issue reconciliation, observation upsert and delete, presence touch,
 * remote install start, TLS certificate file preparation, and identity credential enrollment,
 * renewal and rotation. Every Task-returning member takes an optional CancellationToken that
 * defaults to none, so callers may omit it.
 */
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence.Certificate;

public interface IAgentIdentityCaService
{
  Task EnsureAgentIdentityCaExistsAsync(CancellationToken ct = default);

  Task<(byte[] RootCaDer, byte[] ChainDer)> GetTrustChainDerAsync(CancellationToken ct = default);

  /// <summary>
  /// LoadSigningMaterialAsync returns the same tuple shape as GetTrustChainDerAsync: two byte
  /// arrays named RootCaDer and ChainDer, which callers can read by name.
  /// </summary>
  Task<(byte[] RootCaDer, byte[] ChainDer)> LoadSigningMaterialAsync(CancellationToken ct = default);
}

public interface IAgentOperationalIssueMutationService
{
  /// <summary>
  /// The caller supplies utcNow, so the time applied to the reported issue list comes from the call
  /// site, and the list is passed as read-only.
  /// </summary>
  Task ReconcileReportedIssuesAsync(
    Guid idAgent,
    IReadOnlyList<AgentOperationalIssueReport> issues,
    DateTime utcNow,
    CancellationToken ct = default);

  Task<IReadOnlyList<AgentOperationalIssueReport>> ListByAgentAsync(
    Guid idAgent,
    CancellationToken ct = default);
}

public interface IAgentObservationMutationService
{
  Task UpsertAsync(
    Guid agentId,
    string hostname,
    string os,
    string osKernel,
    CancellationToken ct = default);

  Task DeleteByAgentAsync(
    Guid agentId,
    CancellationToken ct = default);
}

public interface IAgentPresenceService
{
  Task TouchAsync(
    Guid clientId,
    string clientIp,
    CancellationToken ct = default);
}

public interface IAgentRemoteInstallService
{
  Task<AgentRemoteInstallStartResult> StartInstallAsync(
    Guid agentId,
    AgentRemoteInstallRequest request,
    string requestedBy,
    string correlationId,
    CancellationToken ct = default);
}

public interface IAgentTlsCertificateService
{
  (string CertPath, string KeyPath) ResolvePaths(
    Shared.Configuration.WebServerConfig webServer,
    string configDirectory,
    string configuredStoragePath);

  Task EnsureServerCertificateFilesAsync(
    Shared.Configuration.WebServerConfig webServer,
    string configDirectory,
    string configuredStoragePath,
    CancellationToken ct = default);
}

public interface IAgentIdentityCredentialService
{
  Task<ClientEnrollmentResult> EnrollAsync(ClientEnrollmentCommand command, CancellationToken ct = default);

  Task<AgentIdentityCredentialResult> RenewAsync(
    Guid agentId,
    string csrPem,
    string currentThumbprintSha256,
    CancellationToken ct = default);

  /// <summary>
  /// Compared with RenewAsync, RotateAsync also takes a custody profile kind and a public-key
  /// fingerprint. Both methods return AgentIdentityCredentialResult.
  /// </summary>
  Task<AgentIdentityCredentialResult> RotateAsync(
    Guid agentId,
    string csrPem,
    AgentIdentityCustodyProfileKind custodyProfile,
    string publicKeyFingerprintSha256,
    string currentThumbprintSha256,
    CancellationToken ct = default);
}
