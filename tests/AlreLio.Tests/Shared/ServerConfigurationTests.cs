/*
 * Reads alrelio.conf the way the server start does. Each test writes the conf into its own
 * temporary directory and loads it through ConfigurationService with an empty DNS domains
 * repository. It then checks the AppConfig sections, their RequireForHost checks, or the
 * connection string from DatabaseConfigNpgsql.Resolve, which reads PasswordFile relative to that
 * directory.
 */
using AlreLio.Configuration;
using AlreLio.Shared.Configuration;
using Npgsql;

namespace AlreLio.Tests.Shared;

/// <summary>alrelio.conf as the start reads it: ConfigurationService, then DatabaseConfigNpgsql.Resolve.</summary>
public sealed class ServerConfigurationTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("alrelio-conf-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private AppConfig Load(string conf)
    {
        var path = Path.Combine(_dir, "alrelio.conf");
        File.WriteAllText(path, conf);
        return new ConfigurationService(new EmptyDNSDomainsRepository(), path).LoadConfiguration();
    }

    [Fact]
    public void The_conf_gives_its_sections_defaults_and_the_connection_string()
    {
        // The assertion expects "s3cret pw", so the trailing newline is dropped and the inner
        // space kept.
        File.WriteAllText(Path.Combine(_dir, "db.pass"), "s3cret pw\n");

        // The lowercase <webserver> tag is accepted, and the top-level Port 9999 does not change
        // WebServer.Port, which stays 8080.
        var config = Load("""
            # management and agent listeners
            <webserver>
                Port 8080
                PublicServerUrl "http://127.0.0.1:8080"
                AgentTlsPort 8443
                AgentPublicServerUrl https://127.0.0.1:8443
            </webserver>
            Port 9999
            <Tasks>
                EventRetentionDays 14
            </Tasks>
            <Database>
                Host 127.0.0.1
                Port 5433
                Database alrelio_main
                Username alrelio
                PasswordFile db.pass
            </Database>
            <Atlas>
                TriangulationOutlierMadFactor 2.5
                RipeMeasurementsEnabled True
            </Atlas>
            """);

        Assert.Equal(8080, config.WebServer.Port);
        Assert.Equal("http://127.0.0.1:8080", config.WebServer.PublicServerUrl);
        Assert.Equal(14, config.Tasks.EventRetentionDays);
        // There is no Agents block, so these values are its defaults of 5 and 30.
        Assert.Equal(5, config.Agents.RunningThresholdMinutes);
        Assert.Equal(30, config.Agents.AgentIdentityCertificateValidityDays);
        Assert.Equal(2.5, config.Atlas.TriangulationOutlierMadFactor);
        Assert.True(config.Atlas.RipeMeasurementsEnabled);
        // These listener settings pass RequireForHost, which throws for the unusable settings
        // below.
        config.WebServer.RequireForHost();
        config.Tasks.RequireForHost();
        config.Agents.RequireForHost();

        var cs = new NpgsqlConnectionStringBuilder(DatabaseConfigNpgsql.Resolve(config.Database, _dir));
        Assert.Equal(("127.0.0.1", 5433, "alrelio_main", "alrelio", "s3cret pw"),
            (cs.Host, cs.Port, cs.Database, cs.Username, cs.Password));
    }

    [Theory]
    [InlineData("<Certificate \"www.example.com\">\n</Certificate>")]
    [InlineData("<Certbot>\nUseStaging true\n</Certbot>")]
    [InlineData("</domain>")]
    [InlineData("<Database>\nSslMode require\n</Database>")]
    [InlineData("<WebServer>\nPort eighty\n</WebServer>")]
    [InlineData("<Atlas>\nRipeMeasurementsEnabled yes\n</Atlas>")]
    public void A_bad_conf_stops_the_parse(string conf)
    {
        // The cases are agent-only or unknown blocks, a stray closing tag, an unknown database
        // key, a port that is not a number, and "yes" for a flag that the test above sets with
        // True.
        Assert.Throws<FormatException>(() => Load(conf));
    }

    [Theory]
    [InlineData("PublicServerUrl ftp://h:1\nAgentTlsPort 8443\nAgentPublicServerUrl https://h:8443")]
    [InlineData("PublicServerUrl http://h:5002\nAgentPublicServerUrl https://h:8443")]
    [InlineData("PublicServerUrl http://h:5002\nAgentTlsPort 5002\nAgentPublicServerUrl https://h:5002")]
    [InlineData("PublicServerUrl http://h:5002\nAgentTlsPort 8443\nAgentPublicServerUrl http://h:8443")]
    [InlineData("PublicServerUrl http://h:5002\nAgentTlsPort 8443\nAgentPublicServerUrl https://h:9443")]
    public void The_host_refuses_unusable_listeners(string webServer)
    {
        var config = Load("<WebServer>\n" + webServer + "\n</WebServer>");

        // The cases are a non-http scheme, a missing AgentTlsPort, an agent port equal to the
        // management port, an agent URL not on https, and an agent URL port that differs from
        // AgentTlsPort.
        Assert.Throws<InvalidOperationException>(config.WebServer.RequireForHost);
    }

    [Theory]
    [InlineData("Host h\nUsername u\nDatabase d\nPassword p\nPasswordFile f")]
    [InlineData("Username u\nDatabase d\nPassword p")]
    [InlineData("Host h\nUsername u\nDatabase d")]
    [InlineData("Host h\nUsername u\nDatabase d\nPasswordFile missing.pass")]
    [InlineData("Host h\nUsername u\nDatabase d\nPasswordFile empty.pass")]
    public void An_incomplete_database_block_is_refused(string database)
    {
        File.WriteAllText(Path.Combine(_dir, "empty.pass"), " \n");
        var config = Load("<Database>\n" + database + "\n</Database>");

        // The cases are both Password and PasswordFile, no Host, no password at all, a missing
        // password file, and a file holding only whitespace.
        Assert.Throws<InvalidOperationException>(() => DatabaseConfigNpgsql.Resolve(config.Database, _dir));
    }

    [Fact]
    public void A_conf_without_a_database_block_has_no_connection_string()
    {
        // With no Database block, Resolve returns null instead of throwing.
        Assert.Null(DatabaseConfigNpgsql.Resolve(Load("<WebServer>\nPort 1\n</WebServer>").Database, _dir));
    }
}
