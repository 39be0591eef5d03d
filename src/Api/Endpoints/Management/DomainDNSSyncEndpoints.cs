/*
 * Registers the DNS sync management HTTP API for one domain under
 * /management/domain/{DNSName}/sync: a drift diff, an apply action, and audit reads over past
 * apply tickets. Every handler first checks a permission through ManagementAuth.Require
 * (domains.read or domains.write) and returns the denial result unchanged. It then resolves its
 * backing service from the request services, answering 503 when that service is not registered.
 * The apply handler runs in a fixed order: insert a ticket, set the Location header, run the
 * committed phase, then return 202. A failure in the committed phase marks the ticket failed
 * before the exception is mapped to a status code.
 */
using System.Text.Json;
using AlreLio.Api.Auth;
using AlreLio.Api.Licensing;
using AlreLio.DNS.Sync;
using AlreLio.Shared.Api;

namespace AlreLio.Api.Endpoints.Management;

internal static class DomainDNSSyncEndpoints
{
    public static void MapDomainDNSSyncEndpoints(this WebApplication app)
    {
        // Because RequireDNSLicense is applied to the group, every route mapped below needs the
        // DNS license on top of its own permission check.
        var sync = AlreLioApiRoutingExtensions
            .MapAlreLioApiGroup(app, "/management/domain/{DNSName}/sync")
            .RequireDNSLicense();

        sync.MapGet(
                "/diff",
                async (string DNSName, HttpContext ctx, IManagementAuthorizer authz) =>
                {
                    var denied = ManagementAuth.Require(ctx, authz, "domains.read");
                    if (denied != null)
                        return denied;

                    // The service is looked up with GetService instead of being a handler
                    // parameter, so a host without it registered gets a 503 rather than a binding
                    // failure.
                    var reconciliation = ctx.RequestServices.GetService<IDNSZoneDriftReportService>();
                    if (reconciliation == null)
                        return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);

                    var report = await reconciliation.ComputeReportAsync(DNSName, ctx.RequestAborted).ConfigureAwait(false);
                    // A null report means there is nothing to compare for this domain, and the
                    // client gets 404.
                    if (report == null)
                        return Results.NotFound();

                    // The filtered report replaces the computed one, and only the filtered version
                    // is returned to the client.
                    report = await reconciliation.FilterReportForDraftPendingOpsAsync(report, DNSName, ctx.RequestAborted)
                        .ConfigureAwait(false);

                    return Results.Ok(report);
                })
            .WithSummary("Get DNS zone drift (catalogue vs provider observations) for a domain")
            .WithTags("Management — DNS sync");

        sync.MapPost(
                "/apply",
                async (string DNSName, DNSSyncApplyRequest body, HttpContext ctx, IManagementAuthorizer authz) =>
                {
                    var denied = ManagementAuth.Require(ctx, authz, "domains.write");
                    if (denied != null)
                        return denied;

                    // The principal is authenticated again only after the write permission has
                    // passed; the ticket is inserted under this principal.
                    var principal = authz.Authenticate(ctx);
                    var workflow = ctx.RequestServices.GetService<IDNSZoneSyncApplyWorkflow>();
                    if (workflow == null)
                        return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);

                    try
                    {
                        // The ticket is persisted before any apply work runs, which gives the
                        // failure path below an applyId to mark.
                        var inserted = await workflow.InsertAcceptedTicketAsync(
                                DNSName,
                                principal,
                                body,
                                ctx.TraceIdentifier,
                                ctx.RequestAborted)
                            .ConfigureAwait(false);

                        var applyId = inserted.ApplyId;

                        // The domain name is escaped with Uri.EscapeDataString, so "example.com"
                        // is kept as is while a "/" inside the name becomes "%2F" and cannot add a
                        // path segment.
                        ctx.Response.Headers.Location = AlreLioApiRoutes.Route(
                            $"/management/domain/{Uri.EscapeDataString(DNSName)}/sync/audit/{applyId:D}");

                        try
                        {
                            await workflow.RunCommittedPhaseAsync(applyId, DNSName, body, ctx.RequestAborted)
                                .ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            // CancellationToken.None lets the failure still be recorded when the
                            // request itself was aborted. The rethrow then passes the exception to
                            // the outer catch clauses, so a ticket is marked failed even when the
                            // client gets a 404, 409 or 400.
                            await workflow.MarkTicketFailedAsync(applyId, ex, CancellationToken.None).ConfigureAwait(false);
                            throw;
                        }

                        // The 202 response points to the same audit URL as the Location header,
                        // and its body carries both the apply id and the tracking task id.
                        return Results.Accepted(
                            AlreLioApiRoutes.Route(
                                $"/management/domain/{Uri.EscapeDataString(DNSName)}/sync/audit/{applyId:D}"),
                            new { taskId = applyId, trackingTaskId = inserted.TrackingTaskId });
                    }
                    catch (InvalidOperationException ex) when (ex.Message.Contains("not found", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only an InvalidOperationException whose message contains "not found",
                        // compared without regard to case, becomes a 404. Any other
                        // InvalidOperationException propagates out of the handler.
                        return Results.NotFound();
                    }
                    catch (SnapshotStaleException)
                    {
                        // A stale snapshot gives a 409 that asks the client to fetch the diff
                        // again before applying.
                        return Results.Conflict(
                            new
                            {
                                error =
                                    "Catalogue desired-state revision changed. Run sync diff again before applying."
                            });
                    }
                    catch (DNSSyncApplyValidationException ex)
                    {
                        // The validation message goes through MapArgument before it is returned in
                        // the 400 body.
                        return Results.BadRequest(new { error = ManagementApiErrors.MapArgument(ex.Message) });
                    }
                })
            .WithSummary(
                "Apply DNS sync decisions (transactional catalogue update + provider outbox). " +
                "Always creates a persisted task (dns_sync.apply) referenced by taskId until commit and rollout complete. " +
                "Optional linkedAlreLioTaskId still ties a Draft dns_record.* task to this apply when applicable.")
            .WithTags("Management — DNS sync");

