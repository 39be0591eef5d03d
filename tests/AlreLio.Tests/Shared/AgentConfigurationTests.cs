/*
 * Checks that the agent's conf loads. Each test writes conf files into its own temporary
 * directory. The first test loads a root file through ClientConfigLoader, which also pulls in the
 * files its Include globs match, and checks the values that result. The other tests expect
 * FormatException, either from an include cycle or from text given straight to ClientConfigParser.
 */
using AlreLio.Shared.Configuration;

namespace AlreLio.Tests.Shared;

/// <summary>The agent's conf: ClientConfigLoader flattens Include globs, ClientConfigParser reads the lines.</summary>
public sealed class AgentConfigurationTests : IDisposable
{
    /// <summary>
    /// Each test instance gets a fresh directory, so relative Include paths resolve only against
    /// that test's files; Dispose removes the directory and its contents.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("alrelio-agent-conf-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string Write(string relativePath, string content)
    {
        var path = Path.Combine(_dir, relativePath);
        // Creates subdirectories such as conf.d first, because File.WriteAllText does not create
        // missing directories.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public void The_agent_conf_with_includes_and_certificate_blocks_is_loaded()
    {
        Write("conf.d/10-www.conf", """
            <Certificate "www.example.com">
                Requested yes
                KeySource client
                KeyAlgorithm ecdsa_p384
                KeyCustody TPM
                DownloadTypes fullchain, privkey
                FileName pem my cert.pem
            </Certificate>
            """);
        // The root sets ServerUrl before its Include line, and the assertion expects this later
        // value, so a value read through the include replaces the earlier one.
        Write("conf.d/20-later.conf", "ServerUrl https://later.example:5443\n");
        // Lies in conf.d but does not match *.conf, so the load succeeding shows it is never read.
        Write("conf.d/ignored.txt", "Bogus directive\n");
        var root = Write("agent.conf", """
            ServerUrl https://first.example:5443   # overridden by the include
            IdentityPath /var/lib/alrelio-agent/identity
            CertificateStoragePath "/var/lib/alrelio-agent/certs # kept"
            KeyCustody software_sealed
            Include conf.d/*.conf
            Include missing.d/*.conf
            <Certificate "api.example.com">
            </Certificate>
            """);

        // Succeeding also shows that an Include glob matching no file is not an error, and that a
        // # inside a quoted value is kept rather than starting a comment.
        var config = ClientConfigLoader.Load(root);

        Assert.Equal("https://later.example:5443", config.ServerUrl);
        Assert.Equal("/var/lib/alrelio-agent/certs # kept", config.CertificateStoragePath);
        Assert.Equal("software_sealed", config.KeyCustody);
        // The included www block comes before the root's api block because the Include line sits
        // above it.
        Assert.Equal(["www.example.com", "api.example.com"], config.CertificateRules!.Select(r => r.PrimaryDNSName));
        var www = config.CertificateRules![0];
        Assert.True(www.Requested);
        // Values are normalized on read: "client" becomes "client_supplied", "TPM" becomes "tpm",
        // and the FileName format "pem" is found under the key "PEM".
        Assert.Equal("client_supplied", www.KeySource);
        Assert.Equal("ecdsa_p384", www.KeyAlgorithm);
        Assert.Equal("tpm", www.KeyCustody);
        Assert.Equal(["fullchain", "privkey"], www.DownloadTypes!);
        Assert.Equal("my cert.pem", www.FileNames["PEM"]);
        Assert.False(config.CertificateRules[1].Requested);
    }

    [Fact]
    public void An_include_cycle_is_refused()
    {
        Write("b.conf", "Include a.conf\n");
        var root = Write("a.conf", "Include b.conf\n");

        // a.conf includes b.conf, which includes a.conf again; the loader refuses the cycle
        // instead of following it.
        Assert.Throws<FormatException>(() => ClientConfigLoader.Load(root));
    }

    [Theory]
    [InlineData("<Certificate \"a.example\">\n<Certificate \"b.example\">\n</Certificate>\n</Certificate>")]
    [InlineData("<Certificate \"a.example\">\nRequested true")]
    [InlineData("</Certificate>")]
    [InlineData("Frobnicate 1")]
    [InlineData("StoragePath /tmp")]
    [InlineData("IdentityRenewBeforeDays 0")]
    [InlineData("TpmCapacityWarnFreePercent 100")]
    [InlineData("KeyCustody hsm")]
    [InlineData("AtlasMeshEnabled maybe")]
    [InlineData("Include conf.d/*.conf")]
    [InlineData("<Certificate \"a.example\">\nKeySource any\n</Certificate>")]
    [InlineData("<Certificate \"a.example\">\nFileName pem\n</Certificate>")]
    [InlineData("<Certificate \"a.example\">\nServerUrl https://x\n</Certificate>")]
    public void A_bad_agent_conf_is_refused(string content)
    {
        // The cases are a nested block, an unclosed block, a stray closing tag, unknown or
        // out-of-range directives and values, an Include handed to the parser itself, a FileName
        // without a name, and ServerUrl inside a certificate block.
        Assert.Throws<FormatException>(() => ClientConfigParser.Parse(content));
    }
}
