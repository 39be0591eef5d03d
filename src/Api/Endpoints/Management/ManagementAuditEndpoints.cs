/*
 * Registers two read-only GET endpoints for the operator audit log under /management/audit. Each
 * handler first checks the "audit.read" permission and returns its denial result if one is
 * produced. It then resolves IOperatorAuditQueryService optionally from request services and
 * answers 503 when it is not registered. The list endpoint passes all filters through with cursor
 * pagination. The detail endpoint returns 404 when the query finds nothing.
 */
using AlreLio.Api.Auth;
using AlreLio.Shared.Api;
using AlreLio.Shared.Persistence;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;

namespace AlreLio.Api.Endpoints.Management;

/// <summary>Operator audit log — "Management — Audit" tag.</summary>
internal static class ManagementAuditEndpoints
{
    public static void MapManagementAuditEndpoints(this WebApplication app)
    {
        var group = app.MapAlreLioApiGroup("/management/audit");

        group.MapGet("/", async (
                HttpContext ctx,
                IManagementAuthorizer authz,
                [FromQuery] string? operationType,
                [FromQuery] string? targetResourceType,
                [FromQuery] string? targetResourceId,
                [FromQuery] string? requestedByUserId,
                [FromQuery] string? outcome,
                [FromQuery] DateTime? from,
                [FromQuery] DateTime? to,
                [FromQuery] int? pageSize,
                [FromQuery] string? pageToken) =>
        {
            // Authorization runs before service resolution, so an unauthorized caller gets the
            // denial rather than a 503.
            var denied = ManagementAuth.Require(ctx, authz, "audit.read");
            if (denied is not null) return denied;

            var query = ctx.RequestServices.GetService<IOperatorAuditQueryService>();
            if (query is null) return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);

            // pageSize defaults to 50 when omitted, with no clamping here, and the query is
            // cancelled if the client aborts the request.
            var page = await query.ListAsync(
                operationType, targetResourceType, targetResourceId,
                requestedByUserId, outcome, from, to,
                pageSize ?? 50, pageToken, ctx.RequestAborted).ConfigureAwait(false);

            return Results.Ok(page);
        })
        .WithSummary("List operator audit entries with filters and cursor pagination")
        .WithTags("Management — Audit");

        // The guid route constraint means a non-GUID id never reaches this handler.
        group.MapGet("/{auditId:guid}", async (
                Guid auditId,
                HttpContext ctx,
                IManagementAuthorizer authz) =>
        {
            var denied = ManagementAuth.Require(ctx, authz, "audit.read");
            if (denied is not null) return denied;

            var query = ctx.RequestServices.GetService<IOperatorAuditQueryService>();
            if (query is null) return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);

            var detail = await query.GetAsync(auditId, ctx.RequestAborted).ConfigureAwait(false);

            return detail is null
                ? Results.NotFound()
                : Results.Ok(detail);
        })
        .WithSummary("Get operator audit log entry by id")
        .WithTags("Management — Audit");
    }
}
