using System.Diagnostics;
using System.Net;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Tests.Dns;

/// <summary>The bind9 peer started by .ci/bind9.sh; the defaults match the script's.</summary>
internal static class Bind9Peer
{
    public static readonly string Server = Env("BIND9_SERVER", "127.0.0.1");
    public static readonly int RndcPort = int.Parse(Env("BIND9_RNDC_PORT", "953"));
    public static readonly string ZoneDirectory = Env("BIND9_DIR", "/var/lib/alrelio-bind9");
    public static readonly string KeyName = Env("BIND9_TSIG_KEY_NAME", "alrelio-test-key");
    public static readonly string Algorithm = Env("BIND9_TSIG_ALGORITHM", "hmac-sha256");
    public static readonly string Secret = Env("BIND9_TSIG_SECRET", "YWxyZWxpby10ZXN0LXRzaWcta2V5LTAxMjM0NTY3ODk=");
    public static readonly string RecordZone = Env("BIND9_RECORD_ZONE", "records.alrelio.test");

    /// <summary>A valid Base64 secret that bind9 does not know.</summary>
    public const string WrongSecret = "d3Jvbmctc2VjcmV0LXdyb25nLXNlY3JldC13cm9uZyE=";

    private static string Env(string name, string fallback) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;

    /// <summary>Writes an empty zone file where named reads it, for an rndc addzone to load.</summary>
    public static string WriteNewZoneFile()
    {
        var zone = $"t{Guid.NewGuid():N}"[..13] + ".zones.test";
        File.WriteAllText(Path.Combine(ZoneDirectory, zone + ".db"),
            $"$TTL 300\n@ IN SOA localhost. hostmaster.{zone}. 1 3600 600 86400 300\n  IN NS localhost.\n");
        return zone;
    }

    /// <summary>A new zone on bind9, added through the program's rndc verifier.</summary>
    public static async Task<string> CreateZoneAsync(IServiceProvider services)
    {
        var zone = WriteNewZoneFile();
        await services.GetRequiredService<IDNSProviderConnectionVerifier>().CreateZoneWithRndcAsync(
            zone, DNSProviderType.Bind, Server, RndcPort, KeyName, Secret, Algorithm);
        return zone;
    }

    /// <summary>The A values bind9 serves for a name.</summary>
    public static async Task<string[]> LookupAAsync(string fqdn)
    {
        using var client = new DnsClient(IPAddress.Parse(Server), 5000);
        var answer = await client.ResolveAsync(DomainName.Parse(fqdn), RecordType.A);
        return answer!.AnswerRecords.OfType<ARecord>().Select(a => a.Address.ToString()).Order().ToArray();
    }

    /// <summary>A change made at the server behind the program's back.</summary>
    public static void Nsupdate(string zone, string update)
    {
        using var process = Process.Start(new ProcessStartInfo("nsupdate", ["-y", $"{Algorithm}:{KeyName}:{Secret}"])
        {
            RedirectStandardInput = true,
            RedirectStandardError = true,
        })!;
        process.StandardInput.Write($"server {Server}\nzone {zone}\nupdate {update}\nsend\n");
        process.StandardInput.Close();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
    }
}
