/*
 * Exposes the agent management HTTP API under "/management/agent": listing, creating, reading,
 * updating and deleting agents, issuing enrollment tokens and setup commands, listing group and
 * policy affiliations, starting remote installs, and listing or revoking identity credentials.
 * MapAgentManagementEndpoints registers every route on one group, and each handler follows the
 * same pattern: check a permission through ManagementAuth.Require, call an injected catalogue
 * query or mutation service, then shape the result into a response record. The permissions used
 * are agents.read, agents.write, agents.enroll and agents.install. Service exceptions are turned
 * into HTTP results, mostly 400 with a message passed through ManagementApiErrors, and some
 * handlers map InvalidOperationException to 404 or 422 instead.
 */
using AlreLio.Agent;
using AlreLio.Api.Auth;
using AlreLio.Api.Licensing;
using AlreLio.Configuration.Json;
using AlreLio.Shared.Api;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.AspNetCore.Mvc;

namespace AlreLio.Api.Endpoints.Management;

/// <summary>
/// Holds only static mapping code and small formatting helpers, with no state shared between
/// requests.
/// </summary>
internal static class AgentManagementEndpoints
{
    /// <summary>
    /// Extension entry point that wires all agent management routes onto the application; it must
    /// be called during startup before the app begins serving requests.
    /// </summary>
    public static void MapAgentManagementEndpoints(this WebApplication app)
    {
        // Every route below is relative to this group, so "/{id:guid}" resolves to
        // "/management/agent/{id}" under whatever prefix MapAlreLioApiGroup adds.
        var group = app.MapAlreLioApiGroup("/management/agent");

        // Registration order does not decide matching: literal segments such as
        // "/enrollment-commands" cannot be taken by the "{id:guid}" routes, because those only
        // match values that parse as a GUID.
        MapListEndpoint(group);
        MapCreateEndpoint(group);
        MapGetEndpoint(group);
        MapPatchEndpoint(group);
        MapDeleteEndpoint(group);
        MapBulkDeleteEndpoint(group);
        MapIssueEnrollmentTokenEndpoint(group);
        MapEnrollmentSetupEndpoint(group);
        MapEnrollmentCommandsEndpoint(group);
        MapListInstallPlaybooksEndpoint(group);
        MapListGroupsEndpoint(group);
        MapListPoliciesEndpoint(group);
        MapInstallEndpoint(group);
        MapListCredentialsEndpoint(group);
        MapRevokeCredentialEndpoint(group);
    }

    /// <summary>
    /// Turns the optional custody profile into its wire string; a null profile or any value other
    /// than the two listed yields null, so the credential list always carries a string or null.
    /// </summary>
    private static string? FormatCustodyProfile(AgentIdentityCustodyProfileKind? profile) =>
        profile switch
        {
            AgentIdentityCustodyProfileKind.TpmBacked => "tpm_backed",
            AgentIdentityCustodyProfileKind.SoftwareSealed => "software_sealed",
            _ => null
        };

    /// <summary>
    /// Converts a flags value of allowed certificate actions into a string array in a fixed order:
    /// download, issue, renew. For example, Download | Renew gives ["download", "renew"]; a value
    /// with none of these bits gives an empty array, and any other bits are ignored.
    /// </summary>
    private static string[] FormatPolicyAllowedActions(CertificatePolicyActionKind actions)
    {
        // The capacity of 3 matches the largest number of actions that can be added below.
        var list = new List<string>(3);
        // Each flag is tested on its own bit, so the order of the output depends on the order of
        // these checks and not on how the flags were combined.
        if ((actions & CertificatePolicyActionKind.Download) != 0)
        {
            list.Add("download");
        }

        if ((actions & CertificatePolicyActionKind.Issue) != 0)
        {
            list.Add("issue");
        }

        if ((actions & CertificatePolicyActionKind.Renew) != 0)
        {
            list.Add("renew");
        }

        // Returns a new array on every call, so callers can keep it without sharing state.
        return list.ToArray();
    }

    /// <summary>
    /// Parses the optional status field of a patch body. Null, empty or whitespace-only input
    /// returns null, and PatchAsync then receives no status.
    /// </summary>
    private static AgentAccessStatus? ParseStatus(string? status)
    {
        if (string.IsNullOrWhiteSpace(status))
        {
            return null;
        }

        // Matching ignores case and surrounding whitespace, so " Revoked " parses to Revoked; any
        // other text throws ArgumentException, which the patch handler turns into 400.
        return status.Trim().ToLowerInvariant() switch
        {
            "active" => AgentAccessStatus.Active,
            "revoked" => AgentAccessStatus.Revoked,
            _ => throw new ArgumentException("status must be active or revoked.")
        };
    }

