/*
 * Maps the agent-facing certificate HTTP API: a health probe outside any license check, plus a
 * licensed route group for listing, metadata, issuance requests, request status, downloads and
 * renewals. Certificate routes read the caller's agent identity from the HttpContext, load
 * configuration, build a subject for the primary DNS name and ask the policy evaluator about the
 * action before calling persistence or issuance services. The issue-request handler runs its
 * checks in a fixed order: catalogue key source, policy, key algorithm, key custody, then CSR key
 * type. Once a subject exists, each of those rejections is recorded as a denied request, and the
 * response returns that request id. The private helpers share one authorization path, which fills
 * in a missing IdDNSDomain from the catalogue database before policy runs.
 */
using AlreLio.Api.Auth;
using AlreLio.Api.Licensing;
using AlreLio.Configuration;
using AlreLio.Data;
using AlreLio.Shared.Certificate;
using AlreLio.Core.Storage;
using AlreLio.Api.Endpoints.Management;
using AlreLio.Shared.Api;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Contracts;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using AlreLio.Data.Persistence.Certificate;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Api.Endpoints;

internal static class CertificateEndpoints
{
    /// <summary>
    /// Threshold for the list endpoint's ExpiringSoon flag. A certificate with 30 or fewer whole
    /// days left is flagged, and so is an already expired one, because its count is negative.
    /// </summary>
    private const int ExpiringSoonDays = 30;

