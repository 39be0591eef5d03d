/*
 * Opens browser terminal sessions for cloud hosts in two steps. A POST to
 * /management/cloud-host/{id}/terminal, authorized with "cloud.write", validates the body, loads
 * the host and asks ITerminalSessionBridge to open a session; according to the route summary, the
 * response carries a one-time ticket. The browser then connects to /management/terminal/ws with
 * that ticket in the query string, and the route binds the accepted WebSocket to the record the
 * ticket store returns. Access to the WebSocket route is granted by consuming a ticket rather than
 * by a ManagementAuth check.
 */
using AlreLio.Api.Auth;
using AlreLio.Shared.Api;
using AlreLio.Shared.Api.Terminal;
using AlreLio.Shared.Persistence.Cloud;
using AlreLio.Terminal;
using System;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace AlreLio.Api.Endpoints.Management;

internal static class CloudHostTerminalEndpoints
{
    public static void MapCloudHostTerminalEndpoints(this WebApplication app)
    {
        var api = app.MapAlreLioApiGroup("/management/cloud-host");

        api.MapPost("/{id:guid}/terminal", async (
                Guid id,
                HttpContext ctx,
                IManagementAuthorizer authz,
                [FromServices] ICloudHostMutationService hostService,
                [FromServices] ITerminalSessionBridge bridge,
                CancellationToken ct) =>
            {
                var denied = ManagementAuth.Require(ctx, authz, "cloud.write");
                if (denied is not null)
                    return denied;

                OpenCloudHostTerminalRequest? body;
                try
                {
                    // The body is parsed directly here rather than through ReadBodyAsync, so
                    // malformed JSON and a missing body produce different 400 messages.
                    body = await JsonSerializer.DeserializeAsync(
                        ctx.Request.Body,
                        TerminalJsonContext.Default.OpenCloudHostTerminalRequest,
                        ct).ConfigureAwait(false);
                }
                catch (JsonException)
                {
                    return Results.BadRequest(new { error = "Request body is invalid." });
                }

                // A literal JSON null deserializes to null without throwing, so it is reported
                // separately as a missing body.
                if (body is null)
                    return Results.BadRequest(new { error = "Request body is required." });

                // ValidateCommand returns an error text for an unacceptable command, and that text
                // becomes the 400 message; null means the command passed.
                if (TerminalLimits.ValidateCommand(body.Command) is { } commandError)
                    return Results.BadRequest(new { error = commandError });

                // Any mode other than Interactive or Exec silently falls back to Interactive instead of being
                // rejected; command and size are kept.
                if (body.Mode is not (TerminalSessionMode.Interactive or TerminalSessionMode.Exec))
                    body = new OpenCloudHostTerminalRequest
                    {
                        Command = body.Command,
                        Mode = TerminalSessionMode.Interactive,
                        Cols = body.Cols,
                        Rows = body.Rows,
                    };

                try
                {
                    // The lookup sits inside the try so that a missing host's
                    // InvalidOperationException reaches the catches below.
                    var host = await hostService.GetAsync(id, ct).ConfigureAwait(false);
                    var requestedBy = ManagementAuth.ResolveRequestedBy(ctx, authz);
                    // The bridge receives the host, the body with its normalized mode, and the
                    // resolved requester.
                    var response = await bridge.OpenAsync(host, body, requestedBy, ct).ConfigureAwait(false);
                    return Results.Json(response, TerminalJsonContext.Default.OpenCloudHostTerminalResponse);
                }
                catch (InvalidOperationException ex) when (ex.Message.Contains("was not found", StringComparison.OrdinalIgnoreCase))
                {
                    // Reached only through the exception filter, so only "was not found" messages
                    // become 404; the unfiltered InvalidOperationException catch further down
                    // turns every other invalid operation into 400, and this order of catches must
                    // be kept.
                    return Results.NotFound(new { error = ManagementApiErrors.MapInvalidOperation(ex.Message) });
                }
                catch (ArgumentException ex)
                {
                    return Results.BadRequest(new { error = ManagementApiErrors.MapArgument(ex.Message) });
                }
                catch (InvalidOperationException ex)
                {
                    return Results.BadRequest(new { error = ManagementApiErrors.MapInvalidOperation(ex.Message) });
                }
            })
            .WithSummary("Open a Cloud Host terminal session (one-time ticket)")
            .WithTags("Management — Cloud");

        // The WebSocket route uses a separate prefix from the host routes above.
        var terminal = app.MapAlreLioApiGroup("/management/terminal");

        terminal.MapGet("/ws", async (
                HttpContext ctx,
                [FromServices] ITerminalTicketStore ticketStore,
                [FromServices] ITerminalSessionBridge bridge,
                CancellationToken ct) =>
            {
                // A plain HTTP request is rejected before the ticket is looked at, so it never
                // spends a ticket.
                if (!ctx.WebSockets.IsWebSocketRequest)
                    return Results.BadRequest(new { error = "WebSocket upgrade is required." });

                var ticket = ctx.Request.Query["ticket"].ToString();
                // A failed TryConsume or a null record both end in 401, and this happens before
                // the socket is accepted.
                if (!ticketStore.TryConsume(ticket, out var record) || record is null)
                    return Results.Json(
                        new { error = "Terminal ticket is invalid, expired, or already used." },
                        statusCode: StatusCodes.Status401Unauthorized);

                var socket = await ctx.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
                try
                {
                    try
                    {
                        await bridge.BindBrowserAsync(record, socket, ct).ConfigureAwait(false);
                    }
                    catch (InvalidOperationException)
                    {
                        // The close is sent only when the socket is still open, and it uses
                        // CancellationToken.None so that it is not skipped when the request token
                        // has already been cancelled.
                        if (socket.State == WebSocketState.Open)
                            await socket.CloseAsync(
                                WebSocketCloseStatus.PolicyViolation,
                                "session unavailable",
                                CancellationToken.None).ConfigureAwait(false);
                    }
                }
                finally
                {
                    // The socket is disposed on every path, including exceptions other than
                    // InvalidOperationException, which propagate after disposal.
                    socket.Dispose();
                }

                // The upgraded connection has already taken over the response, so no further
                // result is written.
                return Results.Empty;
            })
            .WithSummary("Browser terminal WebSocket (one-time ticket)")
            .WithTags("Management — Cloud");
    }
}
