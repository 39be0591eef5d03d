/*
 * Defines the domain management HTTP API under "/management/domain", and every route on it
 * requires a DNS license. The read routes take the domain list from the loaded configuration and
 * add registration, DNSSEC and registrar-provider state from optional query services;
 * BuildDomainResponsesAsync does this in batch for the list route. The write routes check
 * permissions and resolve optional services from the request's service provider, answering 503
 * when one is absent. Create, update and delete call the catalogue mutation service, either
 * wrapped in task tracking or run directly, and then reload the configuration so the next read
 * sees the change. Refresh routes queue background work and answer 202 with a task route.
 */
using System.Text.Json;
using AlreLio.Api.Auth;
using AlreLio.Api.Licensing;
using AlreLio.Kmc;
using AlreLio.Persistence;
using AlreLio.Shared;
using AlreLio.Shared.Api;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Domain;
using AlreLio.Shared.Persistence.Requests;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace AlreLio.Api.Endpoints.Management;

/// <summary>
/// Holds no state: each handler reads configuration and services per request, so domain data is
/// never cached between calls here.
/// </summary>
internal static class DomainEndpoints
{
    /// <summary>
    /// Mounts the routes on the "/management/domain" API group and adds the DNS license
    /// requirement, so every route below inherits both the prefix and the license gate.
    /// </summary>
    public static void MapDomainManagementEndpoints(this WebApplication app)
    {
        MapDomainManagementEndpoints(app.MapAlreLioApiGroup("/management/domain").RequireDNSLicense());
    }

    /// <summary>
    /// Joins each configured domain with its registration, DNSSEC and registrar-provider rows,
    /// using one batch call per query rather than one call per domain. It then orders the responses
    /// so that the domains needing the most attention come first. A null query, or an empty domain
    /// list, skips that lookup and uses an empty dictionary instead, so the mappers below simply
    /// receive null for that part.
    /// </summary>
    private static async Task<List<DomainResponse>> BuildDomainResponsesAsync(
        IReadOnlyList<ManagedDNSDomain> domains,
        IDomainRegistrationStateQuery? registrationQuery,
        IDomainDnssecStateQuery? dnssecQuery,
        IDomainRegistrarProviderQuery? registrarProviderQuery,
        CancellationToken ct)
    {
        // Built once and shared by all three batch lookups, so each query receives the same id
        // set.
        var domainIds = domains.Select(d => d.Id).ToArray();

        // The Count check avoids a database round trip when there are no domains; with an empty
        // list the result is an empty response list anyway.
        var byDomainId = registrationQuery is not null && domains.Count > 0
            ? await registrationQuery.ListByDomainIdsAsync(domainIds, ct).ConfigureAwait(false)
            : new Dictionary<Guid, DomainRegistrationState>();

        var dnssecByDomainId = dnssecQuery is not null && domains.Count > 0
            ? await dnssecQuery.ListByDomainIdsAsync(domainIds, ct).ConfigureAwait(false)
            : new Dictionary<Guid, DomainDnssecState>();

        var registrarByDomainId = registrarProviderQuery is not null && domains.Count > 0
            ? await registrarProviderQuery.ListByDomainIdsAsync(domainIds, ct).ConfigureAwait(false)
            : new Dictionary<Guid, DomainRegistrarProviderLink>();

        return domains
            .Select(d =>
            {
                // The return value of TryGetValue is ignored on purpose: a missing entry leaves
                // the out variable null, and the mappers and sort-key helpers are given null for
                // "no state known".
                byDomainId.TryGetValue(d.Id, out var state);
                dnssecByDomainId.TryGetValue(d.Id, out var dnssec);
                registrarByDomainId.TryGetValue(d.Id, out var providerLink);
                // The sort keys of the two attention areas are combined with Math.Min, so a domain
                // ranks by its most urgent area. For example, registration key 2 and DNSSEC key 0
                // give sort 0, which places it ahead of a domain with keys 1 and 1.
                var registrationSort = DomainRegistrationMapper.AttentionSortKey(state);
                var dnssecSort = DomainDnssecMapper.AttentionSortKey(dnssec);
                return (
                    Response: DomainManagementMapper.ToDomainResponse(
                        d,
                        DomainRegistrationMapper.ToResponse(state),
                        DomainDnssecMapper.ToResponse(dnssec),
                        providerLink is null ? null : DomainManagementMapper.ToRegistrarProviderResponse(providerLink)),
                    Sort: Math.Min(registrationSort, dnssecSort));
            })
            .OrderBy(x => x.Sort)
            .ThenBy(x => x.Response.DNSName, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.Response)
            .ToList();
    }

