/*
 * Registers the operator-alarm management routes: a filtered list, open-alarm counts, a single
 * lookup by id, and a resolve action. Every handler first calls ManagementAuth.Require with a
 * permission name and returns its result unchanged when it is non-null. The read routes need
 * "alarms.read" and resolve needs "alarms.write". Reads go through IOperatorAlarmQuery and are
 * shaped by AlarmMapper. Resolve loads the alarm first, then hands it to one of two mutation
 * services depending on its kinds, and the request's abort token is passed to every query and
 * mutation.
 */
using AlreLio.Api.Auth;
using AlreLio.Shared.Api;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Domain;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Api.Endpoints.Management;

internal static class AlarmEndpoints
{
    public static void MapAlarmManagementEndpoints(this WebApplication app)
    {
        // The routes below are added to this group, so their paths are appended to its
        // "/management/alarm" prefix.
        var group = app.MapAlreLioApiGroup("/management/alarm");

        group.MapGet("/", async (
                HttpContext ctx,
                IManagementAuthorizer authz,
                [FromServices] IOperatorAlarmQuery alarmQuery,
                [FromQuery] string? statusKind,
                [FromQuery] string? resourceType,
                [FromQuery] string? sourceKind,
                [FromQuery] string? alarmKind,
                [FromQuery] string? search) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "alarms.read");
                if (denied is not null) return denied;
                // All five filters are optional query strings passed through as given, null when
                // absent; how they match is left to the query service.
                var rows = await alarmQuery.ListAsync(statusKind, resourceType, sourceKind, alarmKind, search, ctx.RequestAborted)
                    .ConfigureAwait(false);
                return Results.Ok(rows.Select(AlarmMapper.ToResponse));
            })
            .WithSummary("List operator alarms")
            .WithTags("Management — Alarms");

        group.MapGet("/summary", async (
                HttpContext ctx,
                IManagementAuthorizer authz,
                [FromServices] IOperatorAlarmQuery alarmQuery,
                [FromQuery] string? sourceKind) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "alarms.read");
                if (denied is not null) return denied;
                // Only sourceKind narrows the counts; the result is copied field by field into the
                // summary response.
                var summary = await alarmQuery.GetOpenSummaryAsync(sourceKind, ctx.RequestAborted)
                    .ConfigureAwait(false);
                return Results.Ok(AlarmMapper.ToSummaryResponse(summary));
            })
            .WithSummary("Open alarm counts")
            .WithTags("Management — Alarms");

        // The ":guid" constraint means a non-GUID id never matches this route, so such requests
        // don't reach the handler.
        group.MapGet("/{alarmId:guid}", async (
                Guid alarmId,
                HttpContext ctx,
                IManagementAuthorizer authz,
                [FromServices] IOperatorAlarmQuery alarmQuery) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "alarms.read");
                if (denied is not null) return denied;
                var alarm = await alarmQuery.FindByIdAsync(alarmId, ctx.RequestAborted).ConfigureAwait(false);
                return alarm is null ? Results.NotFound() : Results.Ok(AlarmMapper.ToResponse(alarm));
            })
            .WithSummary("Get an operator alarm by id")
            .WithTags("Management — Alarms");

        group.MapPost("/{alarmId:guid}/resolve", async (
                Guid alarmId,
                HttpContext ctx,
                IManagementAuthorizer authz,
                [FromServices] IOperatorAlarmMutationService alarmMutation,
                [FromServices] IDomainRegistrationStateMutationService domainRegistrationMutation) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "alarms.write");
                if (denied is not null) return denied;

                // The query service is looked up optionally instead of injected, so a missing
                // registration gives 503 here; the same 503 covers a null mutation service.
                var alarmQuery = ctx.RequestServices.GetService<IOperatorAlarmQuery>();
                if (alarmQuery is null || alarmMutation is null)
                    return Results.StatusCode(503);

                // The alarm is loaded first both to return 404 for an unknown id and to read its
                // kinds for the branch below.
                var existing = await alarmQuery.FindByIdAsync(alarmId, ctx.RequestAborted)
                    .ConfigureAwait(false);
                if (existing is null) return Results.NotFound();

                try
                {
                    // Ordinal, case-sensitive match: only kind exactly "contacts_changed" from
                    // source "domain_registration" is acknowledged through the domain registration
                    // service, keyed by the alarm's ResourceId rather than its own id; any other
                    // alarm, or this one when that service is null, is resolved directly by alarm
                    // id.
                    if (string.Equals(existing.AlarmKind, "contacts_changed",
                            StringComparison.Ordinal)
                        && string.Equals(existing.SourceKind, "domain_registration",
                            StringComparison.Ordinal)
                        && domainRegistrationMutation is not null)
                    {
                        await domainRegistrationMutation.AcknowledgeContactsChangeAsync(
                                existing.ResourceId,
                                ManagementAuth.ResolveRequestedBy(ctx, authz),
                                ctx.RequestAborted)
                            .ConfigureAwait(false);
                    }
                    else
                    {
                        await alarmMutation.ResolveByOperatorAsync(
                                alarmId,
                                ManagementAuth.ResolveRequestedBy(ctx, authz),
                                ctx.RequestAborted)
                            .ConfigureAwait(false);
                    }

                    // Either branch succeeding gives 204 with no body.
                    return Results.NoContent();
                }
                catch (OperatorAlarmResolveConflictException ex)
                {
                    // Both conflict exception types become 409, with the message passed through
                    // MapInvalidOperation.
                    return Results.Conflict(new { error = ManagementApiErrors.MapInvalidOperation(ex.Message) });
                }
                catch (DomainRegistrationContactsAcknowledgeConflictException ex)
                {
                    return Results.Conflict(new { error = ManagementApiErrors.MapInvalidOperation(ex.Message) });
                }
                catch (InvalidOperationException ex)
                {
                    // Any other InvalidOperationException from either mutation is reported as 404
                    // with its mapped message.
                    return Results.NotFound(new { error = ManagementApiErrors.MapInvalidOperation(ex.Message) });
                }
            })
            .WithSummary("Resolve an operator alarm")
            .WithTags("Management — Alarms");
    }
}
