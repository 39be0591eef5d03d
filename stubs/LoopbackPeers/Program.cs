// Starts the loopback stand-ins for the outside servers AlreLio talks to, each on 127.0.0.1 with the
// data file beside it. Arguments name the stand-ins and their ports, for example:
//   ripe=18080 opensrs=18081 rdap=18082 whois=18043
// Then point AlreLio at them: Atlas RipeApiBaseUrl http://127.0.0.1:18080/, an OpenSRS provider's
// server address http://127.0.0.1:18081, DOMAIN_REGISTRATION_RDAP_BOOTSTRAP_URL
// http://127.0.0.1:18082/dns.json and WHOIS_SERVER 127.0.0.1:18043.
using System.Net;
using LoopbackPeers.OpenSrsApi;
using LoopbackPeers.Rdap;
using LoopbackPeers.RipeAtlasApi;
using LoopbackPeers.WhoisServer;

var ports = args
    .Select(arg => arg.Split('=', 2))
    .Where(pair => pair.Length == 2 && int.TryParse(pair[1], out _))
    .ToDictionary(pair => pair[0].ToLowerInvariant(), pair => int.Parse(pair[1]));
if (ports.Count == 0)
{
    Console.Error.WriteLine("usage: LoopbackPeers [ripe=PORT] [opensrs=PORT] [rdap=PORT] [whois=PORT]");
    return 2;
}

string Data(string folder, string file) => Path.Combine(AppContext.BaseDirectory, folder, file);
string Url(string name) => $"http://127.0.0.1:{ports[name]}";

var running = new List<IAsyncDisposable>();
if (ports.ContainsKey("ripe"))
{
    running.Add(await RipeAtlasApiStandIn.StartAsync(Url("ripe"), Data("RipeAtlasApi", "ripe-atlas.json")));
}

if (ports.ContainsKey("opensrs"))
{
    running.Add(await OpenSrsApiStandIn.StartAsync(Url("opensrs"), Data("OpenSrsApi", "opensrs.json")));
}

if (ports.ContainsKey("rdap"))
{
    running.Add(await RdapStandIn.StartAsync(Url("rdap"), Data("Rdap", "rdap.json")));
}

if (ports.ContainsKey("whois"))
{
    running.Add(WhoisServerStandIn.Start(IPAddress.Loopback, ports["whois"], Data("WhoisServer", "whois.json")));
}

Console.WriteLine($"Stand-ins listening: {string.Join(", ", ports.Select(p => $"{p.Key} on 127.0.0.1:{p.Value}"))}");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopped.TrySetResult();
};
AppDomain.CurrentDomain.ProcessExit += (_, _) => stopped.TrySetResult();
await stopped.Task;
foreach (var peer in running)
{
    await peer.DisposeAsync();
}

return 0;
