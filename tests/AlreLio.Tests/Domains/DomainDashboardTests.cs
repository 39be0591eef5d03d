using System.Net.Http.Json;
using System.Text.Json;

namespace AlreLio.Tests.Domains;

/// <summary>On a database of its own, so the counts are this test's domains alone.</summary>
public sealed class DomainDashboardTests(LicensedDomainsHost host) : IClassFixture<LicensedDomainsHost>
{
    [Fact]
    public async Task The_dashboard_counts_the_managed_and_monitored_domains()
    {
        using var api = host.Api();
        await host.AddDomainAsync(api, "alrelio-loopback.com");
        await host.AddDomainAsync(api, "nobody-knows-this.net");

        var summary = await api.GetFromJsonAsync<JsonElement>("/v1/api/management/domain/dashboard");

        var kpis = summary.GetProperty("kpis").EnumerateArray().ToDictionary(k => k.GetProperty("key").GetString()!);
        Assert.Equal(2, kpis["managed"].GetProperty("value").GetInt32());
        // Only the domain whose registration lookup succeeded counts as monitored.
        Assert.Equal(1, kpis["auto_renew"].GetProperty("value").GetInt32());
        Assert.Equal(2, kpis["auto_renew"].GetProperty("totalValue").GetInt32());
        Assert.Equal(0, kpis["dnssec"].GetProperty("value").GetInt32());
        Assert.Equal(2, kpis["managed"].GetProperty("sparklineValues").EnumerateArray().Last().GetInt32());
    }
}

/// <summary>On a database of its own, so the domain added here is the only one.</summary>
public sealed class DomainDashboardHistoryTests(LicensedDomainsHost host) : IClassFixture<LicensedDomainsHost>
{
    [Fact]
    public async Task A_domain_added_today_is_not_counted_as_needing_attention_on_earlier_days()
    {
        using var api = host.Api();
        await host.AddDomainAsync(api, "alrelio-loopback.org");

        var summary = await api.GetFromJsonAsync<JsonElement>("/v1/api/management/domain/dashboard");

        var attention = summary.GetProperty("kpis").EnumerateArray().Single(k => k.GetProperty("key").GetString() == "attention");
        Assert.Equal(0, attention.GetProperty("sparklineValues").EnumerateArray().First().GetInt32());
    }
}
