/*
 * Provisions monitoring for one domain in two steps: it ensures the domain's state row exists,
 * then starts an initial refresh requested by "system". Registration and DNSSEC monitoring each
 * get their own method. A null service skips provisioning entirely. A refresh conflict exception
 * is swallowed, so provisioning still completes when a refresh is already under way.
 */
using AlreLio.Shared.Persistence.Domain;

namespace AlreLio.Data.Persistence.Domain;

/// <summary>
/// Helper for provisioning a registered domain's registration / DNSSEC monitoring rows and
/// queueing its first check. A refresh that is already in progress is tolerated.
/// </summary>
internal static class DomainMonitoringProvisioner
{
    public static async Task ProvisionRegistrationMonitoringAsync(
        IDomainRegistrationRefreshService? registrationRefresh,
        Guid domainId,
        CancellationToken ct)
    {
        if (registrationRefresh is null)
        {
            return;
        }

        // The state row is ensured before the refresh is requested. An exception here propagates,
        // and the refresh call is skipped.
        await registrationRefresh.EnsureStateRowAsync(domainId, ct).ConfigureAwait(false);
        try
        {
            await registrationRefresh.StartRefreshAsync(
                domainId,
                requestedBy: "system",
                trigger: "initial",
                correlationId: null,
                ct).ConfigureAwait(false);
        }
        catch (DomainRegistrationRefreshConflictException)
        {
        }
    }

    public static async Task ProvisionDnssecMonitoringAsync(
        IDomainDnssecRefreshService? dnssecRefresh,
        Guid domainId,
        CancellationToken ct)
    {
        if (dnssecRefresh is null)
        {
            return;
        }

        // Same order as registration provisioning. Only DomainDnssecRefreshConflictException is
        // swallowed below; any other failure propagates.
        await dnssecRefresh.EnsureStateRowAsync(domainId, ct).ConfigureAwait(false);
        try
        {
            await dnssecRefresh.StartRefreshAsync(
                domainId,
                requestedBy: "system",
                trigger: "initial",
                correlationId: null,
                ct).ConfigureAwait(false);
        }
        catch (DomainDnssecRefreshConflictException)
        {
        }
    }
}