    /// <summary>
    /// Registers all domain routes on any route builder, so the public extension above and other
    /// callers can mount the same set. Each handler checks authorization before anything else, so a
    /// denied caller gets the denial result even when a backing service is missing.
    /// </summary>
    internal static void MapDomainManagementEndpoints(IEndpointRouteBuilder api)
    {
        // Services marked nullable with [FromServices] are optional: when none is registered the
        // parameter is null and the route answers 503 instead of failing to bind.
        api.MapGet("/dashboard", async (HttpContext ctx, IManagementAuthorizer authz,
               [FromServices] IDomainDashboardSummaryService? summaryService) =>
           {
               // Require returns a result only when access is denied; null means the caller holds
               // "domains.read" and the handler continues.
               var denied = ManagementAuth.Require(ctx, authz, "domains.read");
               if (denied is not null) return denied;
               if (summaryService is null)
                   return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
               var summary = await summaryService.ComputeSummaryAsync(ctx.RequestAborted).ConfigureAwait(false);
               return Results.Ok(DomainDashboardPresentation.ToResponse(summary));
           })
           .WithTags("Management — Domains").WithSummary("Domain dashboard KPI metrics with trends and sparklines");

        // Returns only counts from the alarm query, mapped for the Domains dashboard; it does not
        // load the domain configuration.
        api.MapGet("/attention-summary", async (HttpContext ctx, IManagementAuthorizer authz,
               [FromServices] IOperatorAlarmQuery? alarmQuery) =>
           {
               var denied = ManagementAuth.Require(ctx, authz, "domains.read");
               if (denied is not null) return denied;
               if (alarmQuery is null)
                   return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
               var summary = await alarmQuery.GetDomainAttentionSummaryAsync(ctx.RequestAborted).ConfigureAwait(false);
               return Results.Ok(DomainRegistrationMapper.ToSummaryResponse(summary));
           })
           .WithTags("Management — Domains").WithSummary("Domain attention counts for the Domains dashboard");

        // Lists every configured domain, enriched by BuildDomainResponsesAsync. The order is the
        // attention order described there, not the order in the configuration.
        api.MapGet("/", async (HttpContext ctx, IManagementAuthorizer authz,
               IAlreLioConfigurationService configuration,
               [FromServices] IDomainRegistrationStateQuery? registrationQuery,
               [FromServices] IDomainDnssecStateQuery? dnssecQuery,
               [FromServices] IDomainRegistrarProviderQuery? registrarProviderQuery) =>
           {
               var denied = ManagementAuth.Require(ctx, authz, "domains.read");
               if (denied is not null) return denied;
               // The domain catalogue comes from the loaded configuration, not from the query
               // services; these only add state to domains that already exist here.
               var domains = configuration.LoadConfiguration().DNSDomains;
               var list = await BuildDomainResponsesAsync(domains, registrationQuery, dnssecQuery, registrarProviderQuery, ctx.RequestAborted)
                   .ConfigureAwait(false);
               return Results.Ok(list);
           }).WithTags("Management — Domains").WithSummary("List all DNS domains");

        // Looks up one domain by name, comparing case-insensitively, so "/Example.COM" finds a
        // stored "example.com". Unlike the list route, it queries each service for this single id.
        api.MapGet("/{DNSName}", async (string DNSName, HttpContext ctx, IManagementAuthorizer authz,
               IAlreLioConfigurationService configuration,
               [FromServices] IDomainRegistrationStateQuery? registrationQuery,
               [FromServices] IDomainDnssecStateQuery? dnssecQuery,
               [FromServices] IDomainRegistrarProviderQuery? registrarProviderQuery) =>
           {
               var denied = ManagementAuth.Require(ctx, authz, "domains.read");
               if (denied is not null) return denied;
               var domain = configuration.LoadConfiguration().DNSDomains
                   .FirstOrDefault(d => d.DNSName.Equals(DNSName, StringComparison.OrdinalIgnoreCase));
               // An unknown name returns 404 before any state query runs.
               if (domain is null) return Results.NotFound();
               DomainRegistrationState? registration = null;
               if (registrationQuery is not null)
                   registration = await registrationQuery.FindByDomainIdAsync(domain.Id, ctx.RequestAborted).ConfigureAwait(false);
               DomainDnssecState? dnssec = null;
               if (dnssecQuery is not null)
                   dnssec = await dnssecQuery.FindByDomainIdAsync(domain.Id, ctx.RequestAborted).ConfigureAwait(false);
               DomainRegistrarProviderResponse? registrarProvider = null;
               if (registrarProviderQuery is not null)
               {
                   // The registrar-provider query is called through its batch method with a
                   // one-element array; when the returned dictionary has no key for this id,
                   // registrarProvider stays null.
                   var byDomain = await registrarProviderQuery.ListByDomainIdsAsync([domain.Id], ctx.RequestAborted)
                       .ConfigureAwait(false);
                   if (byDomain.TryGetValue(domain.Id, out var link))
                       registrarProvider = DomainManagementMapper.ToRegistrarProviderResponse(link);
               }
               return Results.Ok(DomainManagementMapper.ToDomainResponse(
                   domain,
                   DomainRegistrationMapper.ToResponse(registration),
                   DomainDnssecMapper.ToResponse(dnssec),
                   registrarProvider));
           }).WithTags("Management — Domains").WithSummary("Get a DNS domain by name");

        // Queues a registrar registration refresh and does not wait for it to finish. The steps
        // run in this order: permission, service availability, domain lookup. As a result, a
        // missing service yields 503 even for an unknown domain name.
        api.MapPost("/{DNSName}/registration/refresh", async (string DNSName, HttpContext ctx, IManagementAuthorizer authz,
               IAlreLioConfigurationService configuration) =>
           {
               var denied = ManagementAuth.Require(ctx, authz, "domains.write");
               if (denied is not null) return denied;
               // Resolved from the request's service provider rather than bound as a parameter, so
               // a missing registration is detected here and reported as 503.
               var refresh = ctx.RequestServices.GetService<IDomainRegistrationRefreshService>();
               if (refresh is null)
                   return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);

               var domain = configuration.LoadConfiguration().DNSDomains
                   .FirstOrDefault(d => d.DNSName.Equals(DNSName, StringComparison.OrdinalIgnoreCase));
               if (domain is null)
                   return Results.NotFound();

               // The requester identity and the request's trace identifier are handed to the
               // refresh, tagged with the trigger "manual".
               var requestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
               try
               {
                   var started = await refresh.StartRefreshAsync(
                       domain.Id,
                       requestedBy,
                       "manual",
                       ctx.TraceIdentifier,
                       ctx.RequestAborted).ConfigureAwait(false);

                   // 202 Accepted points at the task route for the returned task id, and the body
                   // echoes the task and domain ids so the client can poll for the result.
                   return Results.Accepted(
                       AlreLioApiRoutes.Route($"/management/task/{started.TaskId}"),
                       new { started.TaskId, started.DomainId });
               }
               catch (DomainRegistrationRefreshConflictException ex)
               {
                   return Results.Conflict(new { error = ManagementApiErrors.MapInvalidOperation(ex.Message) });
               }
               catch (InvalidOperationException ex)
               {
                   return Results.Conflict(new { error = ManagementApiErrors.MapInvalidOperation(ex.Message) });
               }
           }).WithTags("Management — Domains").WithSummary("Queue a manual registrar registration refresh for a domain");