    /// <summary>
    /// Registers every route. The certificate routes hang off the group returned by
    /// MapAlreLioApiGroup, so their final paths carry whatever prefix that helper adds.
    /// RequireCertificateLicense covers every route in that group but not /health.
    /// </summary>
    public static void MapAlreLioEndpoints(this WebApplication app)
    {
        // Mapped directly on the app rather than on the group, so it answers without an agent
        // identity or a certificate license.
        app.MapGet("/health", () => Results.Ok(new { Status = "healthy", Timestamp = DateTime.UtcNow }))
            .WithSummary("Health check")
            .WithTags("Health");

        RouteGroupBuilder group = app.MapAlreLioApiGroup("/certificates")
            .RequireCertificateLicense();

        // Intersects two sources: the names policy lets this client download, and the latest
        // certificate per primary DNS name stored for the client. A certificate is listed only
        // when it appears in both.
        group.MapGet("/", async (HttpContext ctx, IPolicyEvaluator policy, ICertificatePersistenceService certificatePersistence, CancellationToken ct) =>
        {
            AgentIdentity? identity = AgentAuthorization.GetIdentity(ctx);
            // A missing agent identity gives 401 before any policy or persistence call is made.
            if (identity == null) return Results.Unauthorized();

            IReadOnlyList<string> allowed = await policy.ListDownloadablePrimaryDNSNamesAsync(identity.ClientId, ct).ConfigureAwait(false);
            // Comparison ignores case, so a policy name "Example.com" still matches a stored
            // "example.com". The set also gives a constant-time lookup per certificate in the
            // filter below.
            HashSet<string> allowedSet = allowed.ToHashSet(StringComparer.OrdinalIgnoreCase);

            IReadOnlyList<AlreLio.Shared.Persistence.Catalogue.CertificateEntity> latest =
                await certificatePersistence.ListLatestPerPrimaryDNSNameForClientAsync(identity.ClientId, ct).ConfigureAwait(false);

            IEnumerable<object> items = latest
                .Where(m => allowedSet.Contains(m.PrimaryDNSName))
                .Select(m =>
                {
                    // Example: a NotAfter 10.5 days from now floors to 10, which is at most 30, so
                    // ExpiringSoon is true. A NotAfter 45 days away gives 45 and false.
                    int daysUntilExpiry = ComputeDaysUntilExpiry(m.NotAfterUtc);
                    return new
                    {
                        PrimaryDNSName = m.PrimaryDNSName,
                        NotAfter = m.NotAfterUtc,
                        DaysUntilExpiry = daysUntilExpiry,
                        ExpiringSoon = daysUntilExpiry <= ExpiringSoonDays
                    };
                });

            // items is a lazy Where/Select over the captured list and set. It is enumerated when
            // the result is serialized, after this lambda has returned.
            return Results.Ok(items);
        })
        .WithSummary("List certificates the client may download under policy")
        .WithTags("Certificates");

        // Issuance request. A request passes, in order: the name check, the catalogue key-source
        // gates, policy evaluation, the key-algorithm match, the custody-versus-algorithm check
        // and the CSR key-type check. Only after all of them is the request submitted. Each gate
        // after the name check records a denied request before it responds.
        group.MapPost("/requests", async (
                HttpContext ctx,
                CreateCertificateIssueRequest body,
                ICertificateIssuanceService issuance,
                AlreLio.Configuration.ConfigurationService configuration,
                IPolicyEvaluator policy,
                IDbContextFactory<AlreLioDbContext> dbFactory,
                CancellationToken ct) =>
            {
                AgentIdentity? identity = AgentAuthorization.GetIdentity(ctx);
                if (identity == null) return Results.Unauthorized();
                // A blank or whitespace-only name gives 400 before configuration loads. Nothing is
                // recorded, because no subject exists yet.
                if (string.IsNullOrWhiteSpace(body.PrimaryDNSName))
                {
                    return Results.BadRequest(new { message = "PrimaryDNSName is required." });
                }

                AppConfig config = configuration.LoadConfiguration();
                // The trimmed name drives both subject building and the binding lookup, so
                // surrounding whitespace cannot cause a missed catalogue entry.
                string normalizedPrimary = body.PrimaryDNSName.Trim();
                CertificateSubjectRequest subject = CertificateSubjectRequestBuilder.FromPrimaryDNSName(config, normalizedPrimary);
                // A null binding means the name has no effective catalogue entry. The key-source
                // gates below are then skipped, and custody and algorithm fall back to their
                // neutral values further down.
                EffectiveTlsCertificate? binding = config.FindEffectiveTlsCertificate(normalizedPrimary);

                // Caller-supplied SANs replace the configured ones entirely; a null or empty array
                // keeps the builder's SANs. The primary name and IdDNSDomain always come from the
                // builder.
                if (body.SubjectAlternativeNames != null && body.SubjectAlternativeNames.Length > 0)
                {
                    subject = new CertificateSubjectRequest
                    {
                        PrimaryDNSName = subject.PrimaryDNSName,
                        SubjectAlternativeNames = body.SubjectAlternativeNames,
                        IdDNSDomain = subject.IdDNSDomain
                    };
                }

                if (binding != null)
                {
                    // ServerGenerated requires GenerateKeyOnServer to be true and no CSR. For
                    // example, GenerateKeyOnServer true together with a non-blank CsrPem is still
                    // denied.
                    if (binding.KeySource == CertificateKeySourceKind.ServerGenerated &&
                        (!body.GenerateKeyOnServer || !string.IsNullOrWhiteSpace(body.CsrPem)))
                    {
                        // The denial is recorded before responding so that the 422 body can carry
                        // the request id that operators see.
                        Guid deniedServerGenerated = await issuance.RecordDeniedIssueRequestAsync(
                            identity.ClientId,
                            subject,
                            "Issuance is denied because the certificate is configured for server-generated keys. Do not submit a CSR; request a server-generated key instead.",
                            ct).ConfigureAwait(false);
                        return Results.Json(
                            new
                            {
                                message = "Issuance requires a server-generated key for this certificate.",
                                requestId = deniedServerGenerated
                            },
                            statusCode: StatusCodes.Status422UnprocessableEntity);
                    }

                    // The mirror case: ClientSuppliedCsr requires GenerateKeyOnServer to be false
                    // and a non-blank CSR. A binding whose key source is neither of these two
                    // passes both gates.
                    if (binding.KeySource == CertificateKeySourceKind.ClientSuppliedCsr &&
                        (body.GenerateKeyOnServer || string.IsNullOrWhiteSpace(body.CsrPem)))
                    {
                        Guid deniedClientSupplied = await issuance.RecordDeniedIssueRequestAsync(
                            identity.ClientId,
                            subject,
                            "Issuance is denied because the certificate is configured for client-supplied keys. Submit a CSR from the agent.",
                            ct).ConfigureAwait(false);
                        return Results.Json(
                            new
                            {
                                message = "Issuance requires a client-supplied CSR for this certificate.",
                                requestId = deniedClientSupplied
                            },
                            statusCode: StatusCodes.Status422UnprocessableEntity);
                    }
                }

                (PolicyDecision decision, CertificateIssueDenial? issueDenial) = await CertificateIssueAuthorizationEvaluator.EvaluateIssueAsync(
                    identity.ClientId,
                    config,
                    dbFactory,
                    policy,
                    subject,
                    allowAgentReprovisionAfterCatalogueRemoval: true,
                    ct).ConfigureAwait(false);

                // The evaluator ran with allowAgentReprovisionAfterCatalogueRemoval set to true. A
                // non-null denial carries an operator-facing reason, which is stored, and a
                // separate agent-facing message, which is returned.
                if (issueDenial != null)
                {
                    Guid requestId = await issuance.RecordDeniedIssueRequestAsync(
                        identity.ClientId,
                        subject,
                        issueDenial.OperatorFailureReason,
                        ct).ConfigureAwait(false);
                    // The status is picked by exact text. These messages give 422 and any other
                    // text gives 403, so the strings must stay identical to what the evaluator
                    // produces.
                    bool useUnprocessable = issueDenial.AgentError == "Issuance is not allowed. The policy key source conflicts with the certificate configuration."
                        || issueDenial.AgentError == "Issuance is not allowed. The policy key custody conflicts with the certificate configuration."
                        || issueDenial.AgentError == "Issuance is not allowed. This agent cannot meet the required key custody tier."
                        || issueDenial.AgentError == "Issuance is not allowed. The requested key algorithm conflicts with the certificate configuration."
                        || issueDenial.AgentError == "Issuance is not allowed. The requested key algorithm does not match the required key algorithm."
                        || issueDenial.AgentError == "Issuance is not allowed. The CSR key type does not match the required key algorithm."
                        || issueDenial.AgentError == "Issuance is not allowed. TPM required key custody cannot store this key algorithm on the agent."
                        || issueDenial.AgentError == "Issuance is not available because this certificate was removed from the catalogue.";
                    return Results.Json(
                        new { message = issueDenial.AgentError, requestId },
                        statusCode: useUnprocessable ? StatusCodes.Status422UnprocessableEntity : StatusCodes.Status403Forbidden);
                }

                // With no binding, custody falls back to Either and the algorithm to
                // Unspecified, leaving policy's values to decide through the resolvers.
                CertificateKeyCustodyKind bindingCustody = binding?.KeyCustody ?? CertificateKeyCustodyKind.Either;
                // Custody merges the catalogue binding's value with the policy decision's value
                // through the shared resolver, which the metadata endpoint below also uses.
                CertificateKeyCustodyKind effectiveCustody = CertificateKeyCustodyResolution.ResolveEffectiveKeyCustody(
                    bindingCustody,
                    decision.KeyCustody);

                CertificateKeyAlgorithmKind bindingAlgorithm = binding?.KeyAlgorithm ?? CertificateKeyAlgorithmKind.Unspecified;
                CertificateKeyAlgorithmKind effectiveAlgorithm = CertificateKeyAlgorithmResolution.ResolveEffectiveKeyAlgorithm(
                    bindingAlgorithm,
                    decision.KeyAlgorithm);

                // A request body without KeyAlgorithm counts as Unspecified, which is then checked
                // against the effective algorithm.
                CertificateKeyAlgorithmKind requestedAlgorithm = body.KeyAlgorithm ?? CertificateKeyAlgorithmKind.Unspecified;
                if (!CertificateKeyAlgorithmResolution.RequestSatisfiesEffectiveKeyAlgorithm(requestedAlgorithm, effectiveAlgorithm))
                {
                    // For an Unspecified request, the operator message names the algorithm
                    // issuance would resolve to from the effective one. Otherwise it names the
                    // algorithm the client asked for.
                    CertificateKeyAlgorithmKind operatorExpected = requestedAlgorithm == CertificateKeyAlgorithmKind.Unspecified
                        ? CertificateKeyAlgorithmResolution.ResolveIssueKeyAlgorithm(CertificateKeyAlgorithmKind.Unspecified, effectiveAlgorithm)
                        : requestedAlgorithm;
                    string keyMismatchReason = CertificateIssueDenialMessages.OperatorKeyAlgorithmMismatch(operatorExpected, effectiveAlgorithm);
                    Guid deniedKeyAlgorithm = await issuance.RecordDeniedIssueRequestAsync(
                        identity.ClientId,
                        subject,
                        keyMismatchReason,
                        ct).ConfigureAwait(false);
                    // The agent text here matches one of the 422 strings listed above, so both
                    // paths report this conflict the same way.
                    return Results.Json(
                        new
                        {
                            message = "Issuance is not allowed. The requested key algorithm does not match the required key algorithm.",
                            requestId = deniedKeyAlgorithm
                        },
                        statusCode: StatusCodes.Status422UnprocessableEntity);
                }

                // The generation algorithm is derived from the request, the effective algorithm
                // and policy's raw algorithm. It drives the custody and CSR checks below, while
                // submission still receives requestedAlgorithm.
                CertificateKeyAlgorithmKind generationAlgorithm = CertificateKeyAlgorithmResolution.ResolveGenerationKeyAlgorithm(
                    requestedAlgorithm,
                    effectiveAlgorithm,
                    decision.KeyAlgorithm);

                // Checks whether the effective custody can hold a key of the generation algorithm.
                // A failure is reported as a TPM custody limitation.
                if (!CertificateKeyCustodyResolution.ClientSuppliedIssueSatisfiesKeyCustody(
                        effectiveCustody,
                        generationAlgorithm))
                {
                    Guid deniedTpmClientSuppliedUnsupported = await issuance.RecordDeniedIssueRequestAsync(
                        identity.ClientId,
                        subject,
                        CertificateIssueDenialMessages.OperatorTpmRequiredKeyAlgorithmUnsupported(generationAlgorithm),
                        ct).ConfigureAwait(false);
                    return Results.Json(
                        new
                        {
                            message = "Issuance is not allowed. TPM required key custody cannot store this key algorithm on the agent.",
                            requestId = deniedTpmClientSuppliedUnsupported
                        },
                        statusCode: StatusCodes.Status422UnprocessableEntity);
                }

                // CSR inspection runs only when a CSR is present; server-generated requests skip
                // it.
                if (!string.IsNullOrWhiteSpace(body.CsrPem))
                {
                    CertificateKeyAlgorithmKind? csrDetected = CertificateCsrKeyAlgorithmInspector.TryDetectKeyAlgorithm(body.CsrPem);
                    // When the key type cannot be detected, the result is null and the request
                    // passes this gate. Only a detected key type that differs from the generation
                    // algorithm is denied.
                    if (csrDetected.HasValue && csrDetected.Value != generationAlgorithm)
                    {
                        Guid deniedCsrKeyType = await issuance.RecordDeniedIssueRequestAsync(
                            identity.ClientId,
                            subject,
                            CertificateIssueDenialMessages.OperatorCsrKeyAlgorithmMismatch(generationAlgorithm),
                            ct).ConfigureAwait(false);
                        return Results.Json(
                            new
                            {
                                message = "Issuance is not allowed. The CSR key type does not match the required key algorithm.",
                                requestId = deniedCsrKeyType
                            },
                            statusCode: StatusCodes.Status422UnprocessableEntity);
                    }
                }

                // Only InvalidOperationException from submission is turned into a recorded denial.
                // Other exceptions propagate out of the handler.
                try
                {
                    // requestedBy is the client id in "D" form, hyphenated without braces. The
                    // ASP.NET trace identifier serves as the correlation id, and the binding's
                    // algorithm is passed as the catalogue algorithm, Unspecified when there is no
                    // binding.
                    Guid requestId = await issuance.SubmitIssueRequestAsync(
                        identity.ClientId,
                        subject,
                        body.CsrPem,
                        body.GenerateKeyOnServer,
                        requestedAlgorithm,
                        decision,
                        csrSubjectOverrides: MapCsrSubjectOverrides(body.CsrSubjectOverrides),
                        requestedBy: identity.ClientId.ToString("D"),
                        correlationId: ctx.TraceIdentifier,
                        trigger: CertificateIssueTaskTriggerKind.Agent,
                        managedCertificateId: null,
                        catalogueKeyAlgorithm: bindingAlgorithm,
                        ct).ConfigureAwait(false);
                    // Returns 202 with a Location header pointing at the status route below, built
                    // through AlreLioApiRoutes so that it carries the API prefix.
                    return Results.Accepted(
                        AlreLioApiRoutes.Route($"/certificates/requests/{requestId}"),
                        new { requestId });
                }
                catch (InvalidOperationException ex)
                {
                    // The raw exception message is mapped to a safe reason before it is stored or
                    // returned to the agent.
                    string safeReason = ManagementApiErrors.MapInvalidOperation(ex.Message);
                    Guid requestId = await issuance.RecordDeniedIssueRequestAsync(
                        identity.ClientId,
                        subject,
                        safeReason,
                        ct).ConfigureAwait(false);
                    return Results.Json(
                        new { message = safeReason, requestId },
                        statusCode: StatusCodes.Status422UnprocessableEntity);
                }
            })
            .WithSummary("Request TLS certificate issuance under policy")
            .WithTags("Certificates");

        // Records a denial the agent decided locally. It runs no policy or binding checks, only
        // the identity and name checks, then the record is written.
        group.MapPost("/requests/agent-denied", async (
                HttpContext ctx,
                AgentRecordIssueDenialRequest body,
                ICertificateIssuanceService issuance,
                AlreLio.Configuration.ConfigurationService configuration,
                CancellationToken ct) =>
            {
                AgentIdentity? identity = AgentAuthorization.GetIdentity(ctx);
                if (identity == null) return Results.Unauthorized();
                if (string.IsNullOrWhiteSpace(body.PrimaryDNSName))
                {
                    return Results.BadRequest(new { message = "PrimaryDNSName is required." });
                }

                AppConfig config = configuration.LoadConfiguration();
                string normalizedPrimary = body.PrimaryDNSName.Trim();
                CertificateSubjectRequest subject = CertificateSubjectRequestBuilder.FromPrimaryDNSName(config, normalizedPrimary);
                // The agent's free-text DenyReason goes through MapAgentLocalIssueDenial before it
                // is persisted.
                string safeReason = ManagementApiErrors.MapAgentLocalIssueDenial(body.DenyReason);
                // The Try method may return null. The response is then still 200, with a null
                // requestId.
                Guid? requestId = await issuance.TryRecordAgentDeniedIssueRequestAsync(
                    identity.ClientId,
                    subject,
                    safeReason,
                    ct).ConfigureAwait(false);
                // Results.Json without a status code returns 200.
                return Results.Json(new { requestId });
            })
            .WithSummary("Record agent-local issuance denial for operator visibility")
            .WithTags("Certificates");

        // The guid route constraint means a non-GUID segment never reaches this handler. The
        // lookup is scoped to the caller's client id, so another client's request returns 404 just
        // as a missing one does.
        group.MapGet("/requests/{requestId:guid}", async (
                Guid requestId,
                HttpContext ctx,
                ICertificateIssuanceService issuance,
                CancellationToken ct) =>
            {
                AgentIdentity? identity = AgentAuthorization.GetIdentity(ctx);
                if (identity == null) return Results.Unauthorized();

                CertificateRequestStatus? status =
                    await issuance.FindRequestForClientAsync(requestId, identity.ClientId, ct).ConfigureAwait(false);
                if (status == null) return Results.NotFound();

                return Results.Ok(new CertificateRequestStatusResponse(
                    status.RequestId,
                    status.PrimaryDNSName,
                    CertificateRequestStatusFormatting.ToJsonStatus(status.Status),
                    status.FailureReason,
                    status.CreatedAtUtc,
                    status.CompletedAtUtc));
            })
            .WithSummary("Get issuance request status for the authenticated client")
            .WithTags("Certificates");

        // Identity, ownership and file type selection happen inside the support helper. A null
        // result from it becomes 404.
        group.MapGet("/requests/{requestId:guid}/download", async (
                Guid requestId,
                HttpContext ctx,
                ICertificateStorageMaterialLoader materialLoader,
                ICertificatePersistenceService certificatePersistence,
                ICertificateCaStateService caStateService,
                ILogger<Program> logger,
                CancellationToken ct) =>
            {
                IResult? result = await CertificateFileDownloadSupport.TryDownloadAgentRequestMaterialAsync(
                    ctx,
                    requestId,
                    materialLoader,
                    certificatePersistence,
                    caStateService,
                    logger,
                    ct).ConfigureAwait(false);
                return result ?? Results.NotFound();
            })
            .WithSummary("Download issued certificate for a specific issuance request")
            .WithTags("Certificates")
            .WithDescription("Query param 'type': cert | privkey | chain | fullchain (default) | concat | pem-bundle.");

        // Metadata by name. It needs either Download or Issue permission, then returns expiry
        // details when deployable material exists, or issue metadata otherwise.
        group.MapGet("/{primaryDNSName}", async (string primaryDNSName, HttpContext ctx,
            AlreLio.Configuration.ConfigurationService configuration, IPolicyEvaluator policy,
            ICertificatePersistenceService certificatePersistence,
            IDbContextFactory<AlreLioDbContext> dbFactory,
            CancellationToken ct) =>
        {
            // Passes when either action is allowed. A caller with no identity also lands here and
            // gets 403 rather than 401.
            if (!await AuthorizeIssueOrDownloadAsync(ctx, configuration, policy, dbFactory, primaryDNSName, ct))
                return Results.Json(new { message = "You are not allowed to access this certificate." }, statusCode: StatusCodes.Status403Forbidden);

            AppConfig config = configuration.LoadConfiguration();
            // Resolves the subject again, since the authorization helper returned only a boolean.
            // This may query the catalogue a further time.
            CertificateSubjectRequest subject = await ResolveAuthorizationSubjectAsync(config, dbFactory, primaryDNSName, ct)
                .ConfigureAwait(false);

            // Identity cannot be null here, because the authorization helper returns false
            // whenever identity is missing.
            AgentIdentity identity = AgentAuthorization.GetIdentity(ctx)!;
            // The Issue decision is evaluated even for download-only callers. It supplies the CSR
            // defaults, key source and custody shown in both response shapes.
            PolicyDecision issueDecision = await policy.EvaluateAsync(
                identity.ClientId,
                CertificatePolicyActionKind.Issue,
                subject,
                ct).ConfigureAwait(false);
            CsrSubjectDefaultsResponse? csrDefaults = MapCsrSubjectDefaults(issueDecision.CsrSubjectDefaults);
            EffectiveTlsCertificate? binding = config.FindEffectiveTlsCertificate(primaryDNSName.Trim());
            // An uncatalogued name uses Either for key source, so the policy decision's value
            // dominates the resolution.
            CertificateKeySourceKind catalogueKeySource = binding?.KeySource ?? CertificateKeySourceKind.Either;
            CertificateKeySourceKind responseKeySource =
                CertificateKeySourceResolution.ResolveEffectiveKeySource(catalogueKeySource, issueDecision.KeySource);
            CertificateKeyCustodyKind catalogueKeyCustody = binding?.KeyCustody ?? CertificateKeyCustodyKind.Either;
            CertificateKeyCustodyKind responseKeyCustody =
                CertificateKeyCustodyResolution.ResolveEffectiveKeyCustody(catalogueKeyCustody, issueDecision.KeyCustody);
            string formattedKeySource = AgentResponseMapper.FormatKeySource(responseKeySource);
            string formattedKeyCustody = AgentResponseMapper.FormatKeyCustody(responseKeyCustody);

            AlreLio.Shared.Persistence.Catalogue.CertificateEntity? material =
                await certificatePersistence.FindLatestDeployableForClientAsync(identity.ClientId, primaryDNSName, ct)
                    .ConfigureAwait(false);

            // When deployable material exists, the detail response with NotAfter is returned
            // whether or not Issue is allowed.
            if (material != null)
            {
                IReadOnlyList<string> dnsNames = ResolveDNSNames(config, primaryDNSName);
                return Results.Ok(AgentResponseMapper.ToDetailResponse(
                    primaryDNSName.Trim(),
                    dnsNames,
                    material.NotAfterUtc,
                    csrDefaults,
                    formattedKeySource,
                    formattedKeyCustody));
            }

            // With no material and Issue denied, nothing useful can be shown, so the response is
            // 404. This covers download-only clients that have nothing issued yet.
            if (!issueDecision.Allowed)
                return Results.NotFound();

            // Issue metadata carries the names and key settings but no expiry, because no
            // certificate exists yet.
            return Results.Ok(AgentResponseMapper.ToIssueMetadataResponse(
                primaryDNSName.Trim(),
                ResolveDNSNames(config, primaryDNSName),
                csrDefaults,
                formattedKeySource,
                formattedKeyCustody));
        })
        .WithSummary("Get certificate metadata by primary DNS name")
        .WithTags("Certificates");

        // Download by name. It needs Download permission specifically, an issued certificate and a
        // catalogue binding, then the shared download helper streams the requested type and
        // format.
        group.MapGet("/{primaryDNSName}/download", async (
                string primaryDNSName,
                HttpContext ctx,
            ICertificateStorageMaterialLoader materialLoader,
            AlreLio.Configuration.ConfigurationService configuration,
            IPolicyEvaluator policy,
            ICertificatePersistenceService certificatePersistence,
            IDbContextFactory<AlreLioDbContext> dbFactory,
                ILogger<Program> logger,
                CancellationToken ct) =>
            {
                // Unlike the metadata route, Issue permission alone does not allow downloading.
                if (!await AuthorizeAsync(
                        ctx,
                        configuration,
                        policy,
                        dbFactory,
                        primaryDNSName,
                        CertificatePolicyActionKind.Download,
                        ct).ConfigureAwait(false))
                {
                    return Results.Json(
                        new { message = "You are not allowed to download this certificate." },
                        statusCode: StatusCodes.Status403Forbidden);
                }

                AgentIdentity identity = AgentAuthorization.GetIdentity(ctx)!;
                // This material lookup is used only to resolve the key source passed to the
                // download options.
                AlreLio.Shared.Persistence.Catalogue.CertificateEntity? material =
                    await certificatePersistence.FindLatestDeployableForClientAsync(identity.ClientId, primaryDNSName, ct)
                        .ConfigureAwait(false);

                CertificateInfo? result =
                    await CertificateFileDownloadSupport.ResolveLatestDownloadableAsync(
                        identity.ClientId,
                        primaryDNSName,
                        materialLoader,
                        certificatePersistence,
                        ct).ConfigureAwait(false);

                if (result == null)
                    return Results.NotFound();

                // The binding is required. An uncatalogued name returns 404 even when downloadable
                // material was found.
                EffectiveTlsCertificate? binding = configuration.LoadConfiguration().FindEffectiveTlsCertificate(primaryDNSName);
                if (binding == null)
                    return Results.NotFound();

                // CheckIfModifiedSince lets the helper answer conditional requests. The key source
                // is resolved from the stored material together with the binding's configured
                // source.
                return await CertificateDownloadSupport.DownloadAsync(
                    ctx,
                    result,
                    primaryDNSName,
                    new CertificateDownloadSupport.DownloadOptions
                    {
                        CheckIfModifiedSince = true,
                        KeySource = CertificateFileDownloadSupport.ResolveKeySource(
                            material,
                            binding.KeySource),
                        Logger = logger
                    },
                    ct: ct).ConfigureAwait(false);
            })
            .WithSummary("Download certificate material for a certificate")
            .WithTags("Certificates")
            .WithDescription("Query params: type (fullchain | cert | chain | privkey | concat), format (pem | pkcs12 | der | pkcs7 | jks | pkcs8). Agent sync remains PEM-only without password.");

        // Server-side renewal. The steps are policy, binding, a key-source retention check, then a
        // full Renew decision handed to catalogue issuance.
        group.MapPost("/{primaryDNSName}/renew", async (
                string primaryDNSName,
                HttpContext ctx,
                ICertificateManagementIssuanceService managementIssuance,
                AlreLio.Configuration.ConfigurationService configuration,
                IPolicyEvaluator policy,
                IDbContextFactory<AlreLioDbContext> dbFactory,
                CancellationToken ct) =>
            {
                // Renew permission is checked before the binding lookup, so unauthorized callers
                // get 403 even for uncatalogued names.
                if (!await AuthorizeAsync(
                        ctx,
                        configuration,
                        policy,
                        dbFactory,
                        primaryDNSName,
                        CertificatePolicyActionKind.Renew,
                        ct).ConfigureAwait(false))
                {
                    return Results.Json(
                        new { message = "You are not allowed to renew this certificate." },
                        statusCode: StatusCodes.Status403Forbidden);
                }

                EffectiveTlsCertificate? binding = configuration.LoadConfiguration().FindEffectiveTlsCertificate(primaryDNSName);
                if (binding == null)
                    return Results.NotFound();

                // Key sources that do not allow server-side renewal get 422, with guidance to
                // submit a CSR from the agent instead.
                if (!CertificatePrivateKeyRetention.AllowsServerSideRenewal(binding.KeySource))
                {
                    return Results.Json(
                        new
                        {
                            message =
                                "Server-side renewal is not available for this key source. Submit a new CSR from the agent, or set key source to server generated."
                        },
                        statusCode: StatusCodes.Status422UnprocessableEntity);
                }

                // Identity is not null here, because AuthorizeAsync returned true.
                AgentIdentity identity = AgentAuthorization.GetIdentity(ctx)!;
                AppConfig config = configuration.LoadConfiguration();
                CertificateSubjectRequest subject =
                    await ResolveAuthorizationSubjectAsync(config, dbFactory, primaryDNSName, ct).ConfigureAwait(false);
                // Renew is evaluated a second time because the full decision, including DenyReason
                // and key settings, is needed by issuance, while AuthorizeAsync returned only a
                // bool.
                PolicyDecision decision = await policy.EvaluateAsync(
                    identity.ClientId,
                    CertificatePolicyActionKind.Renew,
                    subject,
                    ct).ConfigureAwait(false);

                if (!decision.Allowed)
                {
                    // When policy gives no DenyReason, a fixed message is used instead.
                    return Results.Json(
                        new { message = decision.DenyReason ?? "Renewal is denied by policy." },
                        statusCode: StatusCodes.Status403Forbidden);
                }

                try
                {
                    CertificateManagementIssuanceOutcome outcome = await managementIssuance
                        .IssueAgentManagedAsync(
                            identity.ClientId,
                            binding,
                            subject,
                            decision,
                            identity.ClientId.ToString("D"),
                            ctx.TraceIdentifier,
                            ct)
                        .ConfigureAwait(false);

                    // Success returns an empty 200. A reported failure is mapped and returned as
                    // 500, because issuance ran but did not complete.
                    return outcome.Succeeded
                        ? Results.Ok()
                        : Results.Json(
                            new { message = ManagementApiErrors.MapIssuanceFailure(outcome.ErrorMessage) },
                            statusCode: StatusCodes.Status500InternalServerError);
                }
                catch (InvalidOperationException ex)
                {
                    // Invalid operations map to 422, while argument errors below map to 400. Both
                    // pass the message through the management error mappers.
                    return Results.Json(
                        new { message = ManagementApiErrors.MapInvalidOperation(ex.Message) },
                        statusCode: StatusCodes.Status422UnprocessableEntity);
                }
                catch (ArgumentException ex)
                {
                    return Results.Json(
                        new { message = ManagementApiErrors.MapArgument(ex.Message) },
                        statusCode: StatusCodes.Status400BadRequest);
                }
            })
            .WithSummary("Trigger certificate renewal via catalogue issuance")
            .WithTags("Certificates");
    }

