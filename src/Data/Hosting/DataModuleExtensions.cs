/*
 * Registers the persistence layer's services in a dependency-injection container and runs the
 * database startup steps once the container is built. AddAlreLioPersistence checks the connection
 * string, registers a singleton EF Core context factory for PostgreSQL, then adds the stores,
 * queries, mutation services and providers as singletons, plus named HTTP clients, adding the
 * background workers only when isTesting is false. ApplyAlreLioDatabaseStartupAsync runs on the
 * built provider: it resolves that same context factory, waits for connectivity, applies the
 * schema and, outside the "Testing" environment, runs two reconciliation steps. The second method
 * therefore needs the first to have run on the collection that produced the provider.
 */
using AlreLio.Api.Auth;
using AlreLio.Api.Licensing;
using AlreLio.Background;
using AlreLio.Core.Renewal;
using AlreLio.Core.Storage;
using AlreLio.DNS.Push;
using AlreLio.DomainRegistration;
using AlreLio.DomainRegistration.OpenSrs;
using AlreLio.Data.Persistence;
using AlreLio.Data.Persistence.Agent;
using AlreLio.Data.Persistence.Certificate;
using AlreLio.Data.Persistence.Cloud;
using AlreLio.Data.Persistence.Dns;
using AlreLio.Data.Persistence.Domain;
using AlreLio.Data.Persistence.Host;
using AlreLio.Data.Persistence.Tasks;
using AlreLio.Kmc;
using AlreLio.Persistence;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Certificate;
using AlreLio.Shared.Persistence.Domain;
using AlreLio.Shared.Persistence.Cloud;
using AlreLio.Shared.Configuration;
using Aurora.Licensing.ClientSDK;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AlreLio.Data.Hosting;

/// <summary>Persistence-layer services (EF configuration, stores, repositories).</summary>
public static class DataModuleExtensions
{
    /// <summary>Optional positive integer: max seconds to wait for PostgreSQL at startup.</summary>
    public const string DatabaseStartupMaxWaitSecondsSection = "AlreLio:DatabaseStartupMaxWaitSeconds";

    /// <summary>Requires <paramref name="connectionString" />; registers manual EF options and dependent stores.</summary>
    public static IServiceCollection AddAlreLioPersistence(
        this IServiceCollection services,
        string connectionString,
        bool isTesting,
        int taskEventRetentionDays = 0)
    {
        // An empty or whitespace-only string fails here, at registration, rather than later when a
        // context is first created.
        if (string.IsNullOrWhiteSpace(connectionString))
            throw new ArgumentException("PostgreSQL connection string is required.", nameof(connectionString));

        // Zero or a negative count falls back to 30, so the default argument 0 gives 30, 7 stays 7
        // and -5 gives 30. The options object is built once here, so its value is fixed when
        // registration runs.
        services.AddSingleton(new TaskRetentionOptions
        {
            EventRetentionDays = taskEventRetentionDays > 0 ? taskEventRetentionDays : 30,
        });

        // The factory is registered with singleton lifetime so the singleton services below can
        // take it as a dependency and create their own short-lived contexts from it. SplitQuery
        // makes EF Core load included collections with separate SQL statements instead of one
        // joined query.
        services.AddDbContextFactory<AlreLioDbContext>(o =>
            o.UseNpgsql(connectionString, npgsql => npgsql.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery)),
            ServiceLifetime.Singleton);

