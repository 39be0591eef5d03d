namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>
/// Queues certificate issuance for background processing, or records denied requests for audit.
/// On success, the API returns as soon as the request is persisted and background Ca work is queued.
/// </summary>
public interface ICertificateIssuanceService
{
    /// <summary>
    /// Queues a request and returns its id once it is persisted and background CA work is queued.
    /// Two key algorithm parameters exist: keyAlgorithm is the one requested for this issue, while
    /// catalogueKeyAlgorithm defaults to Rsa2048 when the caller gives none. Trigger defaults to
    /// Agent and requestedBy to "system", so management callers must pass both explicitly to be
    /// audited as operator actions.
    /// </summary>
    Task<Guid> SubmitIssueRequestAsync(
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
        AlreLio.Shared.Persistence.Catalogue.CertificateKeyAlgorithmKind catalogueKeyAlgorithm = AlreLio.Shared.Persistence.Catalogue.CertificateKeyAlgorithmKind.Rsa2048,
        CancellationToken ct = default);

    /// <summary>
    /// Stores a refused request for audit only and queues no CA work. Unlike the agent variant, it
    /// always returns an id and never checks for an existing pending duplicate.
    /// </summary>
    Task<Guid> RecordDeniedIssueRequestAsync(
        Guid clientId,
        CertificateSubjectRequest subject,
        string denyReason,
        CancellationToken ct = default);

    /// <summary>
    /// Audits an agent enqueue rejected before persistence. Returns <c>null</c> when a pending
    /// duplicate-lineage request already exists for this client and common name.
    /// </summary>
    Task<Guid?> TryRecordAgentDeniedIssueRequestAsync(
        Guid clientId,
        CertificateSubjectRequest subject,
        string denyReason,
        CancellationToken ct = default);

    /// <summary>
    /// Verifies CA-signed pending requests and re-queues work items after a host restart.
    /// </summary>
    Task ReconcilePendingRequestsAsync(CancellationToken ct = default);

    /// <summary>
    /// Runs one queued request through the Java client. Safe to invoke when a prior HTTP attempt failed.
    /// </summary>
    Task ProcessPendingRequestAsync(Guid requestId, CancellationToken ct = default);

    /// <summary>
    /// Looks up a request scoped to one client, so a request id belonging to another client is not
    /// matched.
    /// </summary>
    Task<CertificateRequestStatus> FindRequestForClientAsync(
        Guid requestId,
        Guid clientId,
        CancellationToken ct = default);

    /// <summary>Synchronous bridge for background workers. Prefer <see cref="ReconcilePendingRequestsAsync"/> in async code.</summary>
    public void ReconcilePendingRequests(CancellationToken ct = default) =>
        Hosting.SyncOverAsync.Run(() => ReconcilePendingRequestsAsync(ct));
}

/// <summary>
/// Background issuance outcome returned to management handlers awaiting a worker completion signal.
/// </summary>
public sealed record CertificateManagementIssuanceOutcome(
    Guid RequestId,
    Guid? CertificateId,
    bool Succeeded,
    string? ErrorMessage);
