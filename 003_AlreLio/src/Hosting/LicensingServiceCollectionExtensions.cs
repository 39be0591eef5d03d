using Aurora.Licensing.ClientSDK;
using AlreLio.Api.Licensing;
using AlreLio.Background;
using AlreLio.Configuration;
using AlreLio.Persistence;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Hosting;

public static class LicensingServiceCollectionExtensions
{
    /// <summary>
    /// Hub licensing: conf-driven options, the licensing client and its validation coordinator,
    /// the licence checker and agent quota over it, the licensed-worker registry and coordinator,
    /// and the revalidation runner with its always-on worker.
    /// </summary>
    public static IServiceCollection AddAlreLioLicensing(this IServiceCollection services)
    {
        services.AddSingleton<IAlreLioLicensingOptions, AlreLioLicensingOptionsProvider>();
        services.AddSingleton<LicensingHubService>();
        services.AddSingleton<IHubLicenseValidationCoordinator, HubLicenseValidationCoordinator>();
        services.AddSingleton<IAlreLioLicenseChecker, HubLicenseChecker>();
        services.AddSingleton<IAgentLicenseQuotaService, AgentLicenseQuotaService>();
        services.AddSingleton<ILicensedBackgroundWorkRegistry, LicensedBackgroundWorkCatalog>();
        services.AddSingleton<ILicensedBackgroundWorkCoordinator, LicensedBackgroundWorkCoordinator>();
        services.AddSingleton<IHubLicenseRevalidationTaskRunner, HubLicenseRevalidationTaskRunner>();
        services.AddSingleton<DeferredHubLicenseValidationWorker>();
        return services;
    }
}