        // Every registration from here on is a singleton, so these services hold one instance for
        // the life of the provider and share any state they keep.
        services.AddSingleton<IKmcAuditSink, KmcAuditLogSink>();
        // A factory lambda supplies the constructor arguments explicitly. IKeyManagementCore has
        // no registration in this method, so it has to come from the caller's other registrations,
        // or GetRequiredService throws the first time the repository is requested.
        services.AddSingleton<IAppConfigRepository>(sp => new AppConfigRepository(
            sp.GetRequiredService<IDbContextFactory<AlreLioDbContext>>(),
            sp.GetRequiredService<IKeyManagementCore>()));
        services.AddSingleton<IPlatformCaService, PlatformCaService>();
        services.AddSingleton<IPlatformCaTrustAnchor, PlatformCaTrustAnchor>();
        services.AddSingleton<PlatformCaKeyMaterial>();
        services.AddSingleton<IAgentTlsCertificateService, AgentTlsCertificateService>();
        services.AddSingleton<IAgentMutationService, AgentMutationService>();
        services.AddSingleton<IAgentCatalogueQuery, AgentCatalogueQuery>();
        services.AddSingleton<IAgentPresenceService, AgentPresenceService>();
        services.AddSingleton<IAgentGroupMutationService, AgentGroupMutationService>();
        services.AddSingleton<IAgentGroupCatalogueQuery, AgentGroupCatalogueQuery>();
        services.AddSingleton<IAgentObservationMutationService, AgentObservationMutationService>();
        services.AddSingleton<IAgentOperationalIssueMutationService, AgentOperationalIssueMutationService>();
        services.AddSingleton<AgentOperationalAlarmProducer>();
        services.AddSingleton<AgentIdentityCredentialService>();
        // The class is registered once by its concrete type and both interfaces forward to that
        // registration. IAgentIdentityCredentialService and IClientEnrollmentService therefore get
        // the same instance, whereas mapping each interface to the class directly would create
        // two.
        services.AddSingleton<IAgentIdentityCredentialService>(sp =>
            sp.GetRequiredService<AgentIdentityCredentialService>());
        services.AddSingleton<IClientEnrollmentService>(sp => sp.GetRequiredService<AgentIdentityCredentialService>());
        services.AddSingleton<IAgentIdentityCaService, AgentIdentityCaService>();
        services.AddSingleton<IAgentCredentialLookup, AgentCredentialLookup>();
        services.AddSingleton<AlreLioTaskLogHub>();
        services.AddSingleton<AlreLioTaskLogWriter>();
        services.AddSingleton<IAlreLioTaskLogQuery, AlreLioTaskLogQuery>();
        services.AddSingleton<IAlreLioTaskLogStreamService, AlreLioTaskLogStreamService>();
        services.AddSingleton<IPolicyEvaluator, PolicyEvaluator>();
        // AddHttpClient also registers IHttpClientFactory; this only adds a named client
        // configuration under that name.
        services.AddHttpClient("HttpCertificateAuthorityClient");
        services.AddSingleton<HttpCertificateAuthorityClient>();
        services.AddSingleton<AcmeNativeProvider>();
        services.AddSingleton<ICertificateAuthorityProviderRegistry, CertificateAuthorityProviderRegistry>();
        services.AddSingleton<CertificateAuthorityOrchestrator>();
        services.AddSingleton<ICertificateIssuanceService, CertificateIssuanceService>();
        services.AddSingleton<ICertificateManagementIssuanceService, CertificateManagementIssuanceService>();
        services.AddSingleton<ICertificateIssuanceTaskService, CertificateIssuanceTaskService>();
        services.AddSingleton<ICertificateRevokeService, CertificateRevokeService>();
        services.AddSingleton<ICertificateCaStatusRefreshService, CertificateCaStatusRefreshService>();
        services.AddSingleton<ICertificatePersistenceService, CertificatePersistenceService>();
        services.AddSingleton<ICertificateStorageMaterialLoader, CertificateStorageMaterialLoader>();
        services.AddSingleton<ICertificateRenewalCycleService, CertificateRenewalCycleService>();
        services.AddSingleton<ICatalogueCertificateMutationService>(sp => new CatalogueCertificateMutationService(
            sp.GetRequiredService<IDbContextFactory<AlreLioDbContext>>(),
            sp.GetRequiredService<ICertificatePersistenceService>()));
        services.AddSingleton<ICertificateCaStateService, CertificateCaStateService>();
        services.AddSingleton<CertificateCaStateOrchestrator>();
        // Forwarding to the concrete registration makes ICertificateCaRevocationService the same
        // instance as CertificateCaStateOrchestrator, not a second copy.
        services.AddSingleton<ICertificateCaRevocationService>(sp =>
            sp.GetRequiredService<CertificateCaStateOrchestrator>());
        services.AddSingleton<ICertificateRekeyService, CertificateRekeyService>();
        // The lambda returns an ICertificateRekeyService where an
        // ICertificateIssuanceCompletionHandler is expected, which compiles only because the first
        // interface converts implicitly to the second. Both therefore resolve to one
        // CertificateRekeyService instance.
        services.AddSingleton<ICertificateIssuanceCompletionHandler>(sp =>
            sp.GetRequiredService<ICertificateRekeyService>());
        services.AddSingleton<ICertificateRequestDetailService, CertificateRequestDetailService>();
        services.AddSingleton<ICertificateCsrSubjectResolver, CertificateCsrSubjectResolver>();
        services.AddSingleton<IAcmeDNS01ChallengePresenter, AcmeDNS01ChallengePresenter>();
        services.AddSingleton<AcmeDNS01SessionStore>();
        services.AddSingleton<ICaProfileMutationService, CaProfileMutationService>();
        services.AddSingleton<ICloudHostMutationService, CloudHostMutationService>();
        services.AddSingleton<ICertificatePolicyMutationService, CertificatePolicyMutationService>();
        services.AddSingleton<IPkiDashboardSummaryService, PkiDashboardSummaryService>();
        services.AddSingleton<IDomainDashboardSummaryService, DomainDashboardSummaryService>();
        services.AddSingleton<ILicensingHubBindingRepository, EfLicensingHubBindingRepository>();
        services.AddSingleton<IInstallIdentityStore, DbInstallIdentityStore>();
        services.AddSingleton<IDNSLicenseQuotaService, DNSLicenseQuotaService>();

