using System.Net;
using System.Net.Http.Json;
using System.Text;
using AlreLio.Data;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using static AlreLio.Tests.Dns.LicensedDnsHost;

namespace AlreLio.Tests.Dns;

public sealed class DnsProviderTests(LicensedDnsHost host) : IClassFixture<LicensedDnsHost>
{
    [Fact]
    public async Task A_bind_provider_is_stored_with_an_encrypted_key_verified_and_given_a_new_zone()
    {
        using var api = host.Client();
        var providerId = await host.AddProviderAsync(api);

        await using (var db = await host.Services.GetRequiredService<IDbContextFactory<AlreLioDbContext>>().CreateDbContextAsync())
        {
            var provider = await db.DNSProviders.Include(p => p.CredentialSecret).SingleAsync(p => p.Id == providerId);
            Assert.Equal(Bind9Peer.KeyName, provider.TsigKeyName);
            // The secret must not appear anywhere in the stored ciphertext when that is read as
            // UTF-8 text.
            Assert.DoesNotContain(Bind9Peer.Secret, Encoding.UTF8.GetString(provider.CredentialSecret!.Ciphertext));
        }
        // Decrypted, the credential is the key name and the secret joined by a colon.
        Assert.Equal($"{Bind9Peer.KeyName}:{Bind9Peer.Secret}",
            await host.Services.GetRequiredService<ICatalogueDNSProviderMutationService>().GetDecryptedCredentialAsync(providerId));

        // AXFR through the stored key, rndc control, then a zone made with rndc addzone.
        var axfr = await api.PostAsJsonAsync($"{Mgmt}/dns-provider/test",
            new { providerType = "bind", providerId, verifyWithDNSName = Bind9Peer.RecordZone });
        Assert.Equal(HttpStatusCode.OK, axfr.StatusCode);
        var verifier = host.Services.GetRequiredService<IDNSProviderConnectionVerifier>();
        await verifier.VerifyRndcAsync(DNSProviderType.Bind, Bind9Peer.Server, Bind9Peer.RndcPort,
            Bind9Peer.KeyName, Bind9Peer.Secret, Bind9Peer.Algorithm);
        var zone = await Bind9Peer.CreateZoneAsync(host.Services);

        await AddDomainAsync(api, zone);
        Assert.Equal(HttpStatusCode.OK, (await AttachAsync(api, zone, providerId)).StatusCode);
        var attached = await ReadAsync(await api.GetAsync($"{Mgmt}/dns-provider/{providerId}/domains"));
        Assert.Contains(zone, attached.AsArray().Select(n => n!.GetValue<string>()));
    }

    /// <summary>
    /// Each row changes one field of a provider request that AddProviderAsync shows being accepted:
    /// a capability kind, an rndc port, or a credential that is not Base64.
    /// </summary>
    [Theory]
    [InlineData("full_control", null, null)]
    [InlineData(null, 953, null)]
    [InlineData(null, null, "not base64!")]
    public async Task A_provider_breaking_the_validation_rules_is_refused(string? capabilityKind, int? rndcPort, string? credential)
    {
        using var api = host.Client();

        var response = await api.PostAsJsonAsync($"{Mgmt}/dns-provider", new
        {
            providerType = "bind",
            serverAddress = Bind9Peer.Server,
            credential = credential ?? Bind9Peer.Secret,
            tsigKeyName = Bind9Peer.KeyName,
            tsigAlgorithm = Bind9Peer.Algorithm,
            capabilityKind,
            rndcPort,
        });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }

    [Fact]
    public async Task A_connection_test_with_a_key_bind_does_not_know_fails()
    {
        using var api = host.Client();

        var response = await api.PostAsJsonAsync($"{Mgmt}/dns-provider/test", new
        {
            providerType = "bind",
            serverAddress = Bind9Peer.Server,
            credential = $"{Bind9Peer.KeyName}:{Bind9Peer.WrongSecret}",
            tsigAlgorithm = Bind9Peer.Algorithm,
            verifyWithDNSName = Bind9Peer.RecordZone,
        });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        // An rndc check with a key bind9 does not know ends in ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => host.Services.GetRequiredService<IDNSProviderConnectionVerifier>()
            .VerifyRndcAsync(DNSProviderType.Bind, Bind9Peer.Server, Bind9Peer.RndcPort, Bind9Peer.KeyName, Bind9Peer.WrongSecret, Bind9Peer.Algorithm));
    }

    [Fact]
    public async Task Attaching_a_zone_only_provider_to_a_zone_bind_does_not_serve_is_refused_with_manual_refresh()
    {
        using var api = host.Client();
        var providerId = await host.AddProviderAsync(api);
        // The zone file is written but never added with rndc, so bind9 does not serve it.
        var zone = Bind9Peer.WriteNewZoneFile();
        await AddDomainAsync(api, zone);

        var response = await AttachAsync(api, zone, providerId);

        Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
        Assert.True((await ReadAsync(response))["manualRefreshAvailable"]!.GetValue<bool>());
        // The refused attach leaves the domain with no provider.
        Assert.Empty((await ReadAsync(await api.GetAsync($"{Mgmt}/domain/{zone}/dns-provider"))).AsArray());
    }
}