        sync.MapGet(
                "/audit",
                async (string DNSName, HttpContext ctx, IManagementAuthorizer authz) =>
                {
                    var denied = ManagementAuth.Require(ctx, authz, "domains.read");
                    if (denied != null)
                        return denied;

                    var svc = ctx.RequestServices.GetService<IDNSSyncApplyQueryService>();
                    if (svc == null)
                        return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);

                    // The rows are returned as the service gives them, so a domain with no tickets
                    // still gets 200.
                    var rows = await svc.ListForDomainAsync(DNSName, ctx.RequestAborted).ConfigureAwait(false);
                    return Results.Ok(rows);
                })
            .WithSummary("List DNS sync apply tickets for a domain")
            .WithTags("Management — DNS sync");

        // Because of the guid constraint on applyId, a request with any other value there does not
        // match this route and never reaches the handler.
        sync.MapGet(
                "/audit/{applyId:guid}",
                async (string DNSName, Guid applyId, HttpContext ctx, IManagementAuthorizer authz) =>
                {
                    var denied = ManagementAuth.Require(ctx, authz, "domains.read");
                    if (denied != null)
                        return denied;

                    var svc = ctx.RequestServices.GetService<IDNSSyncApplyQueryService>();
                    if (svc == null)
                        return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);

                    var detail = await svc.GetDetailAsync(DNSName, applyId, ctx.RequestAborted).ConfigureAwait(false);
                    // A missing ticket for this domain and applyId pair gives a 404.
                    return detail == null ? Results.NotFound() : Results.Ok(detail);
                })
            .WithSummary("Get DNS sync apply detail (decisions and outcomes)")
            .WithTags("Management — DNS sync");

        sync.MapGet(
                "/audit/{applyId:guid}/inverse-diff",
                async (string DNSName, Guid applyId, HttpContext ctx, IManagementAuthorizer authz) =>
                {
                    var denied = ManagementAuth.Require(ctx, authz, "domains.read");
                    if (denied != null)
                        return denied;

                    var svc = ctx.RequestServices.GetService<IDNSSyncApplyQueryService>();
                    if (svc == null)
                        return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);

                    // The inverse diff is returned for the client to send back through the POST
                    // apply route; a null result gives a 404.
                    var inverseDiff = await svc.ComputeInverseDiffAsync(DNSName, applyId, ctx.RequestAborted).ConfigureAwait(false);
                    return inverseDiff == null ? Results.NotFound() : Results.Ok(inverseDiff);
                })
            .WithSummary("Assisted rollback: current forward diff tagged with rollback context (same POST apply flow)")
            .WithTags("Management — DNS sync");
    }
}
