/*
 * Maps the management HTTP API for agent groups under /management/agent-group: list, create, get,
 * patch and delete, list members, preview dynamic membership without saving, and refresh a dynamic
 * group. Every handler first calls ManagementAuth.Require, with agents.read for the reads and
 * preview and agents.write for the changes, and returns its result at once if it is non-null.
 * Changes go through IAgentGroupMutationService, and the handler then reads the group back through
 * IAgentGroupCatalogueQuery to build the response. Private helpers turn request strings into enums
 * and turn enums back into the same lowercase strings for responses.
 */
using AlreLio.Api.Auth;
using AlreLio.Shared.Api;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;

namespace AlreLio.Api.Endpoints.Management;

/// <summary>Management API — agent groups.</summary>
internal static class AgentGroupManagementEndpoints
{
    /// <summary>
    /// Maps all eight routes on the one group returned by MapAlreLioApiGroup, so they share its
    /// prefix and whatever setup that call applies.
    /// </summary>
    public static void MapAgentGroupManagementEndpoints(this WebApplication app)
    {
        var g = app.MapAlreLioApiGroup("/management/agent-group");

        g.MapGet("/", async (
            HttpContext ctx,
            IManagementAuthorizer authz,
            [FromServices] IAgentGroupCatalogueQuery catalogue,
            CancellationToken ct) =>
        {
            // Require returns null when the caller holds the permission; any other value is the
            // rejection result, which is returned unchanged.
            var denied = ManagementAuth.Require(ctx, authz, "agents.read");
            if (denied is not null) return denied;

            // Returns every row the catalogue lists, with no paging or filtering here, each shaped
            // as a list item with a member count.
            var rows = await catalogue.ListAsync(ct).ConfigureAwait(false);
            return Results.Ok(rows.Select(ToListItemResponse));
        })
        .WithTags("Management — Agent groups")
        .WithSummary("List agent groups");

        g.MapPost("/", async (
            HttpContext ctx,
            IManagementAuthorizer authz,
            [FromServices] IAgentGroupMutationService groups,
            [FromServices] IAgentGroupCatalogueQuery catalogue,
            [FromBody] CreateAgentGroupRequest body,
            CancellationToken ct) =>
        {
            var denied = ManagementAuth.Require(ctx, authz, "agents.write");
            if (denied is not null) return denied;

            try
            {
                // A blank group_kind means Dynamic. The condition mode falls back to Or here,
                // while ParseConditionMode's own fallback is And.
                var kind = ParseGroupKind(body.GroupKind);
                var mode = ParseConditionMode(body.ConditionMode, AgentGroupConditionMode.Or);
                // Only a dynamic group whose body has null conditions gets
                // DefaultDynamicConditions. An empty list is passed on as empty, and a manual
                // group passes its mapped conditions or null.
                var conditions = kind == AgentGroupKind.Dynamic
                    ? body.Conditions is null
                        ? DefaultDynamicConditions
                        : MapConditions(body.Conditions)
                    : MapConditions(body.Conditions);
                var created = await groups.AddAsync(
                    body.Name,
                    body.Description,
                    kind,
                    mode,
                    conditions,
                    body.AgentIds,
                    ct).ConfigureAwait(false);
                // The group is read back so the 201 body carries its conditions. If FindAsync
                // returns null, the response falls back to the list-item shape, found by scanning
                // the full list.
                var detail = await catalogue.FindAsync(created.Id, ct).ConfigureAwait(false);
                // Builds the Location header from the new id, the same path the GET-by-id route
                // serves.
                var location = AlreLioApiRoutes.Route($"/management/agent-group/{created.Id}");
                return Results.Created(location, detail is not null
                    ? ToDetailResponse(detail)
                    : ToListItemResponse(await ToListRow(catalogue, created.Id, ct)));
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                // Both parse errors from the helpers and ArgumentException or
                // InvalidOperationException from the service end here. Their message goes through
                // ManagementApiErrors.MapInvalidOperation into an error field.
                return Results.BadRequest(new { error = ManagementApiErrors.MapInvalidOperation(ex.Message) });
            }
        })
        .WithSummary("Create an agent group");

        g.MapGet("/{id:guid}", async (
            Guid id,
            HttpContext ctx,
            IManagementAuthorizer authz,
            [FromServices] IAgentGroupCatalogueQuery catalogue,
            CancellationToken ct) =>
        {
            var denied = ManagementAuth.Require(ctx, authz, "agents.read");
            if (denied is not null) return denied;

            // An unknown id gives 404; the route constraint already rejects ids that are not GUIDs
            // before the handler runs.
            var group = await catalogue.FindAsync(id, ct).ConfigureAwait(false);
            return group is null
                ? Results.NotFound()
                : Results.Ok(ToDetailResponse(group));
        })
        .WithSummary("Get an agent group by id");

        g.MapPatch("/{id:guid}", async (
            Guid id,
            HttpContext ctx,
            IManagementAuthorizer authz,
            [FromServices] IAgentGroupMutationService groups,
            [FromServices] IAgentGroupCatalogueQuery catalogue,
            [FromBody] PatchAgentGroupRequest body,
            CancellationToken ct) =>
        {
            var denied = ManagementAuth.Require(ctx, authz, "agents.write");
            if (denied is not null) return denied;

            try
            {
                // Unlike create, absent kind and mode are passed as null instead of defaulted. A
                // present value must still parse, or an ArgumentException gives 400.
                AgentGroupKind? kind = body.GroupKind is null ? null : ParseGroupKind(body.GroupKind);
                AgentGroupConditionMode? mode = body.ConditionMode is null
                    ? null
                    : ParseConditionMode(body.ConditionMode);

                // Null conditions stay null, while an empty array is mapped to an empty list, so
                // UpdateAsync can tell the two apart.
                await groups.UpdateAsync(
                    id,
                    body.Name,
                    body.Description,
                    kind,
                    mode,
                    body.Conditions is null ? null : MapConditions(body.Conditions),
                    body.AgentIds,
                    ct).ConfigureAwait(false);

                // Reads the group back after the update. If it is gone by then, the answer is 404,
                // not a stale body.
                var updated = await catalogue.FindAsync(id, ct).ConfigureAwait(false);
                return updated is null
                    ? Results.NotFound()
                    : Results.Ok(ToDetailResponse(updated));
            }
            catch (InvalidOperationException ex) when (
                ex.Message.Contains("not found", StringComparison.OrdinalIgnoreCase))
            {
                // Catch filters run in order, so an InvalidOperationException whose message
                // contains "not found" in any case becomes 404. Any other
                // InvalidOperationException, and every ArgumentException, falls through to the 400
                // handler below.
                return Results.NotFound();
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                return Results.BadRequest(new { error = ManagementApiErrors.MapInvalidOperation(ex.Message) });
            }
        })
        .WithSummary("Update an agent group");

        g.MapDelete("/{id:guid}", async (
            Guid id,
            HttpContext ctx,
            IManagementAuthorizer authz,
            [FromServices] IAgentGroupMutationService groups,
            CancellationToken ct) =>
        {
            var denied = ManagementAuth.Require(ctx, authz, "agents.write");
            if (denied is not null) return denied;

            try
            {
                // Here any InvalidOperationException from DeleteAsync is treated as not found,
                // whatever its message. Other exception types are not caught.
                await groups.DeleteAsync(id, ct).ConfigureAwait(false);
                return Results.NoContent();
            }
            catch (InvalidOperationException)
            {
                return Results.NotFound();
            }
        })
        .WithSummary("Delete an agent group");

        g.MapGet("/{id:guid}/members", async (
            Guid id,
            HttpContext ctx,
            IManagementAuthorizer authz,
            [FromServices] IAgentGroupCatalogueQuery catalogue,
            CancellationToken ct) =>
        {
            var denied = ManagementAuth.Require(ctx, authz, "agents.read");
            if (denied is not null) return denied;

            // Checks that the group exists first, so an unknown id gives 404 instead of an empty
            // member list.
            var group = await catalogue.FindAsync(id, ct).ConfigureAwait(false);
            if (group is null) return Results.NotFound();

            var members = await catalogue.ListMembersAsync(id, ct).ConfigureAwait(false);
            return Results.Ok(members.Select(ToMemberResponse));
        })
        .WithSummary("List agents in an agent group");

        g.MapPost("/preview", async (
            HttpContext ctx,
            IManagementAuthorizer authz,
            [FromServices] IAgentGroupCatalogueQuery catalogue,
            [FromBody] PreviewAgentGroupRequest body,
            CancellationToken ct) =>
        {
            var denied = ManagementAuth.Require(ctx, authz, "agents.read");
            if (denied is not null) return denied;

            try
            {
                // Preview gets no default conditions, unlike create. A missing or empty list is
                // rejected, and the mode falls back to And, not Or.
                var conditions = MapConditions(body.Conditions);
                if (conditions is null || conditions.Count == 0)
                    return Results.BadRequest(new { error = "At least one condition is required." });

                var members = await catalogue.PreviewDynamicAsync(
                    ParseConditionMode(body.ConditionMode),
                    conditions,
                    ct).ConfigureAwait(false);

                // The preview members are wrapped in a response object, where the members route
                // returns a bare array.
                return Results.Ok(new PreviewAgentGroupResponse(
                    members.Select(ToMemberResponse).ToList()));
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                return Results.BadRequest(new { error = ManagementApiErrors.MapInvalidOperation(ex.Message) });
            }
        })
        .WithSummary("Preview dynamic agent group membership without saving");

        g.MapPost("/{id:guid}/refresh", async (
            Guid id,
            HttpContext ctx,
            IManagementAuthorizer authz,
            [FromServices] IAgentGroupMutationService groups,
            [FromServices] IAgentGroupCatalogueQuery catalogue,
            CancellationToken ct) =>
        {
            var denied = ManagementAuth.Require(ctx, authz, "agents.write");
            if (denied is not null) return denied;

            try
            {
                // The count comes from the refresh call, and the member list is read afterwards in
                // a separate query. The two are not taken together in one read.
                var count = await groups.RefreshDynamicGroupAsync(id, ct).ConfigureAwait(false);
                var members = await catalogue.ListMembersAsync(id, ct).ConfigureAwait(false);
                return Results.Ok(new RefreshAgentGroupResponse(
                    count,
                    members.Select(ToMemberResponse).ToList()));
            }
            catch (InvalidOperationException ex) when (
                ex.Message.Contains("not found", StringComparison.OrdinalIgnoreCase))
            {
                return Results.NotFound();
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                return Results.BadRequest(new { error = ManagementApiErrors.MapInvalidOperation(ex.Message) });
            }
        })
        .WithSummary("Refresh dynamic membership for an agent group");
    }

