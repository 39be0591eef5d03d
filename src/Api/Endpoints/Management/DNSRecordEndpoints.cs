/*
 * Exposes HTTP endpoints on a route group for reading a domain's effective DNS records, staging
 * creates, updates, deletes and imports, previewing the commit plan, launching staged changes as a
 * task and polling that task. Each handler checks authorization first, using dns.read or
 * dns.write. It then returns 503 when the optional change-set service is not registered, and only
 * after that calls the service. Write handlers turn an InvalidOperationException whose message
 * contains "not found" into 404, and most turn other argument or operation errors into 400 with a
 * mapped error body. Private records shape the JSON for the commit plan, the launch reply and the
 * task status, which is rebuilt from the task's serialized payload.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using AlreLio.Api.Auth;
using AlreLio.Persistence;
using AlreLio.Shared.Api;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.AspNetCore.Routing;
using System.Text.Json;
using Task = System.Threading.Tasks.Task;

namespace AlreLio.Api.Endpoints.Management;

/// <summary>
/// Holds only route registration and helpers; all request handling lives in the lambdas passed to
/// the Map calls below.
/// </summary>
internal static class DNSRecordEndpoints
{
    /// <summary>
    /// Paths are relative to the group this extends, but the Location URLs built below hard-code
    /// /management/domain, so they only point at these routes if the group is mounted there.
    /// </summary>
    public static void MapDNSRecordRoutes(this RouteGroupBuilder domains)
    {
        domains.MapGet("/{DNSName}/records", async (string DNSName, HttpContext ctx, IManagementAuthorizer authz,
                [FromServices] IDNSRecordChangeSetService? changeSets, [FromServices] IAlreLioConfigurationService configuration) =>
            {
                // Require yields a result when access is denied and null when allowed; the `is { }
                // denied` pattern matches only a non-null result, which is returned as-is.
                if (ManagementAuth.Require(ctx, authz, "dns.read") is { } denied)
                {
                    return denied;
                }

                // The service is injected as nullable, so a missing registration gives a 503 here
                // instead of a dependency-resolution failure.
                if (changeSets is null)
                {
                    return Results.StatusCode(503);
                }

                var records = await changeSets.ListEffectiveAsync(DNSName, ctx.RequestAborted).ConfigureAwait(false);
                // An empty list is ambiguous, so configuration is consulted only in that case: a
                // configured domain with no records returns 200 with [], while an unconfigured
                // name returns 404.
                if (records.Count == 0 && !DomainExists(DNSName, configuration))
                {
                    return Results.NotFound();
                }

                return Results.Ok(records);
            })
            .WithSummary("List effective DNS records (base + staged changes) for a domain")
            .WithTags("Management — Domains");

        // The guid route constraint means a non-GUID id never reaches this handler; routing
        // answers it instead.
        domains.MapGet("/{DNSName}/records/{recordId:guid}", async (string DNSName, Guid recordId, HttpContext ctx,
                IManagementAuthorizer authz, [FromServices] IDNSRecordChangeSetService? changeSets,
                [FromServices] IAlreLioConfigurationService configuration) =>
            {
                if (ManagementAuth.Require(ctx, authz, "dns.read") is { } denied)
                {
                    return denied;
                }

                if (changeSets is null)
                {
                    return Results.StatusCode(503);
                }

                var record = await changeSets.FindEffectiveAsync(DNSName, recordId, ctx.RequestAborted).ConfigureAwait(false);
                if (record is null)
                {
                    _ = DomainExists(DNSName, configuration);
                    return Results.NotFound();
                }

                return Results.Ok(record);
            })
            .WithSummary("Get an effective DNS record by id")
            .WithTags("Management — Domains");

        // The record is looked up first so an unknown id gives 404 instead of an empty comparison
        // list.
        domains.MapGet("/{DNSName}/records/{recordId:guid}/provider-records", async (string DNSName, Guid recordId, HttpContext ctx,
                IManagementAuthorizer authz, [FromServices] IDNSRecordChangeSetService? changeSets,
                [FromServices] IAlreLioConfigurationService configuration) =>
            {
                if (ManagementAuth.Require(ctx, authz, "dns.read") is { } denied)
                {
                    return denied;
                }

                if (changeSets is null)
                {
                    return Results.StatusCode(503);
                }

                var record = await changeSets.FindEffectiveAsync(DNSName, recordId, ctx.RequestAborted).ConfigureAwait(false);
                if (record is null)
                {
                    _ = DomainExists(DNSName, configuration);
                    return Results.NotFound();
                }

                var providerRecords = await changeSets.ListProviderComparisonAsync(DNSName, recordId, ctx.RequestAborted)
                    .ConfigureAwait(false);
                return Results.Ok(providerRecords);
            })
            .WithSummary("List provider-by-provider record comparison for a DNS record detail pane")
            .WithTags("Management — Domains");

        // Stages a new record rather than writing it to providers; nothing reaches DNS until a
        // launch.
        domains.MapPost("/{DNSName}/records", async (string DNSName, CreateDNSRecordManagementRequest body,
                HttpContext ctx, IManagementAuthorizer authz, [FromServices] IDNSRecordChangeSetService? changeSets) =>
            {
                if (ManagementAuth.Require(ctx, authz, "dns.write") is { } denied)
                {
                    return denied;
                }

                if (changeSets is null)
                {
                    return Results.StatusCode(503);
                }

                try
                {
                    // Resolving the requester and mapping the body both sit inside the try, so an
                    // ArgumentException from the request mapping also becomes a 400.
                    var requestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
                    var record = await changeSets.StageCreateAsync(
                            DNSName, DNSManagementRequestMapping.ToCommand(body), requestedBy, ctx.RequestAborted)
                        .ConfigureAwait(false);
                    // EscapeDataString keeps the domain as one path segment; a name containing "/"
                    // is written as %2F in the Location.
                    var location = AlreLioApiRoutes.Route(
                        $"/management/domain/{Uri.EscapeDataString(DNSName)}/records/{record.Id}");
                    return Results.Created(location, record);
                }
                catch (InvalidOperationException ex) when (ex.Message.Contains("not found", StringComparison.OrdinalIgnoreCase))
                {
                    return Results.NotFound();
                }
                catch (ArgumentException ex)
                {
                    // The raw exception message is passed through MapArgument before it is
                    // returned as the error field.
                    return Results.BadRequest(new { error = ManagementApiErrors.MapArgument(ex.Message) });
                }
            })
            .WithSummary("Stage creation of a DNS record")
            .WithTags("Management — Domains");

        // The catch clauses rely on order: the filtered "not found" clause must come before the
        // unfiltered InvalidOperationException clause, or every such error would become 400.
        domains.MapPut("/{DNSName}/records/{recordId:guid}", async (string DNSName, Guid recordId,
                UpdateDNSRecordManagementRequest body, HttpContext ctx, IManagementAuthorizer authz,
                [FromServices] IDNSRecordChangeSetService? changeSets) =>
            {
                if (ManagementAuth.Require(ctx, authz, "dns.write") is { } denied)
                {
                    return denied;
                }

                if (changeSets is null)
                {
                    return Results.StatusCode(503);
                }

                try
                {
                    var requestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
                    var record = await changeSets.StageUpdateAsync(
                            DNSName, recordId, DNSManagementRequestMapping.ToCommand(body), requestedBy, ctx.RequestAborted)
                        .ConfigureAwait(false);
                    return Results.Ok(record);
                }
                catch (InvalidOperationException ex) when (ex.Message.Contains("not found", StringComparison.OrdinalIgnoreCase))
                {
                    return Results.NotFound();
                }
                catch (InvalidOperationException ex)
                {
                    return Results.BadRequest(new { error = ManagementApiErrors.MapInvalidOperation(ex.Message) });
                }
                catch (ArgumentException ex)
                {
                    return Results.BadRequest(new { error = ManagementApiErrors.MapArgument(ex.Message) });
                }
            })
            .WithSummary("Stage update of a DNS record")
            .WithTags("Management — Domains");

        // Only "not found" errors are caught here; any other exception from the staged delete
        // propagates out of the handler.
        domains.MapDelete("/{DNSName}/records/{recordId:guid}", async (string DNSName, Guid recordId, HttpContext ctx,
                IManagementAuthorizer authz, [FromServices] IDNSRecordChangeSetService? changeSets) =>
            {
                if (ManagementAuth.Require(ctx, authz, "dns.write") is { } denied)
                {
                    return denied;
                }

                if (changeSets is null)
                {
                    return Results.StatusCode(503);
                }

                try
                {
                    var requestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
                    await changeSets.StageDeleteAsync(DNSName, recordId, requestedBy, ctx.RequestAborted).ConfigureAwait(false);
                    // A staged delete returns no record, so the reply is 204 with no body.
                    return Results.NoContent();
                }
                catch (InvalidOperationException ex) when (ex.Message.Contains("not found", StringComparison.OrdinalIgnoreCase))
                {
                    return Results.NotFound();
                }
            })
            .WithSummary("Stage deletion of a DNS record")
            .WithTags("Management — Domains");

        // Promotes a record that is not yet user-managed into the catalogue and returns the
        // resulting record.
        domains.MapPost("/{DNSName}/records/{recordId:guid}/import", async (string DNSName, Guid recordId, HttpContext ctx,
                IManagementAuthorizer authz, [FromServices] IDNSRecordChangeSetService? changeSets) =>
            {
                if (ManagementAuth.Require(ctx, authz, "dns.write") is { } denied)
                {
                    return denied;
                }

                if (changeSets is null)
                {
                    return Results.StatusCode(503);
                }

                try
                {
                    var requestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
                    var record = await changeSets.PromoteExternalRecordAsync(DNSName, recordId, requestedBy, ctx.RequestAborted)
                        .ConfigureAwait(false);
                    return Results.Ok(record);
                }
                catch (InvalidOperationException ex) when (ex.Message.Contains("not found", StringComparison.OrdinalIgnoreCase))
                {
                    return Results.NotFound();
                }
                catch (InvalidOperationException ex)
                {
                    return Results.BadRequest(new { error = ManagementApiErrors.MapArgument(ex.Message) });
                }
            })
            .WithSummary("Promote external DNS record to user-managed catalogue")
            .WithTags("Management — Domains");

        // Domain existence is checked up front here, unlike the record list, because an empty plan
        // is a valid answer for a known domain.
        domains.MapGet("/{DNSName}/records/changes",
                async (string DNSName, HttpContext ctx, IManagementAuthorizer authz,
                    [FromServices] IDNSRecordChangeSetService? changeSets, [FromServices] IAlreLioConfigurationService configuration) =>
                {
                    if (ManagementAuth.Require(ctx, authz, "dns.read") is { } denied)
                    {
                        return denied;
                    }

                    if (changeSets is null)
                    {
                        return Results.StatusCode(503);
                    }

                    if (!DomainExists(DNSName, configuration))
                    {
                        return Results.NotFound();
                    }

                    var plan = await changeSets.ComputeCommitPlanAsync(DNSName, ctx.RequestAborted).ConfigureAwait(false);
                    if (plan is null)
                    {
                        // A null plan means there is no draft: HasDraft is false, both counts are
                        // 0 and Changes is an empty list rather than null.
                        return Results.Ok(new DNSCommitPlanResponse(false, 0, 0, new List<DNSCommitPlanItemResponse>()));
                    }

                    // TotalChanges is the number of plan items, while ExecutableActions comes from
                    // the plan itself rather than from this count.
                    var changes = plan.Items.Select(MapCommitPlanItem).ToList();
                    return Results.Ok(new DNSCommitPlanResponse(true, changes.Count, plan.ExecutableActions, changes));
                })
            .WithSummary("List DNS commit action plan for a domain (Add/Delete/Import/Skip; no Update actions)")
            .WithTags("Management — Domains");

        // Starts execution of the domain's staged changes as one task and replies 202 without
        // waiting for it.
        domains.MapPost("/{DNSName}/records/launch", async (string DNSName, HttpContext ctx,
                IManagementAuthorizer authz, [FromServices] IDNSRecordChangeSetService? changeSets) =>
            {
                if (ManagementAuth.Require(ctx, authz, "dns.write") is { } denied)
                {
                    return denied;
                }

                if (changeSets is null)
                {
                    return Results.StatusCode(503);
                }

                try
                {
                    var requestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
                    // The request's TraceIdentifier is handed to the service along with the
                    // requester and domain.
                    var result = await changeSets.LaunchAsync(DNSName, requestedBy, ctx.TraceIdentifier, ctx.RequestAborted)
                        .ConfigureAwait(false);

                    // The D format writes the task id as 32 hex digits with hyphens, matching the
                    // guid-constrained jobs route below.
                    var taskRoute = AlreLioApiRoutes.Route(
                        $"/management/domain/{Uri.EscapeDataString(DNSName)}/records/jobs/{result.TaskId:D}");
                    ctx.Response.Headers.Location = taskRoute;
                    // The reply reports Pending as the status from the enum directly, without
                    // reading the task back, and uses the same storage string the status endpoint
                    // emits.
                    return Results.Accepted(taskRoute, new DNSLaunchResponse(
                        result.TaskId,
                        result.TotalChanges,
                        AlreLioTaskStatusJsonConverter.ToStorageValue(AlreLioTaskStatus.Pending)));
                }
                catch (InvalidOperationException ex) when (ex.Message.Contains("not found", StringComparison.OrdinalIgnoreCase))
                {
                    return Results.NotFound();
                }
                catch (InvalidOperationException ex)
                {
                    return Results.BadRequest(new { error = ManagementApiErrors.MapArgument(ex.Message) });
                }
            })
            .WithSummary("Launch execution of staged DNS changes as one task")
            .WithTags("Management — Domains");

        // Polls a launched task; the lookup is keyed by both domain and task id, so a task id used
        // under another domain can return 404.
        domains.MapGet("/{DNSName}/records/jobs/{taskId:guid}",
                async (string DNSName, Guid taskId, HttpContext ctx, IManagementAuthorizer authz,
                    [FromServices] IDNSRecordChangeSetService? changeSets) =>
                {
                    if (ManagementAuth.Require(ctx, authz, "dns.read") is { } denied)
                    {
                        return denied;
                    }

                    if (changeSets is null)
                    {
                        return Results.StatusCode(503);
                    }

                    var task = await changeSets.FindExecutionTaskAsync(DNSName, taskId, ctx.RequestAborted)
                        .ConfigureAwait(false);
                    if (task is null)
                    {
                        return Results.NotFound();
                    }

                    // The payload is null when the stored JSON is blank or malformed, and each
                    // field below then falls back.
                    var payload = DeserializeExecutionPayload(task.PayloadJson);
                    // With no payload both null-conditional links yield null and the total is 0;
                    // otherwise Progress.TotalChanges is used, falling back to the count of
                    // Changes if it is null.
                    var totalChanges = payload?.Progress.TotalChanges ?? payload?.Changes.Count ?? 0;
                    var completedChanges = payload?.Progress.CompletedChanges ?? 0;
                    // Failure text prefers the payload's FailureDetails over the task's own
                    // ErrorMessage, and current action and record id are null when there is no
                    // payload.
                    return Results.Ok(new DNSLaunchTaskResponse(
                        task.Id,
                        AlreLioTaskStatusJsonConverter.ToStorageValue(task.Status),
                        totalChanges,
                        completedChanges,
                        payload?.Progress.CurrentAction,
                        payload?.Progress.CurrentRecordId,
                        payload?.FailureDetails ?? task.ErrorMessage,
                        task.CreatedAt,
                        task.StartedAt,
                        task.CompletedAt));
                })
            .WithSummary("Get DNS staged-change task execution status")
            .WithTags("Management — Domains");
    }

    /// <summary>
    /// Loads the whole configuration on each call and compares names ignoring case, so
    /// "Example.COM" matches a configured "example.com".
    /// </summary>
    private static bool DomainExists(string DNSName, IAlreLioConfigurationService configuration) =>
        configuration.LoadConfiguration().DNSDomains.Any(d =>
            d.DNSName.Equals(DNSName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// HasDraft separates "no draft" from "a draft with nothing to do" on the commit-plan response.
    /// </summary>
    private sealed record DNSCommitPlanResponse(
        bool HasDraft,
        int TotalChanges,
        int ExecutableActions,
        List<DNSCommitPlanItemResponse> Changes);

    /// <summary>
    /// Enum values for action and origin pass through their JSON converters, so the response uses
    /// the same string spellings as serialized data.
    /// </summary>
    private static DNSCommitPlanItemResponse MapCommitPlanItem(DNSRecordCommitPlanItem item)
    {
        var actionJson = DNSRecordCommitPlanActionJsonConverter.ToJsonValue(item.Action);
        return new DNSCommitPlanItemResponse(
            item.ProviderId,
            item.RecordId,
            actionJson,
            item.Name,
            item.RecordType,
            item.Content,
            item.Priority,
            item.TtlSeconds,
            DNSRecordOriginJsonConverter.ToJsonValue(item.Origin));
    }

    /// <summary>
    /// RecordId is nullable, so a plan item need not refer to a catalogue record.
    /// </summary>
    private sealed record DNSCommitPlanItemResponse(
        Guid ProviderId,
        Guid? RecordId,
        string Action,
        string Name,
        string RecordType,
        string Content,
        int? Priority,
        int? TtlSeconds,
        string Origin);
    /// <summary>
    /// Returned with the 202 from launch; TotalChanges comes from the launch result.
    /// </summary>
    private sealed record DNSLaunchResponse(
        Guid TaskId,
        int TotalChanges,
        string Status);

    /// <summary>
    /// Start and completion times are null until the task reaches those stages; CreatedAt is always
    /// set.
    /// </summary>
    private sealed record DNSLaunchTaskResponse(
        Guid TaskId,
        string Status,
        int TotalChanges,
        int CompletedChanges,
        string? CurrentAction,
        Guid? CurrentRecordId,
        string? ErrorMessage,
        DateTime CreatedAt,
        DateTime? StartedAt,
        DateTime? CompletedAt);

    /// <summary>
    /// Uses the source-generated DNSJsonContext metadata for DNSRecordExecutionPayload rather than
    /// reflection-based deserialization.
    /// </summary>
    private static DNSRecordExecutionPayload? DeserializeExecutionPayload(string? json)
    {
        // Blank or whitespace JSON means no payload, so null is returned without calling the
        // serializer.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize(json, DNSJsonContext.Default.DNSRecordExecutionPayload);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