    /// <summary>
    /// GET "/" returns every agent row from the catalogue, each mapped to a list item that also
    /// depends on the agents configuration.
    /// </summary>
    private static void MapListEndpoint(RouteGroupBuilder group)
    {
        group.MapGet("/",
                async (
                    HttpContext ctx,
                    IManagementAuthorizer authz,
                    [FromServices] IAgentCatalogueQuery catalogue,
                    [FromServices] AgentsConfig clientsConfig,
                    CancellationToken ct) =>
                {
                    // Require returns a result only when the caller is refused; the pattern
                    // returns that result directly and otherwise falls through with nothing bound.
                    if (ManagementAuth.Require(ctx, authz, "agents.read") is { } denied)
                    {
                        return denied;
                    }

                    // The handler reads the whole list at once; this endpoint has no paging or
                    // filtering parameters.
                    var rows = await catalogue.ListAsync(ct).ConfigureAwait(false);
                    // The projection is lazy and is enumerated while the response is serialized.
                    return Results.Ok(rows.Select(row => AgentManagementMapper.ToListItem(row, clientsConfig)));
                })
            .WithSummary("List agents");
    }

    /// <summary>
    /// POST "/" creates an agent after an optional license quota check, then reads the new agent
    /// back from the catalogue so the response has the same shape as a list item.
    /// </summary>
    private static void MapCreateEndpoint(RouteGroupBuilder group)
    {
        group.MapPost("/",
                async (
                    HttpContext ctx,
                    IManagementAuthorizer authz,
                    [FromServices] IAgentMutationService clients,
                    [FromServices] IAgentCatalogueQuery catalogue,
                    [FromServices] AgentsConfig clientsConfig,
                    [FromServices] IAgentLicenseQuotaService? agentQuota,
                    [FromBody] CreateAgentRequest body,
                    CancellationToken ct) =>
                {
                    // Authorization runs before the quota check, so a caller without agents.write
                    // never learns the quota state.
                    if (ManagementAuth.Require(ctx, authz, "agents.write") is { } denied)
                    {
                        return denied;
                    }

                    try
                    {
                        // The quota service is optional; when none is registered, creation is not
                        // limited here.
                        if (agentQuota is not null)
                        {
                            var quotaReason = await agentQuota.GetAgentCreateDenialReasonAsync(ct).ConfigureAwait(false);
                            // A non-null reason means creation is refused, and it is returned as
                            // 409 with that reason as the error text.
                            if (quotaReason is not null)
                            {
                                return Results.Conflict(new { error = quotaReason });
                            }
                        }

                        // ArgumentException or InvalidOperationException thrown by AddAsync, for
                        // example over the name or description, ends in the catch below as 400.
                        var created = await clients.AddAsync(body.Name, body.Description, ct).ConfigureAwait(false);
                        // Reading the row back fills in fields that only the catalogue provides;
                        // if the row cannot be found yet, the fallback below builds a row from the
                        // fields AddAsync returned.
                        var row = await catalogue.FindAsync(created.Id, ct).ConfigureAwait(false);
                        // Both branches go through ToListItem, so the 201 body always has the list
                        // item shape, although the fallback row only carries id, name,
                        // description, status and creation time.
                        var item = row is not null
                            ? AgentManagementMapper.ToListItem(row, clientsConfig)
                            : AgentManagementMapper.ToListItem(new AgentManagementRow
                            {
                                Id = created.Id,
                                Name = created.Name,
                                Description = created.Description,
                                Status = created.Status,
                                CreatedAtUtc = created.CreatedAtUtc
                            }, clientsConfig);
                        // The Location header is built with AlreLioApiRoutes.Route, so it includes
                        // whatever route prefix that helper applies.
                        return Results.Created(AlreLioApiRoutes.Route($"/management/agent/{created.Id}"),
                            item);
                    }
                    catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
                    {
                        // One catch covers both exception types, so creation never returns 404;
                        // every validation or state error becomes 400.
                        return Results.BadRequest(new { error = ManagementApiErrors.MapInvalidOperation(ex.Message) });
                    }
                })
            .WithSummary("Create an agent");
    }