    /// <summary>
    /// Loads every group and picks the one with the matching id. First throws
    /// InvalidOperationException when no row matches.
    /// </summary>
    private static async Task<AgentGroupListRow> ToListRow(
        [FromServices] IAgentGroupCatalogueQuery catalogue,
        Guid id,
        CancellationToken ct)
    {
        var rows = await catalogue.ListAsync(ct).ConfigureAwait(false);
        return rows.First(r => r.Id == id);
    }

    /// <summary>
    /// Null in gives null out. Otherwise each request condition is copied field by field into a new
    /// list in the same order, with no check of the parameter or the regex here.
    /// </summary>
    private static IReadOnlyList<AgentGroupConditionInput>? MapConditions(
        IReadOnlyList<AgentGroupConditionRequest>? conditions) =>
        conditions?.Select(c => new AgentGroupConditionInput
        {
            Parameter = c.Parameter,
            Regex = c.Regex,
        }).ToList();

    /// <summary>
    /// A single static list shared by every create call. Its one condition matches any Agent.Name
    /// through the pattern .*.
    /// </summary>
    private static readonly IReadOnlyList<AgentGroupConditionInput> DefaultDynamicConditions =
    [
        new AgentGroupConditionInput { Parameter = "Agent.Name", Regex = ".*" },
    ];

