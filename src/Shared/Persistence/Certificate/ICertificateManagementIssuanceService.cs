/*
 * Declares issuance for server-managed and agent-managed TLS bindings. Both return
 * CertificateManagementIssuanceOutcome.
 */
using AlreLio.Shared.Configuration;

namespace AlreLio.Shared.Persistence.Certificate;

public interface ICertificateManagementIssuanceService
{
  /// <summary>
  /// Only the server-managed path takes a trigger kind and a processSynchronously flag. The
  /// agent-managed path takes the agent id, subject and policy decision instead.
  /// </summary>
  Task<CertificateManagementIssuanceOutcome> IssueServerManagedAsync(
    EffectiveTlsCertificate binding,
    string requestedBy,
    string correlationId,
    CertificateIssueTaskTriggerKind trigger,
    bool processSynchronously,
    CancellationToken ct = default);

  Task<CertificateManagementIssuanceOutcome> IssueAgentManagedAsync(
    Guid agentId,
    EffectiveTlsCertificate binding,
    CertificateSubjectRequest subject,
    PolicyDecision policyDecision,
    string requestedBy,
    string correlationId,
    CancellationToken ct = default);
}
