/*
 * Registers the Atlas module's services in the dependency-injection container and exposes a
 * matching app-mapping hook. A ClickHouse connection string is resolved first, and registration
 * fails at once if none is available. That string is wrapped in an AtlasClickHouseOptions
 * singleton, and the factory registrations read it back from there for the stores and services
 * whose constructors take a raw string. Every service added directly here is a singleton.
 * Background workers are added only when not testing.
 */
using AlreLio.Atlas.Background;
using AlreLio.Atlas.Ingestion;
using AlreLio.Atlas.Ripe;
using AlreLio.Atlas.Services;
using AlreLio.Shared.Configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Atlas.Hosting;

public static class AtlasModuleExtensions
{
    /// <summary>
    /// Call this once while building the host. isTesting does two things: it allows a built-in
    /// local ClickHouse fallback, and it suppresses worker registration. Any exception is thrown
    /// here, before the container is built.
    /// </summary>
    public static IServiceCollection AddAlreLioAtlasModule(this IServiceCollection services, AtlasConfig atlasConfig, bool isTesting)
    {
        // The fallback applies only when the config returns null. With isTesting false, a null
        // result stays null and leads to the throw below. With isTesting true, the local
        // connection string shown is used instead.
        var clickHouseConnection = atlasConfig.ResolveClickHouseConnection()
            ?? (isTesting ? "Host=127.0.0.1;Port=8123;Database=atlas;Username=default;Password=" : null);
        // This check also rejects empty or whitespace strings coming from the config itself, which
        // the null-coalescing above lets through. A misconfigured host therefore stops at startup
        // instead of failing on its first query.
        if (string.IsNullOrWhiteSpace(clickHouseConnection))
        {
            throw new InvalidOperationException("Atlas ClickHouse connection is required.");
        }

        // One shared instance is registered, so every factory below reads the identical connection
        // string from the container.
        services.AddSingleton(new AtlasClickHouseOptions
        {
            ConnectionString = clickHouseConnection
        });
        // The caller's config instance is registered as is, so constructor-injected services and
        // the explicit factories all receive the same object.
        services.AddSingleton(atlasConfig);
        services.AddRipeAtlasApiHttpClient("AlreLio-Atlas/1.0");
        services.AddSingleton<IRipeAtlasMeasurementClient, RipeAtlasMeasurementClient>();
        services.AddSingleton<IRipeAtlasAnchorClient, RipeAtlasAnchorClient>();
        services.AddSingleton<IRipeAtlasProbeCatalogClient, RipeAtlasProbeCatalogClient>();
        services.AddSingleton<IAtlasRipeProbeCatalogCache, AtlasRipeProbeCatalogCache>();
        // A factory is needed because the constructor takes a plain string, which the container
        // cannot supply by type. The lambda runs on first resolution, and its result is then
        // cached as the singleton.
        services.AddSingleton<IAtlasHopRefinementSampleAggregator>(sp => new AtlasHopRefinementSampleAggregator(
            sp.GetRequiredService<AtlasClickHouseOptions>().ConnectionString,
            sp.GetRequiredService<AtlasConfig>()));
        services.AddSingleton<IAtlasTriangulationRttSampleStore>(sp => new AtlasTriangulationRttSampleStore(
            sp.GetRequiredService<AtlasClickHouseOptions>().ConnectionString,
            sp.GetRequiredService<AtlasConfig>()));
        services.AddSingleton<IAtlasTriangulationContributorBestRttService, AtlasTriangulationContributorBestRttService>();
        // This aggregator receives the store interface, so it shares the single store instance
        // registered just above instead of opening its own connection string.
        services.AddSingleton<IAtlasTriangulationSampleAggregator>(sp => new AtlasTriangulationSampleAggregator(
            sp.GetRequiredService<IAtlasTriangulationRttSampleStore>(),
            sp.GetRequiredService<AtlasConfig>()));
        services.AddSingleton<IAtlasGeoTriangulationService, AtlasGeoTriangulationService>();
        services.AddSingleton<IAtlasGeoTriangulationOrchestrator, AtlasGeoTriangulationOrchestrator>();
        services.AddSingleton<IAtlasGeoTriangulationTaskService, AtlasGeoTriangulationTaskService>();
        services.AddSingleton<IAtlasPopRipeBootstrapService, AtlasPopRipeBootstrapService>();
        services.AddSingleton<IAtlasMeshPathTraceTaskService, AtlasMeshPathTraceTaskService>();
        services.AddSingleton<IAtlasPopPathTracePlanService, AtlasPopPathTracePlanService>();
        services.AddSingleton<IAtlasPopPathTraceDiagnosticsService, AtlasPopPathTraceDiagnosticsService>();
        services.AddSingleton<IAtlasHopTriangulationService, AtlasHopTriangulationService>();
        services.AddSingleton<IAtlasAsnEnrichmentService, AtlasAsnEnrichmentService>();
        services.AddSingleton<IAtlasPtrResolutionService, AtlasPtrResolutionService>();
        services.AddSingleton<IAtlasHopDeviceClusterService, AtlasHopDeviceClusterService>();
        services.AddSingleton<IAtlasTracerouteHopGeolocationService, AtlasTracerouteHopGeolocationService>();
        services.AddSingleton<IAtlasHopGeoPopRttSanityService, AtlasHopGeoPopRttSanityService>();
        // This store needs only the connection string; it has no other dependencies.
        services.AddSingleton<IAtlasTracerouteStoreService>(sp => new AtlasTracerouteStoreService(
            sp.GetRequiredService<AtlasClickHouseOptions>().ConnectionString));
        services.AddSingleton<IAtlasGeoReferenceMutationService, AtlasGeoReferenceMutationService>();
        services.AddSingleton<IAtlasRipeHopGeolocationOrchestrator, AtlasRipeHopGeolocationOrchestrator>();
        services.AddSingleton<IAtlasRipeAnchorSyncService, AtlasRipeAnchorSyncService>();
        services.AddSingleton<IAtlasRipeProbeLandmarkSyncService, AtlasRipeProbeLandmarkSyncService>();
        services.AddSingleton<IAtlasRipeProbeIncrementalRefinementService, AtlasRipeProbeIncrementalRefinementService>();
        services.AddSingleton<IAtlasRipeIncrementalMeasurementService, AtlasRipeIncrementalMeasurementService>();
        services.AddSingleton<IAtlasGeoEstimateSelfHealingService, AtlasGeoEstimateSelfHealingService>();
        services.AddSingleton<IAtlasHopGeoRefinementSanityService, AtlasHopGeoRefinementSanityService>();
        services.AddSingleton<IAtlasPopPairHopRipeCorrelationService, AtlasPopPairHopRipeCorrelationService>();
        services.AddSingleton<IAtlasGeoCountryCoverageService, AtlasGeoCountryCoverageService>();
        services.AddSingleton<IAtlasGeoReferenceDiscoveryService, AtlasGeoReferenceDiscoveryService>();
        services.AddSingleton<IAtlasGeoReferenceSyncCycleService, AtlasGeoReferenceSyncCycleService>();
        services.AddSingleton<IAtlasHopDeviceClusterReconcileCycleService, AtlasHopDeviceClusterReconcileCycleService>();
        services.AddSingleton<IAtlasTracerouteHopDiscoveryListingService, AtlasTracerouteHopDiscoveryListingService>();
        services.AddSingleton<IAtlasHopDeviceDetailService, AtlasHopDeviceDetailService>();
        services.AddSingleton<IAtlasHopGeoTriangulationLaunchService, AtlasHopGeoTriangulationLaunchService>();
        // This is registered under its concrete type with no interface, so consumers must request
        // AtlasHopRefinementPlanOverlayStore itself.
        services.AddSingleton<AtlasHopRefinementPlanOverlayStore>();
        services.AddSingleton<IAtlasHopRefinementPlanner, AtlasHopRefinementPlanner>();
        services.AddSingleton<IAtlasStartupReconciliationService, AtlasStartupReconciliationService>();
        services.AddSingleton<IAtlasPathTraceScheduler, AtlasPathTraceScheduler>();
        services.AddSingleton<IAtlasPathVisualizationService, AtlasPathVisualizationService>();
        services.AddSingleton<IAtlasAgentMeshProfileService, AtlasAgentMeshProfileService>();
        // This is wired by hand with the connection string plus ten resolved services, passed
        // positionally. If the constructor's parameters change, this list must change in the same
        // order. Because singletons resolve lazily, it does not matter that some dependencies,
        // such as the planner and mesh profile service, are registered earlier or later in this
        // method.
        services.AddSingleton<IAtlasProbeResultIngestionService>(sp => new AtlasProbeResultIngestionService(
            sp.GetRequiredService<AtlasClickHouseOptions>().ConnectionString,
            sp.GetRequiredService<IAtlasTracerouteStoreService>(),
            sp.GetRequiredService<IAtlasTracerouteHopGeolocationService>(),
            sp.GetRequiredService<IAtlasHopGeoPopRttSanityService>(),
            sp.GetRequiredService<IAtlasGeoTriangulationTaskService>(),
            sp.GetRequiredService<IAtlasHopTriangulationService>(),
            sp.GetRequiredService<IAtlasHopRefinementPlanner>(),
            sp.GetRequiredService<IAtlasAgentMeshProfileService>(),
            sp.GetRequiredService<IAtlasTriangulationRttSampleStore>(),
            sp.GetRequiredService<IAtlasTriangulationContributorBestRttService>(),
            sp.GetRequiredService<IAtlasGeoTriangulationService>()));
        services.AddSingleton<IAtlasMeasurementPlanner, AtlasMeasurementPlanner>();
        services.AddSingleton<IAtlasMeasurementPlanListingService, AtlasMeasurementPlanListingService>();
        services.AddSingleton<IAtlasOperationsService, AtlasOperationsService>();
        services.AddSingleton<IAtlasTriangulationPendingListingService, AtlasTriangulationPendingListingService>();
        services.AddSingleton<IAtlasConfidenceScorer, AtlasConfidenceScorer>();
        services.AddSingleton<IAtlasSeverityCalculator, AtlasSeverityCalculator>();
        services.AddSingleton<IAtlasIncidentCorrelator, AtlasIncidentCorrelator>();
        services.AddSingleton<IAtlasPopClassificationService, AtlasPopClassificationService>();
        services.AddSingleton<IAtlasPathChangeDetector, AtlasPathChangeDetector>();
        services.AddSingleton<IAtlasRegionMutationService, AtlasRegionMutationService>();
        services.AddSingleton<IAtlasPopMutationService, AtlasPopMutationService>();
        services.AddSingleton<IAtlasSubnetMutationService, AtlasSubnetMutationService>();
        services.AddSingleton<IAtlasPopMatrixService, AtlasPopMatrixService>();
        services.AddSingleton<IAtlasPopPairHopGeoResetService, AtlasPopPairHopGeoResetService>();
        services.AddSingleton<IAtlasTriangulationContributorService, AtlasTriangulationContributorService>();
        // Like the overlay store, this is available only by its concrete type.
        services.AddSingleton<AtlasReachabilityAlarmProducer>();
        services.AddSingleton<IAtlasGeoReferenceHealthService, AtlasGeoReferenceHealthService>();
        services.AddSingleton<IAtlasMeasurementPlanRefreshService, AtlasMeasurementPlanRefreshService>();
        // The buffer is handed the same ingestion-service singleton built by the factory above. It
        // is resolved on first use, not at this line.
        services.AddSingleton<IAtlasProbeIngestionBuffer>(sp => new DirectAtlasProbeIngestionBuffer(
            sp.GetRequiredService<IAtlasProbeResultIngestionService>()));

        // Worker registration is delegated and happens only outside testing, so a test host gets
        // the services without the background workers.
        if (!isTesting)
        {
            AtlasWorkerRegistration.AddAtlasWorkers(services);
        }

        // The same collection is returned so further registrations can be chained.
        return services;
    }

    /// <summary>
    /// This adds no endpoints or middleware. It returns the app it was given, so calls can still
    /// chain.
    /// </summary>
    public static WebApplication MapAlreLioAtlasModule(this WebApplication app)
        => app;
}

/// <summary>
/// Carries the resolved ClickHouse connection string. The instance built in AddAlreLioAtlasModule
/// never holds a blank value, because of the check made before it is created.
/// </summary>
public sealed class AtlasClickHouseOptions
{
    /// <summary>
    /// The required modifier forces the property to be set in the object initializer, and init
    /// prevents it from being changed after construction.
    /// </summary>
    public required string ConnectionString { get; init; }
}
