/*
 * Builds the shared Atlas test host on top of AlreLioHostFactory. The constructor launches a node
 * process serving ClickHouse on a free port and waits for its ready line. It then starts a
 * loopback RIPE Atlas API app and appends an Atlas section to the conf the base constructor wrote.
 * ConfigureWebHost swaps in a licence coordinator that enables only Atlas, and copies error-level
 * logs into Errors. DisposeAsync stops the host first, then the RIPE app and the ClickHouse
 * process, and finally deletes the data directory.
 */
extern alias peers;

using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AlreLio.Data;
using AlreLio.Hosting;
using AlreLio.Shared.Crypto;
using AlreLio.Shared.Persistence.Catalogue;
using Aurora.Licensing.ClientSDK;
using peers::LoopbackPeers.RipeAtlasApi;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AlreLio.Tests.Atlas;

/// <summary>
/// Atlas keeps its start-up work in static state, so its tests run alone, after the parallel ones,
/// on one shared host.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class AtlasCollection : ICollectionFixture<AtlasHostFactory>
{
    /// <summary>
    /// Atlas test classes pass this name to their Collection attribute, so they all share one
    /// factory instance.
    /// </summary>
    public const string Name = "Atlas";
}

/// <summary>
/// The server with the "alrelio-atlas" product licensed for this host only, ClickHouse pointed at
/// the stand-in (started as its own process over its own data directory) and RIPE Atlas at the loopback stand-in.
/// </summary>
public sealed class AtlasHostFactory : AlreLioHostFactory
{
    private readonly Process _clickHouse;
    /// <summary>
    /// Each factory gets its own temporary ClickHouse data directory, which DisposeAsync deletes.
    /// </summary>
    private readonly string _clickHouseData = Directory.CreateTempSubdirectory("alrelio-clickhouse-").FullName;
    private readonly WebApplication _ripe;

    /// <summary>The connection string the server is given for the ClickHouse stand-in.</summary>
    public string ClickHouseConnection { get; }

    public AtlasHostFactory()
    {
        var clickHousePort = FreeLoopbackPort();
        // The script path is found by walking up from the test binaries to the directory that
        // holds stubs/ClickHouse.
        var standIn = Path.Combine(RepositoryRoot(), "stubs", "ClickHouse", "clickhouse-standin.js");
        _clickHouse = Process.Start(new ProcessStartInfo("node")
        {
            ArgumentList = { standIn, clickHousePort.ToString(), _clickHouseData },
            RedirectStandardOutput = true,
            UseShellExecute = false,
        })!;
        // Readiness is taken from stdout: the first line starting with the listening message
        // completes the task. The constructor waits up to 60 seconds and throws if that line never
        // comes.
        var listening = new TaskCompletionSource();
        _clickHouse.OutputDataReceived += (_, e) =>
        {
            if (e.Data?.StartsWith("ClickHouse stand-in listening", StringComparison.Ordinal) == true) listening.TrySetResult();
        };
        // The handler is attached before reading starts. Without BeginOutputReadLine, no line
        // events would be raised at all.
        _clickHouse.BeginOutputReadLine();
        if (!listening.Task.Wait(TimeSpan.FromSeconds(60)))
            throw new InvalidOperationException("The ClickHouse stand-in did not start.");

        ClickHouseConnection = $"Host=127.0.0.1;Port={clickHousePort};Database=atlas;Username=default;Password=x;Compression=false";
        // Port 0 lets the app choose its own port, and the actual address is then read from Urls
        // when writing the conf.
        _ripe = RipeAtlasApiStandIn.StartAsync(
            "http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "RipeAtlasApi", "ripe-atlas.json")).GetAwaiter().GetResult();

        // The section is appended, so the sections the base constructor wrote stay in place. A
        // one-second poll interval keeps RIPE polling quick during tests.
        File.AppendAllText(Path.Combine(ConfDirectory, "alrelio.conf"), $"""

            <Atlas>
                ClickHouseConnection {ClickHouseConnection}
                RipeApiKey loopback-ripe-key
                RipeApiBaseUrl {_ripe.Urls.First()}/
                RipeMeasurementsEnabled true
                RipePollIntervalSeconds 1
            </Atlas>
            """);
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        // Test services are registered after the app's own, so this coordinator takes the place of
        // the real licence check.
        builder.ConfigureTestServices(s => s.AddSingleton<IHubLicenseValidationCoordinator, AtlasLicensed>());
        // Every logger the host creates feeds the same Errors queue, so tests can inspect anything
        // logged at error level.
        builder.ConfigureLogging(l => l.AddProvider(new ErrorLog(Errors)));
    }

    /// <summary>Every error the host logged, as "category: message".</summary>
    public ConcurrentQueue<string> Errors { get; } = new();

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// Each call returns a new context that the caller owns and must dispose.
    /// </summary>
    public AlreLioDbContext Db() => Get<IDbContextFactory<AlreLioDbContext>>().CreateDbContext();

    public async Task<HttpClient> ManagementAsync()
    {
        var client = CreateClient();
        // Waits for the startup gate before the client is handed out, so management calls do not
        // meet the 503 phase.
        await Get<IStartupReadiness>().WaitUntilReadyAsync();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "123456");
        return client;
    }