        // Both DNS provider services require IDNSProviderConnectionVerifier, which is registered
        // further down. The order does not matter, because the lambdas run on first resolution,
        // after the whole collection is built.
        services.AddSingleton<ICatalogueDNSProviderMutationService>(sp => new CatalogueDNSProviderMutationService(
            sp.GetRequiredService<IDbContextFactory<AlreLioDbContext>>(),
            sp.GetRequiredService<IKeyManagementCore>(),
            sp.GetRequiredService<IDNSProviderConnectionVerifier>()));
        services.AddSingleton<IDomainDNSProviderLinkMutationService>(sp => new DomainDNSProviderLinkMutationService(
            sp.GetRequiredService<IDbContextFactory<AlreLioDbContext>>(),
            sp.GetRequiredService<IKeyManagementCore>(),
            sp.GetRequiredService<IDNSProviderConnectionVerifier>()));
        // Unlike the two services above, this one takes only the context factory.
        services.AddSingleton<ICatalogueDNSRecordMutationService>(sp => new CatalogueDNSRecordMutationService(
            sp.GetRequiredService<IDbContextFactory<AlreLioDbContext>>()));
        // Named clients for RDAP and OpenSRS lookups; like the one above, they only configure a
        // name on the shared IHttpClientFactory.
        services.AddHttpClient("DomainRegistration.Rdap");
        services.AddHttpClient("DomainRegistration.OpenSrs");
        services.AddSingleton<IRegistrationTldSupportCatalog, RegistrationTldSupportCatalog>();
        services.AddSingleton<IRegistryRegistrationLookup, RegistryRegistrationLookupService>();
        services.AddSingleton<IRegistrationLookupSources, RegistrationLookupSources>();
        services.AddSingleton<IOpenSrsClient, OpenSrsClient>();
        services.AddSingleton<IRegistrarProviderConnectionVerifier, RegistrarProviderConnectionVerifier>();
        // Needs IKeyManagementCore but not the connection verifier, unlike the DNS provider
        // services.
        services.AddSingleton<ICatalogueRegistrarProviderMutationService>(sp => new CatalogueRegistrarProviderMutationService(
            sp.GetRequiredService<IDbContextFactory<AlreLioDbContext>>(),
            sp.GetRequiredService<IKeyManagementCore>()));
        // GetService is used instead of GetRequiredService for the refresh and configuration
        // services, so a missing registration passes null in and does not fail resolution. Both
        // refresh services are registered below, so only IAlreLioConfigurationService can
        // come back null here.
        services.AddSingleton<IRegistrarProviderDomainObservationService>(sp => new RegistrarProviderDomainObservationService(
            sp.GetRequiredService<IDbContextFactory<AlreLioDbContext>>(),
            sp.GetService<IDomainRegistrationRefreshService>(),
            sp.GetService<IDomainDnssecRefreshService>(),
            sp.GetService<IAlreLioConfigurationService>()));
        services.AddSingleton<IDomainRegistrarProviderQuery, DomainRegistrarProviderQuery>();
        services.AddSingleton<IRegistrarProviderDomainsSyncService, RegistrarProviderDomainsSyncService>();
        services.AddSingleton<IRegistrarRegistrationLookup, CompositeRegistrationLookupService>();
        services.AddSingleton<IDomainDnssecLookup, AuthoritativeDnssecProbeProvider>();
        services.AddSingleton<IOperatorAlarmQuery, OperatorAlarmQuery>();
        services.AddSingleton<IOperatorAlarmMutationService, OperatorAlarmMutationService>();
        services.AddSingleton<DomainRegistrationAlarmProducer>();
        services.AddSingleton<DomainDnssecAlarmProducer>();
        services.AddSingleton<IDomainRegistrationStateQuery, DomainRegistrationStateQuery>();
        services.AddSingleton<IDomainRegistrationStateMutationService, DomainRegistrationContactsAcknowledgeService>();
        services.AddSingleton<IDomainRegistrationRefreshService, DomainRegistrationRefreshService>();
        services.AddSingleton<IDomainDnssecStateQuery, DomainDnssecStateQuery>();
        services.AddSingleton<IDomainDnssecRefreshService, DomainDnssecRefreshService>();
        // This follows the same optional-resolution pattern as above. Since both refresh services
        // are registered just above, both arguments resolve to non-null instances in this
        // composition.
        services.AddSingleton<ICatalogueDomainMutationService>(sp => new CatalogueDomainMutationService(
            sp.GetRequiredService<IDbContextFactory<AlreLioDbContext>>(),
            sp.GetService<IDomainRegistrationRefreshService>(),
            sp.GetService<IDomainDnssecRefreshService>()));
        services.AddSingleton<ILinkedDNSRecordTaskCompletionService, LinkedDNSRecordTaskCompletionService>();
        services.AddSingleton<IOperatorAuditLogger, OperatorAuditLogger>();
        services.AddSingleton<IOperatorAuditQueryService, OperatorAuditQueryService>();
        // IKeyManagementCore is resolved with GetService here, so the authorizer can be built
        // without it. The repository and mutation services above, which use GetRequiredService,
        // cannot. The host environment and configuration come from the host's own registrations.
        services.AddSingleton<IManagementAuthorizer>(sp => new ManagementAuthorizer(
            sp.GetRequiredService<IHostEnvironment>(),
            sp.GetRequiredService<IConfiguration>(),
            sp.GetRequiredService<IDbContextFactory<AlreLioDbContext>>(),
            sp.GetService<IKeyManagementCore>(),
            sp.GetRequiredService<ILogger<ManagementAuthorizer>>()));
        services.AddSingleton<IDNSProviderConnectionVerifier, DNSProviderConnectionVerifier>();
        services.AddSingleton<IDNSRecordChangeSetService, DNSRecordChangeSetService>();
        // The nsupdate pusher is registered only by its concrete type, so consumers reach it by
        // asking for that class; IDNSRecordPushApplier resolves to the dispatching pusher instead.
        services.AddSingleton<NsupdateDNSRecordPusher>();
        services.AddSingleton<IDNSRecordPushApplier, DispatchingDNSRecordPusher>();
        services.AddSingleton<IDNSZoneApplyBatchService, DNSZoneApplyBatchService>();
        services.AddSingleton<IDNSZoneTransferCycleService, DNSZoneTransferCycleService>();
        // These sync interfaces are written with their full namespace because AlreLio.DNS.Sync is
        // not among the imports.
        services.AddSingleton<AlreLio.DNS.Sync.IDNSZoneDriftReportService, DNSZoneDriftReportService>();
        services.AddSingleton<AlreLio.DNS.Sync.IDNSSyncApplyTrackingTaskService, DNSSyncApplyTrackingTaskService>();
        services.AddSingleton<AlreLio.DNS.Sync.IDNSZoneSyncApplyWorkflow, DNSZoneSyncApplyWorkflow>();
        services.AddSingleton<AlreLio.DNS.Sync.IDNSSyncApplyQueryService, DNSSyncApplyQueryService>();
        services.AddSingleton<AlreLio.DNS.Sync.ISyncApplyAuditPublisher, SyncApplyAuditPublisher>();
        services.AddSingleton<ITaskRollbackRegistry, TaskRollbackExecutor>();
        services.AddSingleton<ITaskTrackingService, TaskTrackingService>();
        services.AddSingleton<ITaskProgressReporter, TaskProgressReporter>();
        services.AddSingleton<IAlreLioTaskRunCancellation, AlreLioTaskRunCancellationRegistry>();
        services.AddSingleton<ITaskStopService, TaskStopService>();
        services.AddSingleton<ITaskRetentionService, TaskRetentionService>();

