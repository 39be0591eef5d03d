/*
 * Exposes HTTP management endpoints for a catalogue of DNS providers under one licensed route
 * group. They list providers, fetch one, list a provider's attached domains, create, test a
 * connection, update and delete. Each handler first checks a management permission: "domains.read"
 * for reads and "domains.write" for everything else. It then resolves the catalogue service from
 * the request's services and answers 503 when none is registered. Create, update and delete run
 * the catalogue call and then reload configuration. When a task-tracking service is registered,
 * that work runs inside a tracked task that returns a JSON payload; otherwise it runs directly.
 * Provider bodies are shaped by MapResponse, which reports only whether an encrypted secret
 * exists.
 */
using System.Text.Json;
using AlreLio.Api.Auth;
using AlreLio.Api.Licensing;
using AlreLio.Shared.Api;
using AlreLio.Persistence;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Api.Endpoints.Management;

internal static class DNSProviderManagementEndpoints
{
    public static void MapDNSProviderManagementEndpoints(this WebApplication app)
    {
        // Every route below inherits this group's "/management/dns-provider" prefix and its DNS
        // licence requirement, so routes in the overload are relative paths.
        var api = app.MapAlreLioApiGroup("/management/dns-provider").RequireDNSLicense();
        MapDNSProviderManagementEndpoints(api);
    }

    /// <summary>
    /// Enum fields go out as their JSON string values through the converters. The stored secret is
    /// reduced to a flag that is true when IdEncryptedSecret is set. Callers supply the attached
    /// domain names, and a just-created provider gets an empty array.
    /// </summary>
    private static DNSProviderResponse MapResponse(DNSProviderEntity p, string[] attachedDomains) => new(
        p.Id,
        DNSProviderTypeJsonConverter.ToJsonValue(p.ProviderType),
        p.ServerAddress,
        DNSProviderControlCapabilityKindJsonConverter.ToJsonValue(p.CapabilityKind),
        p.RndcPort,
        p.IdEncryptedSecret is not null,
        p.TsigAlgorithm,
        p.TsigKeyName,
        p.LastSyncAttemptAtUtc,
        p.LastSyncedAtUtc,
        DomainManagementMapper.SyncStatusSlug(p.ExternalSyncStatus),
        p.Name,
        attachedDomains);