    /// <summary>
    /// Trims and lowercases before matching, so " Manual " becomes Manual. Blank or whitespace
    /// means Dynamic, and any other text throws ArgumentException, which callers turn into 400.
    /// </summary>
    private static AgentGroupKind ParseGroupKind(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return AgentGroupKind.Dynamic;
        return value.Trim().ToLowerInvariant() switch
        {
            "manual" => AgentGroupKind.Manual,
            "dynamic" => AgentGroupKind.Dynamic,
            _ => throw new ArgumentException("group_kind must be manual or dynamic."),
        };
    }

    /// <summary>
    /// Trims and lowercases like ParseGroupKind. The defaultMode parameter is used only when the
    /// value is blank: create passes Or, and preview uses the And default.
    /// </summary>
    private static AgentGroupConditionMode ParseConditionMode(
        string? value,
        AgentGroupConditionMode defaultMode = AgentGroupConditionMode.And)
    {
        if (string.IsNullOrWhiteSpace(value))
            return defaultMode;
        return value.Trim().ToLowerInvariant() switch
        {
            "and" => AgentGroupConditionMode.And,
            "or" => AgentGroupConditionMode.Or,
            _ => throw new ArgumentException("condition_mode must be and or or."),
        };
    }

    /// <summary>
    /// Any kind other than Dynamic maps to "manual". The output strings match what ParseGroupKind
    /// accepts, so a response value can be sent back in a request.
    /// </summary>
    private static string PersistGroupKind(AgentGroupKind kind) =>
        kind == AgentGroupKind.Dynamic ? "dynamic" : "manual";