        // The workers are registered only by concrete type, not as hosted services, so registering
        // them does not run them. In testing none are registered, and resolving any of them, or
        // anything that requires IDNSSyncApplyOrphanJanitorService, throws.
        if (!isTesting)
        {
            services.AddSingleton<IDNSSyncApplyOrphanJanitorService, DNSSyncApplyOrphanJanitorService>();
            services.AddSingleton<DNSZoneApplyWorker>();
            services.AddSingleton<DNSSyncApplyJanitor>();
            services.AddSingleton<DNSZoneTransferService>();
            services.AddSingleton<DNSRecordChangeSetWorker>();
            services.AddSingleton<CertificateIssuanceWorker>();
            services.AddSingleton<CertificateRevokeWorker>();
            services.AddSingleton<CertificateCaStatusRefreshWorker>();
            services.AddSingleton<CertificateCaStateReconcilerWorker>();
            services.AddSingleton<CertificateRekeyWorker>();
            services.AddSingleton<CertificateRenewalService>();
            services.AddSingleton<AgentGroupRefreshWorker>();
            services.AddSingleton<DomainRegistrationRefreshWorker>();
            services.AddSingleton<DomainRegistrationReconcilerWorker>();
            services.AddSingleton<DomainDnssecRefreshWorker>();
            services.AddSingleton<DomainDnssecReconcilerWorker>();
            services.AddSingleton<RegistrarProviderDomainsSyncWorker>();
            services.AddSingleton<RegistrarProviderDomainsReconcilerWorker>();
            services.AddSingleton<TaskRetentionJanitor>();
            services.AddSingleton<CloudHostProvisionTimeoutWorker>();
        }