    internal static void MapDNSProviderManagementEndpoints(IEndpointRouteBuilder api)
    {
        // The list route's permission check comes before the service lookup, so an unauthorised
        // caller gets the denial even when the catalogue is unavailable.
        api.MapGet("/", async (HttpContext ctx, IManagementAuthorizer authz) =>
        {
            // Require returns a ready-made result only when access is refused; a null result means
            // the caller may proceed.
            var denied = ManagementAuth.Require(ctx, authz, "domains.read");
            if (denied is not null)
            {
                return denied;
            }

            // The catalogue is resolved optionally rather than bound as a parameter, so a host
            // without it answers 503 instead of failing the request.
            var catalogue = ctx.RequestServices.GetService<ICatalogueDNSProviderMutationService>();
            if (catalogue is null)
            {
                return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            }

            var providers = await catalogue.ListAsync(ctx.RequestAborted).ConfigureAwait(false);
            var providerIds = providers.Select(p => p.Id).ToList();
            // Attached domain names for all listed providers are fetched in one batched call keyed
            // by provider id, not once per provider.
            var byProvider = await catalogue.ListAttachedDomainNamesByProviderIdsAsync(providerIds, ctx.RequestAborted).ConfigureAwait(false);
            // A provider with no entry in the dictionary, such as one with no attached domains,
            // gets an empty array rather than being dropped.
            DNSProviderResponse[] body = providers
                .Select(p => MapResponse(p, byProvider.TryGetValue(p.Id, out var names) ? names : []))
                .ToArray();
            return Results.Ok(body);
        })
        .WithSummary("List all DNS providers in the catalogue (excluding soft-deleted)")
        .WithTags("Management — DNS Providers");

        api.MapGet("/{providerId:guid}", async (Guid providerId, HttpContext ctx, IManagementAuthorizer authz) =>
        {
            var denied = ManagementAuth.Require(ctx, authz, "domains.read");
            if (denied is not null)
            {
                return denied;
            }

            var catalogue = ctx.RequestServices.GetService<ICatalogueDNSProviderMutationService>();
            if (catalogue is null)
            {
                return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            }

            var entity = await catalogue.FindAsync(providerId, ctx.RequestAborted).ConfigureAwait(false);
            if (entity is null)
            {
                return Results.NotFound();
            }

            var attached = await catalogue.ListAttachedDomainNamesAsync(providerId, ctx.RequestAborted).ConfigureAwait(false);
            // The attached names are copied into an array because MapResponse takes string[].
            return Results.Ok(MapResponse(entity, [.. attached]));
        })
        .WithSummary("Get a single DNS provider by id")
        .WithTags("Management — DNS Providers");

        api.MapGet("/{providerId:guid}/domains", async (Guid providerId, HttpContext ctx, IManagementAuthorizer authz) =>
        {
            var denied = ManagementAuth.Require(ctx, authz, "domains.read");
            if (denied is not null)
            {
                return denied;
            }

            var catalogue = ctx.RequestServices.GetService<ICatalogueDNSProviderMutationService>();
            if (catalogue is null)
            {
                return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            }

            // The provider is looked up first so that an unknown id gives 404 rather than an empty
            // domain list.
            var entity = await catalogue.FindAsync(providerId, ctx.RequestAborted).ConfigureAwait(false);
            if (entity is null)
            {
                return Results.NotFound();
            }

            var attached = await catalogue.ListAttachedDomainNamesAsync(providerId, ctx.RequestAborted).ConfigureAwait(false);
            return Results.Ok(attached);
        })
        .WithSummary("List domains currently attached to a DNS provider")
        .WithTags("Management — DNS Providers");

        api.MapPost("/", async (
                CreateDNSProviderManagementRequest body,
                HttpContext ctx,
                IManagementAuthorizer authz,
                IAlreLioConfigurationService configuration) =>
        {
            var denied = ManagementAuth.Require(ctx, authz, "domains.write");
            if (denied is not null)
            {
                return denied;
            }

            var catalogue = ctx.RequestServices.GetService<ICatalogueDNSProviderMutationService>();
            if (catalogue is null)
            {
                return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            }

            // Quota enforcement is optional: without the service, creation is not limited. A
            // non-null denial reason becomes a 409 carrying that text.
            var licenseQuota = ctx.RequestServices.GetService<IDNSLicenseQuotaService>();
            if (licenseQuota is not null)
            {
                var creationDenial = await licenseQuota.GetProviderCreateDenialReasonAsync(ctx.RequestAborted).ConfigureAwait(false);
                if (creationDenial is not null)
                {
                    return Results.Conflict(new ErrorResponse<string>(creationDenial));
                }
            }

            try
            {
                var tracking = ctx.RequestServices.GetService<ITaskTrackingService>();
                // The caller identity and the request's trace identifier are recorded with the
                // tracked task so it can be tied back to this request.
                var requestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
                var correlationId = ctx.TraceIdentifier;

                DNSProviderEntity captured;
                if (tracking is not null)
                {
                    // The compiler cannot see that the delegate assigns this, so null! silences
                    // it. The code after TrackAsync relies on the delegate having run and set
                    // captured by the time TrackAsync returns.
                    captured = null!;
                    await tracking.TrackAsync(
                        "provider.create",
                        requestedBy,
                        correlationId,
                        null,
                        async () =>
                        {
                            // The add uses CancellationToken.None, so once started it is not
                            // cancelled by a client disconnect, while TrackAsync itself still
                            // receives ctx.RequestAborted.
                            var entity = await catalogue.AddAsync(
                                DNSManagementRequestMapping.ToCommand(body),
                                CancellationToken.None).ConfigureAwait(false);
                            captured = entity;
                            // Configuration is reloaded only after the add succeeds; if AddAsync
                            // throws, no reload happens.
                            configuration.ReloadConfiguration();
                            // The returned string is the task's recorded result, serialized
                            // through the DNSJsonContext source-generated metadata for the payload
                            // type.
                            return JsonSerializer.Serialize(
                                new DNSProviderCreateTaskPayload(
                                    entity.Id,
                                    DNSProviderTypeJsonConverter.ToJsonValue(entity.ProviderType),
                                    entity.Name),
                                DNSJsonContext.Default.DNSProviderCreateTaskPayload);
                        },
                        ctx.RequestAborted,
                        AlreLioTaskStatus.Completed).ConfigureAwait(false);
                }
                else
                {
                    captured = await catalogue.AddAsync(
                        DNSManagementRequestMapping.ToCommand(body),
                        CancellationToken.None).ConfigureAwait(false);
                    configuration.ReloadConfiguration();
                }

                // A new provider cannot yet have domains attached, so an empty list is passed
                // instead of querying.
                var response = MapResponse(captured, []);
                return Results.Created(AlreLioApiRoutes.Route($"/management/dns-provider/{captured.Id}"), response);
            }
            catch (ArgumentException ex)
            {
                // Argument errors raised while mapping or adding the request become a 400 whose
                // message is passed through ManagementApiErrors.MapArgument.
                return Results.BadRequest(new ErrorResponse<string>(ManagementApiErrors.MapArgument(ex.Message)));
            }
        })
        .WithSummary("Create a centralized DNS provider")
        .WithTags("Management — DNS Providers");

        api.MapPost("/test", async (TestDNSProviderRequest body, HttpContext ctx, IManagementAuthorizer authz) =>
        {
            var denied = ManagementAuth.Require(ctx, authz, "domains.write");
            if (denied is not null)
            {
                return denied;
            }

            var catalogue = ctx.RequestServices.GetService<ICatalogueDNSProviderMutationService>();
            var verifier = ctx.RequestServices.GetService<IDNSProviderConnectionVerifier>();
            // Testing needs both the catalogue, to read stored providers, and the connection
            // verifier; either one missing gives 503.
            if (catalogue is null || verifier is null)
            {
                return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            }

            try
            {
                var providerType = DNSProviderValidation.ParseProviderType(body.ProviderType);
                // Blank server address and TSIG algorithm become null here, so that later the
                // stored provider's values can fill them in.
                string? serverAddress = string.IsNullOrWhiteSpace(body.ServerAddress) ? null : body.ServerAddress.Trim();
                var capability = DNSProviderValidation.ParseCapabilityKind(body.CapabilityKind);
                var rndcPort = body.RndcPort;
                var tsigAlgorithm = string.IsNullOrWhiteSpace(body.TsigAlgorithm) ? null : body.TsigAlgorithm.Trim();
                // The stored credential is used only when a ProviderId is given and no credential
                // is supplied. In that case the request's key name is not passed, so it cannot
                // combine with a missing secret.
                var usesStoredCredential = body.ProviderId is Guid
                    && string.IsNullOrWhiteSpace(body.Credential);
                var plaintextCredential = AlreLio.Persistence.DNSProviderTsigCredential.ResolvePlaintextToStore(
                    providerType,
                    usesStoredCredential ? null : body.TsigKeyName,
                    body.Credential,
                    out _);

                // With a ProviderId, each field the request leaves empty is taken from the stored
                // provider, and request values win. For example, a null RndcPort with a stored
                // port of 954 tests against 954.
                if (body.ProviderId is { } providerId)
                {
                    var existing = await catalogue.FindAsync(providerId, ctx.RequestAborted).ConfigureAwait(false);
                    if (existing is null)
                    {
                        return Results.NotFound();
                    }

                    // A test may not change the provider's type, so a mismatch is reported as a
                    // 400 through the ArgumentException handler.
                    if (existing.ProviderType != providerType)
                    {
                        throw new ArgumentException("ProviderType does not match the target provider.");
                    }

                    serverAddress ??= existing.ServerAddress;
                    // The raw body string is checked, not the parsed value, so a blank capability
                    // is replaced by the stored one whatever the parse produced.
                    if (string.IsNullOrWhiteSpace(body.CapabilityKind))
                    {
                        capability = existing.CapabilityKind;
                    }

                    if (!rndcPort.HasValue)
                    {
                        rndcPort = existing.RndcPort;
                    }

                    if (tsigAlgorithm is null)
                    {
                        tsigAlgorithm = existing.TsigAlgorithm;
                    }

                    if (plaintextCredential is null)
                    {
                        // The stored secret is decrypted only when the request yielded no
                        // credential of its own.
                        plaintextCredential = await catalogue.GetDecryptedCredentialAsync(providerId, ctx.RequestAborted).ConfigureAwait(false);
                    }
                }

                // Validation runs after the merge, so values filled in from the stored provider
                // are checked the same way as supplied ones.
                DNSProviderValidation.ValidateServerAddress(providerType, serverAddress);
                DNSProviderValidation.ValidateCapabilityKind(providerType, capability);
                DNSProviderValidation.ValidateRndcPort(providerType, capability, rndcPort);
                DNSProviderValidation.ValidateTsigFields(providerType, tsigAlgorithm, plaintextCredential is not null);

                // Only Bind and PowerDns are actually probed. Other provider types reach the final
                // success return after validation alone.
                if (providerType == DNSProviderType.Bind || providerType == DNSProviderType.PowerDns)
                {
                    // Bind with FullControl is tested over RNDC. The credential must split into a
                    // key name and a secret, otherwise the request is rejected with 400.
                    if (providerType == DNSProviderType.Bind && capability == DNSProviderControlCapabilityKind.FullControl)
                    {
                        if (plaintextCredential is null
                            || !AlreLio.Persistence.DNSProviderTsigCredential.TrySplitCombined(plaintextCredential, out var keyName, out var secret))
                        {
                            throw new ArgumentException("Bind FullControl RNDC test requires a TSIG credential in keyName:base64Secret form.");
                        }

                        await verifier.VerifyRndcAsync(
                            providerType,
                            serverAddress ?? throw new ArgumentException($"{providerType} requires ServerAddress."),
                            rndcPort ?? 953,
                            keyName,
                            secret,
                            tsigAlgorithm,
                            ctx.RequestAborted).ConfigureAwait(false);
                        return Results.Ok(new SuccessResponse<bool>(true));
                    }

                    // Every other Bind capability, and PowerDns, is tested by a zone transfer,
                    // which needs a domain name to request.
                    var verificationDomainName = !string.IsNullOrWhiteSpace(body.VerifyWithDNSName)
                        ? body.VerifyWithDNSName.Trim()
                        : throw new ArgumentException("VerifyWithDNSName is required for AXFR tests.");

                    // Unlike the RNDC path, the AXFR check receives the credential in its
                    // combined, unsplit form.
                    await verifier.VerifyAxfrAsync(
                        verificationDomainName,
                        providerType,
                        serverAddress ?? throw new ArgumentException($"{providerType} requires ServerAddress."),
                        tsigAlgorithm,
                        plaintextCredential,
                        ctx.RequestAborted).ConfigureAwait(false);
                    return Results.Ok(new SuccessResponse<bool>(true));
                }

                // Provider types with no live probe report success once validation has passed.
                return Results.Ok(new SuccessResponse<bool>(true));
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new ErrorResponse<string>(ManagementApiErrors.MapArgument(ex.Message)));
            }
        })
        .WithSummary("Test a DNS provider connection without persisting")
        .WithTags("Management — DNS Providers");