        // Same flow as the registration refresh, but it queues a DNSSEC publication refresh
        // through the DNSSEC refresh service.
        api.MapPost("/{DNSName}/dnssec/refresh", async (string DNSName, HttpContext ctx, IManagementAuthorizer authz,
               IAlreLioConfigurationService configuration) =>
           {
               var denied = ManagementAuth.Require(ctx, authz, "domains.write");
               if (denied is not null) return denied;
               var dnssec = ctx.RequestServices.GetService<IDomainDnssecRefreshService>();
               if (dnssec is null)
                   return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);

               var domain = configuration.LoadConfiguration().DNSDomains
                   .FirstOrDefault(d => d.DNSName.Equals(DNSName, StringComparison.OrdinalIgnoreCase));
               if (domain is null)
                   return Results.NotFound();

               var requestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
               try
               {
                   var started = await dnssec.StartRefreshAsync(
                       domain.Id,
                       requestedBy,
                       "manual",
                       ctx.TraceIdentifier,
                       ctx.RequestAborted).ConfigureAwait(false);

                   return Results.Accepted(
                       AlreLioApiRoutes.Route($"/management/task/{started.TaskId}"),
                       new { started.TaskId, started.DomainId });
               }
               catch (DomainDnssecRefreshConflictException ex)
               {
                   return Results.Conflict(new { error = ManagementApiErrors.MapInvalidOperation(ex.Message) });
               }
               catch (InvalidOperationException ex)
               {
                   return Results.Conflict(new { error = ManagementApiErrors.MapInvalidOperation(ex.Message) });
               }
           }).WithTags("Management — Domains").WithSummary("Queue a manual DNSSEC publication refresh for a domain");

        // Marks the registrar contacts currently on record as acknowledged and answers 204 with no
        // body when this succeeds.
        api.MapPost("/{DNSName}/registration/acknowledge-contacts-change", async (string DNSName, HttpContext ctx,
               IManagementAuthorizer authz, IAlreLioConfigurationService configuration) =>
           {
               var denied = ManagementAuth.Require(ctx, authz, "domains.write");
               if (denied is not null) return denied;
               var regMutations =
                   ctx.RequestServices.GetService<IDomainRegistrationStateMutationService>();
               if (regMutations is null)
                   return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);

               var domain = configuration.LoadConfiguration().DNSDomains
                   .FirstOrDefault(d => d.DNSName.Equals(DNSName, StringComparison.OrdinalIgnoreCase));
               if (domain is null)
                   return Results.NotFound();

               try
               {
                   // The requester is resolved inside the try, so an InvalidOperationException
                   // raised here is also caught below.
                   var requestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
                   await regMutations.AcknowledgeContactsChangeAsync(
                       domain.Id,
                       requestedBy,
                       ctx.RequestAborted).ConfigureAwait(false);
                   return Results.NoContent();
               }
               catch (DomainRegistrationContactsAcknowledgeConflictException ex)
               {
                   return Results.Conflict(new { error = ManagementApiErrors.MapInvalidOperation(ex.Message) });
               }
               catch (InvalidOperationException ex)
               {
                   return Results.NotFound(new { error = ManagementApiErrors.MapInvalidOperation(ex.Message) });
               }
           }).WithTags("Management — Domains").WithSummary("Accept the current registrar contacts as acknowledged for a domain");

        // Creates a domain in the catalogue and answers 201 with the new domain and a Location
        // route. The license quota check runs before anything is written.
        api.MapPost("/", async (CreateDomainRequest body, HttpContext ctx, IManagementAuthorizer authz,
               IAlreLioConfigurationService configuration) =>
           {
               var denied = ManagementAuth.Require(ctx, authz, "domains.write");
               if (denied is not null) return denied;
               var mutations = ctx.RequestServices.GetService<ICatalogueDomainMutationService>();
               if (mutations is null)
                   return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
               // The quota service is optional: when it is absent no license limit is applied.
               // When it is present, a non-null denial reason stops creation with 409, and that
               // reason is the error text.
               var quota = ctx.RequestServices.GetService<IDNSLicenseQuotaService>();
               if (quota is not null)
               {
                   var licenseDenial = await quota.GetZoneCreateDenialReasonAsync(ctx.RequestAborted).ConfigureAwait(false);

                   if (licenseDenial is not null)
                   {
                       return Results.Conflict(new { error = licenseDenial });
                   }
               }

               var tasks = ctx.RequestServices.GetService<ITaskTrackingService>();
               var requestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
               var correlationId = ctx.TraceIdentifier;

               // A local function that performs the creation, reloads the configuration and
               // serializes the created domain's name and email as a task payload. It closes over
               // body, mutations and configuration, so it must be invoked within this request.
               async Task<string> CreateRollbackAsync()
               {
                   await mutations.CreateAsync(body).ConfigureAwait(false);
                   // The reload must come before LoadConfiguration, otherwise the lookup that
                   // follows would not see the domain just written.
                   configuration.ReloadConfiguration();

                   var created = configuration.LoadConfiguration().DNSDomains
                       .First(x => x.DNSName.Equals(body.DNSName.Trim(), StringComparison.OrdinalIgnoreCase));

                   return JsonSerializer.Serialize(
                       new DomainTaskDNSNameEmailPayload(created.DNSName, created.Email),
                       DomainJsonContext.Default.DomainTaskDNSNameEmailPayload);
               }

               try
               {
                   // With task tracking available, the creation runs inside TrackAsync under the
                   // "domain.create" kind with a null rollback payload; without it, the same
                   // create and reload run directly.
                   if (tasks is not null)
                   {
                       await tasks.TrackAsync(
                           "domain.create",
                           requestedBy,
                           correlationId,
                           null,
                           CreateRollbackAsync,
                           ctx.RequestAborted,
                           AlreLioTaskStatus.Completed).ConfigureAwait(false);
                   }
                   else
                   {
                       await mutations.CreateAsync(body).ConfigureAwait(false);
                       configuration.ReloadConfiguration();
                   }

                   // The configuration is read again after either path, so the response reflects
                   // what the catalogue now holds rather than the request body.
                   var domain = configuration.LoadConfiguration().DNSDomains
                       .First(x => x.DNSName.Equals(body.DNSName.Trim(), StringComparison.OrdinalIgnoreCase));

                   var regQuery = ctx.RequestServices.GetService<IDomainRegistrationStateQuery>();
                   DomainRegistrationState? regRow = null;
                   if (regQuery is not null)
                       regRow = await regQuery.FindByDomainIdAsync(domain.Id, ctx.RequestAborted).ConfigureAwait(false);

                   // A new domain's response includes registration state if a row already exists,
                   // while DNSSEC and registrar provider are always null.
                   var response = DomainManagementMapper.ToDomainResponse(
                       domain,
                       DomainRegistrationMapper.ToResponse(regRow),
                       null,
                       null);
                   return Results.Created(
                       AlreLioApiRoutes.Route("/management/domain/" + Uri.EscapeDataString(domain.DNSName)),
                       response);
               }
               catch (InvalidOperationException ex)
               {
                   return Results.Conflict(new
                   {
                       error = ManagementApiErrors.MapInvalidOperation(ex.Message)
                   });
               }
               catch (ArgumentException ex)
               {
                   return Results.BadRequest(new { error = ManagementApiErrors.MapArgument(ex.Message) });
               }
           }).WithTags("Management — Domains")
            .WithSummary("Create a DNS domain (PostgreSQL catalogue)");

        // Updates an existing domain identified by its route name and answers 200 with the
        // refreshed domain. Errors are classified by message and type into 404, 409 or 400.
        api.MapPut("/{DNSName}",
                async (string DNSName, UpdateDomainRequest body, HttpContext ctx, IManagementAuthorizer authz,
                    IAlreLioConfigurationService configuration) =>
                {
                    var denied = ManagementAuth.Require(ctx, authz, "domains.write");
                    if (denied is not null) return denied;
                    var mutations = ctx.RequestServices.GetService<ICatalogueDomainMutationService>();
                    if (mutations is null)
                        return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                    var tasks = ctx.RequestServices.GetService<ITaskTrackingService>();
                    var requestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
                    var correlationId = ctx.TraceIdentifier;

                    // Runs the update, reloads the configuration, and returns the domain's name
                    // and email as a task payload. It looks the domain up by the route name, not
                    // by any name in the body.
                    async Task<string> UpdateRollbackAsync()
                    {
                        await mutations.UpdateAsync(DNSName, body).ConfigureAwait(false);
                        configuration.ReloadConfiguration();

                        var updated = configuration.LoadConfiguration().DNSDomains
                            .First(x => x.DNSName.Equals(DNSName, StringComparison.OrdinalIgnoreCase));

                        return JsonSerializer.Serialize(
                            new DomainTaskDNSNameEmailPayload(updated.DNSName, updated.Email),
                            DomainJsonContext.Default.DomainTaskDNSNameEmailPayload);
                    }

                    try
                    {
                        // The rollback payload is built before the update runs, so it captures the
                        // domain's state before the change. If the domain does not exist, this
                        // step throws first and nothing is modified.
                        var rollbackPayload = await mutations.BuildUpdateRollbackPayloadJsonAsync(DNSName, ctx.RequestAborted)
                            .ConfigureAwait(false);

                        // With task tracking, TrackAsync receives both the prior-state payload and
                        // the update delegate under the "domain.update" kind; otherwise the update
                        // and reload run directly.
                        if (tasks is not null)
                        {
                            await tasks.TrackAsync(
                                "domain.update",
                                requestedBy,
                                correlationId,
                                rollbackPayload,
                                UpdateRollbackAsync,
                                ctx.RequestAborted,
                                AlreLioTaskStatus.Completed).ConfigureAwait(false);
                        }
                        else
                        {
                            await mutations.UpdateAsync(DNSName, body).ConfigureAwait(false);
                            configuration.ReloadConfiguration();
                        }

                        // Looked up again by the route name after the reload. If the update were
                        // to rename the domain, this lookup would throw InvalidOperationException.
                        var updated = configuration.LoadConfiguration().DNSDomains
                            .First(x => x.DNSName.Equals(DNSName, StringComparison.OrdinalIgnoreCase));

                        var regQuery = ctx.RequestServices.GetService<IDomainRegistrationStateQuery>();
                        DomainRegistrationState? regRow = null;
                        if (regQuery is not null)
                            regRow = await regQuery.FindByDomainIdAsync(updated.Id, ctx.RequestAborted).ConfigureAwait(false);

                        return Results.Ok(DomainManagementMapper.ToDomainResponse(
                            updated,
                            DomainRegistrationMapper.ToResponse(regRow),
                            null,
                            null));
                    }
                    catch (InvalidOperationException ex) when (ex.Message.Contains("not found",
                                                                   StringComparison.OrdinalIgnoreCase))
                    {
                        return Results.NotFound();
                    }
                    catch (InvalidOperationException ex)
                    {
                        return Results.Conflict(new { error = ManagementApiErrors.MapInvalidOperation(ex.Message) });
                    }
                    catch (ArgumentException ex)
                    {
                        return Results.BadRequest(new { error = ManagementApiErrors.MapArgument(ex.Message) });
                    }
                }).WithTags("Management — Domains")
            .WithSummary("Update a DNS domain (PostgreSQL catalogue)");

        // Deletes a domain from the catalogue and answers 204. The route summary says the domain's
        // nested certificates are removed along with it.
        api.MapDelete("/{DNSName}", async (string DNSName, HttpContext ctx, IManagementAuthorizer authz,
               IAlreLioConfigurationService configuration) =>
           {
               var denied = ManagementAuth.Require(ctx, authz, "domains.write");
               if (denied is not null) return denied;
               var mutations = ctx.RequestServices.GetService<ICatalogueDomainMutationService>();
               if (mutations is null)
                   return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
               var tasks = ctx.RequestServices.GetService<ITaskTrackingService>();
               var requestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
               var correlationId = ctx.TraceIdentifier;

               try
               {
                   // The payload is captured before deletion, so the tracked task keeps the state
                   // of the domain that was removed. An unknown name throws here, before anything
                   // is deleted.
                   var rollbackPayload = await mutations.BuildDeleteRollbackPayloadJsonAsync(DNSName, ctx.RequestAborted)
                       .ConfigureAwait(false);

                   if (tasks is not null)
                   {
                       // Declared only in the tracked branch because it is needed only there; it
                       // deletes the domain, reloads the configuration, and returns a payload
                       // holding the route name.
                       async Task<string> DeleteRollbackAsync()
                       {
                           await mutations.DeleteAsync(DNSName).ConfigureAwait(false);
                           configuration.ReloadConfiguration();

                           return JsonSerializer.Serialize(new DomainTaskDNSNamePayload(DNSName),
                                                           DomainJsonContext.Default.DomainTaskDNSNamePayload);
                       }

                       // Recorded under the "domain.delete" kind, with the pre-delete payload and
                       // the deleting delegate.
                       await tasks.TrackAsync(
                           "domain.delete",
                           requestedBy,
                           correlationId,
                           rollbackPayload,
                           DeleteRollbackAsync,
                           ctx.RequestAborted,
                           AlreLioTaskStatus.Completed).ConfigureAwait(false);
                   }
                   else
                   {
                       await mutations.DeleteAsync(DNSName).ConfigureAwait(false);
                       // The reload keeps later reads from still listing the deleted domain.
                       configuration.ReloadConfiguration();
                   }

                   return Results.NoContent();
               }
               catch (InvalidOperationException ex) when (ex.Message.Contains("not found",
                                                              StringComparison.OrdinalIgnoreCase))
               {
                   return Results.NotFound();
               }
           }).WithTags("Management — Domains")
            .WithSummary("Delete a DNS domain and nested certificates (PostgreSQL catalogue)");
    }
}