    /// <summary>
    /// GET "/{id}" returns the detailed view of one agent together with its recorded operational
    /// issues.
    /// </summary>
    private static void MapGetEndpoint(RouteGroupBuilder group)
    {
        group.MapGet("/{id:guid}",
                async (
                    Guid id,
                    HttpContext ctx,
                    IManagementAuthorizer authz,
                    [FromServices] IAgentCatalogueQuery catalogue,
                    [FromServices] IAgentOperationalIssueMutationService operationalIssues,
                    [FromServices] AgentsConfig clientsConfig,
                    CancellationToken ct) =>
                {
                    if (ManagementAuth.Require(ctx, authz, "agents.read") is { } denied)
                    {
                        return denied;
                    }

                    // Looking up the agent before loading issues gives 404 for an unknown id, so
                    // an empty issue list is never returned for an agent that does not exist.
                    var row = await catalogue.FindAsync(id, ct).ConfigureAwait(false);
                    if (row is null)
                    {
                        return Results.NotFound();
                    }

                    // Issues are loaded only for an agent that exists and are passed to ToDetail
                    // along with the row.
                    var issues = await operationalIssues.ListByAgentAsync(id, ct).ConfigureAwait(false);
                    return Results.Ok(AgentManagementMapper.ToDetail(row, clientsConfig, issues));
                })
            .WithSummary("Get an agent");
    }

    /// <summary>
    /// PATCH "/{id}" updates name, description and status, then returns the same detail view as the
    /// GET endpoint.
    /// </summary>
    private static void MapPatchEndpoint(RouteGroupBuilder group)
    {
        group.MapPatch("/{id:guid}",
                async (
                    Guid id,
                    HttpContext ctx,
                    IManagementAuthorizer authz,
                    [FromServices] IAgentMutationService clients,
                    [FromServices] IAgentCatalogueQuery catalogue,
                    [FromServices] IAgentOperationalIssueMutationService operationalIssues,
                    [FromServices] AgentsConfig clientsConfig,
                    [FromBody] PatchAgentRequest body,
                    CancellationToken ct) =>
                {
                    if (ManagementAuth.Require(ctx, authz, "agents.write") is { } denied)
                    {
                        return denied;
                    }

                    try
                    {
                        // Status is parsed first, so an invalid status value returns 400 before
                        // PatchAsync is called and nothing is changed.
                        var status = ParseStatus(body.Status);
                        // Name, description and status are handed over as received; what a null
                        // field means for the stored agent is decided inside PatchAsync.
                        await clients.PatchAsync(id, body.Name, body.Description, status, ct).ConfigureAwait(false);
                        // Reading back after the update returns the stored state, and 404 covers
                        // an agent that cannot be found after the patch.
                        var row = await catalogue.FindAsync(id, ct).ConfigureAwait(false);
                        if (row is null)
                        {
                            return Results.NotFound();
                        }

                        var issues = await operationalIssues.ListByAgentAsync(id, ct).ConfigureAwait(false);
                        return Results.Ok(AgentManagementMapper.ToDetail(row, clientsConfig, issues));
                    }
                    catch (InvalidOperationException)
                    {
                        // In this handler InvalidOperationException is read as an unknown agent
                        // and returns 404, unlike create, where the same exception returns 400.
                        return Results.NotFound();
                    }
                    catch (ArgumentException ex)
                    {
                        // ArgumentException, including the one from ParseStatus, becomes 400 with
                        // a mapped message.
                        return Results.BadRequest(new { error = ManagementApiErrors.MapInvalidOperation(ex.Message) });
                    }
                })
            .WithSummary("Update an agent");
    }

    /// <summary>
    /// DELETE "/{id}" removes one agent; the route summary describes it as a soft delete.
    /// </summary>
    private static void MapDeleteEndpoint(RouteGroupBuilder group)
    {
        group.MapDelete("/{id:guid}",
                async (
                    Guid id,
                    HttpContext ctx,
                    IManagementAuthorizer authz,
                    [FromServices] IAgentMutationService clients,
                    CancellationToken ct) =>
                {
                    if (ManagementAuth.Require(ctx, authz, "agents.write") is { } denied)
                    {
                        return denied;
                    }

                    try
                    {
                        // A successful delete returns 204 with no body.
                        await clients.DeleteAsync(id, ct).ConfigureAwait(false);
                        return Results.NoContent();
                    }
                    catch (InvalidOperationException)
                    {
                        // InvalidOperationException from DeleteAsync is reported as 404; other
                        // exception types are not caught here.
                        return Results.NotFound();
                    }
                })
            .WithSummary("Soft-delete an agent");
    }

