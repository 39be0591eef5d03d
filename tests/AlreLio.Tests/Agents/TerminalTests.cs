/*
 * Drives a terminal session end to end over WebSockets. An agent is enabled and reports its
 * provisioning complete, then opens its channel with a forwarded client certificate. The
 * management API opens a session, which yields a ticketed URL for the browser side. SendAsync and
 * ReceiveAsync serialize frames with the shared JSON context, so both sockets use the same wire
 * format. The second test checks that the upgrade rejects a ticket the server never issued.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlreLio.Shared.Api.Terminal;

namespace AlreLio.Tests.Agents;

[Collection("Agents")]
public sealed class TerminalTests(LicensedAgentHost host)
{
    [Fact]
    public async Task Browser_and_agent_exchange_bytes_through_a_one_time_ticket()
    {
        // A terminal can only be opened on an enabled host whose provisioning is reported
        // completed. The claim supplies the task id that the report refers to.
        var (agent, hostId) = await CloudHostTests.EnabledHostAsync(host);
        using (var client = host.AgentClient(agent.CertificatePem))
        {
            var claim = await CloudHostTests.ClaimAsync(client, "bookworm");
            var report = await client.PostAsJsonAsync("/v1/api/clients/me/cloud/provision-report",
                new { id_host = hostId, id_task = claim["id_task"]!.GetValue<Guid>(), outcome = "completed" });
            Assert.Equal(HttpStatusCode.NoContent, report.StatusCode);
        }

        var agentSocketClient = host.Server.CreateWebSocketClient();
        // The agent channel identifies the agent by the PEM in this header. It is URL-escaped so
        // its line breaks survive as a header value.
        agentSocketClient.ConfigureRequest = r => r.Headers["X-Forwarded-Client-Certificate"] = Uri.EscapeDataString(agent.CertificatePem);
        using var agentSocket = await agentSocketClient.ConnectAsync(new Uri("ws://localhost/v1/api/clients/me/terminal/channel"), default);

        using var management = host.Management();
        HttpResponseMessage opened;
        // Polls every 100 ms for at most ten seconds, about a hundred attempts. After that, the
        // assertion below reports whatever status came last.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        // The channel registers itself just after the upgrade; until then the host reads as not connected.
        while ((opened = await management.PostAsJsonAsync($"/v1/api/management/cloud-host/{hostId}/terminal", new { command = "bash" })).StatusCode
               != HttpStatusCode.OK && DateTime.UtcNow < deadline)
        {
            await Task.Delay(100);
        }

        Assert.Equal(HttpStatusCode.OK, opened.StatusCode);
        var session = (await opened.Content.ReadFromJsonAsync<JsonNode>())!;
        var sessionId = session["session_id"]!.GetValue<Guid>();
        var wsUri = new Uri($"ws://localhost{session["ws_path"]!.GetValue<string>()}?ticket={Uri.EscapeDataString(session["ticket"]!.GetValue<string>())}");
        // The agent's open-session frame, carrying the same session id and command, is read before
        // any browser traffic is sent.
        var open = await ReceiveAsync(agentSocket);
        Assert.Equal((TerminalFrame.TypeOpenSession, sessionId, "bash"), (open.Type, open.SessionId, open.Command));

        using var browser = await host.Server.CreateWebSocketClient().ConnectAsync(wsUri, default);
        // Bytes go from browser to agent as a stdin frame and back as a stdout frame, each tied to
        // the session by its id.
        await SendAsync(browser, TerminalFrame.Stdin(sessionId, "ls\n"u8));
        var stdin = await ReceiveAsync(agentSocket);
        await SendAsync(agentSocket, TerminalFrame.Stdout(sessionId, "file.txt\n"u8));
        var stdout = await ReceiveAsync(browser);

        Assert.Equal((TerminalFrame.TypeStdin, "ls\n"), (stdin.Type, Encoding.UTF8.GetString(stdin.DecodeData()!)));
        Assert.Equal((TerminalFrame.TypeStdout, "file.txt\n"), (stdout.Type, Encoding.UTF8.GetString(stdout.DecodeData()!)));
        // The ticket works only once. A second upgrade with the same URL fails, and the test
        // server reports the 401 only inside the exception message.
        var reused = await Assert.ThrowsAnyAsync<InvalidOperationException>(() => host.Server.CreateWebSocketClient().ConnectAsync(wsUri, default));
        Assert.Contains("401", reused.Message);
    }

    [Fact]
    public async Task An_unknown_ticket_is_refused()
    {
        // No session was opened, so the ticket matches nothing. The upgrade is refused with 401,
        // which the test client raises as an InvalidOperationException.
        var refused = await Assert.ThrowsAnyAsync<InvalidOperationException>(() =>
            host.Server.CreateWebSocketClient().ConnectAsync(new Uri("ws://localhost/v1/api/management/terminal/ws?ticket=unknown"), default));

        Assert.Contains("401", refused.Message);
    }

    private static async Task SendAsync(WebSocket socket, TerminalFrame frame) =>
        await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(frame, TerminalJsonContext.Default.TerminalFrame), WebSocketMessageType.Text, true, default);

    private static async Task<TerminalFrame> ReceiveAsync(WebSocket socket)
    {
        // Each receive gives up after ten seconds, so a frame that never arrives fails the test
        // instead of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var buffer = new byte[64 * 1024];
        // A single ReceiveAsync fills a 64 KiB buffer and only result.Count bytes are parsed.
        // There is no loop until EndOfMessage, so each frame has to arrive in one piece.
        var result = await socket.ReceiveAsync(buffer, timeout.Token);
        return JsonSerializer.Deserialize(buffer.AsSpan(0, result.Count), TerminalJsonContext.Default.TerminalFrame)!;
    }
}
