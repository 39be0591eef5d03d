/*
 * Boots the server in the Testing environment with a throwaway PostgreSQL database and a generated
 * conf file. The constructor creates both before the host is built. Ports are picked once per
 * instance and written into the conf, and ConfigureWebHost points the host at that file through
 * AlreLio:ConfigPath. CreateReadyClient blocks on the startup readiness gate, so callers get a
 * client only after the 503 phase has passed.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Hosting;
using AlreLio.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace AlreLio.Tests;

/// <summary>
/// Starts the real server (Program) in the Testing environment against a new PostgreSQL database
/// and a conf file of its own. PostgreSQL is reached through ALRELIO_TEST_PG (an admin connection
/// string for a role that may create databases).
/// </summary>
public class AlreLioHostFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// Used only to create the test database and as the template for the host, port and credentials
    /// written into the conf.
    /// </summary>
    public static readonly string AdminConnectionString =
        Environment.GetEnvironmentVariable("ALRELIO_TEST_PG")
        ?? "Host=127.0.0.1;Port=5432;Username=alrelio;Password=alrelio;Database=postgres";

    /// <summary>
    /// Twelve hex characters of a new GUID keep names unique per factory, giving alrelio_test_
    /// followed by 12 characters.
    /// </summary>
    public string DatabaseName { get; } = "alrelio_test_" + Guid.NewGuid().ToString("N")[..12];

    public string ConfDirectory { get; } = Directory.CreateTempSubdirectory("alrelio-test-").FullName;

    public int Port { get; } = FreePort();

    public int AgentTlsPort { get; } = FreePort();

    public string ConnectionString => new NpgsqlConnectionStringBuilder(AdminConnectionString) { Database = DatabaseName }.ConnectionString;

    public AlreLioHostFactory()
    {
        // A random 32-byte key is set only when the variable is empty or missing. The variable is
        // process wide, so later factories in the same run reuse the first key set.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("KMC_MASTER_KEY_BASE64")))
        {
            Environment.SetEnvironmentVariable("KMC_MASTER_KEY_BASE64", Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        }

        using (var admin = new NpgsqlConnection(AdminConnectionString))
        {
            admin.Open();
            // The name is quoted as an identifier and built only from a fixed prefix and hex
            // digits.
            using var create = new NpgsqlCommand($"CREATE DATABASE \"{DatabaseName}\"", admin);
            create.ExecuteNonQuery();
        }

        var db = new NpgsqlConnectionStringBuilder(AdminConnectionString);
        // The conf must exist on disk before the host is built, because ConfigureWebHost passes
        // only its path.
        File.WriteAllText(Path.Combine(ConfDirectory, "alrelio.conf"), $"""
            <WebServer>
                Port {Port}
                PublicServerUrl http://127.0.0.1:{Port}
                AgentTlsPort {AgentTlsPort}
                AgentPublicServerUrl https://127.0.0.1:{AgentTlsPort}
            </WebServer>
            <Certificates>
                StoragePath {Path.Combine(ConfDirectory, "storage")}
            </Certificates>
            <Database>
                Host {db.Host}
                Port {db.Port}
                Database {DatabaseName}
                Username {db.Username}
                Password {db.Password}
            </Database>
            <Licensing>
                AuthBaseUrl http://127.0.0.1:9/
            </Licensing>
            """);
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Testing");
        builder.UseSetting("AlreLio:ConfigPath", Path.Combine(ConfDirectory, "alrelio.conf"));
    }

    /// <summary>A client once the start has marked the host ready; until then the startup gate answers 503.</summary>
    public HttpClient CreateReadyClient()
    {
        var client = CreateClient();
        // CreateClient starts the host, and the blocking wait returns only once readiness has been
        // signalled.
        Services.GetRequiredService<IStartupReadiness>().WaitUntilReadyAsync().GetAwaiter().GetResult();
        return client;
    }

    /// <summary>
    /// Binding to port 0 lets the operating system choose a free loopback port, which is read back
    /// and released when the listener is disposed.
    /// </summary>
    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
