/*
 * Maps the management HTTP endpoints for tasks under /management/task: a filtered, paged list, the
 * distinct task types, one task by id, its log lines after a sequence, a live Server-Sent Events
 * log stream, rollback and cancel. Each handler first answers 503 when its injected service
 * resolved to null, then checks a named permission through ManagementAuth.Require, and only then
 * validates input and calls the service. Task entities are projected through ToResponse into
 * TaskDto, so every endpoint that returns a task uses the same JSON shape. Rollback and cancel
 * turn KeyNotFoundException into 404 and InvalidOperationException into 422 with a mapped error
 * text.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using AlreLio.Api.Auth;
using AlreLio.Shared.Api;
using AlreLio.Shared.Configuration;
using AlreLio.Data.Persistence.Tasks;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Npgsql;

namespace AlreLio.Api.Endpoints.Management;

internal static class TaskEndpoints
{
    public static void MapTaskManagementEndpoints(this WebApplication app)
    {
        var group = app.MapAlreLioApiGroup("/management/task");

        // Mapping order does not affect routing here: the guid constraint on {taskId} keeps
        // "/types" from ever matching the single-task route.
        MapListTasks(group);
        MapListTaskTypes(group);
        MapGetTask(group);
        MapTaskLog(group);
        MapTaskLogStream(group);
        MapRollbackTask(group);
        MapCancelTask(group);
    }

    internal static RouteHandlerBuilder MapListTasks(IEndpointRouteBuilder group) =>
        group.MapGet("/",
                async Task<IResult> (HttpContext ctx, IManagementAuthorizer authz, [FromServices] ITaskTrackingService tasks,
                    [FromQuery] string? status, [FromQuery] string? taskType, [FromQuery] string? search,
                    [FromQuery] int? pageIndex, [FromQuery] int? pageSize, CancellationToken ct) =>
                {
                    // The service check comes before authorization, so when the service is absent
                    // even an unauthorized caller gets 503 rather than a denial.
                    if (tasks is null)
                    {
                        return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                    }

                    // A non-null result from Require is the ready-made denial response and is
                    // returned unchanged; null means the caller holds "tasks.read".
                    var denied = ManagementAuth.Require(ctx, authz, "tasks.read");
                    if (denied is not null)
                    {
                        return denied;
                    }

                    // An absent or blank status means no status filter; only a non-blank value
                    // that neither parser accepts produces 400.
                    if (!TryParseTaskStatus(status, out var parsedStatus))
                    {
                        return Results.BadRequest(new { error = "status must be a supported task status." });
                    }

                    // Missing paging values default to page 0 of 25, so a bare GET returns the
                    // first 25 matches; the values are forwarded as given.
                    var page = await tasks.ListPageAsync(parsedStatus, taskType, search, pageIndex ?? 0, pageSize ?? 25, ct)
                        .ConfigureAwait(false);
                    // Index and size are echoed from the page the service returned, not from the
                    // query string, so the client sees whatever values the service actually used.
                    return Results.Ok(new TaskListResponse(
                        page.Items.Select(ToResponse).ToList(),
                        page.TotalCount,
                        page.PageIndex,
                        page.PageSize));
                })
            .WithSummary("List persisted alrelio tasks with filters and offset pagination")
            .WithTags("Management — Tasks");

    internal static RouteHandlerBuilder MapListTaskTypes(IEndpointRouteBuilder group) =>
        group.MapGet("/types",
                async Task<IResult> (HttpContext ctx, IManagementAuthorizer authz, [FromServices] ITaskTrackingService tasks, CancellationToken ct) =>
                {
                    if (tasks is null)
                    {
                        return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                    }

                    var denied = ManagementAuth.Require(ctx, authz, "tasks.read");
                    if (denied is not null)
                    {
                        return denied;
                    }

                    var types = await tasks.ListTaskTypesAsync(ct).ConfigureAwait(false);
                    return Results.Ok(types);
                })
            .WithSummary("List distinct task types present in the task ledger")
            .WithTags("Management — Tasks");

    internal static RouteHandlerBuilder MapGetTask(IEndpointRouteBuilder group) =>
        group.MapGet("/{taskId:guid}",
                async Task<IResult> (Guid taskId, HttpContext ctx, IManagementAuthorizer authz, [FromServices] ITaskTrackingService tasks, CancellationToken ct) =>
                {
                    if (tasks is null)
                    {
                        return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                    }

                    var denied = ManagementAuth.Require(ctx, authz, "tasks.read");
                    if (denied is not null)
                    {
                        return denied;
                    }

                    // A missing id yields an empty 404 body rather than an error object.
                    var t = await tasks.FindAsync(taskId, ct).ConfigureAwait(false);
                    return t is null ? Results.NotFound() : Results.Ok(ToResponse(t));
                })
            .WithSummary("Get a task by id")
            .WithTags("Management — Tasks");

    internal static RouteHandlerBuilder MapRollbackTask(IEndpointRouteBuilder group) =>
        group.MapPost("/{taskId:guid}/rollback",
                async Task<IResult> (Guid taskId, HttpContext ctx, IManagementAuthorizer authz, [FromServices] ITaskTrackingService tasks, CancellationToken ct) =>
                {
                    if (tasks is null)
                    {
                        return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                    }

                    // Rollback requires its own "tasks.rollback" permission, which is separate
                    // from read access.
                    var denied = ManagementAuth.Require(ctx, authz, "tasks.rollback");
                    if (denied is not null)
                    {
                        return denied;
                    }

                    // The correlation id prefers the current Activity id, so the rollback can be
                    // tied to the active trace, and falls back to ASP.NET Core's per-request
                    // TraceIdentifier when no Activity is running.
                    var correlationId = Activity.Current?.Id ?? ctx.TraceIdentifier;
                    try
                    {
                        // The requester is resolved inside the try, so exceptions of the two
                        // caught types thrown here are mapped the same way as those from
                        // RollbackAsync.
                        var requestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
                        var task = await tasks.RollbackAsync(taskId, requestedBy, correlationId, ct).ConfigureAwait(false);
                        return Results.Ok(ToResponse(task));
                    }
                    catch (KeyNotFoundException)
                    {
                        return Results.NotFound();
                    }
                    catch (InvalidOperationException ex)
                    {
                        // The exception message is passed through
                        // ManagementApiErrors.MapInvalidOperation before it reaches the client,
                        // rather than being returned raw.
                        return Results.UnprocessableEntity(
                            new { error = ManagementApiErrors.MapInvalidOperation(ex.Message) });
                    }
                })
            .WithSummary("Rollback a completed or draft dns_record task when rollback is supported, using stored prior state")
            .WithTags("Management — Tasks");

    internal static RouteHandlerBuilder MapCancelTask(IEndpointRouteBuilder group) =>
        group.MapPost("/{taskId:guid}/cancel",
                async Task<IResult> (Guid taskId, HttpContext ctx, IManagementAuthorizer authz, [FromServices] ITaskStopService stop, CancellationToken ct) =>
                {
                    // Cancel depends on ITaskStopService instead of the tracking service, and
                    // unlike rollback it passes neither a requester nor a correlation id.
                    if (stop is null)
                    {
                        return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                    }

                    var denied = ManagementAuth.Require(ctx, authz, "tasks.cancel");
                    if (denied is not null)
                    {
                        return denied;
                    }

                    try
                    {
                        var task = await stop.StopAsync(taskId, ct).ConfigureAwait(false);
                        return Results.Ok(ToResponse(task));
                    }
                    catch (KeyNotFoundException)
                    {
                        return Results.NotFound();
                    }
                    catch (InvalidOperationException ex)
                    {
                        return Results.UnprocessableEntity(
                            new { error = ManagementApiErrors.MapInvalidOperation(ex.Message) });
                    }
                })
            .WithSummary("Stop a pending, running, or stuck task and mark it failed")
            .WithTags("Management — Tasks");

    internal static RouteHandlerBuilder MapTaskLog(IEndpointRouteBuilder group) =>
        group.MapGet("/{taskId:guid}/log",
                async Task<IResult> (Guid taskId, HttpContext ctx, IManagementAuthorizer authz,
                    [FromServices] IAlreLioTaskLogQuery logQuery,
                    [FromQuery] int? afterSequence,
                    CancellationToken ct) =>
                {
                    if (logQuery is null)
                    {
                        return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                    }

                    var denied = ManagementAuth.Require(ctx, authz, "tasks.read");
                    if (denied is not null)
                    {
                        return denied;
                    }

                    // Omitting afterSequence starts from 0. A client can poll by sending the
                    // highest Sequence it has already received.
                    var seq = afterSequence ?? 0;
                    if (seq < 0)
                    {
                        return Results.BadRequest(new { error = "afterSequence must be zero or greater." });
                    }

                    // No task lookup is made here, so an unknown id returns whatever the log query
                    // yields for it rather than 404.
                    var lines = await logQuery.ListAfterSequenceAsync(taskId, seq, ct).ConfigureAwait(false);
                    return Results.Ok(new TaskLogResponse(
                        lines.Select(l => new TaskLogLineResponse(l.Sequence, l.Kind, l.Text)).ToList()));
                })
            .WithSummary("Append-only install log lines for a task")
            .WithTags("Management — Tasks");

    internal static RouteHandlerBuilder MapTaskLogStream(IEndpointRouteBuilder group) =>
        group.MapGet("/{taskId:guid}/log/stream",
                async Task (Guid taskId, HttpContext ctx, IManagementAuthorizer authz,
                    [FromServices] IAlreLioTaskLogStreamService streamService,
                    [FromServices] ITaskTrackingService? tasks,
                    [FromQuery] int? afterSequence,
                    CancellationToken ct) =>
                {
                    // This handler returns a plain Task and writes the response itself, so
                    // failures are set as status codes on ctx.Response instead of returned
                    // IResults.
                    if (streamService is null || tasks is null)
                    {
                        ctx.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                        return;
                    }

                    var denied = ManagementAuth.Require(ctx, authz, "tasks.read");
                    if (denied is not null)
                    {
                        // Because no IResult is returned, the denial result has to be executed
                        // against the context explicitly.
                        await denied.ExecuteAsync(ctx).ConfigureAwait(false);
                        return;
                    }

                    var seq = afterSequence ?? 0;
                    if (seq < 0)
                    {
                        ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
                        await ctx.Response.WriteAsJsonAsync(new { error = "afterSequence must be zero or greater." }, ct)
                            .ConfigureAwait(false);
                        return;
                    }

                    // The task is looked up before any streaming headers are set, so an unknown id
                    // gets a plain 404 instead of an empty event stream.
                    var task = await tasks.FindAsync(taskId, ct).ConfigureAwait(false);
                    if (task is null)
                    {
                        ctx.Response.StatusCode = StatusCodes.Status404NotFound;
                        return;
                    }

                    // Headers must be set before the first event is written; once the body has
                    // started, they can no longer change.
                    ctx.Response.Headers.CacheControl = "no-cache";
                    ctx.Response.Headers.Connection = "keep-alive";
                    ctx.Response.ContentType = "text/event-stream";

                    // Tracks whether any real event went out, so that the closing "end" event
                    // follows actual output only.
                    var wroteAny = false;
                    await foreach (var message in streamService.StreamAsync(taskId, seq, ct).ConfigureAwait(false))
                    {
                        // Keep-alive messages hold the connection open but do not count as output
                        // and carry no payload.
                        if (TaskLogStreamWriter.IsKeepAlive(message))
                        {
                            await TaskLogStreamWriter.WriteKeepAliveAsync(ctx.Response, ct).ConfigureAwait(false);
                            continue;
                        }

                        wroteAny = true;
                        // ToPayload splits the message into the line and status parts of the event
                        // data; the event name is derived separately from the same message.
                        var (line, status) = TaskLogStreamWriter.ToPayload(message);
                        await TaskLogStreamWriter.WriteSseEventAsync(
                                ctx.Response,
                                TaskLogStreamWriter.EventName(message),
                                line,
                                status,
                                ct)
                            .ConfigureAwait(false);

                        // A status message is the last event for the task; breaking out of the
                        // loop stops enumeration and disposes the stream.
                        if (message is AlreLioTaskStreamStatus)
                        {
                            break;
                        }
                    }

                    // If only keep-alives arrived before the stream ended, no "end" event is
                    // written.
                    if (wroteAny)
                    {
                        await TaskLogStreamWriter.WriteSseEventAsync(ctx.Response, "end", null, null, ct)
                            .ConfigureAwait(false);
                    }
                })
            .WithSummary("Live install log stream for a task (Server-Sent Events)")
            .WithTags("Management — Tasks");

    /// <summary>
    /// Returns true with a null result for blank input, which means "no filter". Otherwise the
    /// storage form via the JSON converter is tried first, then a case-insensitive enum name, so
    /// "Running" and "running" both parse. Enum.TryParse also accepts numeric strings.
    /// </summary>
    private static bool TryParseTaskStatus(string? status, out AlreLioTaskStatus? parsed)
    {
        parsed = null;
        if (string.IsNullOrWhiteSpace(status))
        {
            return true;
        }

        if (AlreLioTaskStatusJsonConverter.TryParse(status, out var value))
        {
            parsed = value;
            return true;
        }

        if (Enum.TryParse<AlreLioTaskStatus>(status, ignoreCase: true, out var enumValue))
        {
            parsed = enumValue;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Id is written with Guid's default hyphenated format, and Status uses its storage value, so
    /// it matches what TryParseTaskStatus accepts. An empty PayloadJson becomes null, while
    /// PreviousStateJson is passed through unchanged.
    /// </summary>
    private static TaskDto ToResponse(AlreLioTaskEntity e) =>
        new(
            e.Id.ToString(),
            e.TaskType,
            AlreLioTaskSubjectFormatter.Format(e.TaskType, e.PayloadJson),
            AlreLioTaskStatusJsonConverter.ToStorageValue(e.Status),
            e.RequestedBy,
            string.IsNullOrEmpty(e.PayloadJson) ? null : e.PayloadJson,
            e.PreviousStateJson,
            e.CreatedAt,
            e.ExecuteAfterUtc,
            e.StartedAt,
            e.CompletedAt,
            e.ErrorMessage,
            e.CorrelationId);

    /// <summary>
    /// Response shape shared by the list, get, rollback and cancel endpoints. Ids are strings and
    /// timestamps that have not happened yet, such as StartedAt or CompletedAt, stay null.
    /// </summary>
    private sealed record TaskDto(
        string Id,
        string TaskType,
        string Subject,
        string Status,
        string RequestedBy,
        string? PayloadJson,
        string? PreviousStateJson,
        DateTime CreatedAt,
        DateTime? ExecuteAfterUtc,
        DateTime? StartedAt,
        DateTime? CompletedAt,
        string? ErrorMessage,
        string? CorrelationId);

    /// <summary>
    /// Wraps one page of tasks together with TotalCount, the number of matches across all pages, so
    /// a client can compute the page count, for example 60 matches at size 25 gives 3 pages.
    /// </summary>
    private sealed record TaskListResponse(
        IReadOnlyList<TaskDto> Items,
        int TotalCount,
        int PageIndex,
        int PageSize);
}