    /// <summary>
    /// Whole days remaining until <paramref name="notAfterUtc"/>, measured against <see cref="DateTime.UtcNow"/>.
    /// Negative when already expired.
    /// </summary>
    private static int ComputeDaysUntilExpiry(DateTime notAfterUtc)
    {
        // A Local or Unspecified kind is converted with ToUniversalTime, which treats Unspecified
        // as local time. A Utc value is used as is.
        DateTime until = notAfterUtc.Kind == DateTimeKind.Utc
            ? notAfterUtc
            : notAfterUtc.ToUniversalTime();
        // Floor rounds toward negative infinity. 0.4 days left gives 0, while 0.2 days past expiry
        // gives -1 rather than the 0 that truncation would give.
        return (int)Math.Floor((until - DateTime.UtcNow).TotalDays);
    }

    /// <summary>Binding subject names for the primary DNS name, or a single-name list when not catalogued.</summary>
    private static IReadOnlyList<string> ResolveDNSNames(AppConfig config, string primaryDNSName)
    {
        // Without a binding, the result is just the trimmed input. With one, it is the binding's
        // primary name followed by its SANs in order, with no de-duplication.
        var binding = config.FindEffectiveTlsCertificate(primaryDNSName);
        if (binding == null)
            return [primaryDNSName.Trim()];

        var names = new List<string> { binding.PrimaryDNSName };
        names.AddRange(binding.SubjectAlternativeNames);
        return names;
    }

