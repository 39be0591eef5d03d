/*
 * Issues certificates for managed TLS bindings by asking the issuance service to generate the key
 * on the server, and can carry the request through to a stored certificate. The server-managed
 * path runs under a fixed catalogue agent id, whose agent row is created or restored in the
 * database first, and it builds its own subject and policy decision. The agent-managed path uses
 * the caller's agent, subject and policy decision. Both paths check whether the binding's key
 * source allows server-side renewal; if not, they return a failed outcome instead of throwing.
 * Completion processes the pending request, finalizes its task, then reads back the request status
 * and the stored certificate to build the outcome.
 */
using AlreLio.DomainRegistration;
using AlreLio.Shared.Certificate;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Certificate;

public sealed class CertificateManagementIssuanceService : ICertificateManagementIssuanceService
{
    /// <summary>
    /// Only EnsureCatalogueAgentAsync uses this factory; each call opens its own context and
    /// disposes it on return.
    /// </summary>
    private readonly IDbContextFactory<AlreLioDbContext> dbFactory;
    private readonly IAlreLioConfigurationService configuration;
    private readonly ICertificateIssuanceService issuance;
    private readonly ICertificateIssuanceTaskService issuanceTasks;
    private readonly ICertificatePersistenceService certificatePersistence;

    public CertificateManagementIssuanceService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IAlreLioConfigurationService configuration,
        ICertificateIssuanceService issuance,
        ICertificateIssuanceTaskService issuanceTasks,
        ICertificatePersistenceService certificatePersistence)
    {
        this.dbFactory = dbFactory;
        this.configuration = configuration;
        this.issuance = issuance;
        this.issuanceTasks = issuanceTasks;
        this.certificatePersistence = certificatePersistence;
    }

    /// <summary>
    /// When processSynchronously is false, it returns as soon as the request is submitted, so the
    /// outcome has a request id but no certificate id.
    /// </summary>
    public async Task<CertificateManagementIssuanceOutcome> IssueServerManagedAsync(
        EffectiveTlsCertificate binding,
        string requestedBy,
        string correlationId,
        CertificateIssueTaskTriggerKind trigger,
        bool processSynchronously,
        CancellationToken ct = default)
    {
        if (binding is null)
        {
            throw new ArgumentNullException(nameof(binding));
        }

        if (string.IsNullOrWhiteSpace(binding.PrimaryDNSName))
        {
            throw new ArgumentException("PrimaryDNSName is required.", nameof(binding));
        }

        if (string.IsNullOrWhiteSpace(requestedBy))
        {
            throw new ArgumentException("requestedBy is required.", nameof(requestedBy));
        }

        // This check comes before any side effect, so a refused binding neither touches the agent
        // table nor submits a request; its outcome carries Guid.Empty as the request id.
        if (!CertificatePrivateKeyRetention.AllowsServerSideRenewal(binding.KeySource))
        {
            return new CertificateManagementIssuanceOutcome(
                Guid.Empty,
                null,
                false,
                "Server-side issuance is not available for this key source. Submit a new CSR from the agent, or set key source to server generated.");
        }

        // Runs before submission so the agent row that the request is filed under exists, or is
        // brought back from soft deletion, by the time the request is recorded.
        await EnsureCatalogueAgentAsync(ct).ConfigureAwait(false);

        var config = configuration.LoadConfiguration();
        var subject = CertificateSubjectRequestBuilder.FromPrimaryDNSName(config, binding.PrimaryDNSName);
        // With no SANs on the binding, the builder's subject is used as is; otherwise a new
        // subject keeps the builder's primary name and domain id but takes a copy of the binding's
        // SAN list.
        if (binding.SubjectAlternativeNames.Count > 0)
        {
            subject = new CertificateSubjectRequest
            {
                PrimaryDNSName = subject.PrimaryDNSName,
                IdDNSDomain = subject.IdDNSDomain,
                SubjectAlternativeNames = binding.SubjectAlternativeNames.ToList()
            };
        }

        // Built from the binding, not evaluated against any rule, so it is always marked allowed.
        var policyDecision = BuildManagementPolicyDecision(binding, subject, config);

        // No CSR is sent and the server generates the key; keyAlgorithm stays Unspecified while
        // the binding's algorithm travels separately as catalogueKeyAlgorithm.
        var requestId = await issuance.SubmitIssueRequestAsync(
            CatalogueIssuanceConstants.CatalogueAgentId,
            subject,
            csrPem: null,
            generateKeyOnServer: true,
            keyAlgorithm: CertificateKeyAlgorithmKind.Unspecified,
            policyDecision: policyDecision,
            csrSubjectOverrides: null,
            requestedBy: requestedBy,
            correlationId: correlationId,
            trigger: trigger,
            managedCertificateId: binding.ManagedCertificateId,
            catalogueKeyAlgorithm: binding.KeyAlgorithm,
            ct: ct).ConfigureAwait(false);

        if (!processSynchronously)
        {
            // Success here means accepted for later processing, not issued.
            return new CertificateManagementIssuanceOutcome(requestId, null, true, null);
        }

        return await CompleteIssuanceAsync(requestId, CatalogueIssuanceConstants.CatalogueAgentId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike the server-managed path, this one always completes synchronously, fixes the trigger
    /// to Management, does not ensure the catalogue agent, and trusts the caller's subject and
    /// policy decision as given.
    /// </summary>
    public async Task<CertificateManagementIssuanceOutcome> IssueAgentManagedAsync(
        Guid agentId,
        EffectiveTlsCertificate binding,
        CertificateSubjectRequest subject,
        PolicyDecision policyDecision,
        string requestedBy,
        string correlationId,
        CancellationToken ct = default)
    {
        if (agentId == Guid.Empty)
        {
            throw new ArgumentException("agentId is required.", nameof(agentId));
        }

        if (binding is null)
        {
            throw new ArgumentNullException(nameof(binding));
        }

        if (subject is null)
        {
            throw new ArgumentNullException(nameof(subject));
        }

        if (policyDecision is null)
        {
            throw new ArgumentNullException(nameof(policyDecision));
        }

        if (string.IsNullOrWhiteSpace(requestedBy))
        {
            throw new ArgumentException("requestedBy is required.", nameof(requestedBy));
        }

        if (!CertificatePrivateKeyRetention.AllowsServerSideRenewal(binding.KeySource))
        {
            return new CertificateManagementIssuanceOutcome(
                Guid.Empty,
                null,
                false,
                "Server-side issuance is not available for this key source. Submit a new CSR from the agent, or set key source to server generated.");
        }

        // Same server-key-generation request as the server-managed path, but filed under the
        // caller's agent id.
        var requestId = await issuance.SubmitIssueRequestAsync(
            agentId,
            subject,
            csrPem: null,
            generateKeyOnServer: true,
            keyAlgorithm: CertificateKeyAlgorithmKind.Unspecified,
            policyDecision: policyDecision,
            csrSubjectOverrides: null,
            requestedBy: requestedBy,
            correlationId: correlationId,
            trigger: CertificateIssueTaskTriggerKind.Management,
            managedCertificateId: binding.ManagedCertificateId,
            catalogueKeyAlgorithm: binding.KeyAlgorithm,
            ct: ct).ConfigureAwait(false);

        return await CompleteIssuanceAsync(requestId, agentId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Steps run in order: process the request, finalize its task, then read the status and
    /// certificate, so both reads see the finished state.
    /// </summary>
    private async Task<CertificateManagementIssuanceOutcome> CompleteIssuanceAsync(
        Guid requestId,
        Guid agentId,
        CancellationToken ct)
    {
        await issuance.ProcessPendingRequestAsync(requestId, ct).ConfigureAwait(false);
        await issuanceTasks.FinalizeIssueTaskForRequestAsync(requestId, ct).ConfigureAwait(false);

        // Looks the status up with the same agent id the request was submitted under.
        var status = await issuance.FindRequestForClientAsync(requestId, agentId, ct).ConfigureAwait(false);
        var certificate = await certificatePersistence.FindByRequestIdAsync(requestId, ct).ConfigureAwait(false);

        // Success needs all three: a status record, a Succeeded status and a stored certificate; a
        // Succeeded status without a certificate row still counts as failure.
        if (status is not null && status.Status == CertificateRequestStatusKind.Succeeded && certificate is not null)
        {
            return new CertificateManagementIssuanceOutcome(requestId, certificate.Id, true, null);
        }

        // If no status record is found, the fixed message is used; a found status with a null
        // FailureReason also falls back to it.
        var failureReason = status?.FailureReason
                            ?? "Certificate issuance could not be completed. Check CA profile backends and DNS provider configuration.";

        // A certificate id is still reported on failure if a certificate row exists for the
        // request.
        return new CertificateManagementIssuanceOutcome(requestId, certificate?.Id, false, failureReason);
    }

    /// <summary>
    /// The existence check also sees soft-deleted agents. If the id belongs to a deleted row, that
    /// row is restored instead of inserting a new one with the same id.
    /// </summary>
    private async Task EnsureCatalogueAgentAsync(CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var existing = await db.Agents.IgnoreQueryFilters()
            .FirstOrDefaultAsync(a => a.Id == CatalogueIssuanceConstants.CatalogueAgentId, ct)
            .ConfigureAwait(false);
        if (existing is not null)
        {
            // An active row needs no write, so repeated calls are cheap.
            if (existing.DeletedAt == null)
            {
                return;
            }

            // Restoring only clears DeletedAt and sets Status to Active; Name and the other stored
            // fields are kept as they are.
            existing.DeletedAt = null;
            existing.Status = AgentAccessStatus.Active;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            return;
        }

        // A fresh row uses the fixed catalogue id and a UTC creation time.
        db.Agents.Add(new AgentEntity
        {
            Id = CatalogueIssuanceConstants.CatalogueAgentId,
            Name = "AlreLio catalogue",
            Status = AgentAccessStatus.Active,
            CreatedAtUtc = DateTime.UtcNow
        });

        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies key source, custody, CA profile and algorithm from the binding. For example, a
    /// subject with a null IdDNSDomain gets the domain id that the configuration resolves from the
    /// binding's PrimaryDNSName.
    /// </summary>
    internal static PolicyDecision BuildManagementPolicyDecision(
        EffectiveTlsCertificate binding,
        CertificateSubjectRequest subject,
        AppConfig config)
    {
        return new PolicyDecision
        {
            Allowed = true,
            KeySource = binding.KeySource,
            KeyCustody = binding.KeyCustody,
            CaProfileId = binding.IdCaProfile,
            KeyAlgorithm = binding.KeyAlgorithm,
            IdDNSDomain = subject.IdDNSDomain
                          ?? CertificateSubjectRequestBuilder.ResolveDomainIdForDNSName(config, binding.PrimaryDNSName)
        };
    }
}
