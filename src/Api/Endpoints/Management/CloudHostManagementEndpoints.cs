/*
 * Exposes management HTTP routes that list, fetch, enable, re-provision and soft-delete cloud
 * hosts by delegating to ICloudHostMutationService. Each handler first calls
 * ManagementAuth.Require with "cloud.read" or "cloud.write" and returns that result unchanged when
 * it is non-null, so a denied caller never reaches the service. Service failures arrive as
 * exceptions and are turned into status codes: ArgumentException becomes 400, while
 * InvalidOperationException becomes 404, 409 or 400 depending on the route and on text in the
 * exception message. Successful results go through ToResponse and are serialized with the
 * source-generated CloudJsonContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AlreLio.Api.Auth;
using AlreLio.Shared.Api;
using AlreLio.Shared.Api.Cloud;
using AlreLio.Shared.Persistence.Cloud;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace AlreLio.Api.Endpoints.Management;

internal static class CloudHostManagementEndpoints
{
    public static void MapCloudHostManagementEndpoints(this WebApplication app)
    {
        // Every route below is relative to this group; the terminal endpoints map the same prefix
        // and add their /{id}/terminal route to it.
        var api = app.MapAlreLioApiGroup("/management/cloud-host");

        api.MapGet("/", async (
                HttpContext ctx,
                IManagementAuthorizer authz,
                [FromServices] ICloudHostMutationService hosts,
                CancellationToken ct) =>
            {
                // A non-null value is a ready-made denial response, so it is returned as-is and no
                // listing is attempted.
                var denied = ManagementAuth.Require(ctx, authz, "cloud.read");
                if (denied is not null)
                    return denied;

                var items = await hosts.ListAsync(ct).ConfigureAwait(false);
                // Each item is projected with ToResponse and collected into a list to match the
                // ListCloudHostResponse type info; an empty listing serializes as an empty JSON
                // array.
                return Results.Json(items.Select(ToResponse).ToList(), CloudJsonContext.Default.ListCloudHostResponse);
            })
            .WithSummary("List Cloud Hosts")
            .WithTags("Management — Cloud");

        // The :guid constraint keeps malformed ids away from this handler, because routing finds
        // no match for them.
        api.MapGet("/{id:guid}", async (
                Guid id,
                HttpContext ctx,
                IManagementAuthorizer authz,
                [FromServices] ICloudHostMutationService hosts,
                CancellationToken ct) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "cloud.read");
                if (denied is not null)
                    return denied;

                try
                {
                    // Any InvalidOperationException from GetAsync is treated as a missing host and
                    // answered with a bare 404 that has no error body, unlike the POST routes.
                    var host = await hosts.GetAsync(id, ct).ConfigureAwait(false);
                    return Results.Json(ToResponse(host), CloudJsonContext.Default.CloudHostResponse);
                }
                catch (InvalidOperationException)
                {
                    return Results.NotFound();
                }
            })
            .WithSummary("Get a Cloud Host by id")
            .WithTags("Management — Cloud");

        api.MapPost("/", async (
                HttpContext ctx,
                IManagementAuthorizer authz,
                [FromServices] ICloudHostMutationService hosts,
                CancellationToken ct) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "cloud.write");
                if (denied is not null)
                    return denied;

                // When ReadBodyAsync does not yield a non-null CreateCloudHostRequest, the route
                // answers 400 with a fixed message and the service is never called.
                if (await ClientCloudEndpoints.ReadBodyAsync(ctx, CloudJsonContext.Default.CreateCloudHostRequest, ct).ConfigureAwait(false) is not { } body)
                    return Results.BadRequest(new { error = "Request body is invalid." });

                try
                {
                    // Only IdAgent from the body is used; success answers 201 with the new host's
                    // representation.
                    var created = await hosts.AddAsync(body.IdAgent, ct).ConfigureAwait(false);
                    return Results.Json(
                        ToResponse(created),
                        CloudJsonContext.Default.CloudHostResponse,
                        statusCode: StatusCodes.Status201Created);
                }
                catch (ArgumentException ex)
                {
                    // The raw argument message is passed through MapArgument before it reaches the
                    // client.
                    return Results.BadRequest(new { error = ManagementApiErrors.MapArgument(ex.Message) });
                }
                catch (InvalidOperationException ex)
                {
                    // The status comes from the raw exception message, while the client sees the
                    // mapped text: a message containing "already enabled" gives 409, one
                    // containing "was not found" gives 404, and anything else gives 400; because
                    // "already enabled" is checked first, a message containing both phrases yields
                    // 409.
                    var message = ManagementApiErrors.MapInvalidOperation(ex.Message);
                    if (ex.Message.Contains("already enabled", StringComparison.OrdinalIgnoreCase))
                        return Results.Conflict(new { error = message });
                    if (ex.Message.Contains("was not found", StringComparison.OrdinalIgnoreCase))
                        return Results.NotFound(new { error = message });
                    return Results.BadRequest(new { error = message });
                }
            })
            .WithSummary("Enable an enrolled Agent as a Cloud Host")
            .WithTags("Management — Cloud");

        // StartProvisionAsync is called again for an existing host, and the updated host comes
        // back with 200.
        api.MapPost("/{id:guid}/provision", async (
                Guid id,
                HttpContext ctx,
                IManagementAuthorizer authz,
                [FromServices] ICloudHostMutationService hosts,
                CancellationToken ct) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "cloud.write");
                if (denied is not null)
                    return denied;

                try
                {
                    var host = await hosts.StartProvisionAsync(id, ct).ConfigureAwait(false);
                    return Results.Json(ToResponse(host), CloudJsonContext.Default.CloudHostResponse);
                }
                catch (ArgumentException ex)
                {
                    return Results.BadRequest(new { error = ManagementApiErrors.MapArgument(ex.Message) });
                }
                catch (InvalidOperationException ex)
                {
                    var message = ManagementApiErrors.MapInvalidOperation(ex.Message);
                    // Unlike enabling, this route has no conflict case: only a message containing
                    // "was not found" (in any letter case) yields 404, and other invalid
                    // operations yield 400.
                    if (ex.Message.Contains("was not found", StringComparison.OrdinalIgnoreCase))
                        return Results.NotFound(new { error = message });
                    return Results.BadRequest(new { error = message });
                }
            })
            .WithSummary("Retry Cloud Host provisioning")
            .WithTags("Management — Cloud");

        api.MapDelete("/{id:guid}", async (
                Guid id,
                HttpContext ctx,
                IManagementAuthorizer authz,
                [FromServices] ICloudHostMutationService hosts,
                CancellationToken ct) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "cloud.write");
                if (denied is not null)
                    return denied;

                try
                {
                    // Success answers 204 with no body; an InvalidOperationException yields 404
                    // whatever its message says.
                    await hosts.DeleteAsync(id, ct).ConfigureAwait(false);
                    return Results.NoContent();
                }
                catch (InvalidOperationException)
                {
                    return Results.NotFound();
                }
            })
            .WithSummary("Soft-delete Cloud Host enablement")
            .WithTags("Management — Cloud");
    }

    /// <summary>
    /// Host fields come from item.Host, while the agent name and the last-seen time and IP come
    /// from the list item itself; IdProvisioningAlreLioTask is exposed under the name
    /// IdProvisioningTask.
    /// </summary>
    private static CloudHostResponse ToResponse(CloudHostListItem item) =>
        new()
        {
            Id = item.Host.Id,
            IdAgent = item.Host.IdAgent,
            AgentName = item.AgentName,
            ProvisionStatus = item.Host.ProvisionStatus,
            ProvisionedAtUtc = item.Host.ProvisionedAtUtc,
            ProvisionError = item.Host.ProvisionError,
            ProvisionPlaybookId = item.Host.ProvisionPlaybookId,
            IdProvisioningTask = item.Host.IdProvisioningAlreLioTask,
            AgentLastSeenAtUtc = item.AgentLastSeenAtUtc,
            AgentLastSeenIp = item.AgentLastSeenIp,
            CreatedAtUtc = item.Host.CreatedAtUtc,
        };
}
