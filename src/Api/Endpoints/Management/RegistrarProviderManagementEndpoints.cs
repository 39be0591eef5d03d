/*
 * Serves HTTP endpoints that list, fetch, create, connection-test, update and delete registrar
 * providers in a catalogue, all under one licensed route group. Every handler first runs a
 * permission check, with a read scope for the GET routes and a write scope for the others, and
 * stops there if it is denied. It then resolves the services it needs from the request's service
 * provider and answers 503 when the catalogue service is not registered. When a task tracking
 * service is registered, create, update and delete run inside a tracked task whose result is a
 * serialized RegistrarProviderTaskPayload; otherwise they call the catalogue directly. A create
 * also starts an initial domain sync when a sync service is present.
 */
using System.Text.Json;
using AlreLio.Api.Auth;
using AlreLio.Api.Licensing;
using AlreLio.Shared.Api;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Domain;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace AlreLio.Api.Endpoints.Management;

/// <summary>
/// Holds only the route registration extension; the handlers are inline lambdas and share no state
/// beyond the services they resolve per request.
/// </summary>
internal static class RegistrarProviderManagementEndpoints
{
    /// <summary>
    /// Extension on WebApplication that maps six routes onto one group; each route gets the same
    /// tag and its own summary.
    /// </summary>
    public static void MapRegistrarProviderManagementEndpoints(this WebApplication app)
    {
        // The license requirement is attached to the group, so it applies to every route below in
        // addition to each handler's own permission check.
        var group = app.MapAlreLioApiGroup("/management/registrar-provider")
            .RequireDNSLicense();

        group.MapGet("/",
                async (HttpContext ctx, IManagementAuthorizer authz) =>
                {
                    // A non-null result is the ready-made denial response; returning it unchanged
                    // keeps later service lookups and catalogue calls from running for
                    // unauthorized callers.
                    var denied = ManagementAuth.Require(ctx, authz, "domains.read");
                    if (denied != null)
                    {
                        return denied;
                    }

                    // Resolved with GetService, which returns null for an unregistered service, so
                    // a host without the catalogue answers 503 instead of throwing.
                    var catalogue = ctx.RequestServices.GetService<ICatalogueRegistrarProviderMutationService>();
                    if (catalogue is null)
                    {
                        return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                    }

                    // The request's abort token is passed through, and each entity is mapped to a
                    // response DTO; an empty catalogue yields an empty array with 200.
                    var providers = await catalogue.ListAsync(ctx.RequestAborted).ConfigureAwait(false);
                    var response = providers.Select(RegistrarProviderManagementMapping.ToResponse).ToArray();
                    return Results.Ok(response);
                })
            .WithTags("Management — Registrar Providers")
            .WithSummary("List all registrar providers in the catalogue");

        // The guid route constraint means a non-GUID id never matches this route, so malformed ids
        // do not reach the handler.
        group.MapGet("/{providerId:guid}",
                async (Guid providerId, HttpContext ctx, IManagementAuthorizer authz) =>
                {
                    var denied = ManagementAuth.Require(ctx, authz, "domains.read");
                    if (denied != null)
                    {
                        return denied;
                    }

                    var catalogue = ctx.RequestServices.GetService<ICatalogueRegistrarProviderMutationService>();
                    if (catalogue is null)
                    {
                        return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                    }

                    // A missing provider becomes 404; otherwise the single entity is mapped the
                    // same way as in the list route.
                    var entity = await catalogue.FindAsync(providerId, ctx.RequestAborted).ConfigureAwait(false);
                    return entity is null
                        ? Results.NotFound()
                        : Results.Ok(RegistrarProviderManagementMapping.ToResponse(entity));
                })
            .WithTags("Management — Registrar Providers")
            .WithSummary("Get a single registrar provider by id");

        group.MapPost("/",
                async (CreateRegistrarProviderManagementRequest body, HttpContext ctx,
                    IManagementAuthorizer authz) =>
                {
                    var denied = ManagementAuth.Require(ctx, authz, "domains.write");
                    if (denied != null)
                    {
                        return denied;
                    }

                    var catalogue = ctx.RequestServices.GetService<ICatalogueRegistrarProviderMutationService>();
                    if (catalogue is null)
                    {
                        return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                    }

                    // The try covers the add, the optional sync start and the response; an
                    // ArgumentException raised anywhere inside becomes 400, and other exceptions
                    // propagate.
                    try
                    {
                        // Task tracking is optional; its absence only changes whether the add is
                        // recorded as a task, not the response.
                        var taskTracking = ctx.RequestServices.GetService<ITaskTrackingService>();
                        // The requester and the request's trace identifier are computed once and
                        // reused for both the tracked task and the sync start, so both records
                        // refer to the same request.
                        var requestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
                        var correlationId = ctx.TraceIdentifier;

                        AlreLio.Shared.Persistence.Catalogue.RegistrarProviderEntity entity;
                        if (taskTracking is not null)
                        {
                            // The tracked delegate can only return the payload string, so the
                            // created entity is passed out through this captured local.
                            AlreLio.Shared.Persistence.Catalogue.RegistrarProviderEntity? captured = null;
                            // Records a task of kind registrar_provider.create with no previous
                            // state and passes AlreLioTaskStatus.Completed as the final argument,
                            // running the add inside the delegate.
                            await taskTracking.TrackAsync(
                                    "registrar_provider.create",
                                    requestedBy,
                                    correlationId,
                                    previousStateJson: null,
                                    async () =>
                                    {
                                        captured = await catalogue.AddAsync(
                                                RegistrarProviderManagementMapping.ToCommand(body))
                                            .ConfigureAwait(false);
                                        // The create payload carries the new id, the provider type
                                        // in its JSON string form and the name; the update and
                                        // delete payloads carry only the id.
                                        return JsonSerializer.Serialize(
                                            new RegistrarProviderTaskPayload(
                                                captured.Id,
                                                RegistrarProviderTypeJsonConverter.ToJsonValue(
                                                    captured.ProviderType),
                                                captured.Name));
                                    },
                                    ctx.RequestAborted,
                                    AlreLioTaskStatus.Completed)
                                .ConfigureAwait(false);
                            // The null-forgiving operator assumes TrackAsync has run the delegate
                            // to completion by the time it returns.
                            entity = captured!;
                        }
                        else
                        {
                            entity = await catalogue.AddAsync(RegistrarProviderManagementMapping.ToCommand(body))
                                .ConfigureAwait(false);
                        }

                        // The sync service is optional; without it the provider is created and
                        // returned with no sync started.
                        var syncOrchestrator = ctx.RequestServices
                            .GetService<IRegistrarProviderDomainsSyncService>();
                        if (syncOrchestrator is not null)
                        {
                            // A sync conflict exception is swallowed so the already created
                            // provider still answers 201; any other exception from StartSyncAsync
                            // leaves this block.
                            try
                            {
                                // Starts a sync for the new provider id with the label "initial",
                                // the same requester and correlation id, and the request's abort
                                // token.
                                await syncOrchestrator.StartSyncAsync(
                                        entity.Id,
                                        requestedBy,
                                        "initial",
                                        correlationId,
                                        ctx.RequestAborted)
                                    .ConfigureAwait(false);
                            }
                            catch (RegistrarProviderDomainsSyncConflictException)
                            {
                            }
                        }

                        // The Location header is built from the new id through
                        // AlreLioApiRoutes.Route, and the body is the mapped entity.
                        return Results.Created(
                            AlreLioApiRoutes.Route($"/management/registrar-provider/{entity.Id}"),
                            RegistrarProviderManagementMapping.ToResponse(entity));
                    }
                    catch (ArgumentException ex)
                    {
                        // The exception message is passed through MapArgument before it is
                        // returned as the error field.
                        return Results.BadRequest(new { error = ManagementApiErrors.MapArgument(ex.Message) });
                    }
                })
            .WithTags("Management — Registrar Providers")
            .WithSummary("Create a centralized registrar provider");

        // Checks a connection either for a stored provider, when ProviderId is given, or for
        // credentials supplied in the body.
        group.MapPost("/test",
                async (TestRegistrarProviderRequest body, HttpContext ctx, IManagementAuthorizer authz) =>
                {
                    var denied = ManagementAuth.Require(ctx, authz, "domains.write");
                    if (denied != null)
                    {
                        return denied;
                    }

                    var catalogue = ctx.RequestServices.GetService<ICatalogueRegistrarProviderMutationService>();
                    // Both the catalogue and the verifier are required; if either is missing the
                    // route answers 503.
                    var verifier = ctx.RequestServices.GetService<IRegistrarProviderConnectionVerifier>();
                    if (catalogue is null || verifier is null)
                    {
                        return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                    }

                    try
                    {
                        // Parsing happens before the branch, so an unparseable provider type
                        // yields 400 on both paths, although the parsed type is only used on the
                        // body-credentials path.
                        var type = RegistrarProviderTypeJsonConverter.Parse(body.ProviderType);
                        // For a stored provider, an unknown id gives 404, and no check is made
                        // here that ApiKey is present.
                        if (body.ProviderId is { } providerId)
                        {
                            var existing = await catalogue.FindAsync(providerId, ctx.RequestAborted).ConfigureAwait(false);
                            if (existing is null)
                            {
                                return Results.NotFound();
                            }

                            // The stored entity is verified together with the body's ApiKey and
                            // TestDnsName.
                            await verifier.VerifyStoredAsync(
                                    existing,
                                    body.ApiKey,
                                    body.TestDnsName,
                                    ctx.RequestAborted)
                                .ConfigureAwait(false);
                        }
                        else
                        {
                            // Without a stored provider an API key must be supplied; null, empty
                            // and whitespace-only values all give 400.
                            if (string.IsNullOrWhiteSpace(body.ApiKey))
                            {
                                return Results.BadRequest(new { error = "apiKey is required." });
                            }

                            // Verifies using only the body's fields: the parsed type, reseller
                            // username, environment kind, server address, API key and test DNS
                            // name.
                            await verifier.VerifyAsync(
                                    type,
                                    body.ResellerUsername,
                                    body.EnvironmentKind,
                                    body.ServerAddress,
                                    body.ApiKey,
                                    body.TestDnsName,
                                    ctx.RequestAborted)
                                .ConfigureAwait(false);
                        }

                        // Success is inferred from the verifier returning without throwing; an
                        // ArgumentException becomes 400 and other exceptions propagate.
                        return Results.Ok(new { ok = true });
                    }
                    catch (ArgumentException ex)
                    {
                        return Results.BadRequest(new { error = ManagementApiErrors.MapArgument(ex.Message) });
                    }
                })
            .WithTags("Management — Registrar Providers")
            .WithSummary("Test a registrar provider connection without persisting");

        group.MapPut("/{providerId:guid}",
                async (Guid providerId, UpdateRegistrarProviderManagementRequest body, HttpContext ctx,
                    IManagementAuthorizer authz) =>
                {
                    var denied = ManagementAuth.Require(ctx, authz, "domains.write");
                    if (denied != null)
                    {
                        return denied;
                    }

                    var catalogue = ctx.RequestServices.GetService<ICatalogueRegistrarProviderMutationService>();
                    if (catalogue is null)
                    {
                        return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                    }

                    // An InvalidOperationException whose message contains "not found", compared
                    // case-insensitively, becomes 404; any other InvalidOperationException
                    // propagates.
                    try
                    {
                        var taskTracking = ctx.RequestServices.GetService<ITaskTrackingService>();
                        var requestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
                        var correlationId = ctx.TraceIdentifier;

                        if (taskTracking is not null)
                        {
                            // Same tracking pattern as create, with kind registrar_provider.update
                            // and a payload holding only the id.
                            await taskTracking.TrackAsync(
                                    "registrar_provider.update",
                                    requestedBy,
                                    correlationId,
                                    previousStateJson: null,
                                    async () =>
                                    {
                                        await catalogue.UpdateAsync(
                                                providerId,
                                                RegistrarProviderManagementMapping.ToCommand(body))
                                            .ConfigureAwait(false);
                                        return JsonSerializer.Serialize(
                                            new RegistrarProviderTaskPayload(providerId));
                                    },
                                    ctx.RequestAborted,
                                    AlreLioTaskStatus.Completed)
                                .ConfigureAwait(false);
                        }
                        else
                        {
                            await catalogue.UpdateAsync(providerId, RegistrarProviderManagementMapping.ToCommand(body))
                                .ConfigureAwait(false);
                        }

                        // The provider is read back after the update so the response shows the
                        // stored state; if it is gone by then, the route answers 404.
                        var entity = await catalogue.FindAsync(providerId, ctx.RequestAborted).ConfigureAwait(false);
                        return entity is null
                            ? Results.NotFound()
                            : Results.Ok(RegistrarProviderManagementMapping.ToResponse(entity));
                    }
                    catch (InvalidOperationException ex) when (ex.Message.Contains("not found", StringComparison.OrdinalIgnoreCase))
                    {
                        return Results.NotFound();
                    }
                    catch (ArgumentException ex)
                    {
                        return Results.BadRequest(new { error = ManagementApiErrors.MapArgument(ex.Message) });
                    }
                })
            .WithTags("Management — Registrar Providers")
            .WithSummary("Update a centralized registrar provider");

        group.MapDelete("/{providerId:guid}",
                async (Guid providerId, HttpContext ctx, IManagementAuthorizer authz) =>
                {
                    var denied = ManagementAuth.Require(ctx, authz, "domains.write");
                    if (denied != null)
                    {
                        return denied;
                    }

                    var catalogue = ctx.RequestServices.GetService<ICatalogueRegistrarProviderMutationService>();
                    if (catalogue is null)
                    {
                        return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                    }

                    // Only the "not found" InvalidOperationException is handled here, so an
                    // ArgumentException from the delete is not turned into 400 on this route.
                    try
                    {
                        var taskTracking = ctx.RequestServices.GetService<ITaskTrackingService>();
                        var requestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
                        var correlationId = ctx.TraceIdentifier;

                        if (taskTracking is not null)
                        {
                            // Same tracking pattern as update, with kind registrar_provider.delete
                            // and a payload holding only the id.
                            await taskTracking.TrackAsync(
                                    "registrar_provider.delete",
                                    requestedBy,
                                    correlationId,
                                    previousStateJson: null,
                                    async () =>
                                    {
                                        await catalogue.DeleteAsync(providerId).ConfigureAwait(false);
                                        return JsonSerializer.Serialize(
                                            new RegistrarProviderTaskPayload(providerId));
                                    },
                                    ctx.RequestAborted,
                                    AlreLioTaskStatus.Completed)
                                .ConfigureAwait(false);
                        }
                        else
                        {
                            await catalogue.DeleteAsync(providerId).ConfigureAwait(false);
                        }

                        // A successful delete answers 204 with no body.
                        return Results.NoContent();
                    }
                    catch (InvalidOperationException ex) when (ex.Message.Contains("not found", StringComparison.OrdinalIgnoreCase))
                    {
                        return Results.NotFound();
                    }
                })
            .WithTags("Management — Registrar Providers")
            .WithSummary("Soft-delete a registrar provider");
    }
}

/// <summary>
/// Serialized with default System.Text.Json options as a task's result, so the update and delete
/// payloads include ProviderType and Name as null.
/// </summary>
internal sealed record RegistrarProviderTaskPayload(
    Guid ProviderId,
    string? ProviderType = null,
    string? Name = null);
