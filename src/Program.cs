/*
 * Top-level host startup. The conf file is read once before the database exists, for listeners,
 * the database and module settings. Then services are registered and two Kestrel listeners are
 * configured. After Build, the database, the platform CA and the agent TLS files are prepared, and
 * the middleware and endpoints are mapped. Once the host has started, a background task
 * revalidates licences, starts the always-on and licensed workers, and marks readiness. On
 * stopping, the licensed workers are stopped first and then the always-on workers.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using AlreLio.Acme;
using AlreLio.Agent;
using AlreLio.Api.Auth;
using AlreLio.Api.Endpoints;
using AlreLio.Api.Endpoints.Management;
using AlreLio.Api.Licensing;
using AlreLio.Api.Middleware;
using AlreLio.Atlas.Hosting;
using AlreLio.Background;
using AlreLio.Configuration;
using AlreLio.Data.Hosting;
using AlreLio.Hosting;
using AlreLio.Kmc;
using AlreLio.Persistence;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Certificate;
using AlreLio.Terminal;
using Aurora.Licensing.ClientSDK;

var builder = AlreLioHostContentRoot.CreateBuilder(args);
AlreLioConsoleLogging.Configure(builder.Logging, builder.Environment.IsDevelopment());
// The flag is passed to persistence and the Atlas module.
var isTesting = builder.Environment.IsEnvironment("Testing");

// The conf file is a host setting; the code's own default applies when none is given.
var confPath = builder.Configuration["AlreLio:ConfigPath"] ?? "/etc/alrelio/alrelio.conf";
// The file is ensured before the first read below.
ConfigurationService.EnsureConfigurationFileExists(confPath);
// Relative database and agent TLS paths resolve against this directory, so
// "/etc/alrelio/alrelio.conf" gives "/etc/alrelio".
var confDirectory = Path.GetDirectoryName(Path.GetFullPath(confPath)) ?? ".";

// The conf is read once with the empty catalogue, before the database exists, for what the host
// itself needs: listeners, the database and the module settings.
var hostConfig = new ConfigurationService(new EmptyDNSDomainsRepository(), confPath, builder.Configuration)
    .LoadConfiguration();
hostConfig.WebServer.RequireForHost();
// Fails startup outright when no database can be resolved from the conf.
var connectionString = DatabaseConfigNpgsql.Resolve(hostConfig.Database, confDirectory)
    ?? throw new InvalidOperationException("<Database> is required in " + confPath + ".");

// The runtime service reads through the database-backed repository, unlike hostConfig. The same
// singleton also answers the two interfaces registered next.
builder.Services.AddSingleton(sp => new ConfigurationService(
    sp.GetRequiredService<IAppConfigRepository>(), confPath, sp.GetRequiredService<IConfiguration>()));
builder.Services.AddSingleton<IAlreLioConfigurationService>(sp => sp.GetRequiredService<ConfigurationService>());
builder.Services.AddSingleton<IAcmeStoragePaths>(sp => sp.GetRequiredService<ConfigurationService>());
// The Agents object read at startup is itself the registered instance.
builder.Services.AddSingleton(hostConfig.Agents);

builder.Services.AddSingleton<IKeyManagementCore>(sp => new KeyManagementCore(
    new CompositeMasterKeyProvider(new EnvironmentMasterKeyProvider(), new StubTpmMasterKeyProvider()),
    sp.GetRequiredService<IKmcAuditSink>()));
// The task event retention period comes from the startup read of the conf.
builder.Services.AddAlreLioPersistence(connectionString, isTesting, hostConfig.Tasks.EventRetentionDays);
builder.Services.AddAlreLioAtlasModule(hostConfig.Atlas, isTesting);
builder.Services.AddAlreLioAcmeIssuance();
builder.Services.AddAgentRemoteInstall();

builder.Services.AddSingleton<IAlreLioLicensingOptions, AlreLioLicensingOptionsProvider>();
builder.Services.AddSingleton<IHubLicenseValidationCoordinator, HubLicenseValidationCoordinator>();
builder.Services.AddSingleton<LicensingHubService>();
builder.Services.AddSingleton<IAlreLioLicenseChecker, AlreLioLicenseChecker>();
builder.Services.AddSingleton<IAgentLicenseQuotaService, AgentLicenseQuotaService>();
builder.Services.AddSingleton<IHubLicenseRevalidationTaskRunner, HubLicenseRevalidationTaskRunner>();
builder.Services.AddSingleton<DeferredHubLicenseValidationWorker>();
builder.Services.AddSingleton<ILicensedBackgroundWorkRegistry, LicensedBackgroundWorkCatalog>();
builder.Services.AddSingleton<ILicensedBackgroundWorkCoordinator, LicensedBackgroundWorkCoordinator>();
// Shared by the startup task below and by UseStartupGate, which reads it.
builder.Services.AddSingleton<IStartupReadiness, StartupReadiness>();

builder.Services.AddSingleton<ITerminalAgentChannelRegistry, TerminalAgentChannelRegistry>();
builder.Services.AddSingleton<ITerminalTicketStore, TerminalTicketStore>();
builder.Services.AddSingleton<ITerminalSessionBridge, TerminalSessionBridge>();
builder.Services.AddSingleton(new ClientEnrollmentRateLimiter());
builder.Services.AddMemoryCache();

// Management HTTP on Port; agents on AgentTlsPort over HTTPS with client certificates. The agent
// TLS files are written after the build (they need the platform CA), so the certificate is read
// at the first handshake.
X509Certificate2? agentTlsCertificate = null;
// Assigned only after Build. The selector reads it at handshake time, not while Kestrel is being
// configured.
Func<X509Certificate2>? loadAgentTlsCertificate = null;
builder.WebHost.ConfigureKestrel(kestrel =>
{
    // A null configure delegate leaves the management listener on plain HTTP.
    ListenOn(kestrel, hostConfig.WebServer.PublicServerUrl, hostConfig.WebServer.Port, null);
    // AgentTlsPort must have a value by now; .Value throws otherwise.
    ListenOn(kestrel, hostConfig.WebServer.AgentPublicServerUrl, hostConfig.WebServer.AgentTlsPort!.Value, listen =>
        listen.UseHttps(https =>
        {
            https.ClientCertificateMode = Microsoft.AspNetCore.Server.Kestrel.Https.ClientCertificateMode.AllowCertificate;
            // Agent certificates are checked against the credential store by UseAlreLioAuth.
            https.AllowAnyClientCertificate();
            // The first handshake loads the PEM files and caches the certificate. Later changes to
            // the files are not picked up until restart.
            https.ServerCertificateSelector = (_, _) => agentTlsCertificate ??= loadAgentTlsCertificate!();
        }));
});

var app = builder.Build();
var logger = app.Services.GetRequiredService<ILogger<Program>>();
var readiness = app.Services.GetRequiredService<IStartupReadiness>();

// The database comes first because the CA and agent TLS services below read from it.
await app.Services.ApplyAlreLioDatabaseStartupAsync(connectionString, app.Configuration, logger).ConfigureAwait(false);
await app.Services.GetRequiredService<IPlatformCaService>().EnsurePlatformCaExistsAsync().ConfigureAwait(false);
var storagePath = app.Services.GetRequiredService<IAcmeStoragePaths>().GetResolvedStoragePath();
var agentTls = app.Services.GetRequiredService<IAgentTlsCertificateService>();
await agentTls.EnsureServerCertificateFilesAsync(hostConfig.WebServer, confDirectory, storagePath).ConfigureAwait(false);
var (agentCertPath, agentKeyPath) = agentTls.ResolvePaths(hostConfig.WebServer, confDirectory, storagePath);
// Set before RunAsync, so the loader exists before any agent connection can arrive.
loadAgentTlsCertificate = () => X509Certificate2.CreateFromPemFile(agentCertPath, agentKeyPath);

app.UseAlreLioStaticWebAssets();
app.UseAlreLioAuth();
app.UseMiddleware<AgentRequestSignatureMiddleware>();
// The gate comes after authentication and before WebSockets and the endpoints, so every mapped
// route is held back until ready.
app.UseStartupGate();
app.UseWebSockets();
app.Use(async (context, next) =>
{
    // The headers are added before the rest of the pipeline runs, so they are present even when a
    // later step writes the response.
    SearchEngineExclusionHeaders.Apply(context.Response);
    await next(context).ConfigureAwait(false);
});

app.MapHealthEndpoints();
app.MapAlreLioEndpoints();
app.MapAuthEndpoints();
app.MapLicensingManagementEndpoints();
app.MapManagementAuditEndpoints();
app.MapTaskManagementEndpoints();
app.MapAlarmManagementEndpoints();
app.MapDNSManagementEndpoints();
app.MapDNSProviderManagementEndpoints();
app.MapDomainProviderManagementEndpoints();
app.MapDomainDNSSyncEndpoints();
app.MapDomainManagementEndpoints();
app.MapRegistrarProviderManagementEndpoints();
app.MapCertificateManagementEndpoints();
app.MapCertificateRequestManagementEndpoints();
app.MapCertificatePolicyManagementEndpoints();
app.MapCaProfileManagementEndpoints();
app.MapPkiDashboardManagementEndpoints();
app.MapClientManifestEndpoints();
app.MapAcmeDNS01InternalEndpoints();
app.MapAgentManagementEndpoints();
app.MapAgentGroupManagementEndpoints();
app.MapCloudHostManagementEndpoints();
app.MapCloudHostTerminalEndpoints();
app.MapClientEnrollmentEndpoints();
app.MapClientCredentialEndpoints();
app.MapClientAgentStatusEndpoints();
app.MapClientCloudEndpoints();
app.MapClientTerminalEndpoints();
app.MapAtlasAgentEndpoints();
app.MapAtlasManagementEndpoints();

// Licence revalidation, the always-on workers and the licensed workers follow the database; the
// management API answers 503 until they are done.
var coordinator = app.Services.GetRequiredService<ILicensedBackgroundWorkCoordinator>();
var registry = app.Services.GetRequiredService<ILicensedBackgroundWorkRegistry>();
// Task.Run keeps the ApplicationStarted callback from blocking while revalidation and worker
// start-up run.
app.Lifetime.ApplicationStarted.Register(() => _ = Task.Run(async () =>
{
    try
    {
        // Readiness reports this phase while revalidation runs.
        readiness.SetPhase(StartupReadinessPhase.LicensingRevalidation);
        await app.Services.GetRequiredService<IHubLicenseRevalidationTaskRunner>()
            .RunFullRevalidationAsync("system", LicensingRevalidateTriggers.Startup, app.Lifetime.ApplicationStopping)
            .ConfigureAwait(false);
        // Workers that are not registered, or are not DedicatedThreadWorker instances, resolve to
        // null and are skipped.
        foreach (var entry in registry.AlwaysOnWorkers)
        {
            (app.Services.GetService(entry.WorkerType) as AlreLio.Shared.Hosting.DedicatedThreadWorker)
                ?.Start(app.Lifetime.ApplicationStopping);
        }

        // Runs after revalidation, so licensed workers start according to the fresh licence state.
        coordinator.ApplyLicensedWorkerState(app.Lifetime.ApplicationStopping);
        // Reached only when every step succeeded. After an exception, readiness stays not ready
        // and keeps the last phase set.
        readiness.MarkReady();
    }
    catch (Exception ex)
    {
        logger.LogError(ex, "Startup did not complete.");
    }
}));
// Licensed workers stop before the always-on ones. Each always-on worker gets up to 30 seconds to
// stop.
app.Lifetime.ApplicationStopping.Register(() =>
{
    coordinator.StopAllLicensedWorkers();
    foreach (var entry in registry.AlwaysOnWorkers)
    {
        (app.Services.GetService(entry.WorkerType) as AlreLio.Shared.Hosting.DedicatedThreadWorker)
            ?.Stop(TimeSpan.FromSeconds(30));
    }
});

await app.RunAsync().ConfigureAwait(false);

static void ListenOn(
    Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions kestrel,
    string? url,
    int port,
    Action<Microsoft.AspNetCore.Server.Kestrel.Core.ListenOptions>? configure)
{
    // An IP address in the configured URL is the address to bind; a host name binds every address.
    if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && IPAddress.TryParse(uri.Host, out var address))
    {
        kestrel.Listen(address, port, listen => configure?.Invoke(listen));
    }
    else
    {
        kestrel.ListenAnyIP(port, listen => configure?.Invoke(listen));
    }
}

/// <summary>The host's entry point; tests start it through WebApplicationFactory.</summary>
public partial class Program;