    /// <summary>An enrolled agent: its credential row and a client that presents its certificate.</summary>
    public async Task<(Guid Id, HttpClient Client)> AgentAsync(string name = "agent")
    {
        // Each agent gets a fresh self-signed P-256 certificate. It is valid from a day ago for 30
        // days, so it is never "not yet valid" at the moment of use.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var cert = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        var id = Guid.NewGuid();
        await using (var db = Db())
        {
            // The name is cut to 20 characters. For example, "plan-peer" plus a dash is 10
            // characters, which leaves the first 10 hex digits of the id.
            db.Agents.Add(new AgentEntity { Id = id, Name = $"{name}-{id:N}"[..20], Status = AgentAccessStatus.Active, CreatedAtUtc = DateTime.UtcNow });
            db.AgentCredentials.Add(new AgentCredentialEntity
            {
                Id = Guid.NewGuid(),
                IdAgent = id,
                ThumbprintSha256 = PlatformCaCrypto.ComputeThumbprintSha256(cert),
                IssuedAtUtc = DateTime.UtcNow,
                NotAfterUtc = DateTime.UtcNow.AddDays(30),
            });
            await db.SaveChangesAsync();
        }

        var client = CreateReadyClient();
        // The certificate travels as URL-escaped PEM in a header, together with the agent id,
        // instead of through a TLS handshake with the test server.
        client.DefaultRequestHeaders.Add("X-Forwarded-Client-Certificate", Uri.EscapeDataString(cert.ExportCertificatePem()));
        client.DefaultRequestHeaders.Add("X-Testing-Client-Id", id.ToString());
        return (id, client);
    }

    public override async ValueTask DisposeAsync()
    {
        // The host is disposed first, so the ClickHouse process and the RIPE app are stopped only
        // after the server is gone.
        await base.DisposeAsync();
        await _ripe.DisposeAsync();
        // The process is killed and awaited before its data directory is deleted.
        _clickHouse.Kill();
        await _clickHouse.WaitForExitAsync();
        _clickHouse.Dispose();
        Directory.Delete(_clickHouseData, recursive: true);
    }

    private static string RepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Moves to the parent directory until one contains stubs/ClickHouse, and throws once there
        // is no parent left.
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs", "ClickHouse")))
            directory = directory.Parent ?? throw new DirectoryNotFoundException("stubs/ClickHouse");
        return directory.FullName;
    }

    /// <summary>
    /// Same free-port probe as the base class. The port is released before node binds to it.
    /// </summary>
    private static int FreeLoopbackPort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// One class is both provider and logger: CreateLogger returns a new instance that shares the
    /// queue and is tagged with its category.
    /// </summary>
    private sealed class ErrorLog(ConcurrentQueue<string> errors) : ILoggerProvider, ILogger
    {
        private string _category = "";

        public ILogger CreateLogger(string categoryName) => new ErrorLog(errors) { _category = categoryName };

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Only Error and Critical entries pass.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Error;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // Each entry is the category, the formatted message, and the exception message if
            // there is one.
            if (IsEnabled(logLevel)) errors.Enqueue($"{_category}: {formatter(state, exception)} {exception?.Message}");
        }

        public void Dispose()
        {
        }
    }

    /// <summary>The test's own licence answer: Atlas is licensed, nothing else.</summary>
    private sealed class AtlasLicensed : IHubLicenseValidationCoordinator
    {
        /// <summary>
        /// Only the exact Atlas slug is enabled, and every other product reads as Unlicensed.
        /// </summary>
        public bool IsProductEnabled(string productSlug) => productSlug == "alrelio-atlas";

        public HubLicenseProductStatus GetProductStatus(string productSlug) => new()
        {
            ProductSlug = productSlug,
            Phase = IsProductEnabled(productSlug) ? HubLicenseOperationalPhase.Active : HubLicenseOperationalPhase.Unlicensed,
        };

        /// <summary>
        /// The snapshot lists only the Atlas product, and the binding snapshot is empty.
        /// </summary>
        public IReadOnlyList<HubLicenseProductStatus> GetStatusSnapshot() => [GetProductStatus("alrelio-atlas")];

        public IReadOnlyList<HubLicenseBindingStatus> GetBindingStatusSnapshot() => [];

        public HubLicenseBindingStatus? GetBindingStatus(Guid idSubscription) => null;

        /// <summary>
        /// Revalidation does nothing, so the licensed state stays the same for the whole run.
        /// </summary>
        public Task RevalidateAllAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
}
