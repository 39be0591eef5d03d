namespace AlreLio.Data.Persistence.Host;

using AlreLio.Api.Licensing;
using Aurora.Licensing.ClientSDK;
using Microsoft.EntityFrameworkCore;
using AlreLio.Shared.Persistence.Catalogue;

/// <summary>
/// Counts managed DNS zones and providers against active alrelio licences.
/// </summary>
/// <param name="hub">Active subscription bindings from the hub licensing SDK.</param>
/// <param name="dbFactory">Database context factory for catalogue counts.</param>
/// <param name="coordinator">Binding validation decisions.</param>
public sealed class DNSLicenseQuotaService(
    LicensingHubService hub,
    IDbContextFactory<AlreLioDbContext> dbFactory,
    IHubLicenseValidationCoordinator coordinator) : IDNSLicenseQuotaService
{
    /// <inheritdoc />
    public async Task<DNSLicenseQuotaSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        var bindings = await hub.ListActiveBindingsAsync(cancellationToken).ConfigureAwait(false);
        return await GetSnapshotFromBindingsAsync(bindings, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<DNSLicenseQuotaSnapshot> GetSnapshotFromBindingsAsync(
        IReadOnlyList<HubBindingState> bindings,
        CancellationToken cancellationToken = default)
    {
        // Only bindings whose product slug matches "alrelio-dns" exactly, with ordinal
        // comparison, count toward DNS limits.
        var dnsBindings = bindings
            .Where(b => string.Equals(b.ProductSlug, "alrelio-dns", StringComparison.Ordinal))
            .Where(b => IsOperationalDNSBinding(b.IdSubscription))
            .ToList();

        // With no usable DNS binding, the snapshot is marked unenforced, and both denial methods
        // then return null.
        if (dnsBindings.Count == 0)
        {
            return new DNSLicenseQuotaSnapshot { Enforced = false };
        }

        // Limits from all operational bindings are added together. For example, two bindings
        // allowing 10 and 5 zones give a limit of 15.
        var maxZones = dnsBindings.Sum(b => LicensingEntitlementLimits.DNSZones(b.LicenseAssertion?.Entitlements));
        var maxProviders = dnsBindings.Sum(b => LicensingEntitlementLimits.DNSProviders(b.LicenseAssertion?.Entitlements));

        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Every zone and provider row is counted, not just those added under a given licence.
        var usedZones = await db.DNSDomains.CountAsync(cancellationToken).ConfigureAwait(false);
        var usedProviders = await db.DNSProviders.CountAsync(cancellationToken).ConfigureAwait(false);

        return new DNSLicenseQuotaSnapshot
        {
            Enforced        = true,
            MaxDNSZones     = maxZones,
            MaxDNSProviders = maxProviders,
            UsedDNSZones    = usedZones,
            UsedDNSProviders = usedProviders
        };
    }

    /// <inheritdoc />
    public async Task<string?> GetZoneCreateDenialReasonAsync(CancellationToken cancellationToken = default)
    {
        var snapshot = await GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        // Null means creation is allowed; a string is the reason shown to the user.
        if (!snapshot.Enforced || snapshot.CanAddDNSZone)
            return null;

        return $"DNS zone limit reached ({snapshot.UsedDNSZones} of {snapshot.MaxDNSZones}). "
               + "Increase dns_zones on the subscription license or remove a domain.";
    }

    /// <summary>
    /// True when the binding may admit new DNS zones/providers. A binding in the
    /// licence-lost window (grace would-block / blocked) must not, regardless of the
    /// cached entitlement. Bindings with no coordinator status yet are admitted.
    /// </summary>
    private bool IsOperationalDNSBinding(Guid idSubscription)
    {
        var status = coordinator.GetBindingStatus(idSubscription);
        // A binding with no recorded status yet is admitted.
        return status is null
               || status.Phase is HubLicenseOperationalPhase.Active
               or HubLicenseOperationalPhase.GracePeriodActive;
    }

    /// <inheritdoc />
    public async Task<string?> GetProviderCreateDenialReasonAsync(CancellationToken cancellationToken = default)
    {
        var snapshot = await GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        if (!snapshot.Enforced || snapshot.CanAddDNSProvider)
            return null;

        return $"DNS provider limit reached ({snapshot.UsedDNSProviders} of {snapshot.MaxDNSProviders}). "
               + "Increase dns_providers on the subscription license or remove a provider.";
    }
}
