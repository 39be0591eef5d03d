/*
 * Exposes the authenticated agent's persistent terminal WebSocket at /clients/me/terminal/channel
 * inside the AlreLio API group. The handler checks the caller's agent identity and that the
 * request is a WebSocket upgrade. It then accepts the socket, wraps it in a TerminalAgentChannel
 * and registers it under the agent's client id. The session bridge runs over the channel until it
 * returns, and the channel is removed from the registry only after that.
 */
using AlreLio.Api.Auth;
using Microsoft.AspNetCore.Http;
using AlreLio.Shared.Api;
using Microsoft.AspNetCore.Routing;
using AlreLio.Terminal;

namespace AlreLio.Api.Endpoints;

internal static class ClientTerminalEndpoints
{
    public static void MapClientTerminalEndpoints(this WebApplication app)
    {
        var clients = app.MapAlreLioApiGroup("/clients/me");

        clients.MapGet(
                "/terminal/channel",
                async (
                    HttpContext ctx,
                    ITerminalAgentChannelRegistry registry,
                    ITerminalSessionBridge bridge,
                    ILoggerFactory loggerFactory,
                    CancellationToken ct) =>
                {
                    // A null identity stops here with 401, before any upgrade, so the registry
                    // never sees an unauthenticated channel.
                    var identity = AgentAuthorization.GetIdentity(ctx);
                    if (identity is null) return Results.Unauthorized();

                    if (!ctx.WebSockets.IsWebSocketRequest)
                        return Results.BadRequest(new { error = "WebSocket upgrade is required." });

                    // From this point the HTTP response belongs to the WebSocket, so any later
                    // failure surfaces through the socket rather than a status code.
                    var socket = await ctx.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
                    var channel = new TerminalAgentChannel(identity.ClientId, socket);
                    // Registration uses the same client id and channel instance that the finally
                    // block passes to Unregister.
                    registry.Register(identity.ClientId, channel);
                    var logger = loggerFactory.CreateLogger("ClientTerminal");
                    logger.LogInformation(
                        "Agent terminal channel connected (agentId={AgentId})",
                        identity.ClientId);
                    // The finally block runs whether the bridge returns, throws or is cancelled
                    // through ct, so the channel is always unregistered and disposed.
                    try
                    {
                        await bridge.HandleAgentChannelAsync(channel, ct).ConfigureAwait(false);
                    }
                    finally
                    {
                        registry.Unregister(identity.ClientId, channel);
                        channel.Dispose();
                        logger.LogInformation(
                            "Agent terminal channel disconnected (agentId={AgentId})",
                            identity.ClientId);
                    }

                    // Results.Empty writes nothing, because the upgraded connection has already
                    // taken over the response.
                    return Results.Empty;
                })
            .WithSummary("Persistent multiplexed terminal channel (agent mTLS WebSocket)")
            .WithTags("Agent — Terminal");
    }
}
