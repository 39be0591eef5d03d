/*
 * Computes how many licensed client seats agents may use and turns that into a reason for refusing
 * a new agent. When licensing is not configured, the snapshot has enforcement off and no denial is
 * ever produced. Otherwise the seat limit comes from aggregating the hub's active bindings, and
 * the used count is the number of agents in the catalogue. GetAgentCreateDenialReasonAsync builds
 * a fresh snapshot on every call and checks it in a fixed order: product enabled, then seats above
 * zero, then room for one more agent.
 */
using Aurora.Licensing.ClientSDK;
using AlreLio.Api.Endpoints.Management;
using AlreLio.Api.Licensing;
using AlreLio.Configuration;
using AlreLio.Shared.Persistence.Certificate;

namespace AlreLio.Persistence;

/// <summary>
/// Enforces licensed client seats for registered agents.
/// </summary>
public sealed class AgentLicenseQuotaService : IAgentLicenseQuotaService
{
    private readonly IAlreLioLicensingOptions _licensingOptions;
    private readonly LicensingHubService _hub;
    private readonly IAgentCatalogueQuery _agentCatalogue;
    private readonly IHubLicenseValidationCoordinator _coordinator;

    public AgentLicenseQuotaService(
        IAlreLioLicensingOptions licensingOptions,
        LicensingHubService hub,
        IAgentCatalogueQuery agentCatalogue,
        IHubLicenseValidationCoordinator coordinator)
    {
        _licensingOptions = licensingOptions;
        _hub = hub;
        _agentCatalogue = agentCatalogue;
        _coordinator = coordinator;
    }

    public async Task<AgentLicenseQuotaSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        // Enforcement is switched off entirely here, so the hub and catalogue are not queried at
        // all.
        if (!_licensingOptions.Current.IsConfigured)
            return new AgentLicenseQuotaSnapshot { Enforced = false };

        var activeBindings = await _hub.ListActiveBindingsAsync(cancellationToken).ConfigureAwait(false);
        // The limits are summed across every active binding, so two bindings of 5 seats each give
        // a TotalClientSeats of 10.
        var limits = LicensingBindingPresentation.BuildAggregateLimits(activeBindings, _coordinator);
        var agents = await _agentCatalogue.ListAsync(cancellationToken).ConfigureAwait(false);

        // Used seats is the full catalogue count, so every listed agent occupies one seat.
        return new AgentLicenseQuotaSnapshot
        {
            Enforced = true,
            CertificatesProductEnabled = _coordinator.IsProductEnabled("alrelio-certificate"),
            MaxClientSeats = limits.TotalClientSeats,
            UsedClientSeats = agents.Count,
        };
    }

    public async Task<string?> GetAgentCreateDenialReasonAsync(CancellationToken cancellationToken = default)
    {
        var q = await GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        if (!q.Enforced)
            return null;
        // The product check comes first, so an unlicensed product reports this message even when
        // seats would be available.
        if (!q.CertificatesProductEnabled)
        {
            return "Certificates must be licensed before you can add agents. Activate a license under Administration -> Licensing.";
        }

        // A zero or negative seat total is reported separately from a full quota, so a licence
        // with no seats gets an upgrade hint rather than "limit reached".
        if (q.MaxClientSeats <= 0)
        {
            return "A Certificate license with client seats is required to add agents. Activate or upgrade a license under Administration -> Licensing.";
        }

        // Whether one more agent fits is decided by the snapshot's CanAddAgent, using the seat
        // numbers set above.
        if (!q.CanAddAgent)
        {
            return
                $"Agent limit reached ({q.MaxClientSeats}). " +
                "Remove an agent or increase client seats under Administration -> Licensing.";
        }

        return null;
    }
}