        api.MapPut("/{providerId:guid}", async (
                Guid providerId,
                UpdateDNSProviderManagementRequest body,
                HttpContext ctx,
                IManagementAuthorizer authz,
                IAlreLioConfigurationService configuration) =>
        {
            var denied = ManagementAuth.Require(ctx, authz, "domains.write");
            if (denied is not null)
            {
                return denied;
            }

            var catalogue = ctx.RequestServices.GetService<ICatalogueDNSProviderMutationService>();
            if (catalogue is null)
            {
                return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            }

            try
            {
                var tracking = ctx.RequestServices.GetService<ITaskTrackingService>();
                var requestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
                var correlationId = ctx.TraceIdentifier;

                if (tracking is not null)
                {
                    await tracking.TrackAsync(
                        "provider.update",
                        requestedBy,
                        correlationId,
                        null,
                        async () =>
                        {
                            // Update also uses CancellationToken.None, so a client abort does not
                            // stop a change that has begun.
                            await catalogue.UpdateAsync(
                                providerId,
                                DNSManagementRequestMapping.ToCommand(body),
                                CancellationToken.None).ConfigureAwait(false);
                            configuration.ReloadConfiguration();
                            // The task payload maps the request to a command a second time rather
                            // than reusing the command already passed to UpdateAsync.
                            return JsonSerializer.Serialize(
                                new DNSProviderUpdateTaskPayload(
                                    providerId,
                                    DNSManagementRequestMapping.ToCommand(body)),
                                DNSJsonContext.Default.DNSProviderUpdateTaskPayload);
                        },
                        ctx.RequestAborted,
                        AlreLioTaskStatus.Completed).ConfigureAwait(false);
                }
                else
                {
                    await catalogue.UpdateAsync(
                        providerId,
                        DNSManagementRequestMapping.ToCommand(body),
                        CancellationToken.None).ConfigureAwait(false);
                    configuration.ReloadConfiguration();
                }

                // The provider is read again after the update so the response shows the stored
                // state. If it is gone by then, the result is 404.
                var entity = await catalogue.FindAsync(providerId, ctx.RequestAborted).ConfigureAwait(false);
                if (entity is null)
                {
                    return Results.NotFound();
                }

                var attached = await catalogue.ListAttachedDomainNamesAsync(providerId, ctx.RequestAborted).ConfigureAwait(false);
                return Results.Ok(MapResponse(entity, [.. attached]));
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("not found", StringComparison.OrdinalIgnoreCase))
            {
                // Only InvalidOperationExceptions whose message contains "not found", in any case,
                // become 404. Others are not caught by this handler.
                return Results.NotFound();
            }
            catch (ArgumentException ex)
            {
                // Argument errors from mapping or updating become a 400 with the mapped message.
                return Results.BadRequest(new ErrorResponse<string>(ManagementApiErrors.MapArgument(ex.Message)));
            }
        })
        .WithSummary("Update a centralized DNS provider")
        .WithTags("Management — DNS Providers");

