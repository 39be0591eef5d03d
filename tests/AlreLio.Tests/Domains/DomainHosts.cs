extern alias peers;

using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using AlreLio.Api.Licensing;
using peers::LoopbackPeers.OpenSrsApi;
using peers::LoopbackPeers.Rdap;
using peers::LoopbackPeers.WhoisServer;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Tests.Domains;

/// <summary>
/// The OpenSRS, RDAP and WHOIS stand-ins, started once per test run on free loopback ports, and the
/// settings pointing the domain lookups at them. The code reads these settings from the process
/// environment and caches the RDAP bootstrap process-wide, so every host shares one set.
/// </summary>
internal static class DomainPeers
{
    public const string OpenSrsUser = "loopback-reseller";
    public const string OpenSrsKey = "loopback-opensrs-key";

    public static readonly string OpenSrsUrl;

    static DomainPeers()
    {
        string Data(string folder, string file) => Path.Combine(AppContext.BaseDirectory, folder, file);
        var openSrs = OpenSrsApiStandIn.StartAsync("http://127.0.0.1:0", Data("OpenSrsApi", "opensrs.json")).GetAwaiter().GetResult();
        var rdap = RdapStandIn.StartAsync("http://127.0.0.1:0", Data("Rdap", "rdap.json")).GetAwaiter().GetResult();
        var whois = WhoisServerStandIn.Start(IPAddress.Loopback, 0, Data("WhoisServer", "whois.json"));
        OpenSrsUrl = openSrs.Urls.First();

        Environment.SetEnvironmentVariable("DOMAIN_REGISTRATION_RDAP_BOOTSTRAP_URL", rdap.Urls.First() + "/dns.json");
        Environment.SetEnvironmentVariable("WHOIS_SERVER", $"127.0.0.1:{whois.Port}");
        Environment.SetEnvironmentVariable("DOMAIN_REGISTRATION_RDAP_DELAY_MS", "0");
        Environment.SetEnvironmentVariable("DOMAIN_DNSSEC_QUERY_DELAY_MS", "0");
        // The DNSSEC probes ask the bind9 of .ci/bind9.sh, never a public resolver.
        Environment.SetEnvironmentVariable("DOMAIN_DNSSEC_RESOLVER", Environment.GetEnvironmentVariable("DOMAIN_DNSSEC_RESOLVER") ?? Bind.Address);
    }

    /// <summary>
    /// Run as the test assembly loads, so no test of any area reaches the public RDAP, WHOIS or DNS
    /// resolvers, and the RDAP bootstrap is never cached from the outside.
    /// </summary>
    [ModuleInitializer]
    internal static void EnsureStarted()
    {
    }
}

/// <summary>The bind9 peer started by .ci/bind9.sh: a signed and an unsigned zone under one parent.</summary>
internal static class Bind
{
    public static readonly string Address = Environment.GetEnvironmentVariable("BIND9_SERVER") ?? "127.0.0.1";
    public static readonly string SignedZone = Environment.GetEnvironmentVariable("BIND9_DNSSEC_SIGNED_ZONE") ?? "signed.alrelio.test";
    public static readonly string UnsignedZone = Environment.GetEnvironmentVariable("BIND9_DNSSEC_UNSIGNED_ZONE") ?? "plain.alrelio.test";
}

/// <summary>
/// A host whose licence answer is replaced for itself alone, so the domain jobs run behind the
/// DNS licence check; the lookups go to the stand-ins.
/// </summary>
public class LicensedDomainsHost : AlreLioHostFactory
{
    public HttpClient Api()
    {
        var client = CreateReadyClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "123456");
        return client;
    }

    public async Task<JsonElement> GetDomainAsync(HttpClient api, string dnsName)
    {
        var response = await api.GetAsync("/v1/api/management/domain/" + dnsName);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    public async Task<JsonElement> AddDomainAsync(HttpClient api, string dnsName)
    {
        var response = await api.PostAsJsonAsync("/v1/api/management/domain", new { dnsName, email = "hostmaster@" + dnsName });
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.ConfigureTestServices(services => services.AddSingleton<IAlreLioLicenseChecker, Licensed>());
    }

    private sealed class Licensed : IAlreLioLicenseChecker
    {
        public Task<bool> IsDNSLicensedAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);

        public Task<bool> IsCertificateLicensedAsync(CancellationToken cancellationToken = default) => Task.FromResult(false);

        public Task<bool> IsAtlasLicensedAsync(CancellationToken cancellationToken = default) => Task.FromResult(false);
    }
}