    /// <summary>
    /// Any mode other than Or is written as "and", matching the spellings ParseConditionMode
    /// accepts.
    /// </summary>
    private static string PersistConditionMode(AgentGroupConditionMode mode) =>
        mode == AgentGroupConditionMode.Or ? "or" : "and";

    private static string PersistSourceKind(AgentGroupMemberSourceKind kind) =>
        kind == AgentGroupMemberSourceKind.Dynamic ? "dynamic" : "manual";

    /// <summary>
    /// The list shape carries MemberCount but no conditions; the detail shape below carries
    /// conditions but no member count.
    /// </summary>
    private static AgentGroupListItemResponse ToListItemResponse(AgentGroupListRow row) =>
        new(
            row.Id,
            row.Name,
            row.Description,
            PersistGroupKind(row.GroupKind),
            PersistConditionMode(row.ConditionMode),
            row.CreatedAtUtc,
            row.UpdatedAtUtc,
            row.RefreshedAtUtc,
            row.MemberCount);

    private static AgentGroupDetailResponse ToDetailResponse(AgentGroupDetailRow row) =>
        new(
            row.Id,
            row.Name,
            row.Description,
            PersistGroupKind(row.GroupKind),
            PersistConditionMode(row.ConditionMode),
            row.CreatedAtUtc,
            row.UpdatedAtUtc,
            row.RefreshedAtUtc,
            row.Conditions.Select(c => new AgentGroupConditionResponse(
                c.Id,
                c.Parameter,
                c.Regex)).ToList());

    /// <summary>
    /// The source kind tells whether an agent joined through the dynamic conditions or was added by
    /// hand, written as "dynamic" or "manual".
    /// </summary>
    private static AgentGroupMemberResponse ToMemberResponse(AgentGroupMemberRow row) =>
        new(row.AgentId, row.AgentName, PersistSourceKind(row.SourceKind));
}
