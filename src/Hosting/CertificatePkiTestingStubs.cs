/*
 * Registers stateless do-nothing singletons for the certificate, agent and policy service
 * interfaces, so a host can resolve them without a CA or catalogue. List calls return empty lists,
 * lookups return null, status and presence updates complete without effect, and single-record gets
 * and most create, update and delete calls throw NotSupportedException. Issuance paths succeed on
 * paper: the policy evaluator allows everything and submissions return fresh random ids that no
 * later call remembers.
 */
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Hosting;

/// <summary>Minimal PKI/agent stubs for <c>--schema-only</c> test hosts (no issuance or catalogue mutation).</summary>
internal static class CertificatePkiTestingStubs
{
    /// <summary>
    /// AddSingleton appends, so if real implementations of these interfaces are also registered,
    /// whichever registration comes last is the one resolved as a single service; call order
    /// against the real registrations decides which set is used.
    /// </summary>
    public static void Register(IServiceCollection services)
    {
        services.AddSingleton<IPlatformCaService, NoOpPlatformCaService>();
        services.AddSingleton<IAgentMutationService, NoOpAgentMutationService>();
        services.AddSingleton<IClientEnrollmentService, NoOpClientEnrollmentService>();
        services.AddSingleton<IAgentCredentialLookup, NoOpAgentCredentialLookup>();
        services.AddSingleton<IAgentPresenceService, NoOpAgentPresenceService>();
        services.AddSingleton<IPolicyEvaluator, AllowAllPolicyEvaluatorStub>();
        services.AddSingleton<ICertificateIssuanceService, NoOpCertificateIssuanceServiceStub>();
        services.AddSingleton<ICertificateManagementIssuanceService, NoOpCertificateManagementIssuanceServiceStub>();
        services.AddSingleton<ICertificatePolicyMutationService, NoOpCertificatePolicyMutationService>();
    }

    /// <summary>
    /// CA setup succeeds without creating anything, and the CA certificate is returned as a
    /// zero-length byte array rather than an error.
    /// </summary>
    private sealed class NoOpPlatformCaService : IPlatformCaService
    {
        public Task EnsurePlatformCaExistsAsync(CancellationToken ct = default) => Task.CompletedTask;
        public Task<byte[]> GetCaCertificateDerAsync(CancellationToken ct = default) =>
            Task.FromResult(Array.Empty<byte>());
    }

    /// <summary>
    /// Agent creation, lookup by id, patch, deletes, enrollment token issue and credential
    /// revocation all throw, and ListAsync reports no agents, so no agent can be created or read
    /// back.
    /// </summary>
    private sealed class NoOpAgentMutationService : IAgentMutationService
    {
        /// <summary>
        /// These members are not async, so the exception is thrown at the call itself rather than
        /// stored in a returned Task; a caller that creates the task and awaits it later still
        /// fails immediately.
        /// </summary>
        public Task<AlreLio.Shared.Persistence.Catalogue.AgentEntity> AddAsync(string name, string description, CancellationToken ct = default) =>
            throw new NotSupportedException();

        public Task<AlreLio.Shared.Persistence.Catalogue.AgentEntity> GetAsync(Guid id, CancellationToken ct = default) =>
            throw new NotSupportedException();

        public Task<IReadOnlyList<AlreLio.Shared.Persistence.Catalogue.AgentEntity>> ListAsync(CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<AlreLio.Shared.Persistence.Catalogue.AgentEntity>>([]);

        public Task PatchAsync(Guid id, string? name, string? description, AlreLio.Shared.Persistence.Catalogue.AgentAccessStatus? status, CancellationToken ct = default) =>
            throw new NotSupportedException();

        public Task DeleteAsync(Guid id, CancellationToken ct = default) =>
            throw new NotSupportedException();

        /// <summary>
        /// Throws even for an empty id list, so no deleted count is ever returned.
        /// </summary>
        public Task<int> DeleteManyAsync(IReadOnlyList<Guid> ids, CancellationToken ct = default) =>
            throw new NotSupportedException();

        /// <summary>
        /// Issuing an enrollment token throws regardless of ttl, including the null default.
        /// </summary>
        public Task<string> IssueEnrollmentTokenAsync(
            Guid clientId,
            TimeSpan? ttl = null,
            CancellationToken ct = default) =>
            throw new NotSupportedException();

        public Task RevokeCredentialAsync(Guid clientId, Guid credentialId, CancellationToken ct = default) =>
            throw new NotSupportedException();

        /// <summary>
        /// Marking or clearing a setup failure succeeds for any id, including ones never created,
        /// since no agent store sits behind it.
        /// </summary>
        public Task MarkSetupFailedAsync(Guid id, CancellationToken ct = default) =>
            Task.CompletedTask;

        public Task ClearSetupFailedAsync(Guid id, CancellationToken ct = default) =>
            Task.CompletedTask;

        /// <summary>
        /// TPM availability reports are accepted and dropped for any id and flag combination.
        /// </summary>
        public Task UpdateReportedTpmAvailabilityAsync(
            Guid id,
            bool tpmPkcs11Available,
            bool tpmSealAvailable,
            CancellationToken ct = default) =>
            Task.CompletedTask;
    }