    /// <summary>
    /// POST "/bulk-delete" takes a list of agent ids in the request body and reports how many were
    /// removed.
    /// </summary>
    private static void MapBulkDeleteEndpoint(RouteGroupBuilder group)
    {
        group.MapPost("/bulk-delete",
                async (
                    BulkDeleteAgentsRequest request,
                    HttpContext ctx,
                    IManagementAuthorizer authz,
                    [FromServices] IAgentMutationService clients,
                    CancellationToken ct) =>
                {
                    if (ManagementAuth.Require(ctx, authz, "agents.write") is { } denied)
                    {
                        return denied;
                    }

                    // A missing or empty id list is refused with 400 before the mutation service
                    // is called.
                    if (request.AgentIds is null || request.AgentIds.Length == 0)
                    {
                        return Results.BadRequest(new { error = "Select at least one agent to remove." });
                    }

                    // DeleteManyAsync returns a count instead of throwing, so ids that match
                    // nothing lower the count rather than failing the request.
                    var deleted = await clients.DeleteManyAsync(request.AgentIds, ct).ConfigureAwait(false);
                    // Only a count of zero is treated as 404; for example, three ids of which one
                    // matches return 200 with a count of 1.
                    if (deleted == 0)
                    {
                        return Results.NotFound();
                    }

                    // Serializes through the source-generated AppJsonContext metadata for
                    // BulkDeleteAgentsResponse instead of the default serializer options.
                    return Results.Json(new BulkDeleteAgentsResponse(deleted), AppJsonContext.Default.BulkDeleteAgentsResponse);
                })
            .WithSummary("Remove multiple agents");
    }

    /// <summary>
    /// POST "/{id}/enrollment-tokens" issues a new enrollment secret for the agent and returns it
    /// in the response body.
    /// </summary>
    private static void MapIssueEnrollmentTokenEndpoint(RouteGroupBuilder group)
    {
        group.MapPost("/{id:guid}/enrollment-tokens",
                async (
                    Guid id,
                    HttpContext ctx,
                    IManagementAuthorizer authz,
                    [FromServices] IAgentMutationService clients,
                    CancellationToken ct) =>
                {
                    if (ManagementAuth.Require(ctx, authz, "agents.enroll") is { } denied)
                    {
                        return denied;
                    }

                    try
                    {
                        // The setup-failed state is cleared before the new token is issued; if
                        // clearing throws InvalidOperationException, no token is issued and the
                        // caller gets 400.
                        await clients.ClearSetupFailedAsync(id, ct).ConfigureAwait(false);
                        // The secret is returned in this response, and the route summary states
                        // that it is shown only once.
                        var secret = await clients.IssueEnrollmentTokenAsync(id, ct: ct).ConfigureAwait(false);
                        return Results.Ok(new EnrollmentTokenResponse(secret));
                    }
                    catch (InvalidOperationException ex)
                    {
                        // Only InvalidOperationException is caught here; other exception types,
                        // including ArgumentException, are not turned into 400 by this handler.
                        return Results.BadRequest(new { error = ManagementApiErrors.MapInvalidOperation(ex.Message) });
                    }
                })
            .WithSummary("Issue a one-time enrollment token (shown once)");
    }