        api.MapDelete("/{providerId:guid}", async (
                Guid providerId,
                HttpContext ctx,
                IManagementAuthorizer authz,
                IAlreLioConfigurationService configuration) =>
        {
            var denied = ManagementAuth.Require(ctx, authz, "domains.write");
            if (denied is not null)
            {
                return denied;
            }

            var catalogue = ctx.RequestServices.GetService<ICatalogueDNSProviderMutationService>();
            if (catalogue is null)
            {
                return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            }

            try
            {
                var tracking = ctx.RequestServices.GetService<ITaskTrackingService>();
                var requestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
                var correlationId = ctx.TraceIdentifier;

                if (tracking is not null)
                {
                    await tracking.TrackAsync(
                        "provider.delete",
                        requestedBy,
                        correlationId,
                        null,
                        async () =>
                        {
                            // Delete likewise ignores request cancellation once the catalogue call
                            // starts, and reloads configuration only after it returns.
                            await catalogue.DeleteAsync(providerId, CancellationToken.None).ConfigureAwait(false);
                            configuration.ReloadConfiguration();
                            return JsonSerializer.Serialize(
                                new IdDNSProviderTaskPayload(providerId),
                                DNSJsonContext.Default.IdDNSProviderTaskPayload);
                        },
                        ctx.RequestAborted,
                        AlreLioTaskStatus.Completed).ConfigureAwait(false);
                }
                else
                {
                    await catalogue.DeleteAsync(providerId, CancellationToken.None).ConfigureAwait(false);
                    configuration.ReloadConfiguration();
                }

                // A successful delete returns 204 with no body.
                return Results.NoContent();
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("not found", StringComparison.OrdinalIgnoreCase))
            {
                // A "not found" InvalidOperationException is matched before the "apply in flight"
                // one. A message containing both phrases would therefore give 404.
                return Results.NotFound();
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("apply in flight", StringComparison.OrdinalIgnoreCase))
            {
                // Deletion refused because an apply is in flight becomes a 409 with the message
                // passed through MapInvalidOperation. Other exceptions, including
                // ArgumentException, are not caught here.
                return Results.Conflict(new ErrorResponse<string>(ManagementApiErrors.MapInvalidOperation(ex.Message)));
            }
        })
        .WithSummary("Soft-delete a DNS provider (also detaches all live links)")
        .WithTags("Management — DNS Providers");
    }
}
