/*
 * Links terminal sessions on cloud hosts: it opens a session for an operator, attaches a browser
 * WebSocket using a ticket, serves an agent channel, and closes sessions by id.
 */
using System.Net.WebSockets;
using AlreLio.Shared.Api.Terminal;
using AlreLio.Shared.Persistence.Cloud;

namespace AlreLio.Terminal;

public interface ITerminalSessionBridge
{
    Task<OpenCloudHostTerminalResponse> OpenAsync(
        CloudHostListItem host,
        OpenCloudHostTerminalRequest request,
        string operatorUserId,
        CancellationToken ct);

    Task BindBrowserAsync(TerminalTicketRecord ticket, WebSocket browser, CancellationToken ct);

    Task HandleAgentChannelAsync(TerminalAgentChannel channel, CancellationToken ct);

    void CloseSession(Guid sessionId, string? reason = null);
}