    private sealed class NoOpClientEnrollmentService : IClientEnrollmentService
    {
        /// <summary>
        /// Enrollment always throws, whatever the command holds, so no client can complete
        /// enrollment through this host.
        /// </summary>
        public Task<ClientEnrollmentResult> EnrollAsync(ClientEnrollmentCommand command, CancellationToken ct = default) =>
            throw new NotSupportedException();
    }

    private sealed class NoOpAgentCredentialLookup : IAgentCredentialLookup
    {
        /// <summary>
        /// No thumbprint ever matches, so every lookup reports no agent identity.
        /// </summary>
        public Task<AgentIdentity?> FindByThumbprintAsync(string thumbprintSha256, CancellationToken ct = default) =>
            Task.FromResult<AgentIdentity?>(null);
    }

    /// <summary>
    /// Every action is allowed for every client and subject; only Allowed is set on the decision,
    /// whatever the requested action kind.
    /// </summary>
    private sealed class AllowAllPolicyEvaluatorStub : IPolicyEvaluator
    {
        public Task<PolicyDecision> EvaluateAsync(
            Guid clientId,
            AlreLio.Shared.Persistence.Catalogue.CertificatePolicyActionKind action,
            CertificateSubjectRequest subject,
            CancellationToken ct = default) =>
            Task.FromResult(new PolicyDecision { Allowed = true });

