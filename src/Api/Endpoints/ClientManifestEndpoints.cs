/*
 * Serves an authenticated agent's certificate manifest and lets it ask for a certificate by
 * primary DNS name, under a "/clients/me" group that needs a certificate license. The GET route
 * gathers candidate names from the agent's stored material, its in-flight requests and the
 * configured TLS certificates. For each name it evaluates policy, resolves key settings, builds a
 * row and collects a parallel revision input, and the revisions become an ETag for conditional 304
 * replies. The POST route authorizes issuance, records denials, and either reports a current
 * certificate or submits an issue request. Private helpers choose usable material, count days to
 * expiry and shape response values.
 */
using AlreLio.Api.Auth;
using AlreLio.Api.Endpoints.Management;
using AlreLio.Api.Licensing;
using AlreLio.Configuration;
using AlreLio.Data;
using AlreLio.Data.Persistence.Certificate;
using AlreLio.Shared.Api;
using AlreLio.Shared.Certificate;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Api.Endpoints;

internal static class ClientManifestEndpoints
{
    /// <summary>
    /// Registers both routes on one group, so the license requirement from
    /// RequireCertificateLicense applies to each of them.
    /// </summary>
    public static void MapClientManifestEndpoints(this WebApplication app)
    {
        var grp = app.MapAlreLioApiGroup("/clients/me")
            .RequireCertificateLicense();

        grp.MapGet("/certificates", async Task<IResult> (
                HttpContext ctx,
                [FromServices] IPolicyEvaluator policy,
                [FromServices] ICertificatePersistenceService certificatePersistence,
                [FromServices] ConfigurationService configuration,
                [FromServices] IDbContextFactory<AlreLioDbContext> dbFactory,
                CancellationToken ct)
            =>
        {
            // A request without an agent identity gets 401 before any configuration or database
            // work is done.
            var identity = AgentAuthorization.GetIdentity(ctx);
            if (identity == null)
            {
                return Results.Unauthorized();
            }
            // Configuration is loaded once and reused, so every name in this request is judged
            // against the same snapshot.
            var config = configuration.LoadConfiguration();
            var configured = await certificatePersistence.ListClientManifestMaterialSlicesForClientAsync(identity.ClientId, ct)
                .ConfigureAwait(false);
            // ToDictionary throws on duplicate keys, so the stored slices must hold at most one
            // entry per primary DNS name, compared ignoring case.
            var configuredByName = configured.ToDictionary(s => s.PrimaryDNSName, StringComparer.OrdinalIgnoreCase);
            await using var dbAuth = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
            // Reads the live agent's policy version, which later feeds the ETag, so a policy
            // version change alters the revision; a deleted or missing agent yields the type's
            // default value.
            var idAgent = await dbAuth.Agents.AsNoTracking()
                .Where(a => a.Id == identity.ClientId && a.DeletedAt == null)
                .Select(a => a.PolicyVersion)
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false);
            // Only Validating, Issuing and Pending requests count as in flight; sorting newest
            // first lets the grouping below keep the latest one.
            var allInFlight = await dbAuth.CertificateRequests.AsNoTracking()
                .Where(r => r.IdAgent == identity.ClientId
                    && (r.Status == CertificateRequestStatusKind.Validating
                        || r.Status == CertificateRequestStatusKind.Issuing
                        || r.Status == CertificateRequestStatusKind.Pending))
                .OrderByDescending(r => r.CreatedAtUtc)
                .ToListAsync(ct)
                .ConfigureAwait(false);
            // For example, Pending requests for "a.example" at 10:00 and "A.example" at 11:00 fall
            // into one group, and the 11:00 request is kept because it comes first.
            var pendingByName = allInFlight
                .GroupBy(r => r.PrimaryDNSName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // The candidate set is the union of stored material, in-flight requests and configured
            // TLS certificates, with case-insensitive de-duplication.
            var revisionNames = new HashSet<string>(configuredByName.Keys, StringComparer.OrdinalIgnoreCase);
            foreach (var n in pendingByName.Keys)
            {
                revisionNames.Add(n);
            }

            foreach (var tls in config.EnumerateEffectiveTlsCertificates())
            {
                revisionNames.Add(tls.PrimaryDNSName);
            }

            // The response rows and the revision inputs grow together, and only for rows that are
            // shown.
            var list = new List<object>();
            var revisionInputs = new List<CertificateManifestRevisionComputer.ManifestRevisionInput>();
            // Sorting fixes the order of rows and revision inputs, so identical state gives the
            // same list and the same ETag on every call.
            foreach (var primaryDNSName in revisionNames.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            {
                // A decommissioned name is dropped from both the response and the ETag.
                if (await certificatePersistence.IsCatalogueDecommissionedAsync(primaryDNSName, ct).ConfigureAwait(false))
                {
                    continue;
                }

                configuredByName.TryGetValue(primaryDNSName, out var configuredMaterial);
                var tlsCert = config.FindEffectiveTlsCertificate(primaryDNSName);
                pendingByName.TryGetValue(primaryDNSName, out var inFlight);
                var subject = CertificateSubjectRequestBuilder.FromPrimaryDNSName(config, primaryDNSName);
                var issueDecision = await policy.EvaluateAsync(identity.ClientId, CertificatePolicyActionKind.Issue, subject, ct).ConfigureAwait(false);

                // Each key setting takes the configured value, or Either without a TLS
                // certificate, and the policy value only when issuance is allowed, else Either;
                // the resolver then merges the two.
                var configKeySource = tlsCert?.KeySource ?? CertificateKeySourceKind.Either;
                var policyKeySource = issueDecision.Allowed ? issueDecision.KeySource : CertificateKeySourceKind.Either;
                var keySource = CertificateKeySourceResolution.ResolveEffectiveKeySource(configKeySource, policyKeySource);
                var configKeyCustody = tlsCert?.KeyCustody ?? CertificateKeyCustodyKind.Either;
                var policyKeyCustody = issueDecision.Allowed ? issueDecision.KeyCustody : CertificateKeyCustodyKind.Either;
                var keyCustody = CertificateKeyCustodyResolution.ResolveEffectiveKeyCustody(configKeyCustody, policyKeyCustody);
                var configKeyAlgorithm = tlsCert?.KeyAlgorithm ?? CertificateKeyAlgorithmKind.Either;
                var policyKeyAlgorithm = issueDecision.Allowed ? issueDecision.KeyAlgorithm : CertificateKeyAlgorithmKind.Either;
                var keyAlgorithm = CertificateKeyAlgorithmResolution.ResolveEffectiveKeyAlgorithm(configKeyAlgorithm, policyKeyAlgorithm);

                var deployable = configuredMaterial?.DeployableCertificate;
                // Stored material whose key source does not fit the effective one is treated as
                // absent, so the row acts as if no usable certificate exists.
                var selectedDeployable = ResolveDeployableMaterialForManifest(deployable, keySource);
                var downloadDecision = await policy.EvaluateAsync(identity.ClientId, CertificatePolicyActionKind.Download, subject, ct).ConfigureAwait(false);
                // No policy bit grants retire (allowed_actions holds download, issue and renew only).
                var retireDecision = new PolicyDecision { Allowed = false };
                // A name the agent may neither issue nor download gets no row and no revision
                // input.
                if (!issueDecision.Allowed && !downloadDecision.Allowed && !retireDecision.Allowed)
                {
                    continue;
                }

                var canIssue = issueDecision.Allowed;
                // Download is advertised only when usable material exists, even if policy allows
                // it.
                var canDownload = downloadDecision.Allowed && selectedDeployable != null;
                var canRetire = retireDecision.Allowed;
                var latestCertificate = configuredMaterial?.LatestCertificate;
                // Revoked is reported only when there is no usable material and the latest
                // certificate's status is Revoked.
                var revoked = selectedDeployable == null
                              && latestCertificate != null
                              && latestCertificate.OperationalStatusKind == CertificateOperationalStatusKind.Revoked;
                // No stored operational status marks a certificate as missing.
                var missing = false;
                // This lookup has no client filter; the result marks the name as held by another
                // agent unless it belongs to this agent or to the catalogue agent id.
                var inFlightForClient = await certificatePersistence
                    .FindLatestDeployableByPrimaryDNSNameAsync(primaryDNSName, ct)
                    .ConfigureAwait(false);
                var inFlightForOtherClient = inFlightForClient != null
                                             && inFlightForClient.IdAgent != identity.ClientId
                                             && inFlightForClient.IdAgent != CatalogueIssuanceConstants.CatalogueAgentId;
                // The agent is told to issue from configuration only when a TLS certificate is
                // configured, nothing usable or in flight exists, issuance is allowed and no other
                // agent holds the name.
                var issueFromConfiguration = tlsCert != null
                                             && selectedDeployable == null
                                             && inFlight == null
                                             && canIssue
                                             && !revoked
                                             && !missing
                                             && !inFlightForOtherClient;

                // A name with download rights but no material, no request, no revocation and no
                // issue-from-configuration case produces no row.
                var showManifestRow = selectedDeployable != null
                                       || inFlight != null
                                       || revoked
                                       || missing
                                       || issueFromConfiguration;

                if (showManifestRow)
                {
                    // The row id prefers the material's originating request, then the in-flight
                    // request, and falls back to Guid.Empty for rows that only carry revocation or
                    // issue-from-configuration.
                    var configIdRequest = selectedDeployable?.IdCertificateRequest
                        ?? inFlight?.Id
                        ?? Guid.Empty;
                    // True when the id points at an in-flight request rather than at deployed
                    // material, telling the agent the id is not yet backed by a certificate.
                    var configDeployStaleId = selectedDeployable == null
                                              && inFlight != null
                                              && !revoked
                                              && !missing;
                    var issuedSubject = selectedDeployable != null
                        ? IssuedSubjectSerialization.Deserialize(selectedDeployable.IssuedSubjectJson)
                        : null;
                    var serverEffectiveKeyAlgorithm = keyAlgorithm;
                    var issuedKeyAlgorithm = selectedDeployable?.KeyAlgorithm;
                    // The reported key source comes from the material, else the in-flight request,
                    // else the resolved effective value.
                    var keySourceForDeployable = selectedDeployable?.KeySource ?? inFlight?.KeySource ?? keySource;
                    var csrDefaultsForManifest = MapCsrSubjectDefaults(issueDecision.CsrSubjectDefaults);
                    // Without usable material the expiry falls back to the latest certificate, so
                    // a revoked row can still show a date.
                    var manifestExpiresAt = selectedDeployable?.NotAfterUtc
                        ?? latestCertificate?.NotAfterUtc;
                    var manifestExpiresInDays = manifestExpiresAt.HasValue
                        ? ComputeDaysUntilExpiry(manifestExpiresAt.Value)
                        : (int?)null;
                    // The expiry test fires at 30 days or fewer: 30 gives true, 31 false, and an
                    // already expired certificate with a negative count also gives true.
                    var needToCheck = configDeployStaleId
                                      || missing
                                      || revoked
                                      || issueFromConfiguration
                                      || manifestExpiresInDays is { } days && days <= 30;
                    // Expiry dates, subject, key settings and CA status are not passed here, so on
                    // their own they change the ETag only by way of these flags, the id, the name
                    // or the policy version.
                    revisionInputs.Add(new CertificateManifestRevisionComputer.ManifestRevisionInput(
                        primaryDNSName,
                        configIdRequest,
                        canDownload,
                        canIssue,
                        canRetire,
                        configDeployStaleId,
                        revoked,
                        missing,
                        needToCheck));
                    // The anonymous row is serialized as JSON; CSR defaults appear only when
                    // issuance is allowed, and with no latest certificate the operational status
                    // is the enum's default value.
                    list.Add(new
                    {
                        id = configIdRequest,
                        primaryDNSName,
                        configDeployStaleId,
                        keySource = FormatKeySource(keySourceForDeployable),
                        keyCustody = FormatKeyCustody(keyCustody),
                        keyAlgorithm = CertificateKeyAlgorithmFormatting.ToSnakeCase(serverEffectiveKeyAlgorithm),
                        issuedKeyAlgorithm = issuedKeyAlgorithm.HasValue
                            ? CertificateKeyAlgorithmFormatting.ToSnakeCase(issuedKeyAlgorithm.Value)
                            : null,
                        issuedSubject = MapIssuedSubject(issuedSubject),
                        allowed = new { download = canDownload, ensure = canIssue, remove = canRetire },
                        csrSubjectDefaults = issueDecision.Allowed ? csrDefaultsForManifest : null,
                        expiresAt = manifestExpiresAt,
                        expiresInDays = manifestExpiresInDays,
                        needToCheck,
                        operationalStatus = (latestCertificate?.OperationalStatusKind ?? default).ToStorageValue(),
                        caStatus = configuredMaterial?.LatestCaStatusKind,
                        revoked,
                        missing
                    });
                }
            }

            // The ETag is computed even when the list is empty, so an agent with no rows can still
            // get 304.
            var etag = CertificateManifestRevisionComputer.ComputeRevision(idAgent, revisionInputs);
            var ifNoneMatch = ctx.Request.Headers.IfNoneMatch.FirstOrDefault();
            // Only the first If-None-Match value is used, and its surrounding quotes are removed,
            // so a header of "\"abc\"" is compared as abc.
            var clientEtag = string.IsNullOrEmpty(ifNoneMatch) ? null : ifNoneMatch.Trim('"');
            if (!string.IsNullOrEmpty(clientEtag) && string.Equals(clientEtag, etag, StringComparison.Ordinal))
            {
                return Results.StatusCode(StatusCodes.Status304NotModified);
            }

            // The ETag header is sent quoted, matching the quote stripping applied to
            // If-None-Match.
            ctx.Response.Headers.ETag = "\"" + etag + "\"";
            return Results.Ok(list);
        })
        .WithSummary("List certificates and allowed actions for the authenticated client")
        .WithTags("Agents");

        // Ensure route: authorizes issuance for one name, then reuses a certificate valid for more
        // than 30 days or queues a new issue request.
        grp.MapPost("/certificates/{primaryDNSName}/ensure", async Task<IResult> (
                string primaryDNSName,
                HttpContext ctx,
                [FromServices] IPolicyEvaluator policy,
                [FromServices] ICertificateIssuanceService issuance,
                [FromServices] ICertificatePersistenceService certificatePersistence,
                [FromServices] ConfigurationService configuration,
                [FromServices] IDbContextFactory<AlreLioDbContext> dbFactory,
                CancellationToken ct)
            =>
        {
            var identity = AgentAuthorization.GetIdentity(ctx);
            if (identity == null)
            {
                return Results.Unauthorized();
            }
            var config = configuration.LoadConfiguration();
            // Lookups use the trimmed name, while the responses echo the route value as it was
            // received.
            var trimmedDNSName = primaryDNSName.Trim();
            var subject = CertificateSubjectRequestBuilder.FromPrimaryDNSName(config, trimmedDNSName);
            var (issueDecision, issueDenial) = await CertificateIssueAuthorizationEvaluator.EvaluateIssueAsync(
                    identity.ClientId,
                    config,
                    dbFactory,
                    policy,
                    subject,
                    true,
                    ct)
                .ConfigureAwait(false);
            if (issueDenial != null)
            {
                // Every denied attempt is recorded, and its request id is returned so the agent
                // can refer to it.
                var deniedId = await issuance.RecordDeniedIssueRequestAsync(
                        identity.ClientId,
                        subject,
                        issueDenial.OperatorFailureReason,
                        ct)
                    .ConfigureAwait(false);
                // Matching is on the exact message text: these five messages give 422, any other
                // denial gives 403, so rewording a message elsewhere changes the status code.
                var forbiddenDenial =
                    issueDenial.AgentError is "Issuance is not allowed. The policy key source conflicts with the certificate configuration."
                        or "Issuance is not allowed. The requested key algorithm conflicts with the certificate configuration."
                        or "Issuance is not allowed. The policy key custody conflicts with the certificate configuration."
                        or "Issuance is not allowed. This agent cannot meet the required key custody tier."
                        or "Issuance is not available because this certificate was removed from the catalogue.";
                return Results.Json(
                    new { error = issueDenial.AgentError, idCertificateRequest = deniedId },
                    statusCode: forbiddenDenial
                        ? StatusCodes.Status422UnprocessableEntity
                        : StatusCodes.Status403Forbidden);
            }

            var existing = await certificatePersistence.FindLatestDeployableForClientAsync(identity.ClientId, trimmedDNSName, ct)
                .ConfigureAwait(false);
            // A stored certificate for this agent with more than 30 whole days left is reported as
            // current and nothing is issued; at exactly 30 days a new request is submitted.
            if (existing != null && ComputeDaysUntilExpiry(existing.NotAfterUtc) > 30)
            {
                return Results.Ok(new { status = "current", primaryDNSName });
            }

            var tlsCert = config.FindEffectiveTlsCertificate(trimmedDNSName);
            // The issue request is tagged with the Manifest trigger and the request trace id, and
            // receives the configured key algorithm, or Either when none is configured.
            var idRequest = await issuance.SubmitIssueRequestAsync(
                    identity.ClientId,
                    subject,
                    null,
                    true,
                    CertificateKeyAlgorithmKind.Either,
                    issueDecision,
                    null,
                    "system",
                    ctx.TraceIdentifier,
                    CertificateIssueTaskTriggerKind.Manifest,
                    null,
                    tlsCert?.KeyAlgorithm ?? CertificateKeyAlgorithmKind.Either,
                    ct)
                .ConfigureAwait(false);
            // 202 Accepted points the agent at the request's status route so it can follow
            // progress.
            return Results.Accepted(
                AlreLioApiRoutes.Route($"/certificates/requests/{idRequest}"),
                new
                {
                    status = "issuing",
                    idCertificateRequest = idRequest,
                    primaryDNSName
                });
        })
        .WithSummary("Ensure a certificate exists and is not expiring soon (issue if policy allows)")
        .WithTags("Agents");
    }

    /// <summary>
    /// Returns deployable material when it satisfies the agent's manifest allowed-actions rules, or <c>null</c>
    /// when material uses a different <see cref="CertificateKeySourceKind"/> (agent requests a new certificate).
    /// </summary>
    private static CertificateEntity? ResolveDeployableMaterialForManifest(
        CertificateEntity? deployable,
        CertificateKeySourceKind effectiveKeySource)
    {
        if (deployable == null)
        {
            return null;
        }

        // The compatibility rule between stored and effective key source lives in
        // CertificateKeySourceResolution, so the manifest and that rule cannot drift apart.
        if (!CertificateKeySourceResolution.MaterialMatchesEffectiveKeySource(
                deployable.KeySource,
                effectiveKeySource))
        {
            return null;
        }

        return deployable;
    }

    private static int ComputeDaysUntilExpiry(DateTime notAfterUtc)
    {
        // ToUniversalTime treats Local and Unspecified kinds as local time, so stored values must
        // carry the Utc kind or be local times to count correctly.
        var utc = notAfterUtc.Kind == DateTimeKind.Utc
            ? notAfterUtc
            : notAfterUtc.ToUniversalTime();
        // Flooring counts whole days remaining: 29.9 days gives 29, and half a day past expiry
        // gives -1.
        return (int)Math.Floor((utc - DateTime.UtcNow).TotalDays);
    }

    private static CsrSubjectDefaultsResponse? MapCsrSubjectDefaults(CsrSubjectDefaults? defaults)
    {
        // A null input gives null, so the manifest omits CSR defaults when the policy supplies
        // none.
        return defaults == null
            ? null
            : new CsrSubjectDefaultsResponse(
                defaults.Organization,
                defaults.OrganizationalUnit,
                defaults.Locality,
                defaults.State,
                defaults.Country,
                defaults.CommonName);
    }

    private static object? MapIssuedSubject(CsrSubjectFields? subject)
    {
        // Maps the deserialized subject to camelCase fields, and a null subject becomes null in
        // the row.
        return subject == null
            ? null
            : new
            {
                commonName = subject.CommonName,
                organization = subject.Organization,
                organizationalUnit = subject.OrganizationalUnit,
                locality = subject.Locality,
                stateOrProvince = subject.StateOrProvince,
                country = subject.Country
            };
    }

    private static string FormatKeySource(CertificateKeySourceKind keySource)
    {
        // ServerGenerated and ClientSupplied map to snake_case names, while Either and any other
        // value give "either".
        return keySource switch
        {
            CertificateKeySourceKind.ServerGenerated => "server_generated",
            CertificateKeySourceKind.ClientSupplied => "client_supplied",
            _ => "either"
        };
    }

    private static string FormatKeyCustody(CertificateKeyCustodyKind keyCustody)
    {
        // Unlisted values fall back to "tpm_preferred" rather than "either", unlike the other
        // formatters.
        return keyCustody switch
        {
            CertificateKeyCustodyKind.TpmRequired => "tpm_required",
            CertificateKeyCustodyKind.TpmPreferred => "tpm_preferred",
            CertificateKeyCustodyKind.TpmWrappedDisk => "tpm_wrapped_disk",
            CertificateKeyCustodyKind.SoftwareSealed => "software_sealed",
            CertificateKeyCustodyKind.Either => "either",
            _ => "tpm_preferred"
        };
    }

    private static string FormatKeyAlgorithm(CertificateKeyAlgorithmKind algorithm)
    {
        // The five named algorithms map to snake_case names, and any other value, Either included,
        // gives "either".
        return algorithm switch
        {
            CertificateKeyAlgorithmKind.Rsa2048 => "rsa_2048",
            CertificateKeyAlgorithmKind.Rsa4096 => "rsa_4096",
            CertificateKeyAlgorithmKind.EcdsaP256 => "ecdsa_p256",
            CertificateKeyAlgorithmKind.EcdsaP384 => "ecdsa_p384",
            CertificateKeyAlgorithmKind.EcdsaP521 => "ecdsa_p521",
            _ => "either"
        };
    }

}
