using AlreLio.Shared.Persistence.Certificate;

using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Agent;

/// <summary>
/// Registers remote install services for core hosts.
/// </summary>
public static class AgentInstallServiceExtensions
{
    /// <summary>
    /// Registers <see cref="IAgentRemoteInstallService"/> for SSH-based installs.
    /// </summary>
    public static IServiceCollection AddAgentRemoteInstall(this IServiceCollection services)
    {
        // Both are singletons, so the service and executor must not hold per-request state.
        services.AddSingleton<IAgentRemoteInstallService, AgentRemoteInstallService>();
        services.AddSingleton<AgentRemoteInstallExecutor>();
        return services;
    }
}