        // Returns the same collection so calls can be chained.
        return services;
    }

    /// <summary>Applies schema; waits for database availability when configured.</summary>
    public static async Task ApplyAlreLioDatabaseStartupAsync(
        this IServiceProvider services,
        string connectionString,
        IConfiguration configuration,
        ILogger logger,
        CancellationToken cancellationToken = default)
    {
        // The raw connection string is still needed here, next to the factory, because it is
        // passed directly to the startup helpers.
        if (string.IsNullOrWhiteSpace(connectionString))
            throw new ArgumentException("PostgreSQL connection string is required.", nameof(connectionString));

        // This resolves the context factory that AddAlreLioPersistence registered; without that
        // registration GetRequiredService throws.
        var dbFactory = services.GetRequiredService<IDbContextFactory<AlreLioDbContext>>();
        // Reads the colon form first, then the same key with "__" separators, so
        // "AlreLio:DatabaseStartupMaxWaitSeconds" also matches
        // "AlreLio__DatabaseStartupMaxWaitSeconds". If neither is set, 0 is passed on, and
        // how 0 is treated is up to EnsureConnectivityAsync.
        var startupMaxWaitSeconds = configuration.GetValue<int?>(DatabaseStartupMaxWaitSecondsSection) ??
                                    configuration.GetValue<int?>(DatabaseStartupMaxWaitSecondsSection.Replace(":", "__")) ?? 0;
        // Connectivity is checked before the schema step so that step runs against a database that
        // answers.
        await PostgresStartupSupport.EnsureConnectivityAsync(connectionString, dbFactory, startupMaxWaitSeconds,
            logger, cancellationToken).ConfigureAwait(false);
        // Schema application comes next because the reconciliation steps below read and write
        // through contexts from the same factory.
        await PostgresStartupSupport.EnsureSchemaAppliedAsync(connectionString, dbFactory, logger, cancellationToken)
            .ConfigureAwait(false);
        var env = services.GetRequiredService<IHostEnvironment>();
        // This gate checks the host environment name, while AddAlreLioPersistence gates the
        // workers on its own isTesting flag. The two can disagree, so reconciliation may run in a
        // host where no workers are registered, or the reverse.
        if (!env.IsEnvironment("Testing"))
        {
            // Each reconciliation step has its own try block, so a failure in the first does not
            // skip the second, and neither stops startup. Because the catch takes every Exception,
            // a cancellation raised during these steps is also logged and the method returns
            // normally.
            try
            {
                // The service is resolved inside the try, so a failed resolution is logged as well
                // instead of propagating.
                var agentMutation = services.GetRequiredService<IAgentMutationService>();
                await AlreLioTaskStartupReconciliation.FailInFlightTasksAsync(
                        dbFactory,
                        agentMutation,
                        logger,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Alrelio task startup reconciliation failed; continuing host startup.");
            }

            try
            {
                // Resolution and the enqueue call share one try, so a missing refresh service and
                // a failed enqueue are both logged and startup continues.
                await services.GetRequiredService<IDomainRegistrationRefreshService>()
                    .EnqueueStartupReconciliationRefreshesAsync(cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Domain registration startup reconciliation enqueue failed; continuing host startup.");
            }
        }
    }
}
