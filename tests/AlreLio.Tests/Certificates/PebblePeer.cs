using System.Net.Http.Json;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Tests.Certificates;

/// <summary>
/// The ACME CA peer started by .ci/pebble.sh: pebble's directory, its management API and the
/// pebble-challtestsrv DNS server it validates DNS-01 against. The test process must trust pebble's
/// TLS certificate (SSL_CERT_FILE).
/// </summary>
public static class PebblePeer
{
    public static readonly string DirectoryUrl =
        Environment.GetEnvironmentVariable("ACME_DIRECTORY_URL") ?? "https://127.0.0.1:14000/dir";

    public static readonly string ManagementUrl =
        Environment.GetEnvironmentVariable("ALRELIO_TEST_PEBBLE_MANAGEMENT") ?? "https://127.0.0.1:15000";

    public static readonly string ChalltestsrvUrl =
        Environment.GetEnvironmentVariable("ALRELIO_TEST_CHALLTESTSRV") ?? "http://127.0.0.1:18055";

    /// <summary>Points the code's ACME directory settings (production and staging) at pebble.</summary>
    public static void UseAsAcmeDirectory()
    {
        Environment.SetEnvironmentVariable("ACME_DIRECTORY_URL", DirectoryUrl);
        Environment.SetEnvironmentVariable("ACME_STAGING_DIRECTORY_URL", DirectoryUrl);
    }

    /// <summary>pebble's view of a certificate it issued: "Valid" or "Revoked".</summary>
    public static async Task<string?> CertificateStatusAsync(string serialHex)
    {
        using var http = new HttpClient();
        var status = await http.GetFromJsonAsync<Dictionary<string, object>>(
            $"{ManagementUrl}/cert-status-by-serial/{serialHex.TrimStart('0').ToLowerInvariant()}");
        return status?["Status"]?.ToString();
    }
}

/// <summary>
/// Stands in for the DNS engine's DNS-01 presenter (006 AcmeDNS01ChallengePresenter): publishes the
/// TXT record on pebble-challtestsrv. Names starting with "no-txt." get no record, so their
/// validation fails.
/// </summary>
public sealed class ChalltestsrvPresenter : IAcmeDNS01ChallengePresenter
{
    private static readonly HttpClient Http = new();

    public async Task PresentAsync(string parentDNSName, string challengeDomain, string validation, CancellationToken ct = default)
    {
        if (!challengeDomain.StartsWith("no-txt.", StringComparison.OrdinalIgnoreCase))
        {
            using var response = await Http.PostAsJsonAsync(
                $"{PebblePeer.ChalltestsrvUrl}/set-txt", new { host = $"_acme-challenge.{challengeDomain}.", value = validation }, ct);
            response.EnsureSuccessStatusCode();
        }
    }

    public async Task CleanupAsync(string parentDNSName, string challengeDomain, string validation, CancellationToken ct = default)
    {
        using var response = await Http.PostAsJsonAsync(
            $"{PebblePeer.ChalltestsrvUrl}/clear-txt", new { host = $"_acme-challenge.{challengeDomain}." }, ct);
    }
}

/// <summary>A started server whose ACME issuance goes to pebble, with DNS-01 presented on challtestsrv.</summary>
public class PebbleHostFactory : AlreLioHostFactory
{
    public PebbleHostFactory() => PebblePeer.UseAsAcmeDirectory();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.ConfigureTestServices(s => s.AddSingleton<IAcmeDNS01ChallengePresenter, ChalltestsrvPresenter>());
    }
}