        /// <summary>
        /// Returns the same one-name list for any client id.
        /// </summary>
        public Task<IReadOnlyList<string>> ListDownloadablePrimaryDNSNamesAsync(
            Guid clientId,
            CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<string>>(["xunit-mock.example"]);

        /// <summary>
        /// Always empty, so there is never a bundle to download for any client.
        /// </summary>
        public Task<IReadOnlyList<DownloadableCertificateBundle>> ListDownloadableBundlesAsync(
            Guid clientId,
            CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<DownloadableCertificateBundle>>([]);
    }

    /// <summary>
    /// Nothing is validated or stored: the CSR, policy decision and key settings are ignored, and
    /// each submission or denial returns a new random id.
    /// </summary>
    private sealed class NoOpCertificateIssuanceServiceStub : ICertificateIssuanceService
    {
        public Task<Guid> SubmitIssueRequestAsync(
            Guid clientId,
            CertificateSubjectRequest subject,
            string csrPem,
            bool generateKeyOnServer,
            AlreLio.Shared.Persistence.Catalogue.CertificateKeyAlgorithmKind keyAlgorithm,
            PolicyDecision policyDecision,
            AlreLio.Shared.Certificate.CsrSubjectDefaults? csrSubjectOverrides = null,
            string requestedBy = "system",
            string? correlationId = null,
            CertificateIssueTaskTriggerKind trigger = CertificateIssueTaskTriggerKind.Agent,
            Guid? managedCertificateId = null,
            AlreLio.Shared.Persistence.Catalogue.CertificateKeyAlgorithmKind catalogueKeyAlgorithm = default,
            CancellationToken ct = default) =>
            Task.FromResult(Guid.NewGuid());

        public Task<Guid> RecordDeniedIssueRequestAsync(
            Guid clientId,
            CertificateSubjectRequest subject,
            string denyReason,
            CancellationToken ct = default) =>
            Task.FromResult(Guid.NewGuid());

        /// <summary>
        /// The Try variant always yields a recorded id here, never null.
        /// </summary>
        public Task<Guid?> TryRecordAgentDeniedIssueRequestAsync(
            Guid clientId,
            CertificateSubjectRequest subject,
            string denyReason,
            CancellationToken ct = default) =>
            Task.FromResult<Guid?>(Guid.NewGuid());

        /// <summary>
        /// Reconciliation and per-request processing complete at once without doing any work.
        /// </summary>
        public Task ReconcilePendingRequestsAsync(CancellationToken ct = default) =>
            Task.CompletedTask;

        public Task ProcessPendingRequestAsync(Guid requestId, CancellationToken ct = default) =>
            Task.CompletedTask;

        /// <summary>
        /// Any request id is echoed back as Issued with a fixed DNS name and completion times read
        /// from the current UTC clock, whatever the client id, so a caller polling after submission
        /// sees it finished at once.
        /// </summary>
        public Task<CertificateRequestStatus?> FindRequestForClientAsync(
            Guid requestId,
            Guid clientId,
            CancellationToken ct = default) =>
            Task.FromResult<CertificateRequestStatus?>(new CertificateRequestStatus
            {
                RequestId = requestId,
                PrimaryDNSName = "stub.example",
                Status = AlreLio.Shared.Persistence.Catalogue.CertificateRequestStatusKind.Issued,
                CreatedAtUtc = DateTime.UtcNow,
                CompletedAtUtc = DateTime.UtcNow
            });
    }

    /// <summary>
    /// Both issuance paths return an outcome built from a new random id, null, true and null,
    /// whatever binding, agent or subject is passed; processSynchronously has no effect.
    /// </summary>
    private sealed class NoOpCertificateManagementIssuanceServiceStub : ICertificateManagementIssuanceService
    {
        public Task<CertificateManagementIssuanceOutcome> IssueServerManagedAsync(
            AlreLio.Shared.Configuration.EffectiveTlsCertificate binding,
            string requestedBy,
            string correlationId,
            CertificateIssueTaskTriggerKind trigger,
            bool processSynchronously,
            CancellationToken ct = default) =>
            Task.FromResult(new CertificateManagementIssuanceOutcome(Guid.NewGuid(), null, true, null));

        public Task<CertificateManagementIssuanceOutcome> IssueAgentManagedAsync(
            Guid agentId,
            AlreLio.Shared.Configuration.EffectiveTlsCertificate binding,
            CertificateSubjectRequest subject,
            PolicyDecision policyDecision,
            string requestedBy,
            string correlationId,
            CancellationToken ct = default) =>
            Task.FromResult(new CertificateManagementIssuanceOutcome(Guid.NewGuid(), null, true, null));
    }

    /// <summary>
    /// Presence updates are discarded, so nothing is recorded for the client or its IP.
    /// </summary>
    private sealed class NoOpAgentPresenceService : IAgentPresenceService
    {
        public Task TouchAsync(Guid clientId, string? clientIp, CancellationToken ct = default) =>
            Task.CompletedTask;
    }

    /// <summary>
    /// Only the two list calls answer, each with an empty list; adding, getting, updating and
    /// deleting policies and granting or revoking grants all throw NotSupportedException.
    /// </summary>
    private sealed class NoOpCertificatePolicyMutationService : ICertificatePolicyMutationService
    {
        public Task<AlreLio.Shared.Persistence.Catalogue.CertificatePolicyEntity> AddAsync(
            string name,
            AlreLio.Shared.Persistence.Catalogue.CertificatePolicyActionKind allowedActions,
            string primaryDNSNameExact,
            string DNSNamePattern,
            Guid? idDNSDomain,
            bool wildcardAllowed,
            AlreLio.Shared.Persistence.Catalogue.CertificateKeySourceKind keySource,
            AlreLio.Shared.Persistence.Catalogue.CertificateKeyCustodyKind keyCustody,
            AlreLio.Shared.Persistence.Catalogue.CertificateKeyAlgorithmKind keyAlgorithm,
            Guid? idCaProfile,
            string? subjectOrganization = null,
            string? subjectOrganizationalUnit = null,
            string? subjectLocality = null,
            string? subjectState = null,
            string? subjectCountry = null,
            string? subjectCommonName = null,
            CancellationToken ct = default) =>
            throw new NotSupportedException();

        public Task<AlreLio.Shared.Persistence.Catalogue.CertificatePolicyEntity> GetAsync(Guid id, CancellationToken ct = default) =>
            throw new NotSupportedException();

        public Task<IReadOnlyList<AlreLio.Shared.Persistence.Catalogue.CertificatePolicyEntity>> ListAsync(CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<AlreLio.Shared.Persistence.Catalogue.CertificatePolicyEntity>>([]);

        /// <summary>
        /// Update throws before any argument is used, so the clear flags and
        /// applyCsrSubjectDefaults have no effect.
        /// </summary>
        public Task<AlreLio.Shared.Persistence.Catalogue.CertificatePolicyEntity> UpdateAsync(
            Guid id,
            string? name,
            string? description,
            bool? enabled,
            int? priority,
            AlreLio.Shared.Persistence.Catalogue.CertificatePolicyActionKind? allowedActions,
            string? primaryDNSNameExact,
            string? DNSNamePattern,
            Guid? idDNSDomain,
            bool? wildcardAllowed,
            AlreLio.Shared.Persistence.Catalogue.CertificateKeySourceKind? keySource,
            AlreLio.Shared.Persistence.Catalogue.CertificateKeyCustodyKind? keyCustody,
            AlreLio.Shared.Persistence.Catalogue.CertificateKeyAlgorithmKind? keyAlgorithm,
            Guid? idCaProfile,
            bool clearCaProfile,
            bool clearIdDNSDomain,
            string? subjectOrganization = null,
            string? subjectOrganizationalUnit = null,
            string? subjectLocality = null,
            string? subjectState = null,
            string? subjectCountry = null,
            string? subjectCommonName = null,
            bool applyCsrSubjectDefaults = false,
            CancellationToken ct = default) =>
            throw new NotSupportedException();

        public Task DeleteAsync(Guid id, CancellationToken ct = default) =>
            throw new NotSupportedException();

        public Task GrantAsync(Guid agentGroupId, Guid policyId, CancellationToken ct = default) =>
            throw new NotSupportedException();

        public Task<IReadOnlyList<AlreLio.Shared.Persistence.Catalogue.CertificatePolicyGrantEntity>> ListGrantsAsync(
            Guid policyId,
            CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<AlreLio.Shared.Persistence.Catalogue.CertificatePolicyGrantEntity>>([]);

        /// <summary>
        /// Revoking throws for any ids, even though ListGrantsAsync never reports a grant to
        /// revoke.
        /// </summary>
        public Task RevokeGrantAsync(Guid policyId, Guid grantId, CancellationToken ct = default) =>
            throw new NotSupportedException();
    }
}