    /// <summary>
    /// Returns false both for a missing identity and for a policy denial, so callers cannot tell
    /// the two apart and always answer 403.
    /// </summary>
    private static async Task<bool> AuthorizeAsync(
        HttpContext ctx,
        AlreLio.Configuration.ConfigurationService configuration,
        IPolicyEvaluator policy,
        IDbContextFactory<AlreLioDbContext> dbFactory,
        string primaryDNSName,
        CertificatePolicyActionKind action,
        CancellationToken ct)
    {
        AgentIdentity? identity = AgentAuthorization.GetIdentity(ctx);
        if (identity == null) return false;
        AppConfig config = configuration.LoadConfiguration();
        CertificateSubjectRequest subject = await ResolveAuthorizationSubjectAsync(config, dbFactory, primaryDNSName, ct)
            .ConfigureAwait(false);
        // Only Allowed is read; the rest of the decision is discarded.
        var decision = await policy.EvaluateAsync(identity.ClientId, action, subject, ct).ConfigureAwait(false);
        return decision.Allowed;
    }

    /// <summary>
    /// Download is tried first and Issue only when Download is denied. Each attempt resolves the
    /// subject again, which may query the database, so up to two policy evaluations and lookups
    /// happen.
    /// </summary>
    private static async Task<bool> AuthorizeIssueOrDownloadAsync(
        HttpContext ctx,
        AlreLio.Configuration.ConfigurationService configuration,
        IPolicyEvaluator policy,
        IDbContextFactory<AlreLioDbContext> dbFactory,
        string primaryDNSName,
        CancellationToken ct)
    {
        // Issue policy must not imply Download. Allow metadata when either action is allowed (e.g. download-only clients).
        bool download = await AuthorizeAsync(ctx, configuration, policy, dbFactory, primaryDNSName, CertificatePolicyActionKind.Download, ct).ConfigureAwait(false);
        if (download) return true;
        return await AuthorizeAsync(ctx, configuration, policy, dbFactory, primaryDNSName, CertificatePolicyActionKind.Issue, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Subject names for policy evaluation: use <c>IdDNSDomain</c> from the catalogue row under this primary DNS name
    /// when the configuration does not supply one.
    /// </summary>
    private static async Task<CertificateSubjectRequest> ResolveAuthorizationSubjectAsync(
        AppConfig config,
        IDbContextFactory<AlreLioDbContext> dbFactory,
        string primaryDNSName,
        CancellationToken ct)
    {
        // The configuration's value wins: the database is consulted only when the builder left
        // IdDNSDomain empty.
        CertificateSubjectRequest subject = CertificateSubjectRequestBuilder.FromPrimaryDNSName(config, primaryDNSName);
        if (subject.IdDNSDomain.HasValue)
            return subject;

        // A fresh context comes from the factory and is disposed when the method returns.
        await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Matches the name by lowercasing both sides and skips soft-deleted rows. No ordering is
        // applied before FirstOrDefault, and either no row or a null IdDNSDomain yields null.
        Guid? idFromCatalogue = await db.ManagedCertificates.AsNoTracking()
            .Where(c => c.DeletedAt == null && c.PrimaryDNSName.ToLower() == primaryDNSName.Trim().ToLower())
            .Select(c => c.IdDNSDomain)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        if (idFromCatalogue.HasValue)
        {
            // Keeps the configuration's names and sets only the catalogue's IdDNSDomain.
            return new CertificateSubjectRequest
            {
                PrimaryDNSName = subject.PrimaryDNSName,
                SubjectAlternativeNames = subject.SubjectAlternativeNames,
                IdDNSDomain = idFromCatalogue
            };
        }

        return subject;
    }

    /// <summary>
    /// Returns null both when no overrides were sent and when every field is empty (HasAnyField is
    /// false). Submission then sees the same null in both cases.
    /// </summary>
    private static CsrSubjectDefaults? MapCsrSubjectOverrides(CertificateIssueCsrSubjectOverrideRequest? overrides)
    {
        if (overrides == null)
            return null;

        var defaults = new CsrSubjectDefaults(
            overrides.Organization,
            overrides.OrganizationalUnit,
            overrides.Locality,
            overrides.State,
            overrides.Country,
            overrides.CommonName);
        return defaults.HasAnyField ? defaults : null;
    }

    /// <summary>
    /// A field-by-field copy into the response type; null input stays null, so the response omits
    /// defaults when policy has none.
    /// </summary>
    private static CsrSubjectDefaultsResponse? MapCsrSubjectDefaults(CsrSubjectDefaults? defaults)
    {
        if (defaults == null)
            return null;

        return new CsrSubjectDefaultsResponse(
            defaults.Organization,
            defaults.OrganizationalUnit,
            defaults.Locality,
            defaults.State,
            defaults.Country,
            defaults.CommonName);
    }
}