    /// <summary>
    /// POST "/{id}/enrollment-setup" issues a token like the endpoint above and also returns host
    /// setup commands built from the request body, the public server URL and that token.
    /// </summary>
    private static void MapEnrollmentSetupEndpoint(RouteGroupBuilder group)
    {
        group.MapPost("/{id:guid}/enrollment-setup",
                async (
                    Guid id,
                    HttpContext ctx,
                    IManagementAuthorizer authz,
                    [FromServices] IAgentMutationService clients,
                    [FromServices] IAlreLioConfigurationService configuration,
                    [FromBody] EnrollmentSetupRequest body,
                    CancellationToken ct) =>
                {
                    if (ManagementAuth.Require(ctx, authz, "agents.enroll") is { } denied)
                    {
                        return denied;
                    }

                    try
                    {
                        // The server URL is read before any mutation, so a configuration failure
                        // of either caught type returns 400 before the setup-failed state is
                        // cleared or a token is issued.
                        var serverUrl = configuration.GetAgentPublicServerUrl();
                        // Same order as the plain token endpoint: clear the setup-failed state,
                        // then issue.
                        await clients.ClearSetupFailedAsync(id, ct).ConfigureAwait(false);
                        var enrollmentToken = await clients.IssueEnrollmentTokenAsync(id, ct: ct).ConfigureAwait(false);
                        // The distribution is parsed only after the token has been issued, so a
                        // failure here or in BuildCommands returns 400 after a token already
                        // exists.
                        var distribution = AgentEnrollmentCommandBuilder.ParseDistributionId(body.Distribution);
                        // The commands include the raw enrollment token, which is returned in the
                        // same response as the token itself.
                        var commands = AgentEnrollmentSetupMapper.BuildCommands(body, serverUrl, enrollmentToken);
                        return Results.Ok(AgentEnrollmentSetupMapper.ToSetupResponse(enrollmentToken, serverUrl, distribution, commands));
                    }
                    catch (ArgumentException ex)
                    {
                        // ArgumentException messages go through MapArgument and
                        // InvalidOperationException messages through MapInvalidOperation, so each
                        // exception type gets its own mapping.
                        return Results.BadRequest(new { error = ManagementApiErrors.MapArgument(ex.Message) });
                    }
                    catch (InvalidOperationException ex)
                    {
                        return Results.BadRequest(new { error = ManagementApiErrors.MapInvalidOperation(ex.Message) });
                    }
                })
            .WithSummary("Issue enrollment token and return copy-paste host setup commands");
    }

    /// <summary>
    /// GET "/enrollment-commands" builds setup commands without issuing a token and without
    /// touching an agent; it only reads configuration and the query string.
    /// </summary>
    private static void MapEnrollmentCommandsEndpoint(RouteGroupBuilder group)
    {
        group.MapGet("/enrollment-commands",
                (
                    HttpContext ctx,
                    IManagementAuthorizer authz,
                    [FromServices] IAlreLioConfigurationService configuration,
                    [FromQuery] string? distribution,
                    [FromQuery] string? release_channel) =>
                {
                    if (ManagementAuth.Require(ctx, authz, "agents.enroll") is { } denied)
                    {
                        return denied;
                    }

                    try
                    {
                        // The handler is synchronous because building the commands needs no I/O
                        // beyond reading configuration.
                        var serverUrl = configuration.GetAgentPublicServerUrl();
                        // The query parameter names bind to the "distribution" and
                        // "release_channel" keys as written, and either may be absent; the builder
                        // returns the resolved distribution id together with the commands.
                        var (distributionId, commands) = AgentEnrollmentSetupMapper.BuildCommandsWithoutToken(
                            distribution,
                            release_channel,
                            serverUrl);
                        return Results.Ok(AgentEnrollmentSetupMapper.ToCommandsResponse(serverUrl, distributionId, commands));
                    }
                    catch (ArgumentException ex)
                    {
                        return Results.BadRequest(new { error = ManagementApiErrors.MapArgument(ex.Message) });
                    }
                })
            .WithSummary("Build enrollment host commands for distribution and release channel (no new token)");
    }

    /// <summary>
    /// GET "/install-playbooks" lists the available install playbooks, requiring agents.enroll
    /// rather than agents.read.
    /// </summary>
    private static void MapListInstallPlaybooksEndpoint(RouteGroupBuilder group)
    {
        group.MapGet("/install-playbooks",
                (
                    HttpContext ctx,
                    IManagementAuthorizer authz) =>
                {
                    if (ManagementAuth.Require(ctx, authz, "agents.enroll") is { } denied)
                    {
                        return denied;
                    }

                    // Only id and label of each playbook are returned; the list is materialized
                    // before it is wrapped in the response record.
                    var items = AgentInstallPlaybookCatalog.List()
                        .Select(p => new InstallPlaybookItemResponse(p.Id, p.Label))
                        .ToList();
                    return Results.Ok(new InstallPlaybooksResponse(items));
                })
            .WithSummary("List OS install playbooks available for manual enrollment");
    }

