/*
 * Records certificate issue requests and moves them from Pending through Processing to Issued,
 * Failed or Denied. Submission checks the caller's policy decision, key algorithm and key source.
 * It stores any CSR as an encrypted secret and saves the request row together with a pending issue
 * task in one SaveChanges. Processing claims a Pending row with a conditional update, re-evaluates
 * policy, loads or generates a CSR, asks the CA orchestrator to issue, checks the stored chain
 * file, links or creates a managed certificate, and records the certificate before running CA
 * state seeding and the completion handlers. Rows that already have a live certificate are routed
 * through FinalizeIssuanceCompletionAsync by reconciliation and by ProcessPendingRequestAsync, so
 * a run that stopped before marking the row Issued is finished later; each public entry opens its
 * own DbContext from the factory.
 */
using System.Text.Json;
using AlreLio.Acme;
using AlreLio.Data.Persistence.Dns;
using AlreLio.Kmc;
using AlreLio.Shared;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Certificate;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using AppConfig = AlreLio.Shared.Configuration.AppConfig;

namespace AlreLio.Data.Persistence.Certificate;

/// <summary>
/// Holds no per-request state: every operation creates and disposes its own DbContext, so one
/// instance can serve concurrent calls as far as its own fields are concerned.
/// </summary>
public sealed class CertificateIssuanceService : ICertificateIssuanceService
{
    public CertificateIssuanceService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IKeyManagementCore kmc,
        IAlreLioConfigurationService configuration,
        IAcmeStoragePaths acmePaths,
        IPolicyEvaluator policyEvaluator,
        CertificateAuthorityOrchestrator caOrchestrator,
        CertificateCaStateOrchestrator caStateOrchestrator,
        ICertificatePersistenceService certificatePersistence,
        ICertificateIssuanceTaskService issuanceTasks,
        IServiceProvider serviceProvider)
    {
        _dbFactory = dbFactory;
        _kmc = kmc;
        _configuration = configuration;
        _acmePaths = acmePaths;
        _policyEvaluator = policyEvaluator;
        _caOrchestrator = caOrchestrator;
        _caStateOrchestrator = caStateOrchestrator;
        _certificatePersistence = certificatePersistence;
        _issuanceTasks = issuanceTasks;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Returns the new request id once the row and its pending task are saved. Every rejection
    /// throws InvalidOperationException before SaveChanges, so a rejected submission leaves no row,
    /// secret or task behind.
    /// </summary>
    public async Task<Guid> SubmitIssueRequestAsync(
        Guid clientId,
        CertificateSubjectRequest subject,
        string? csrPem,
        bool generateKeyOnServer,
        CertificateKeyAlgorithmKind keyAlgorithm,
        PolicyDecision policyDecision,
        CsrSubjectDefaults? csrSubjectOverrides = null,
        string requestedBy = "system",
        string? correlationId = null,
        CertificateIssueTaskTriggerKind trigger = CertificateIssueTaskTriggerKind.Agent,
        Guid? managedCertificateId = null,
        CertificateKeyAlgorithmKind catalogueKeyAlgorithm = CertificateKeyAlgorithmKind.Unspecified,
        CancellationToken ct = default)
    {
        // A denied decision stops submission before any database work. The deny reason becomes the
        // exception message, or a generic text when the decision carries none.
        if (!policyDecision.Allowed)
        {
            throw new InvalidOperationException(policyDecision.DenyReason ?? "Issuance denied by policy.");
        }

        // The catalogue algorithm is combined with the policy's algorithm, and the client's
        // requested algorithm must then satisfy the combined value or submission is refused with
        // an operator-facing message.
        var effectiveCatalogueKeyAlgorithm = CertificateKeyAlgorithmResolution.ResolveEffectiveKeyAlgorithm(
            catalogueKeyAlgorithm,
            policyDecision.KeyAlgorithm);

        if (!CertificateKeyAlgorithmResolution.RequestSatisfiesEffectiveKeyAlgorithm(
                keyAlgorithm,
                effectiveCatalogueKeyAlgorithm))
        {
            throw new InvalidOperationException(
                CertificateIssueDenialMessages.OperatorKeyAlgorithmMismatch(keyAlgorithm, effectiveCatalogueKeyAlgorithm));
        }

        // This is the algorithm stored on the row and later used for server-side key generation,
        // so a supplied CSR is compared against it below rather than against the raw request.
        var generationKeyAlgorithm = CertificateKeyAlgorithmResolution.ResolveGenerationKeyAlgorithm(
            keyAlgorithm,
            effectiveCatalogueKeyAlgorithm,
            policyDecision.KeyAlgorithm);

        if (!string.IsNullOrWhiteSpace(csrPem))
        {
            // Detection can yield no value, for example for a CSR it cannot parse. In that case
            // the CSR passes this check, and only a positively detected mismatch is rejected.
            var csrKeyAlgorithm = CertificateCsrKeyAlgorithmInspector.TryDetectKeyAlgorithm(csrPem);
            if (csrKeyAlgorithm is { } detectedCsrAlgorithm && detectedCsrAlgorithm != generationKeyAlgorithm)
            {
                throw new InvalidOperationException(
                    CertificateIssueDenialMessages.OperatorCsrKeyAlgorithmMismatch(generationKeyAlgorithm));
            }
        }

        // Validation throws for combinations the policy forbids; only after it passes does
        // ResolveKeySource pick the concrete key source recorded on the row.
        ValidateKeySourceAgainstPolicy(policyDecision.KeySource, csrPem, generateKeyOnServer);
        var keySource = ResolveKeySource(policyDecision.KeySource, csrPem, generateKeyOnServer);

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The decommission check applies only to management-triggered submissions. Agent and other
        // triggers skip it and may submit for a name that the catalogue marks as decommissioned.
        if (trigger == CertificateIssueTaskTriggerKind.Management &&
            await CatalogueDecommissionQuery
                .IsDecommissionedAsync(db, subject.PrimaryDNSName, ct)
                .ConfigureAwait(false))
        {
            throw new InvalidOperationException(
                "Certificate was removed from the catalogue. Create it again in Certificates before issuing.");
        }

        Guid? encryptedSecretId = null;

        if (!string.IsNullOrWhiteSpace(csrPem))
        {
            // The secret id is generated up front so the request entity can reference it before
            // anything is saved; the PEM is UTF-8 encoded and encrypted under the "default" key
            // with the "tls-csr" purpose.
            encryptedSecretId = Guid.NewGuid();
            var secret = EncryptedSecretFactory.CreateSecret(
                _kmc,
                "default",
                "tls-csr",
                encryptedSecretId.Value,
                System.Text.Encoding.UTF8.GetBytes(csrPem));
            // The secret is only added to the context here and is written by the same SaveChanges
            // as the request and its task, so a failed save leaves no orphan secret.
            db.EncryptedSecrets.Add(secret);
        }

        // The row starts Pending with no profile-backend or completion time; the SAN list is kept
        // as JSON and the subject overrides through their own serializer, both read back during
        // processing.
        var entity = new CertificateRequestEntity
        {
            Id = Guid.NewGuid(),
            IdAgent = clientId,
            PrimaryDNSName = subject.PrimaryDNSName,
            SubjectAlternativeNamesJson = JsonSerializer.Serialize(subject.SubjectAlternativeNames),
            Status = CertificateRequestStatusKind.Pending,
            KeySource = keySource,
            KeyAlgorithm = generationKeyAlgorithm,
            IdCsrSecret = encryptedSecretId,
            IdCaProfile = policyDecision.CaProfileId,
            IdManagedCertificate = managedCertificateId,
            CsrSubjectOverrideJson = CsrSubjectOverrideSerialization.Serialize(csrSubjectOverrides),
            CreatedAtUtc = DateTime.UtcNow,
        };

        db.CertificateRequests.Add(entity);
        // The task is enqueued on the same context before the single save, so the request and its
        // task are committed together or not at all.
        _issuanceTasks.EnqueuePendingTask(db, entity, requestedBy, correlationId, trigger);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        // The id was assigned in the initializer, not by the database, so it is valid to return
        // here.
        return entity.Id;
    }

    /// <summary>
    /// Writes a request row that is already terminal: Denied, with no CSR secret, no issue task,
    /// and the same instant for creation and completion. Key source Either and an unspecified
    /// algorithm are fixed values because no key was ever chosen.
    /// </summary>
    public async Task<Guid> RecordDeniedIssueRequestAsync(
        Guid clientId,
        CertificateSubjectRequest subject,
        string denyReason,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(denyReason))
        {
            throw new ArgumentException("denyReason is required.", nameof(denyReason));
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var now = DateTime.UtcNow;
        var entity = new CertificateRequestEntity
        {
            Id = Guid.NewGuid(),
            IdAgent = clientId,
            PrimaryDNSName = subject.PrimaryDNSName,
            SubjectAlternativeNamesJson = JsonSerializer.Serialize(subject.SubjectAlternativeNames),
            Status = CertificateRequestStatusKind.Denied,
            KeySource = CertificateKeySourceKind.Either,
            KeyAlgorithm = CertificateKeyAlgorithmKind.Unspecified,
            FailureReason = denyReason,
            CreatedAtUtc = now,
            CompletedAtUtc = now,
        };

        db.CertificateRequests.Add(entity);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return entity.Id;
    }

    /// <summary>
    /// Repeats the deny-reason check and then delegates, so the returned value is the id that
    /// RecordDeniedIssueRequestAsync produced.
    /// </summary>
    public async Task<Guid?> TryRecordAgentDeniedIssueRequestAsync(
        Guid clientId,
        CertificateSubjectRequest subject,
        string denyReason,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(denyReason))
        {
            throw new ArgumentException("denyReason is required.", nameof(denyReason));
        }

        return await RecordDeniedIssueRequestAsync(clientId, subject, denyReason, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Filters on both the request id and the owning agent id, so asking for another agent's
    /// request returns null exactly like asking for one that does not exist.
    /// </summary>
    public async Task<CertificateRequestStatus?> FindRequestForClientAsync(
        Guid requestId,
        Guid clientId,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var entity = await db.CertificateRequests
            .AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == requestId && r.IdAgent == clientId, ct)
            .ConfigureAwait(false);

        return entity is null ? null : ToStatus(entity);
    }

    /// <summary>
    /// Runs in two passes. First, Processing rows that already have a certificate not marked
    /// deleted are finished through FinalizeIssuanceCompletionAsync. Then every Pending row gets a
    /// task ensured for it. Finalizing only ever moves a row to Issued, so the second query never
    /// picks up rows handled by the first.
    /// </summary>
    public async Task ReconcilePendingRequestsAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The ids are materialised into a list before the loop; each finalization opens its own
        // context, so no query on this context stays open during that work.
        var stuckIds = await db.CertificateRequests
            .Where(r => r.Status == CertificateRequestStatusKind.Processing)
            .Where(r => db.Certificates.Any(c => c.IdCertificateRequest == r.Id && c.DeletedAt == null))
            .Select(r => r.Id)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        foreach (var stuckId in stuckIds)
        {
            await FinalizeIssuanceCompletionAsync(stuckId, ct).ConfigureAwait(false);
        }

        var pendingIds = await db.CertificateRequests
            .Where(r => r.Status == CertificateRequestStatusKind.Pending)
            .Select(r => r.Id)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        foreach (var pendingId in pendingIds)
        {
            // This only ensures a task exists; the request itself is processed later when that
            // task runs ProcessPendingRequestAsync.
            await _issuanceTasks.EnsurePendingTaskForOrphanRequestAsync(pendingId, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Entry point for an issue task. It returns quietly for an empty id, a missing row, or any row
    /// that does not end up Pending. Processing or Issued rows with a live certificate are
    /// finalized instead of being issued again.
    /// </summary>
    public async Task ProcessPendingRequestAsync(Guid requestId, CancellationToken ct = default)
    {
        if (requestId == Guid.Empty)
        {
            return;
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var request = await db.CertificateRequests
            .AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == requestId, ct)
            .ConfigureAwait(false);

        if (request is null)
        {
            return;
        }

        if (request.Status is CertificateRequestStatusKind.Processing or CertificateRequestStatusKind.Issued)
        {
            var existingCertificateId = await db.Certificates
                .AsNoTracking()
                .Where(c => c.IdCertificateRequest == requestId && c.DeletedAt == null)
                .Select(c => c.Id)
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false);

            // FirstOrDefaultAsync on a Guid projection yields Guid.Empty when no live certificate
            // exists, which is how "no certificate" is detected here. An Issued row without one
            // falls through and is then skipped by the Pending check below.
            if (existingCertificateId != Guid.Empty)
            {
                await FinalizeIssuanceCompletionAsync(requestId, ct).ConfigureAwait(false);
                return;
            }
        }

        // A Processing request older than the issue task's stale-running threshold with no live
        // certificate is put back to Pending so the claim below can take it again. The row keeps
        // no claim time: a request is claimed right after it is submitted (synchronous management
        // issue) or while its issue task runs, and a running issue task is only reclaimed as stale
        // after that threshold, so a younger request may still be held by an active claim and is
        // left alone.
        if (request.Status == CertificateRequestStatusKind.Processing
            && request.CreatedAtUtc < DateTime.UtcNow.Subtract(CertificateIssuanceTaskService.StaleRunningThreshold))
        {
            await ResetRequestStatusAsync(db, requestId, CertificateRequestStatusKind.Pending, ct).ConfigureAwait(false);
        }

        // The row is read again because the reset above is a set-based update that bypasses the
        // first, untracked read; without this read a just-reset row would still look Processing
        // and be skipped.
        var current = await db.CertificateRequests
            .AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == requestId, ct)
            .ConfigureAwait(false);

        // Denied, Failed, Issued, and Processing rows younger than the threshold all stop here;
        // only Pending rows reach the claim.
        if (current is null || current.Status != CertificateRequestStatusKind.Pending)
        {
            return;
        }

        // The row's own profile id is passed along, so the claim rewrites IdCaProfile with the
        // value it already holds.
        await ProcessRequestAsync(requestId, current.IdCaProfile, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Updates the status directly in the database without checking the previous status and without
    /// touching entities tracked by the context.
    /// </summary>
    private static async Task ResetRequestStatusAsync(
        AlreLioDbContext db,
        Guid requestId,
        CertificateRequestStatusKind status,
        CancellationToken ct)
    {
        await db.CertificateRequests
            .Where(r => r.Id == requestId)
            .ExecuteUpdateAsync(
                s => s.SetProperty(r => r.Status, status),
                ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Does the actual issuance for one request. The conditional update from Pending to Processing
    /// is the claim, and it returns at once if no row matched. Every later exit goes through
    /// DenyAsync or FailAsync, or reaches the final Issued save. An exception thrown along the way
    /// leaves the row Processing until the stale reset in ProcessPendingRequestAsync.
    /// </summary>
    private async Task ProcessRequestAsync(Guid requestId, Guid? caProfileId, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The WHERE clause includes Status == Pending, so when two workers race on the same
        // request the single UPDATE lets only one of them see a count of 1.
        var claimQuery = db.CertificateRequests
            .Where(r => r.Id == requestId && r.Status == CertificateRequestStatusKind.Pending);

        int claimed;
        if (caProfileId.HasValue)
        {
            claimed = await claimQuery
                .ExecuteUpdateAsync(
                    s => s.SetProperty(r => r.Status, CertificateRequestStatusKind.Processing)
                        .SetProperty(r => r.IdCaProfile, caProfileId),
                    ct)
                .ConfigureAwait(false);
        }
        else
        {
            claimed = await claimQuery
                .ExecuteUpdateAsync(
                    s => s.SetProperty(r => r.Status, CertificateRequestStatusKind.Processing),
                    ct)
                .ConfigureAwait(false);
        }

        // Zero affected rows means another worker claimed the request or its status changed since
        // it was read; that is not treated as an error.
        if (claimed == 0)
        {
            return;
        }

        // This read is tracked, unlike the earlier ones, because the later status, failure and
        // backend changes are written through this entity with SaveChanges.
        var request = await db.CertificateRequests
            .FirstAsync(r => r.Id == requestId, ct)
            .ConfigureAwait(false);

        var appConfig = _configuration.LoadConfiguration();
        var sans = CertificateAuthorityOrchestrator.ParseSubjectAlternativeNames(request.SubjectAlternativeNamesJson);
        // Only the DNS domain id is taken from the configuration-built subject; the primary name
        // and SANs come from the stored row.
        var storedSubjectRequest = CertificateSubjectRequestBuilder.FromPrimaryDNSName(
            appConfig,
            request.PrimaryDNSName);
        var subject = new CertificateSubjectRequest
        {
            PrimaryDNSName = request.PrimaryDNSName,
            IdDNSDomain = storedSubjectRequest.IdDNSDomain,
            SubjectAlternativeNames = sans,
        };

        // Rows linked to a managed certificate get a decision built from the configured TLS
        // binding, which throws if no binding exists. Other rows are evaluated again by the policy
        // evaluator, so policy changes made since submission apply at processing time.
        var policyDecision = request.IdManagedCertificate is not null
            ? ResolveManagementPolicyDecision(appConfig, request)
            : await _policyEvaluator.EvaluateAsync(request.IdAgent, CertificatePolicyActionKind.Issue, subject, ct).ConfigureAwait(false);

        if (!policyDecision.Allowed)
        {
            // A policy refusal at this stage ends as Denied, not Failed, with the evaluator's
            // reason rewritten for operators.
            await DenyAsync(
                    db,
                    request,
                    CertificateIssueAuthorizationEvaluator.ToOperatorDenyReason(
                        policyDecision.DenyReason,
                        request.PrimaryDNSName),
                    ct)
                .ConfigureAwait(false);
            return;
        }

        var effectiveBinding = CertificateIssuanceBindingSupport.ResolveForIssuance(
            appConfig,
            subject,
            policyDecision);

        string? csrPem = null;
        string? generatedKeyPem = null;
        // A stored CSR is decrypted and used as-is. Without one, a key and CSR are generated on
        // the server unless the row says ClientSuppliedCsr; such a row without a stored secret
        // leaves both values null when they are passed to the CA orchestrator.
        if (request.IdCsrSecret is { } csrSecretId)
        {
            var secret = await db.EncryptedSecrets
                .AsNoTracking()
                .FirstAsync(s => s.Id == csrSecretId, ct)
                .ConfigureAwait(false);
            csrPem = EncryptedSecretFactory.DecryptUtf8(secret, _kmc);
        }
        else if (request.KeySource != CertificateKeySourceKind.ClientSuppliedCsr)
        {
            // Stored subject overrides are merged with the policy's CSR defaults for the primary
            // name before the CSR is built.
            var overrides = CsrSubjectOverrideSerialization.Deserialize(request.CsrSubjectOverrideJson);
            var defaults = ClientCsrSubjectOptions.Merge(policyDecision.CsrSubjectDefaults, overrides, request.PrimaryDNSName);
            // Unlike submission, the effective algorithm here is combined from the resolved
            // binding's algorithm and the policy's, and the row's algorithm is then resolved
            // against it.
            var csrKeyAlgorithm = CertificateKeyAlgorithmResolution.ResolveGenerationKeyAlgorithm(
                request.KeyAlgorithm,
                CertificateKeyAlgorithmResolution.ResolveEffectiveKeyAlgorithm(
                    effectiveBinding.KeyAlgorithm,
                    policyDecision.KeyAlgorithm),
                policyDecision.KeyAlgorithm);

            try
            {
                (csrPem, generatedKeyPem) = TlsCsrGenerator.Generate(request.PrimaryDNSName, [request.PrimaryDNSName, .. sans], csrKeyAlgorithm, defaults);
            }
            catch (ArgumentException)
            {
                await FailAsync(
                        db,
                        request,
                        "CSR subject is invalid. Check policy CSR defaults and agent subject fields.",
                        ct)
                    .ConfigureAwait(false);
                return;
            }
        }

        // When a profile id was passed in, the claim already wrote it to the row, so both sides of
        // the fallback hold the same value in that case.
        var issuance = await _caOrchestrator.IssueAsync(
                requestId,
                caProfileId ?? request.IdCaProfile,
                effectiveBinding,
                csrPem,
                generatedKeyPem,
                sans,
                ct)
            .ConfigureAwait(false);
        if (!issuance.Succeeded)
        {
            await FailAsync(
                    db,
                    request,
                    CertificateIssuanceBindingSupport.DescribeIssuanceFailure(
                        request.PrimaryDNSName,
                        issuance.ErrorMessage),
                    ct)
                .ConfigureAwait(false);
            return;
        }

        // The backend is saved right away so the row records which backend issued even if a later
        // step marks the request Failed.
        if (issuance.BackendIdUsed is { } backendUsed && backendUsed != Guid.Empty)
        {
            request.IdCaProfileBackendUsed = backendUsed;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }

        // The storage path is rebuilt from the primary name and request id rather than taken from
        // the issuance result, and the chain file at that path must pass validation before
        // anything is recorded.
        var storagePath = CertificateStoragePaths.BuildRelativePath(request.PrimaryDNSName, request.Id);
        if (!TryValidateStoredCertificate(storagePath, out var validationError))
        {
            await FailAsync(
                    db,
                    request,
                    CertificateIssuanceBindingSupport.DescribeIssuanceFailure(
                        request.PrimaryDNSName,
                        validationError),
                    ct)
                .ConfigureAwait(false);
            return;
        }

        // A null id means no managed certificate could be found or created. The certificate files
        // then stay on disk, but the request ends Failed and no certificate row is recorded.
        var managedCertificateId = await EnsureManagedCertificateAsync(
                db,
                request,
                policyDecision,
                effectiveBinding,
                ct)
            .ConfigureAwait(false);
        if (managedCertificateId is null)
        {
            await FailAsync(
                    db,
                    request,
                    CertificateIssuanceBindingSupport.DescribeIssuanceFailure(
                        request.PrimaryDNSName,
                        "The certificate was stored but could not be registered in the catalogue. Ensure the parent DNS domain exists."),
                    ct)
                .ConfigureAwait(false);
            return;
        }

        string? csrForThumbprint = null;
        // The CSR secret is decrypted a second time to compute the CSR public-key thumbprint and
        // the requested subject. For server-generated keys there is no secret and the value stays
        // null.
        if (request.IdCsrSecret is { } csrIdForThumbprint)
        {
            var secret = await db.EncryptedSecrets
                .AsNoTracking()
                .FirstAsync(s => s.Id == csrIdForThumbprint, ct)
                .ConfigureAwait(false);
            csrForThumbprint = EncryptedSecretFactory.DecryptUtf8(secret, _kmc);
        }

        var materialMetadata = CertificatePersistenceService.ReadMetadataFromStorage(
            _acmePaths.GetResolvedStoragePath(),
            storagePath);
        if (materialMetadata is null)
        {
            await FailAsync(
                    db,
                    request,
                    CertificateIssuanceBindingSupport.DescribeIssuanceFailure(
                        request.PrimaryDNSName,
                        "The stored certificate file could not be read."),
                    ct)
                .ConfigureAwait(false);
            return;
        }

        var requestedSubject = CsrSubjectOverrideSerialization.Deserialize(request.CsrSubjectOverrideJson);
        // The subject resolved from the CSR and requested fields is preferred; the subject read
        // from the stored certificate file is used only when this resolves to null.
        var issuedSubject = CertificateRequestedSubjectResolver.Resolve(
            csrForThumbprint,
            policyDecision.CsrSubjectDefaults,
            requestedSubject,
            request.PrimaryDNSName);

        // The recorded algorithm falls back from the row to the policy and finally to RSA 2048.
        // Example: row Unspecified and policy Unspecified gives Rsa2048; row Unspecified and
        // policy set gives the policy's value.
        var recordedKeyAlgorithm = request.KeyAlgorithm;
        if (recordedKeyAlgorithm == CertificateKeyAlgorithmKind.Unspecified)
        {
            recordedKeyAlgorithm = policyDecision.KeyAlgorithm;
        }

        if (recordedKeyAlgorithm == CertificateKeyAlgorithmKind.Unspecified)
        {
            recordedKeyAlgorithm = CertificateKeyAlgorithmKind.Rsa2048;
        }

        var certificateId = await _certificatePersistence.RecordIssuedAsync(
                new RecordCertificateRequest
                {
                    RequestId = request.Id,
                    AgentId = request.IdAgent,
                    ManagedCertificateId = managedCertificateId,
                    PrimaryDNSName = request.PrimaryDNSName,
                    KeySource = request.KeySource,
                    KeyAlgorithm = recordedKeyAlgorithm,
                    StorageRelativePath = storagePath,
                    NotBeforeUtc = materialMetadata.NotBeforeUtc,
                    NotAfterUtc = materialMetadata.NotAfterUtc,
                    CertificateThumbprintSha256 = materialMetadata.CertificateThumbprintSha256,
                    CsrPublicKeyThumbprintSha256 = CsrPublicKeyFingerprint.TryComputeSha256FromCsrPem(csrForThumbprint),
                    IssuedSubject = issuedSubject ?? materialMetadata.Subject,
                },
                ct)
            .ConfigureAwait(false);

        // The backend from the issuance result is passed here, which may be null when the
        // orchestrator reported none.
        await _caStateOrchestrator.SeedInitialStateAsync(
                certificateId,
                issuance.BackendIdUsed,
                ct)
            .ConfigureAwait(false);

        // Handlers are resolved from the service provider on each completion, and each one is
        // awaited in turn; a throwing handler stops the loop and leaves the row Processing with
        // its certificate already recorded.
        foreach (var handler in _serviceProvider.GetServices<ICertificateIssuanceCompletionHandler>())
        {
            await handler.OnCertificateIssuedAsync(certificateId, request.Id, ct).ConfigureAwait(false);
        }

        // The row becomes Issued only after the certificate is recorded, its state is seeded and
        // the handlers have run. If the process stops before this save, reconciliation finds the
        // live certificate and finalizes it, running seeding and handlers a second time.
        request.Status = CertificateRequestStatusKind.Issued;
        request.IdManagedCertificate = managedCertificateId.Value;
        request.IdCaProfileBackendUsed = issuance.BackendIdUsed;
        request.CompletedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        // Configuration is reloaded only after the Issued status has been saved.
        _configuration.ReloadConfiguration();
    }

    /// <summary>
    /// Completes a request whose certificate row already exists. It returns if the request or a
    /// live certificate is missing. It fills in an unknown backend from the CA profile where it
    /// can, seeds CA state, runs every completion handler, and saves only when something changed.
    /// </summary>
    private async Task FinalizeIssuanceCompletionAsync(Guid requestId, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var request = await db.CertificateRequests
            .FirstOrDefaultAsync(r => r.Id == requestId, ct)
            .ConfigureAwait(false);

        if (request is null)
        {
            return;
        }

        var certificateId = await db.Certificates
            .AsNoTracking()
            .Where(c => c.IdCertificateRequest == requestId && c.DeletedAt == null)
            .Select(c => c.Id)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        if (certificateId == Guid.Empty)
        {
            return;
        }

        var backendResolved = false;
        // The backend is looked up only when none was recorded and the row has a profile; a lookup
        // that finds nothing leaves it null for seeding.
        if (request.IdCaProfileBackendUsed is null && request.IdCaProfile is not null)
        {
            var profileBackend = await CertificateAuthorityOrchestrator
                .TryResolveCatalogueBackendAsync(db, request.IdCaProfile, null, ct)
                .ConfigureAwait(false);
            if (profileBackend is not null)
            {
                request.IdCaProfileBackendUsed = profileBackend.Id;
                backendResolved = true;
            }
        }

        await _caStateOrchestrator
            .SeedInitialStateAsync(certificateId, request.IdCaProfileBackendUsed, ct)
            .ConfigureAwait(false);

        foreach (var handler in _serviceProvider.GetServices<ICertificateIssuanceCompletionHandler>())
        {
            await handler
                .OnCertificateIssuedAsync(certificateId, requestId, ct)
                .ConfigureAwait(false);
        }

        // The ??= keeps a completion time recorded by an earlier attempt. The configuration is
        // reloaded only when the status actually changes, not when just the backend was filled in.
        if (request.Status != CertificateRequestStatusKind.Issued)
        {
            request.Status = CertificateRequestStatusKind.Issued;
            request.CompletedAtUtc ??= DateTime.UtcNow;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            _configuration.ReloadConfiguration();
        }
        else if (backendResolved)
        {
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Marks the tracked request Denied and saves. The save also writes any other pending changes
    /// on the same context.
    /// </summary>
    private static async Task DenyAsync(
        AlreLioDbContext db,
        CertificateRequestEntity request,
        string reason,
        CancellationToken ct)
    {
        request.Status = CertificateRequestStatusKind.Denied;
        request.FailureReason = reason;
        request.CompletedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Same as DenyAsync but with Failed status. Both end the request and set its completion time
    /// to now.
    /// </summary>
    private static async Task FailAsync(
        AlreLioDbContext db,
        CertificateRequestEntity request,
        string reason,
        CancellationToken ct)
    {
        request.Status = CertificateRequestStatusKind.Failed;
        request.FailureReason = reason;
        request.CompletedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false with an operator-facing message when the path is blank, the full-chain file is
    /// missing, the text has no PEM certificate marker, or the first certificate's NotAfter is not
    /// later than now. Any exception while reading or parsing maps to the unreadable-file message.
    /// </summary>
    private bool TryValidateStoredCertificate(string? storageRelativePath, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(storageRelativePath))
        {
            error = "The certificate authority reported success but no certificate files were stored.";
            return false;
        }

        var fullChainPath = CertificateStoragePaths.FullChainPath(
            _acmePaths.GetResolvedStoragePath(),
            storageRelativePath);
        if (!File.Exists(fullChainPath))
        {
            error = "The certificate authority reported success but no certificate files were stored.";
            return false;
        }

        try
        {
            var pem = File.ReadAllText(fullChainPath);
            if (string.IsNullOrWhiteSpace(pem) || !pem.Contains("BEGIN CERTIFICATE", StringComparison.Ordinal))
            {
                error = "The stored certificate file is empty or invalid.";
                return false;
            }

            // CreateFromPem reads the first certificate in the chain text, so only that
            // certificate's expiry is checked.
            using var certificate = System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPem(pem);
            if (certificate.NotAfter <= DateTime.UtcNow)
            {
                error = "The stored certificate is already expired.";
                return false;
            }
        }
        catch (Exception)
        {
            error = "The stored certificate file could not be read.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Builds the decision for managed-certificate requests from configuration alone. It throws
    /// when no effective TLS binding exists for the name. The row's SANs replace the configured
    /// subject's SANs only when the row has at least one.
    /// </summary>
    private static PolicyDecision ResolveManagementPolicyDecision(AppConfig appConfig, CertificateRequestEntity request)
    {
        var binding = appConfig.FindEffectiveTlsCertificate(request.PrimaryDNSName);
        if (binding is null)
        {
            throw new InvalidOperationException(
                $"Managed certificate configuration for {request.PrimaryDNSName} was not found.");
        }

        var subject = CertificateSubjectRequestBuilder.FromPrimaryDNSName(appConfig, request.PrimaryDNSName);
        var requestedSans = CertificateAuthorityOrchestrator.ParseSubjectAlternativeNames(request.SubjectAlternativeNamesJson);
        if (requestedSans.Count > 0)
        {
            subject = new CertificateSubjectRequest
            {
                PrimaryDNSName = subject.PrimaryDNSName,
                IdDNSDomain = subject.IdDNSDomain,
                SubjectAlternativeNames = requestedSans,
            };
        }

        return CertificateManagementIssuanceService.BuildManagementPolicyDecision(
            binding,
            subject,
            appConfig);
    }

    /// <summary>
    /// Resolves the managed certificate id in this order: the id already on the row, a non-deleted
    /// entry with the same primary name ignoring case, a new entry under the policy's DNS domain,
    /// or a new entry under the binding's parent domain looked up by name. It returns null when
    /// none of these applies.
    /// </summary>
    private static async Task<Guid?> EnsureManagedCertificateAsync(
        AlreLioDbContext db,
        CertificateRequestEntity request,
        PolicyDecision policyDecision,
        EffectiveTlsCertificate binding,
        CancellationToken ct)
    {
        if (request.IdManagedCertificate is not null)
        {
            return request.IdManagedCertificate;
        }

        // Comparing lowered names makes the match case-insensitive, so "Host.Example" finds an
        // entry stored as "host.example".
        var existing = await db.ManagedCertificates
            .FirstOrDefaultAsync(
                c => c.DeletedAt == null
                    && c.PrimaryDNSName.ToLower() == request.PrimaryDNSName.ToLower(),
                ct)
            .ConfigureAwait(false);

        if (existing is not null)
        {
            return existing.Id;
        }

        if (policyDecision.IdDNSDomain is not null)
        {
            var idDnsDomain = policyDecision.IdDNSDomain;
            var managed = new ManagedCertificateEntity
            {
                Id = Guid.NewGuid(),
                IdDNSDomain = idDnsDomain.Value,
                PrimaryDNSName = request.PrimaryDNSName,
                SubjectAlternativeNamesJson = request.SubjectAlternativeNamesJson,
                KeySource = request.KeySource,
                KeyCustody = CertificateKeyCustodyResolution.ResolveEffectiveKeyCustody(
                    binding.KeyCustody,
                    policyDecision.KeyCustody),
                KeyAlgorithm = CertificateKeyAlgorithmResolution.ResolveEffectiveKeyAlgorithm(
                    binding.KeyAlgorithm,
                    policyDecision.KeyAlgorithm),
                IdCaProfile = request.IdCaProfile,
            };

            db.ManagedCertificates.Add(managed);
            // Saved immediately so the new id exists in the database before the certificate row
            // that references it is recorded.
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            return managed.Id;
        }

        if (string.IsNullOrWhiteSpace(binding.ParentDNSDomainName))
        {
            return null;
        }

        // The configured parent domain name is trimmed and lowered before matching against the DNS
        // domain table, so whitespace and case differences do not prevent a match.
        var parentDomainId = await db.DNSDomains
            .AsNoTracking()
            .Where(d => d.DNSName.ToLower() == binding.ParentDNSDomainName!.Trim().ToLower())
            .Select(d => (Guid?)d.Id)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        if (parentDomainId is null)
        {
            return null;
        }

        var managedFromConfig = new ManagedCertificateEntity
        {
            Id = Guid.NewGuid(),
            IdDNSDomain = parentDomainId.Value,
            PrimaryDNSName = request.PrimaryDNSName,
            SubjectAlternativeNamesJson = request.SubjectAlternativeNamesJson,
            KeySource = request.KeySource,
            KeyCustody = CertificateKeyCustodyResolution.ResolveEffectiveKeyCustody(
                binding.KeyCustody,
                policyDecision.KeyCustody),
            KeyAlgorithm = CertificateKeyAlgorithmResolution.ResolveEffectiveKeyAlgorithm(
                binding.KeyAlgorithm,
                policyDecision.KeyAlgorithm),
            IdCaProfile = request.IdCaProfile,
        };

        db.ManagedCertificates.Add(managedFromConfig);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return managedFromConfig.Id;
    }

    /// <summary>
    /// Exposes only id, name, status, failure reason and timestamps; SANs, key settings and CSR
    /// data are not returned to the client.
    /// </summary>
    private static CertificateRequestStatus ToStatus(CertificateRequestEntity row)
        => new()
        {
            RequestId = row.Id,
            PrimaryDNSName = row.PrimaryDNSName,
            Status = row.Status,
            FailureReason = row.FailureReason,
            CreatedAtUtc = row.CreatedAtUtc,
            CompletedAtUtc = row.CompletedAtUtc,
        };

    /// <summary>
    /// Checks the request against the policy key source. ClientSuppliedCsr needs a CSR and no
    /// server-key flag, so sending both fails. ServerGenerated fails when a CSR is sent, whatever
    /// the flag says. Either needs a CSR or the flag. Any other policy value passes unchecked.
    /// </summary>
    internal static void ValidateKeySourceAgainstPolicy(
        CertificateKeySourceKind policyKeySource,
        string? csrPem,
        bool generateKeyOnServer)
    {
        var hasClientCsr = !string.IsNullOrWhiteSpace(csrPem);

        if (policyKeySource == CertificateKeySourceKind.ClientSuppliedCsr)
        {
            if (generateKeyOnServer || !hasClientCsr)
            {
                throw new InvalidOperationException(
                    "Issuance requires a client-supplied CSR for this policy. Submit a CSR from the agent or change the policy key source.");
            }

            return;
        }

        if (policyKeySource == CertificateKeySourceKind.ServerGenerated && hasClientCsr)
        {
            throw new InvalidOperationException(
                "Issuance requires a server-generated key for this policy. Do not send a CSR, or change the policy key source.");
        }

        if (policyKeySource == CertificateKeySourceKind.Either && !hasClientCsr && !generateKeyOnServer)
        {
            throw new InvalidOperationException(
                "Issuance requires a client-supplied CSR or an explicit server-generated key request when policy key source is either.");
        }
    }

    /// <summary>
    /// A non-blank CSR always wins, then the server-key flag. Either with neither gives
    /// ClientSuppliedCsr, a case ValidateKeySourceAgainstPolicy already rejects during submission.
    /// Otherwise the policy value is returned; for example, a ServerGenerated policy with no CSR
    /// and the flag off gives ServerGenerated.
    /// </summary>
    internal static CertificateKeySourceKind ResolveKeySource(
        CertificateKeySourceKind policyKeySource,
        string? csrPem,
        bool generateKeyOnServer)
    {
        if (!string.IsNullOrWhiteSpace(csrPem))
        {
            return CertificateKeySourceKind.ClientSuppliedCsr;
        }

        if (generateKeyOnServer)
        {
            return CertificateKeySourceKind.ServerGenerated;
        }

        if (policyKeySource == CertificateKeySourceKind.Either)
        {
            return CertificateKeySourceKind.ClientSuppliedCsr;
        }

        return policyKeySource;
    }

    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly IKeyManagementCore _kmc;
    private readonly IAlreLioConfigurationService _configuration;
    private readonly IAcmeStoragePaths _acmePaths;
    private readonly IPolicyEvaluator _policyEvaluator;
    /// <summary>
    /// Held as the concrete class; besides the IssueAsync instance call, its static helpers are
    /// also used for parsing SANs and resolving the catalogue backend.
    /// </summary>
    private readonly CertificateAuthorityOrchestrator _caOrchestrator;
    private readonly CertificateCaStateOrchestrator _caStateOrchestrator;
    private readonly ICertificatePersistenceService _certificatePersistence;
    private readonly ICertificateIssuanceTaskService _issuanceTasks;
    /// <summary>
    /// Used only to resolve all registered ICertificateIssuanceCompletionHandler instances each
    /// time an issuance completes.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
}
