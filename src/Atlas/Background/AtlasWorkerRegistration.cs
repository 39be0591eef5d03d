/*
 * Keeps one ordered list of Atlas worker types and uses it twice. AddAtlasWorkers registers each
 * type as a singleton in the service collection. LaunchAtlasWorkers later resolves each type from
 * the built provider and appends it to a caller-supplied list of DedicatedThreadWorker.
 * AddAtlasWorkers must run before the provider is built, because resolution only finds types that
 * were registered there.
 */
using AlreLio.Atlas.Background.Workers;
using AlreLio.Shared.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Atlas.Background;

/// <summary>
/// Single registration point for Atlas background workers. Infrastructure wiring calls
/// <see cref="AddAtlasWorkers"/> and <see cref="LaunchAtlasWorkers"/> without listing each type.
/// </summary>
internal static class AtlasWorkerRegistration
{
    /// <summary>
    /// Adding a worker means adding its type here, and array order is the order in which the
    /// workers are appended to the launch list.
    /// </summary>
    internal static readonly Type[] WorkerTypes =
    [
        typeof(AtlasMeasurementPlanRefreshWorker),
        typeof(AtlasIncidentReconcilerWorker),
        typeof(AtlasPopClassificationWorker),
        typeof(AtlasGeoTriangulationReconcilerWorker),
        typeof(AtlasGeoTriangulationTaskWorker),
        typeof(AtlasGeoReferenceSyncWorker),
        typeof(AtlasMeshPathTraceReconcilerWorker),
        typeof(AtlasMeshPathTraceTaskWorker),
        typeof(AtlasRipeIncrementalMeasurementWorker),
        typeof(AtlasPopPairHopRipeCorrelationTaskWorker),
        typeof(AtlasPopPairHopGeoResetTaskWorker),
        typeof(AtlasGeoEstimateSelfHealingWorker),
        typeof(AtlasHopGeoRefinementSanityWorker),
        typeof(AtlasHopDeviceClusterReconcilerWorker),
        typeof(AtlasGeoReferenceHealthWorker),
        typeof(AtlasHopRefinementPlannerWorker),
        typeof(AtlasGeoReferenceDiscoveryWorker),
        typeof(AtlasDiagnosticEscalationWorker),
    ];

    internal static void AddAtlasWorkers(IServiceCollection services)
    {
        foreach (var workerType in WorkerTypes)
        {
            services.AddSingleton(workerType);
        }
    }

    internal static void LaunchAtlasWorkers(IServiceProvider serviceProvider, IList<DedicatedThreadWorker> target)
    {
        foreach (var workerType in WorkerTypes)
        {
            AddWorker(serviceProvider, target, workerType);
        }
    }

    private static void AddWorker(IServiceProvider serviceProvider, IList<DedicatedThreadWorker> workers, Type workerType)
    {
        // GetService returns null for an unregistered type, and the pattern test also rejects a
        // resolved object that is not a DedicatedThreadWorker, so such entries are skipped without
        // error.
        if (serviceProvider.GetService(workerType) is DedicatedThreadWorker worker)
        {
            workers.Add(worker);
        }
    }
}