    /// <summary>
    /// GET "/{id}/groups" lists the groups that contain the agent, with both the kind of each group
    /// and how the agent became a member.
    /// </summary>
    private static void MapListGroupsEndpoint(RouteGroupBuilder group)
    {
        group.MapGet("/{id:guid}/groups",
                async (
                    Guid id,
                    HttpContext ctx,
                    IManagementAuthorizer authz,
                    [FromServices] IAgentCatalogueQuery agents,
                    [FromServices] IAgentGroupCatalogueQuery groups,
                    CancellationToken ct) =>
                {
                    if (ManagementAuth.Require(ctx, authz, "agents.read") is { } denied)
                    {
                        return denied;
                    }

                    // The agent lookup separates an unknown agent (404) from an agent that belongs
                    // to no group (200 with an empty list).
                    var row = await agents.FindAsync(id, ct).ConfigureAwait(false);
                    if (row is null)
                    {
                        return Results.NotFound();
                    }

                    var list = await groups.ListGroupsForAgentAsync(id, ct).ConfigureAwait(false);
                    // Each enum is reduced to two strings: only the Dynamic value gives "dynamic"
                    // and every other value gives "manual", so a dynamic group with a member of
                    // any other source kind reports "dynamic" and "manual".
                    return Results.Ok(list.Select(r => new AgentGroupAffiliationResponse(
                        r.GroupId,
                        r.GroupName,
                        r.GroupKind == AgentGroupKind.Dynamic ? "dynamic" : "manual",
                        r.SourceKind == AgentGroupMemberSourceKind.Dynamic ? "dynamic" : "manual")));
                })
            .WithSummary("List agent groups that include this agent");
    }

    /// <summary>
    /// GET "/{id}/policies" lists certificate policies reaching the agent through its groups, each
    /// with the groups that grant it.
    /// </summary>
    private static void MapListPoliciesEndpoint(RouteGroupBuilder group)
    {
        group.MapGet("/{id:guid}/policies",
                async (
                    Guid id,
                    HttpContext ctx,
                    IManagementAuthorizer authz,
                    [FromServices] IAgentCatalogueQuery agents,
                    [FromServices] IAgentGroupCatalogueQuery groups,
                    CancellationToken ct) =>
                {
                    if (ManagementAuth.Require(ctx, authz, "agents.read") is { } denied)
                    {
                        return denied;
                    }

                    var row = await agents.FindAsync(id, ct).ConfigureAwait(false);
                    if (row is null)
                    {
                        return Results.NotFound();
                    }

                    // Policies come from the group catalogue, not from the agent row, and each row
                    // already carries its granting groups.
                    var list = await groups.ListPoliciesForAgentAsync(id, ct).ConfigureAwait(false);
                    // Allowed actions are returned as strings through FormatPolicyAllowedActions,
                    // and the granting groups are materialized into a list for each policy.
                    return Results.Ok(list.Select(r => new AgentPolicyAffiliationResponse(
                        r.PolicyId,
                        r.PolicyName,
                        r.Enabled,
                        r.Priority,
                        FormatPolicyAllowedActions(r.AllowedActions),
                        r.GrantingGroups
                            .Select(g => new AgentPolicyGrantingGroupResponse(g.GroupId, g.GroupName))
                            .ToList())));
                })
            .WithSummary("List certificate policies granted to agent groups that include this agent");
    }

