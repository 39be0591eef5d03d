/*
 * Exposes the certificate management HTTP API under "/management/certificate" and maps domain
 * records to response objects for it. Every handler first asks ManagementAuth.Require for a named
 * permission and returns its denial result unchanged when it is not null. Read handlers join the
 * effective TLS catalogue from ConfigurationService with issued certificate rows from
 * ICertificatePersistenceService. Catalogue writes go through ICatalogueCertificateMutationService
 * and then call ReloadConfiguration, so a later LoadConfiguration sees the change. Revoke, re-key,
 * renewal succession and CA status refresh are started through their services and answer 202 with
 * a task id, while the private helpers turn entities and enums into response records and
 * snake_case strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AlreLio.Api.Auth;
using AlreLio.Api.Endpoints;
using AlreLio.Configuration;
using AlreLio.Configuration.Json;
using AlreLio.Shared.Certificate;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Contracts;
using AlreLio.Shared.Persistence;
using AlreLio.Data.Persistence.Certificate;
using AlreLio.Shared.Persistence.Certificate;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Requests;
using AlreLio.Shared.Api;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AlreLio.Core.Storage;
using AlreLio.Api.Licensing;

namespace AlreLio.Api.Endpoints.Management;

/// <summary>
/// Holds only the route registration extension and the static mapping and formatting helpers; it
/// keeps no state between requests, so every handler works from the services it is given per
/// request.
/// </summary>
internal static class CertificateManagementEndpoints
{
    /// <summary>
    /// Registers all routes on one group. Literal segments such as "versions", "requests" and
    /// "bulk-delete" outrank the "{primaryDNSName}" parameter in ASP.NET Core routing. The ":guid"
    /// constraint also makes "/{certificateId:guid}" more specific than "/{primaryDNSName}", so a
    /// GUID-shaped path segment reaches the id-based handlers.
    /// </summary>
    public static void MapCertificateManagementEndpoints(this WebApplication app)
    {
        // Every endpoint below inherits the group prefix and the certificate licence requirement,
        // so no handler has to check the licence itself.
        var api = app.MapAlreLioApiGroup("/management/certificate").RequireCertificateLicense();

        // Builds one list row per effective catalogue entry, whether or not any certificate has
        // been issued for it yet.
        api.MapGet("/", async (HttpContext ctx, IManagementAuthorizer authz, ConfigurationService configuration,
                ICertificatePersistenceService certificatePersistence, CancellationToken ct) =>
        {
            // The permission check comes before any configuration or database access, so a caller
            // without "certificates.read" never triggers a query.
            var denied = ManagementAuth.Require(ctx, authz, "certificates.read");
            if (denied is not null)
                return denied;
            var items = new List<CertificateListItemResponse>();
            // Runs one persistence lookup per catalogue entry, one after another. A catalogue with
            // 50 entries therefore makes 50 awaited queries for this response.
            foreach (var c in configuration.LoadConfiguration().EnumerateEffectiveTlsCertificates())
            {
                var latest = await certificatePersistence.FindLatestActiveByPrimaryDNSNameAsync(c.PrimaryDNSName, ct).ConfigureAwait(false);
                // A null "latest" is passed on, and ToListItem turns it into a row with no expiry
                // data and hasMaterial false.
                items.Add(ToListItem(c, latest));
            }

            // Sorts by primary DNS name ignoring case, so "b.example" and "B.example" compare
            // equal and "a.example" comes before both.
            items.Sort((a, b) => string.Compare(a.PrimaryDNSName, b.PrimaryDNSName, StringComparison.OrdinalIgnoreCase));
            return Results.Ok(items);
        }).WithSummary("List certificate catalogue rows with optional status from the latest issued certificate").WithTags(
            "Management — Certificates");

        // Lists every active issued certificate row that still has a catalogue entry, enriched
        // with its cached CA status. The optional primaryDNSName query string narrows the list to
        // one name.
        api.MapGet(
            "/versions",
            async (HttpContext ctx, IManagementAuthorizer authz, ConfigurationService configuration,
                ICertificatePersistenceService certificatePersistence, ICertificateCaStateService caStates,
                [FromQuery] string? primaryDNSName, CancellationToken ct) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "certificates.read");
                if (denied is not null)
                    return denied;
                var cfgList = configuration.LoadConfiguration().EnumerateEffectiveTlsCertificates().ToList();
                // Builds the lookup with a case-insensitive comparer so that row names match
                // catalogue names regardless of case. ToDictionary throws if two effective entries
                // differ only by case.
                var configByName = cfgList.ToDictionary(c => c.PrimaryDNSName, StringComparer.OrdinalIgnoreCase);
                // Loads all active rows at once and filters them in memory below, so the query
                // string does not reduce what is read from the database.
                var materials = await certificatePersistence.ListAllActiveAsync(ct).ConfigureAwait(false);
                // Fetches CA states for all row ids in a single call instead of one call per row.
                // The ToDictionary on the next line throws if the service returns two states for
                // the same certificate id.
                var states = await caStates
                    .ListByCertificateIdsAsync(materials.Select(m => m.Id).ToList(), ct).ConfigureAwait(false);
                var stateByCertificateId = states.ToDictionary(x => x.CertificateId, x => x);
                // A blank or whitespace-only query value means no filter, and a set value is
                // trimmed, so "?primaryDNSName=%20a.example%20" filters on "a.example".
                var filter = string.IsNullOrWhiteSpace(primaryDNSName) ? null : primaryDNSName.Trim();
                var rows = new List<CertificateManagementTableRowResponse>();
                foreach (var m in materials)
                {
                    if (filter != null && !string.Equals(m.PrimaryDNSName, filter, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Rows whose DNS name no longer has a catalogue entry are left out, because
                    // the row response needs catalogue fields such as the email and the SAN list.
                    if (!configByName.TryGetValue(m.PrimaryDNSName, out var cfg))
                        continue;
                    // A row with no stored CA state still appears; caState stays null, and the
                    // row's CA status and last-checked fields are null.
                    stateByCertificateId.TryGetValue(m.Id, out var caState);
                    rows.Add(ToManagementTableRow(cfg, m, caState));
                }

                // Groups rows by name ascending, case-insensitively, and within a name puts the
                // newest issue date first. A null date counts as DateTime.MinValue, so undated
                // rows sort after dated ones: for "a.example" issued on day 10 and day 20 plus one
                // undated row, the order is day 20, day 10, then the undated row.
                rows.Sort((a, b) =>
                {
                    var byName = string.Compare(a.PrimaryDNSName, b.PrimaryDNSName, StringComparison.OrdinalIgnoreCase);
                    if (byName != 0)
                        return byName;
                    var dateA = a.IssuedAtUtc ?? DateTime.MinValue;
                    var dateB = b.IssuedAtUtc ?? DateTime.MinValue;
                    return dateB.CompareTo(dateA);
                });

                return Results.Ok(rows);
            }).WithSummary("List every active issued certificate version").WithTags("Management — Certificates");

        // Returns one issued row by id together with a snapshot of its current catalogue entry and
        // flags that compare the two.
        api.MapGet(
            "/versions/{certificateId:guid}",
            async (Guid certificateId, HttpContext ctx, IManagementAuthorizer authz, ConfigurationService configuration,
                ICertificatePersistenceService certificatePersistence, CancellationToken ct) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "certificates.read");
                if (denied is not null)
                    return denied;
                var summary = await certificatePersistence.FindSummaryByIdAsync(certificateId, ct).ConfigureAwait(false);
                // Soft-deleted or unknown ids give 404 only if FindSummaryByIdAsync returns null
                // for them. This handler adds no status check of its own.
                if (summary is null)
                    return Results.NotFound();

                // A row whose catalogue entry has since been removed also gives 404, because the
                // response needs the catalogue snapshot.
                var cfg = configuration.LoadConfiguration().FindEffectiveTlsCertificate(summary.PrimaryDNSName);
                if (cfg is null)
                    return Results.NotFound();

                // Passes true as the second argument because this row exists; the same call
                // pattern appears in the table row and latest-issued helpers.
                var serverRetains = CertificatePrivateKeyRetention.ServerRetainsPrivateKey(summary.KeySource, true);
                var configuredKeySource = FormatKeySource(cfg.KeySource);
                var rowKeySource = FormatKeySource(summary.KeySource);
                // The third flag is true only when the catalogue's key source and the row's key
                // source format to the same string. For example, a catalogue set to
                // server_generated with a row issued as client_supplied gives false.
                return Results.Ok(new CertificateVersionDetailResponse(
                    ToVersionInfo(summary),
                    ToCatalogueSnapshot(cfg),
                    new CertificateVersionManagementResponse(
                        serverRetains,
                        serverRetains ? "server" : "client",
                        string.Equals(configuredKeySource, rowKeySource, StringComparison.OrdinalIgnoreCase))));
            }).WithSummary("Get one issued certificate version with catalogue configuration snapshot")
            .WithTags("Management — Certificates");

        // Returns the catalogue entry for a DNS name and, when an active issued row exists, a
        // summary of the latest one; latestIssued stays null when nothing has been issued yet.
        api.MapGet(
            "/{primaryDNSName}",
            async (string primaryDNSName, HttpContext ctx, IManagementAuthorizer authz, ConfigurationService configuration,
                ICertificatePersistenceService certificatePersistence, CancellationToken ct) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "certificates.read");
                if (denied is not null)
                    return denied;
                var config = configuration.LoadConfiguration();
                // The catalogue lookup comes first, so a name that exists only in persisted rows,
                // with no catalogue entry, answers 404.
                var cert = config.FindEffectiveTlsCertificate(primaryDNSName);
                if (cert is null)
                    return Results.NotFound();

                CertificateLatestIssuedSummaryResponse? latestIssued = null;
                var material = await certificatePersistence
                    .FindLatestActiveByPrimaryDNSNameAsync(primaryDNSName, ct).ConfigureAwait(false);
                if (material is not null)
                    latestIssued = BuildLatestIssuedSummary(material);

                return Results.Ok(new CertificateDetailResponse(
                    cert.PrimaryDNSName,
                    ToCatalogueSnapshot(cert),
                    latestIssued));
            }).WithSummary("Get catalogue configuration and latest issued certificate by primary DNS name")
            .WithTags("Management — Certificates");

        // Creates a catalogue row, reloads configuration, optionally starts server-side issuance
        // in the background, and answers 201 with the stored entry.
        api.MapPost("/", async (CreateCertificateRequest body, HttpContext ctx, IManagementAuthorizer authz,
                ConfigurationService configuration, ILogger<Program> logger) =>
        {
            var denied = ManagementAuth.Require(ctx, authz, "certificates.write");
            if (denied is not null)
                return denied;
            // The mutation service is resolved optionally; when it is not registered the endpoint
            // answers 503 instead of failing during parameter binding.
            var mutations = ctx.RequestServices.GetService<ICatalogueCertificateMutationService>();
            if (mutations is null)
                return Results.StatusCode(503);
            try
            {
                // Task tracking is optional too: with it, the create runs inside a tracked task
                // named "certificate.create"; without it, the same two steps run inline.
                var taskTracking = ctx.RequestServices.GetService<ITaskTrackingService>();
                var requestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
                var correlationId = ctx.TraceIdentifier;
                if (taskTracking is not null)
                {
                    // The tracked lambda returns a JSON string with the created names, which
                    // TrackAsync receives as the task's result payload. The request's abort token
                    // is passed so the tracked work can observe client disconnects.
                    await taskTracking.TrackAsync(
                        "certificate.create",
                        requestedBy,
                        correlationId,
                        null,
                        async () =>
                        {
                            await mutations.CreateAsync(body).ConfigureAwait(false);
                            // Reload must follow the create, or the lookup below would read the
                            // configuration cached before this row existed.
                            configuration.ReloadConfiguration();
                            var created = configuration.LoadConfiguration()
                                .FindEffectiveTlsCertificate(body.PrimaryDNSName.Trim());
                            // Inside the tracked task a missing row is raised as an exception, so
                            // it reaches TrackAsync as a failure rather than producing an empty
                            // payload.
                            if (created is null)
                                throw new InvalidOperationException("Certificate row was not found after create.");
                            return JsonSerializer.Serialize(
                                new CertificateTaskNamesPayload(created.PrimaryDNSName, created.ParentDNSDomainName),
                                AppJsonContext.Default.CertificateTaskNamesPayload);
                        },
                        ctx.RequestAborted).ConfigureAwait(false);
                }
                else
                {
                    await mutations.CreateAsync(body).ConfigureAwait(false);
                    configuration.ReloadConfiguration();
                }

                // Both branches end up here. The request name is trimmed to match how the lookup
                // inside the tracked lambda searches, and a missing entry gives a JSON 500 error.
                var cert = configuration.LoadConfiguration().FindEffectiveTlsCertificate(body.PrimaryDNSName.Trim());
                if (cert is null)
                    return Results.Json(
                        new { error = "The certificate could not be loaded after create. Try again or contact support." },
                        statusCode: StatusCodes.Status500InternalServerError);

                // Automatically trigger issuance after the catalogue row is created when the key source
                // allows server-side issuance.
                var scopeFactory = ctx.RequestServices.GetService<IServiceScopeFactory>();
                // Issuance starts only when an IServiceScopeFactory can be resolved and the key
                // source allows server-side renewal; for other key sources the create simply
                // returns.
                if (scopeFactory is not null && CertificatePrivateKeyRetention.AllowsServerSideRenewal(cert.KeySource))
                {
                    // Copies the name and the entry into locals so the background closure does not
                    // depend on request-scoped objects after the response is sent.
                    var primary = cert.PrimaryDNSName;
                    var bindingSnapshot = cert;
                    // Fire-and-forget: the discarded task is not awaited, so the 201 response does
                    // not wait for issuance and issuance failures never change the response.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // A new scope is created because the request's service scope is
                            // disposed once the response completes, and scoped services from it
                            // could not be used later.
                            using var scope = scopeFactory.CreateScope();
                            var issuance = scope.ServiceProvider
                                .GetService<ICertificateManagementIssuanceService>();
                            var configurationService = scope.ServiceProvider.GetService<ConfigurationService>();
                            if (issuance is null || configurationService is null)
                                return;
                            // Reads the configuration through the new scope's service and falls
                            // back to the snapshot captured at request time when the name is not
                            // found.
                            var effectiveCert = configurationService.LoadConfiguration()
                                .FindEffectiveTlsCertificate(primary) ?? bindingSnapshot;
                            if (effectiveCert is null)
                                return;
                            // Uses CancellationToken.None so that issuance is not cancelled when
                            // the HTTP request ends; requestedBy and correlationId still tie the
                            // run to the original request.
                            await issuance.IssueServerManagedAsync(
                                effectiveCert, requestedBy, correlationId,
                                CertificateIssueTaskTriggerKind.Management,
                                true, CancellationToken.None).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            // Any exception in the background work is only logged as a warning,
                            // because nothing is awaiting this task to observe it.
                            logger.LogWarning(ex, "Auto-issue after certificate create failed for {PrimaryDNSName}.", cert.PrimaryDNSName);
                        }
                    });
                }

                // The Location header escapes the DNS name with Uri.EscapeDataString, so
                // characters such as '*' in a wildcard name become percent-encoded.
                return Results.Created(AlreLioApiRoutes.Route($"/management/certificate/{Uri.EscapeDataString(cert.PrimaryDNSName)}"),
                    new CertificateConfigResponse(cert.PrimaryDNSName, cert.ParentDNSDomainName, cert.Email,
                        FormatKeySource(cert.KeySource), FormatKeyCustody(cert.KeyCustody),
                        CertificateKeyAlgorithmFormatting.ToSnakeCase(cert.KeyAlgorithm),
                        cert.SubjectAlternativeNames.ToArray(), cert.IdCaProfile));
            }
            catch (InvalidOperationException ex)
            {
                // Any InvalidOperationException from the create path, including one raised inside
                // tracked work if TrackAsync rethrows it, becomes 409 with a mapped message.
                return Results.Conflict(new
                    { error = ManagementApiErrors.MapInvalidOperation(ex.Message) });
            }
            catch (ArgumentException ex)
            {
                // Validation failures surfaced as ArgumentException become 400 with a mapped
                // message.
                return Results.BadRequest(new { error = ManagementApiErrors.MapArgument(ex.Message) });
            }
        }).WithSummary("Create a certificate row (PostgreSQL catalogue)").WithTags("Management — Certificates");

        // Updates the catalogue row for a DNS name with the same optional task tracking and reload
        // sequence as create, but starts no issuance.
        api.MapPut("/{primaryDNSName}", async (string primaryDNSName, UpdateCertificateRequest body, HttpContext ctx,
            IManagementAuthorizer authz, ConfigurationService configuration) =>
        {
            var denied = ManagementAuth.Require(ctx, authz, "certificates.write");
            if (denied is not null)
                return denied;
            var mutations = ctx.RequestServices.GetService<ICatalogueCertificateMutationService>();
            if (mutations is null)
                return Results.StatusCode(503);
            try
            {
                var taskTracking = ctx.RequestServices.GetService<ITaskTrackingService>();
                var requestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
                var correlationId = ctx.TraceIdentifier;
                if (taskTracking is not null)
                {
                    await taskTracking.TrackAsync(
                        "certificate.update",
                        requestedBy,
                        correlationId,
                        null,
                        async () =>
                        {
                            // The route value is used as given, not trimmed, for the update and
                            // for both lookups after it.
                            await mutations.UpdateAsync(primaryDNSName, body).ConfigureAwait(false);
                            configuration.ReloadConfiguration();
                            var updated = configuration.LoadConfiguration().FindEffectiveTlsCertificate(primaryDNSName);
                            if (updated is null)
                                throw new InvalidOperationException("Certificate was not found.");
                            // The tracked payload is the full config response, serialized with the
                            // source-generated context; the HTTP response below is built again
                            // from a fresh lookup.
                            return JsonSerializer.Serialize(new CertificateConfigResponse(
                                    updated.PrimaryDNSName, updated.ParentDNSDomainName, updated.Email,
                                    FormatKeySource(updated.KeySource), FormatKeyCustody(updated.KeyCustody),
                                    CertificateKeyAlgorithmFormatting.ToSnakeCase(updated.KeyAlgorithm),
                                    updated.SubjectAlternativeNames.ToArray(), updated.IdCaProfile),
                                AppJsonContext.Default.CertificateConfigResponse);
                        },
                        ctx.RequestAborted).ConfigureAwait(false);
                }
                else
                {
                    await mutations.UpdateAsync(primaryDNSName, body).ConfigureAwait(false);
                    configuration.ReloadConfiguration();
                }
                // Looks the entry up after the reload so the response shows the effective values
                // the configuration now yields, not only the fields sent in the body.
                var cert = configuration.LoadConfiguration().FindEffectiveTlsCertificate(primaryDNSName);
                if (cert is null)
                    return Results.NotFound();
                return Results.Ok(new CertificateConfigResponse(cert.PrimaryDNSName, cert.ParentDNSDomainName, cert.Email,
                    FormatKeySource(cert.KeySource), FormatKeyCustody(cert.KeyCustody),
                    CertificateKeyAlgorithmFormatting.ToSnakeCase(cert.KeyAlgorithm),
                    cert.SubjectAlternativeNames.ToArray(), cert.IdCaProfile));
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("not found", StringComparison.OrdinalIgnoreCase))
            {
                // Reached only when the exception message contains "not found" in any case. The
                // filtered catch sits above the general one so that such messages give 404 instead
                // of 409.
                return Results.NotFound();
            }
            catch (InvalidOperationException ex)
            {
                // All other InvalidOperationExceptions from the update become 409.
                return Results.Conflict(new
                    { error = ManagementApiErrors.MapInvalidOperation(ex.Message) });
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ManagementApiErrors.MapArgument(ex.Message) });
            }
        }).WithSummary("Update a certificate row (PostgreSQL catalogue)").WithTags("Management — Certificates");

        // Deletes the catalogue row for a DNS name; this route does not touch issued certificate
        // rows directly.
        api.MapDelete("/{primaryDNSName}", async (string primaryDNSName, HttpContext ctx, IManagementAuthorizer authz,
            ConfigurationService configuration) =>
        {
            var denied = ManagementAuth.Require(ctx, authz, "certificates.write");
            if (denied is not null)
                return denied;
            var mutations = ctx.RequestServices.GetService<ICatalogueCertificateMutationService>();
            if (mutations is null)
                return Results.StatusCode(503);
            try
            {
                var taskTracking = ctx.RequestServices.GetService<ITaskTrackingService>();
                var requestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
                var correlationId = ctx.TraceIdentifier;
                if (taskTracking is not null)
                {
                    await taskTracking.TrackAsync(
                        "certificate.delete",
                        requestedBy,
                        correlationId,
                        null,
                        async () =>
                        {
                            // The tracked payload records only the deleted name, because the entry
                            // no longer exists to describe.
                            await mutations.DeleteAsync(primaryDNSName).ConfigureAwait(false);
                            configuration.ReloadConfiguration();
                            return JsonSerializer.Serialize(new CertificateTaskDNSNamePayload(primaryDNSName),
                                AppJsonContext.Default.CertificateTaskDNSNamePayload);
                        },
                        ctx.RequestAborted).ConfigureAwait(false);
                }
                else
                {
                    await mutations.DeleteAsync(primaryDNSName).ConfigureAwait(false);
                    configuration.ReloadConfiguration();
                }
                // 204 is returned once the delete and reload finish on either branch.
                return Results.NoContent();
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("not found", StringComparison.OrdinalIgnoreCase))
            {
                // Only "not found" messages are turned into 404 here; any other exception from the
                // delete is not caught by this handler.
                return Results.NotFound();
            }
        }).WithSummary("Delete a certificate row (PostgreSQL catalogue)").WithTags("Management — Certificates");

        // Lists issued rows straight from persistence by DNS name, without checking the catalogue,
        // so names removed from the catalogue can still be listed; an unknown name gives an empty
        // array.
        api.MapGet(
            "/{primaryDNSName}/certificates",
            async (string primaryDNSName, HttpContext ctx, IManagementAuthorizer authz,
                ICertificatePersistenceService certificatePersistence, CancellationToken ct) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "certificates.read");
                if (denied is not null)
                    return denied;
                var rows = await certificatePersistence.ListByPrimaryDNSNameAsync(primaryDNSName, ct)
                    .ConfigureAwait(false);
                return Results.Ok(rows.Select(ToCertificateSummaryItem));
            }).WithSummary("List issued certificates for a primary DNS name").WithTags("Management — Certificates");

        // Soft-deletes one issued certificate row by id. The ":guid" constraint keeps this route
        // separate from the DNS-name delete above.
        api.MapDelete(
            "/{certificateId:guid}",
            async (Guid certificateId, HttpContext ctx, IManagementAuthorizer authz, ConfigurationService configuration,
                ICertificatePersistenceService certificatePersistence) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "certificates.write");
                if (denied is not null)
                    return denied;
                try
                {
                    await certificatePersistence.SoftDeleteAsync(certificateId, ctx.RequestAborted)
                        .ConfigureAwait(false);
                    // Reload runs after the soft delete so configuration-derived views stop
                    // showing the removed row.
                    configuration.ReloadConfiguration();
                    return Results.NoContent();
                }
                catch (InvalidOperationException)
                {
                    // Any InvalidOperationException from the soft delete is reported as 404,
                    // whatever its message.
                    return Results.NotFound();
                }
            }).WithSummary("Remove an issued certificate from the catalogue").WithTags("Management — Certificates");

        // Soft-deletes several issued rows in one call and returns how many were removed.
        api.MapPost(
            "/bulk-delete",
            async (BulkDeleteCertificatesRequest request, HttpContext ctx, IManagementAuthorizer authz,
                ConfigurationService configuration, ICertificatePersistenceService certificatePersistence) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "certificates.write");
                if (denied is not null)
                    return denied;
                // A missing or empty id array is rejected before any persistence call.
                if (request.CertificateIds is null || request.CertificateIds.Length == 0)
                    return Results.BadRequest(new { error = "Select at least one certificate to delete." });

                var deleted = await certificatePersistence
                    .SoftDeleteManyAsync(request.CertificateIds, ctx.RequestAborted).ConfigureAwait(false);
                // When none of the ids matched, the handler answers 404 and skips the reload; a
                // partial match, such as 2 of 3 ids, still answers 200 with a count of 2.
                if (deleted == 0)
                    return Results.NotFound();

                configuration.ReloadConfiguration();
                return Results.Json(new BulkDeleteCertificatesResponse(deleted), AppJsonContext.Default.BulkDeleteCertificatesResponse);
            }).WithSummary("Bulk-remove issued certificates from disk and mark them deleted")
            .WithTags("Management — Certificates");

        // Issues a new certificate for a catalogue name now and waits for the result, unlike the
        // fire-and-forget issuance after create.
        api.MapPost(
            "/{primaryDNSName}/renew",
            async (string primaryDNSName, HttpContext ctx, IManagementAuthorizer authz,
                ICertificateManagementIssuanceService managementIssuance, ConfigurationService configuration) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "certificates.renew");
                if (denied is not null)
                    return denied;
                var cert = configuration.LoadConfiguration().FindEffectiveTlsCertificate(primaryDNSName);
                if (cert is null)
                    return Results.NotFound();
                // Key sources that do not allow server-side issuance get 422 with guidance instead
                // of an issuance attempt.
                if (!CertificatePrivateKeyRetention.AllowsServerSideRenewal(cert.KeySource))
                    return Results.Json(
                        new { error = "Server-side renewal is not available for this key source. Submit a new CSR from the agent, or set key source to server generated." },
                        statusCode: StatusCodes.Status422UnprocessableEntity);

                var requestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
                var correlationId = ctx.TraceIdentifier;
                // Passes the request's abort token, so a client disconnect can cancel this
                // issuance run.
                var outcome = await managementIssuance.IssueServerManagedAsync(
                        cert, requestedBy, correlationId, CertificateIssueTaskTriggerKind.Management, true,
                        ctx.RequestAborted)
                    .ConfigureAwait(false);
                // A failed outcome becomes 500 with the issuer's message mapped for display, and
                // success returns an empty 200.
                return outcome.Succeeded
                    ? Results.Ok()
                    : Results.Json(new { error = ManagementApiErrors.MapIssuanceFailure(outcome.ErrorMessage) },
                        statusCode: StatusCodes.Status500InternalServerError);
            }).WithSummary("Trigger renewal via management token (no per-certificate API key)")
            .WithTags("Management — Certificates");

        // Reports the stored CA status for one issued certificate.
        api.MapGet(
            "/{certificateId:guid}/ca-status",
            async (Guid certificateId, HttpContext ctx, IManagementAuthorizer authz,
                ICertificatePersistenceService certificatePersistence, CertificateCaStateOrchestrator caOrchestrator,
                CancellationToken ct) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "certificates.read");
                if (denied is not null)
                    return denied;
                var certificate = await certificatePersistence.FindSummaryByIdAsync(certificateId, ct)
                    .ConfigureAwait(false);
                // The certificate row must exist before the CA state is read, so an unknown id
                // gives 404 rather than an "unknown" status.
                if (certificate is null)
                    return Results.NotFound();

                var state = await caOrchestrator.GetAsync(certificateId, ct).ConfigureAwait(false);
                // A known certificate that has never been checked gets a synthetic response with
                // status Unknown and null timestamps.
                if (state is null)
                    return Results.Ok(ToUnknownCaStatusResponse(certificateId));

                return Results.Ok(ToCaStatusResponse(state));
            }).WithSummary("Get certificate authority status for a certificate")
            .WithTags("Management — Certificates");

        // Queues a CA status refresh and returns 202 pointing at the ca-status route for polling.
        api.MapPost(
            "/{certificateId:guid}/ca-status/refresh",
            async (Guid certificateId, HttpContext ctx, IManagementAuthorizer authz,
                ICertificateCaStatusRefreshService refresh, CancellationToken ct) =>
            {
                // Starting a refresh needs only the read permission, not write.
                var denied = ManagementAuth.Require(ctx, authz, "certificates.read");
                if (denied is not null)
                    return denied;
                try
                {
                    var requestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
                    var result = await refresh
                        .StartRefreshAsync(certificateId, requestedBy, "manual", ctx.TraceIdentifier, ct)
                        .ConfigureAwait(false);
                    // Formats the id with ":D", so the Location path holds the hyphenated
                    // 36-character GUID form.
                    return Results.Accepted(
                        AlreLioApiRoutes.Route($"/management/certificate/{certificateId:D}/ca-status"),
                        new StartCertificateCaStatusRefreshResponse(result.CertificateId, result.TaskId));
                }
                catch (CertificateCaStatusRefreshConflictException ex)
                {
                    // The dedicated conflict exception becomes 409.
                    return Results.Conflict(
                        new { error = ManagementApiErrors.MapInvalidOperation(ex.Message) });
                }
                catch (InvalidOperationException ex)
                {
                    // Any other InvalidOperationException becomes 422.
                    return Results.Json(new { error = ManagementApiErrors.MapInvalidOperation(ex.Message) },
                        statusCode: StatusCodes.Status422UnprocessableEntity);
                }
            }).WithSummary("Queue a certificate authority status refresh (runs asynchronously via Tasks)")
            .WithTags("Management — Certificates");

        // Starts revocation of an issued certificate at its CA as an asynchronous task.
        api.MapPost(
            "/{certificateId:guid}/revoke",
            async (Guid certificateId, [FromBody] RevokeCertificateAtCaRequest? body, HttpContext ctx,
                IManagementAuthorizer authz, ICertificateRevokeService revoke, CancellationToken ct) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "certificates.write");
                if (denied is not null)
                    return denied;
                try
                {
                    var requestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
                    // The request body is optional; with no body the reason passed on is null.
                    var result = await revoke
                        .StartRevokeAsync(certificateId, body?.Reason, requestedBy, ctx.TraceIdentifier, ct)
                        .ConfigureAwait(false);
                    return Results.Accepted(
                        AlreLioApiRoutes.Route($"/management/certificate/{certificateId:D}"),
                        new StartCertificateRevokeResponse(result.CertificateId, result.TaskId,
                            result.OperationalStatusKind));
                }
                catch (InvalidOperationException ex) when (
                    ex.Message.Contains("already revoked", StringComparison.OrdinalIgnoreCase)
                    || ex.Message.Contains("already pending", StringComparison.OrdinalIgnoreCase))
                {
                    // Only messages containing "already revoked" or "already pending" become 409.
                    return Results.Conflict(
                        new { error = ManagementApiErrors.MapInvalidOperation(ex.Message) });
                }
                catch (InvalidOperationException ex)
                {
                    // Every other InvalidOperationException from starting the revoke becomes 422.
                    return Results.Json(new { error = ManagementApiErrors.MapInvalidOperation(ex.Message) },
                        statusCode: StatusCodes.Status422UnprocessableEntity);
                }
            }).WithSummary("Revoke a certificate at the certificate authority (async task)")
            .WithTags("Management — Certificates");

        // Starts a re-key of an issued certificate, which replaces its key under a new successor
        // certificate.
        api.MapPost(
            "/{certificateId:guid}/rekey",
            async (Guid certificateId, [FromBody] RekeyCertificateRequest? body, HttpContext ctx,
                IManagementAuthorizer authz, ICertificateRekeyService rekey, ILogger<Program> logger,
                CancellationToken ct) =>
            {
                // Re-key needs the "certificates.issue" permission, unlike revoke, which needs
                // write.
                var denied = ManagementAuth.Require(ctx, authz, "certificates.issue");
                if (denied is not null)
                    return denied;
                try
                {
                    var requestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
                    var result = await rekey
                        .StartRekeyAsync(certificateId, body?.Reason, requestedBy, ctx.TraceIdentifier, ct)
                        .ConfigureAwait(false);
                    return Results.Accepted(
                        AlreLioApiRoutes.Route($"/management/certificate/{certificateId:D}"),
                        new StartCertificateRekeyResponse(result.CertificateId, result.TaskId,
                            result.OperationalStatusKind));
                }
                catch (CertificateRekeyConflictException ex)
                {
                    // Conflicts are logged at information level with the service's message and
                    // returned as 409 with a mapped message.
                    logger.LogInformation(
                        "Re-key rejected for certificate {CertificateId}: {Reason}",
                        certificateId, ex.Message);
                    return Results.Conflict(
                        new { error = ManagementApiErrors.MapRekeyConflict(ex.Message) });
                }
                catch (ArgumentException ex)
                {
                    return Results.BadRequest(new { error = ManagementApiErrors.MapArgument(ex.Message) });
                }
                catch (Exception ex)
                {
                    // Any exception not caught above is logged with its stack trace and hidden
                    // behind a generic 500 message.
                    logger.LogError(ex, "Re-key failed unexpectedly for certificate {CertificateId}.", certificateId);
                    return Results.Json(
                        new { error = "Re-key could not be completed. Try again or contact support." },
                        statusCode: StatusCodes.Status500InternalServerError);
                }
            }).WithSummary("Start re-key for an issued certificate (new key, scheduled predecessor revocation)")
            .WithTags("Management — Certificates");

        // Renews an issued certificate through catalogue issuance and links the new certificate as
        // its successor.
        api.MapPost(
            "/{certificateId:guid}/renew-issued",
            async (Guid certificateId, HttpContext ctx, IManagementAuthorizer authz,
                ICertificateRekeyService rekey, CancellationToken ct) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "certificates.renew");
                if (denied is not null)
                    return denied;
                try
                {
                    var requestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
                    var result = await rekey
                        .StartRenewSuccessionAsync(certificateId, requestedBy, ctx.TraceIdentifier, ct)
                        .ConfigureAwait(false);
                    return Results.Accepted(
                        AlreLioApiRoutes.Route($"/management/certificate/{certificateId:D}"),
                        new StartCertificateRenewIssuedResponse(result.CertificateId, result.TaskId,
                            result.OperationalStatusKind));
                }
                catch (InvalidOperationException ex)
                {
                    // InvalidOperationException becomes 409 here, with no message filter.
                    return Results.Conflict(
                        new { error = ManagementApiErrors.MapInvalidOperation(ex.Message) });
                }
                catch (ArgumentException ex)
                {
                    return Results.BadRequest(new { error = ManagementApiErrors.MapArgument(ex.Message) });
                }
            }).WithSummary("Renew an issued certificate via catalogue issuance and succession link")
            .WithTags("Management — Certificates");

        // GET download by request id passes no download request, leaving type, format and password
        // to CertificateFileDownloadSupport.
        api.MapGet("/requests/{requestId:guid}/download", async (Guid requestId, HttpContext ctx,
            IManagementAuthorizer authz, ICertificateStorageMaterialLoader materialLoader,
            ICertificatePersistenceService certificatePersistence,
            ILogger<Program> logger, CancellationToken ct) =>
        {
            var denied = ManagementAuth.Require(ctx, authz, "certificates.download");
            if (denied is not null)
                return denied;

            var handled = await CertificateFileDownloadSupport
                .TryDownloadManagementRequestMaterialAsync(ctx, requestId, materialLoader, certificatePersistence, logger,
                    null, ct)
                .ConfigureAwait(false);
            // The support method returns null when it did not write a result, and that is reported
            // as 404.
            return handled ?? Results.NotFound();
        }).WithSummary("Download certificate material for a specific issuance (by request id)")
            .WithTags("Management — Certificates");

        // POST variant of the request-id download that accepts type, format and password in the
        // body.
        api.MapPost("/requests/{requestId:guid}/download", async (Guid requestId, HttpContext ctx,
            IManagementAuthorizer authz, [FromBody] CertificateDownloadRequest body,
            ICertificateStorageMaterialLoader materialLoader,
            ICertificatePersistenceService certificatePersistence,
            ILogger<Program> logger, CancellationToken ct) =>
        {
            var denied = ManagementAuth.Require(ctx, authz, "certificates.download");
            if (denied is not null)
                return denied;

            var downloadRequest = ToDownloadRequest(body);
            var handled = await CertificateFileDownloadSupport
                .TryDownloadManagementRequestMaterialAsync(ctx, requestId, materialLoader, certificatePersistence, logger,
                    downloadRequest, ct)
                .ConfigureAwait(false);
            return handled ?? Results.NotFound();
        }).WithSummary("Download certificate material with password-protected private key export")
            .WithTags("Management — Certificates");

        // GET download of the latest active material for a catalogue name, with no explicit
        // download request.
        api.MapGet("/{primaryDNSName}/download", async (string primaryDNSName, HttpContext ctx,
            IManagementAuthorizer authz, ConfigurationService configuration,
            ICertificateStorageMaterialLoader materialLoader,
            ICertificatePersistenceService certificatePersistence,
            ILogger<Program> logger, CancellationToken ct) =>
        {
            var denied = ManagementAuth.Require(ctx, authz, "certificates.download");
            if (denied is not null)
                return denied;
            return await DownloadManagementLatestMaterialAsync(primaryDNSName, ctx, configuration, materialLoader,
                certificatePersistence, logger, null, ct).ConfigureAwait(false);
        }).WithSummary("Download latest certificate material for a catalogue DNS name")
            .WithTags("Management — Certificates");

        // POST variant of the latest-material download with type, format and password from the
        // body.
        api.MapPost("/{primaryDNSName}/download", async (string primaryDNSName, HttpContext ctx,
            IManagementAuthorizer authz, [FromBody] CertificateDownloadRequest body,
            ConfigurationService configuration, ICertificateStorageMaterialLoader materialLoader,
            ICertificatePersistenceService certificatePersistence,
            ILogger<Program> logger, CancellationToken ct) =>
        {
            var denied = ManagementAuth.Require(ctx, authz, "certificates.download");
            if (denied is not null)
                return denied;
            return await DownloadManagementLatestMaterialAsync(primaryDNSName, ctx, configuration, materialLoader,
                certificatePersistence, logger, ToDownloadRequest(body), ct).ConfigureAwait(false);
        }).WithSummary("Download latest certificate material with password-protected private key export")
            .WithTags("Management — Certificates");
    }

    /// <summary>
    /// Resolves the latest active certificate for a catalogue name, loads its files from storage
    /// and streams them through CertificateDownloadSupport.
    /// </summary>
    private static async Task<IResult> DownloadManagementLatestMaterialAsync(string primaryDNSName, HttpContext ctx,
        ConfigurationService configuration, ICertificateStorageMaterialLoader materialLoader,
        ICertificatePersistenceService certificatePersistence, ILogger<Program> logger,
        CertificateDownloadSupport.DownloadRequest? downloadRequest, CancellationToken ct)
    {
        var config = configuration.LoadConfiguration();
        var cfg = config.FindEffectiveTlsCertificate(primaryDNSName);
        // 404 when the name has no catalogue entry.
        if (cfg is null)
            return Results.NotFound();

        var material = await certificatePersistence.FindLatestActiveByPrimaryDNSNameAsync(primaryDNSName, ct)
            .ConfigureAwait(false);
        // 404 when the name has no active issued row.
        if (material is null)
            return Results.NotFound();

        var info = await materialLoader.LoadFromStorageRelativePathAsync(
                primaryDNSName, material.StorageRelativePath, ct)
            .ConfigureAwait(false);
        // 404 when the stored files cannot be loaded from the row's relative path.
        if (info is null)
            return Results.NotFound();
        // Passes the catalogue key source rather than the row's, always requires a password for
        // private key export, and logs each download's type, name and size at information level.
        return await CertificateDownloadSupport.DownloadAsync(ctx, info, primaryDNSName, new CertificateDownloadSupport.DownloadOptions
            {
                KeySource = cfg.KeySource,
                RequirePrivateKeyExportPassword = true,
                Logger = logger,
                LogDownload = (type, name, size) => logger.LogInformation(
                    "Management download {Type} for {PrimaryDNSName} ({Size} bytes)", type, name, size)
            }, downloadRequest, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the download request from the body, trimming and lower-casing both values.
    /// </summary>
    private static CertificateDownloadSupport.DownloadRequest? ToDownloadRequest(CertificateDownloadRequest body)
    {
        // Blank values fall back to defaults, so an empty type becomes "fullchain" and an empty
        // format "pem"; a format of " PFX " becomes "pfx". The password is passed on untouched.
        var type = string.IsNullOrWhiteSpace(body.Type) ? "fullchain" : body.Type.Trim().ToLowerInvariant();
        var format = string.IsNullOrWhiteSpace(body.Format) ? "pem" : body.Format.Trim().ToLowerInvariant();
        return new CertificateDownloadSupport.DownloadRequest(type, format, body.Password);
    }

    /// <summary>
    /// Maps a persisted summary row to its list response, reading organization and common name only
    /// when the issued subject is present.
    /// </summary>
    private static CertificateSummaryItemResponse ToCertificateSummaryItem(CertificateSummaryItem row)
        => new(row.Id, row.RequestId, row.AgentId, row.AgentName, row.PrimaryDNSName,
            FormatKeySource(row.KeySource), FormatKeyAlgorithm(row.KeyAlgorithm),
            row.NotBeforeUtc, row.NotAfterUtc, row.CreatedAtUtc, row.CertificateThumbprintSha256,
            row.IssuedSubject?.Organization, row.IssuedSubject?.CommonName, false);

    /// <summary>
    /// Uses the shared snake_case formatter so key algorithm strings match those in the catalogue
    /// responses.
    /// </summary>
    private static string FormatKeyAlgorithm(CertificateKeyAlgorithmKind value)
        => CertificateKeyAlgorithmFormatting.ToSnakeCase(value);

    /// <summary>
    /// Combines a catalogue entry with its latest issued row, which may be null, into one list row.
    /// </summary>
    private static CertificateListItemResponse ToListItem(EffectiveTlsCertificate c, CertificateEntity? latest)
    {
        var hasMaterial = latest is not null;
        // Without material the expiry stays at its default: days and expiring-soon are null rather
        // than 0 or false.
        var expiry = latest is null ? default : ComputeExpiryFields(latest.NotAfterUtc);
        var notAfter = latest?.NotAfterUtc;
        // The final flag uses the issued row's key source when there is one and otherwise the
        // catalogue's, with hasMaterial telling ServerRetainsPrivateKey whether material exists.
        return new CertificateListItemResponse(
            c.PrimaryDNSName,
            c.ParentDNSDomainName,
            c.Email,
            FormatKeySource(c.KeySource),
            FormatKeyCustody(c.KeyCustody),
            CertificateKeyAlgorithmFormatting.ToSnakeCase(c.KeyAlgorithm),
            c.SubjectAlternativeNames.ToArray(),
            c.IdCaProfile,
            notAfter,
            expiry.DaysUntilExpiry,
            expiry.IsExpiringSoon,
            hasMaterial,
            CertificatePrivateKeyRetention.ServerRetainsPrivateKey(
                latest?.KeySource ?? c.KeySource, hasMaterial));
    }

    /// <summary>
    /// Builds a table row that mixes catalogue fields with issued row fields and the optional CA
    /// state. It includes both the catalogue and the row key sources, so the two can be compared
    /// side by side.
    /// </summary>
    private static CertificateManagementTableRowResponse ToManagementTableRow(EffectiveTlsCertificate cfg,
        CertificateSummaryItem m, CertificateCaState? caState)
    {
        // Expiry is computed from the row's NotAfterUtc against the current time, so the same row
        // can move into "expiring soon" or "expired" between calls.
        var expiry = ComputeExpiryFields(m.NotAfterUtc);
        var rowKeySource = FormatKeySource(m.KeySource);
        return new CertificateManagementTableRowResponse(
            m.Id,
            m.RequestId,
            cfg.PrimaryDNSName,
            cfg.ParentDNSDomainName,
            cfg.Email,
            FormatKeySource(cfg.KeySource),
            cfg.SubjectAlternativeNames.ToArray(),
            cfg.IdCaProfile,
            m.AgentName,
            rowKeySource,
            FormatKeyAlgorithm(m.KeyAlgorithm),
            m.IssuedSubject?.CommonName,
            m.IssuedSubject?.Organization,
            m.NotAfterUtc,
            m.CreatedAtUtc,
            m.CertificateThumbprintSha256,
            m.CsrPublicKeyThumbprintSha256,
            expiry.DaysUntilExpiry,
            expiry.IsExpiringSoon,
            expiry.IsExpired,
            CertificatePrivateKeyRetention.ServerRetainsPrivateKey(m.KeySource, true),
            caState?.StatusKind,
            caState?.LastCheckedAtUtc,
            m.OperationalStatusKind.ToStorageValue(),
            m.IdSuccessorCertificate,
            m.SuccessorKind?.ToStorageValue(),
            m.IdPredecessorCertificate,
            m.ScheduledRevokeAtUtc,
            m.RekeyStartedAtUtc);
    }

    /// <summary>
    /// Copies a stored CA state into its response one field at a time.
    /// </summary>
    private static CertificateCaStatusResponse ToCaStatusResponse(CertificateCaState state)
        => new(state.CertificateId, state.IdCaProfileBackend, state.ProviderKind, state.StatusKind,
            state.RevokedAtUtc, state.RevocationReason, state.LastCheckedAtUtc, state.LastCheckError,
            state.NextCheckAtUtc);

    /// <summary>
    /// Describes a certificate without stored CA state: the provider kind is an empty string and
    /// only the status, Unknown, has a value.
    /// </summary>
    private static CertificateCaStatusResponse ToUnknownCaStatusResponse(Guid certificateId)
        => new(certificateId, null, string.Empty, CaCertificateStatusKind.Unknown.ToStorageValue(),
            null, null, null, null, null);

    /// <summary>
    /// Converts an expiry time into whole days left plus two flags, always measured against the
    /// current UTC time.
    /// </summary>
    private static ExpiryFields ComputeExpiryFields(DateTime notAfterUtc)
    {
        // Values whose Kind is not Utc are converted with ToUniversalTime, which treats Local and
        // Unspecified values as local time.
        var notAfter = notAfterUtc.Kind == DateTimeKind.Utc ? notAfterUtc : notAfterUtc.ToUniversalTime();
        // Floors instead of truncating, so partial days round down: 10.5 days left gives 10, and
        // half a day past expiry gives -1 rather than 0.
        var days = (int)Math.Floor((notAfter - DateTime.UtcNow).TotalDays);
        // Expiring soon means 0 to 30 days inclusive, and expired means a negative count. With 30
        // days left the first flag is true; with -1 the first is false and the second true.
        return new ExpiryFields(days, days >= 0 && days <= 30, days < 0);
    }

    /// <summary>
    /// Summarizes the latest issued row for the detail response; the leading true marks that
    /// material exists.
    /// </summary>
    private static CertificateLatestIssuedSummaryResponse BuildLatestIssuedSummary(CertificateEntity material)
    {
        var expiry = ComputeExpiryFields(material.NotAfterUtc);
        // The issued subject is stored as JSON and deserialized here; if that yields null, the
        // subject detail in the response is null.
        return new CertificateLatestIssuedSummaryResponse(
            true,
            material.NotAfterUtc,
            expiry.DaysUntilExpiry,
            expiry.IsExpiringSoon,
            CertificatePrivateKeyRetention.ServerRetainsPrivateKey(material.KeySource, true),
            material.NotBeforeUtc,
            FormatKeyAlgorithm(material.KeyAlgorithm),
            material.CertificateThumbprintSha256,
            material.CsrPublicKeyThumbprintSha256,
            ToSubjectDetail(IssuedSubjectSerialization.Deserialize(material.IssuedSubjectJson)));
    }

    /// <summary>
    /// Snapshot of the catalogue entry as the configuration currently resolves it, using the same
    /// string formats as the create and update responses.
    /// </summary>
    private static CertificateCatalogueSnapshotResponse ToCatalogueSnapshot(EffectiveTlsCertificate cfg)
        => new(cfg.PrimaryDNSName, cfg.ParentDNSDomainName, cfg.Email, FormatKeySource(cfg.KeySource),
            FormatKeyCustody(cfg.KeyCustody), CertificateKeyAlgorithmFormatting.ToSnakeCase(cfg.KeyAlgorithm),
            cfg.SubjectAlternativeNames.ToArray(), cfg.IdCaProfile);

    /// <summary>
    /// Maps one issued row's identity, key details, storage path and operational status into the
    /// version detail payload.
    /// </summary>
    private static CertificateVersionInfoResponse ToVersionInfo(CertificateSummaryItem summary)
        => new(summary.Id, summary.RequestId, summary.PrimaryDNSName, FormatKeySource(summary.KeySource),
            FormatKeyAlgorithm(summary.KeyAlgorithm), summary.CreatedAtUtc, summary.NotAfterUtc,
            summary.AgentName, summary.CertificateThumbprintSha256, summary.CsrPublicKeyThumbprintSha256,
            ToSubjectDetail(summary.IssuedSubject), summary.StorageRelativePath,
            summary.OperationalStatusKind.ToStorageValue());

    /// <summary>
    /// Returns null for a null subject so callers can pass optional subjects without checking
    /// first.
    /// </summary>
    private static CertificateSubjectDetailResponse? ToSubjectDetail(CsrSubjectFields? subject)
        => subject is null
            ? null
            : new CertificateSubjectDetailResponse(
                subject.CommonName,
                subject.Organization,
                subject.OrganizationalUnit,
                subject.Locality,
                subject.StateOrProvince,
                subject.Country,
                subject.EmailAddress);

    /// <summary>
    /// Any value other than the two named kinds, including ones added later to the enum, is
    /// reported as "either".
    /// </summary>
    private static string FormatKeySource(CertificateKeySourceKind value)
        => value switch
        {
            CertificateKeySourceKind.ServerGenerated => "server_generated",
            CertificateKeySourceKind.ClientSupplied => "client_supplied",
            _ => "either"
        };

    /// <summary>
    /// Values not listed fall back to "tpm_preferred", so an unexpected custody value is never
    /// reported as "either".
    /// </summary>
    private static string FormatKeyCustody(CertificateKeyCustodyKind value)
        => value switch
        {
            CertificateKeyCustodyKind.TpmRequired => "tpm_required",
            CertificateKeyCustodyKind.TpmPreferred => "tpm_preferred",
            CertificateKeyCustodyKind.TpmWrappedDisk => "tpm_wrapped_disk",
            CertificateKeyCustodyKind.SoftwareSealed => "software_sealed",
            CertificateKeyCustodyKind.Either => "either",
            _ => "tpm_preferred"
        };

    /// <summary>
    /// Days and expiring-soon are nullable so a list row with no issued material can leave them
    /// empty; IsExpired is a plain bool, and in that case it keeps the default false.
    /// </summary>
    private readonly record struct ExpiryFields(int? DaysUntilExpiry, bool? IsExpiringSoon, bool IsExpired);
}
