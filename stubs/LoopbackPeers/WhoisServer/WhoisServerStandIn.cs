// Stands in for a registry WHOIS server (RFC 3912, TCP port 43) on loopback. It reads one query
// line, answers with the domain's record from whois.json in the ICANN key/value layout
// ("Domain Name:", "Registrar:", "Registry Expiry Date:", "Domain Status:", "Registrant Email:" ...),
// or with "No match for" when the file does not hold the name, then closes the connection.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace LoopbackPeers.WhoisServer;

public sealed class WhoisServerStandIn : IAsyncDisposable
{
    private readonly TcpListener _listener;
    private readonly JsonObject _data;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _acceptLoop;

    private WhoisServerStandIn(IPEndPoint endpoint, string dataFile)
    {
        _data = JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();
        _listener = new TcpListener(endpoint);
        _listener.Start();
        _acceptLoop = AcceptLoopAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Port 0 takes a free port; read it back from Port.</summary>
    public static WhoisServerStandIn Start(IPAddress address, int port, string dataFile) =>
        new(new IPEndPoint(address, port), dataFile);

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync().ConfigureAwait(false);
        _listener.Stop();
        await _acceptLoop.ConfigureAwait(false);
        _stop.Dispose();
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException)
            {
                return;
            }

            _ = AnswerAsync(client);
        }
    }

    private async Task AnswerAsync(TcpClient client)
    {
        using (client)
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            try
            {
                var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.ASCII, leaveOpen: true);
                var query = (await reader.ReadLineAsync(timeout.Token).ConfigureAwait(false) ?? string.Empty).Trim();
                var answer = Encoding.UTF8.GetBytes(Render(query));
                await stream.WriteAsync(answer, timeout.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException or SocketException)
            {
            }
        }
    }

    private string Render(string query)
    {
        var name = query.TrimEnd('.').ToLowerInvariant();
        var domain = _data["domains"]!.AsArray()
            .FirstOrDefault(d => string.Equals((string)d!["name"]!, name, StringComparison.OrdinalIgnoreCase));
        var text = new StringBuilder();
        if (domain is null)
        {
            text.Append($"No match for \"{name.ToUpperInvariant()}\".\r\n");
        }
        else
        {
            text.Append($"Domain Name: {name.ToUpperInvariant()}\r\n");
            text.Append($"Registrar: {(string)domain["registrar"]!}\r\n");
            text.Append($"Registry Expiry Date: {(string)domain["expires"]!}\r\n");
            foreach (var status in domain["status"]!.AsArray())
            {
                text.Append($"Domain Status: {(string)status!} https://icann.org/epp#{(string)status!}\r\n");
            }

            foreach (var contact in domain["contacts"]!.AsArray())
            {
                var role = (string)contact!["role"]!;
                foreach (var (key, label) in new[] { ("name", "Name"), ("org", "Organization"), ("email", "Email") })
                {
                    if ((string?)contact[key] is { } value)
                    {
                        text.Append($"{role} {label}: {value}\r\n");
                    }
                }
            }
        }

        text.Append($">>> Last update of WHOIS database: {DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ} <<<\r\n");
        return text.ToString();
    }
}