    /// <summary>
    /// POST "/{id}/install" starts a remote install and returns 202 with the id of the background
    /// task instead of waiting for the install to finish.
    /// </summary>
    private static void MapInstallEndpoint(RouteGroupBuilder group)
    {
        group.MapPost("/{id:guid}/install",
                async (
                    Guid id,
                    HttpContext ctx,
                    IManagementAuthorizer authz,
                    [FromServices] IAgentRemoteInstallService? install,
                    [FromBody] AgentRemoteInstallRequestDto body,
                    CancellationToken ct) =>
                {
                    // The install service is optional; this check runs before authorization, so
                    // when no service is registered every caller gets 503 whatever their
                    // permissions.
                    if (install is null)
                    {
                        return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                    }

                    // Remote install has its own permission, agents.install, separate from
                    // agents.write.
                    if (ManagementAuth.Require(ctx, authz, "agents.install") is { } denied)
                    {
                        return denied;
                    }

                    try
                    {
                        // Mapping the body can throw ArgumentException, which returns 400 before
                        // any task is started.
                        var serviceRequest = AgentInstallRequestMapper.ToServiceRequest(body);
                        // The requesting identity is resolved from the same context and authorizer
                        // used for the permission check and is passed to the service with the
                        // request.
                        var requestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
                        // Prefers the current diagnostic Activity id and falls back to the ASP.NET
                        // Core trace identifier when no activity is active.
                        var correlationId = System.Diagnostics.Activity.Current?.Id ?? ctx.TraceIdentifier;
                        // Only the task id is used from the result; the install itself is not
                        // awaited here.
                        var result = await install.StartInstallAsync(id, serviceRequest, requestedBy, correlationId, ct)
                            .ConfigureAwait(false);
                        // 202 points at the task resource. The path is written out in full, unlike
                        // create, which builds its location with AlreLioApiRoutes.Route.
                        return Results.Accepted($"/api/management/task/{result.TaskId}",
                            new AgentInstallAcceptedResponse(result.TaskId));
                    }
                    catch (ArgumentException ex)
                    {
                        // ArgumentException from mapping or from the service becomes 400.
                        return Results.BadRequest(new { error = ManagementApiErrors.MapArgument(ex.Message) });
                    }
                    catch (InvalidOperationException ex)
                    {
                        // InvalidOperationException becomes 422 here, unlike the other handlers,
                        // which return 400 or 404 for it.
                        return Results.UnprocessableEntity(new { error = ManagementApiErrors.MapInvalidOperation(ex.Message) });
                    }
                })
            .WithSummary("Start remote SSH install for an agent (returns task id)");
    }

    /// <summary>
    /// GET "/{id}/credentials" lists every identity credential recorded for the agent, with its
    /// fingerprints, custody profile and lifecycle timestamps.
    /// </summary>
    private static void MapListCredentialsEndpoint(RouteGroupBuilder group)
    {
        group.MapGet("/{id:guid}/credentials",
                async (
                    Guid id,
                    HttpContext ctx,
                    IManagementAuthorizer authz,
                    [FromServices] IAgentCatalogueQuery catalogue,
                    CancellationToken ct) =>
                {
                    if (ManagementAuth.Require(ctx, authz, "agents.read") is { } denied)
                    {
                        return denied;
                    }

                    // Checking that the agent exists first separates an unknown agent (404) from
                    // an agent with no credentials (200 with an empty list).
                    var client = await catalogue.FindAsync(id, ct).ConfigureAwait(false);
                    if (client is null)
                    {
                        return Results.NotFound();
                    }

                    // Rows are returned as the catalogue provides them, including revoked and
                    // superseded credentials, whose timestamps are carried through.
                    var rows = await catalogue.ListCredentialsAsync(id, ct).ConfigureAwait(false);
                    // The custody profile is the only field converted, to a string or null, and
                    // every other field is copied as is.
                    return Results.Ok(rows.Select(r => new AgentCredentialListItemResponse(
                        r.Id,
                        r.ThumbprintSha256,
                        r.PublicKeyFingerprintSha256,
                        FormatCustodyProfile(r.CustodyProfile),
                        r.IssuedAtUtc,
                        r.NotAfterUtc,
                        r.RevokedAtUtc,
                        r.SupersededAtUtc)));
                })
            .WithSummary("List agent identity credentials");
    }

    /// <summary>
    /// POST "/{id}/credentials/{credentialId}/revoke" revokes one credential of the agent, with
    /// both ids taken from GUID-constrained route segments.
    /// </summary>
    private static void MapRevokeCredentialEndpoint(RouteGroupBuilder group)
    {
        group.MapPost("/{id:guid}/credentials/{credentialId:guid}/revoke",
                async (
                    Guid id,
                    Guid credentialId,
                    HttpContext ctx,
                    IManagementAuthorizer authz,
                    [FromServices] IAgentMutationService clients,
                    CancellationToken ct) =>
                {
                    if (ManagementAuth.Require(ctx, authz, "agents.write") is { } denied)
                    {
                        return denied;
                    }

                    try
                    {
                        // Both the agent id and the credential id are passed to
                        // RevokeCredentialAsync, and success returns 204 with no body.
                        await clients.RevokeCredentialAsync(id, credentialId, ct).ConfigureAwait(false);
                        return Results.NoContent();
                    }
                    catch (InvalidOperationException ex)
                    {
                        // Every InvalidOperationException from revocation, including one for an
                        // unknown id, becomes 400 rather than 404.
                        return Results.BadRequest(new { error = ManagementApiErrors.MapInvalidOperation(ex.Message) });
                    }
                })
            .WithSummary("Revoke an agent identity credential immediately");
    }
}
