/*
 * Combines stored hub bindings with the coordinator's live validation status to build the
 * licensing page's per-binding rows and per-product totals. Both methods look up each binding's
 * status by subscription id, and a missing status means the binding has not been validated yet.
 * BuildAggregateLimits keeps only the operational bindings, splits them by product slug and sums
 * each product's entitlement limits.
 */
using Aurora.Licensing.ClientSDK;
using AlreLio.Data.Persistence.Host;
using AlreLio.Shared.Licensing;
using Models;

namespace AlreLio.Api.Endpoints.Management;

/// <summary>Maps hub bindings and their validation state to the licensing page.</summary>
internal static class LicensingBindingPresentation
{
    /// <summary>
    /// Same admission rule as the DNS quota: a binding counts while it is active, in grace, or not
    /// validated yet.
    /// </summary>
    internal static LicensingAggregateLimitsResponse BuildAggregateLimits(
        IReadOnlyList<HubBindingState> bindings,
        IHubLicenseValidationCoordinator coordinator)
    {
        // Bindings in any phase other than Active or GracePeriodActive are dropped here, so their
        // entitlements add nothing to the totals.
        var operational = bindings
            .Where(b => IsOperational(coordinator.GetBindingStatus(b.IdSubscription)))
            .ToList();
        // Slugs are compared ordinally and case-sensitively. Each list holds one entry per
        // matching binding, and that entry is null when the binding carries no license assertion.
        var dns = Entitlements(operational, AlreLioProductSlugs.AlreLioDns);
        var certificates = Entitlements(operational, AlreLioProductSlugs.AlreLioCertificate);

        // Each total adds the per-binding values read by the LicensingEntitlementLimits selector,
        // for example two DNS bindings allowing 5 and 10 zones give TotalDNSZones 15.
        return new LicensingAggregateLimitsResponse
        {
            TotalDNSZones = dns.Sum(LicensingEntitlementLimits.DNSZones),
            TotalDNSProviders = dns.Sum(LicensingEntitlementLimits.DNSProviders),
            TotalCertificates = certificates.Sum(LicensingEntitlementLimits.CertificateCount),
            TotalClientSeats = certificates.Sum(LicensingEntitlementLimits.ClientSeats),
        };
    }

    internal static LicensingBindingListItemResponse MapBinding(
        HubBindingState binding,
        IHubLicenseValidationCoordinator coordinator)
    {
        // A null status becomes "Pending", and phases other than Active and GracePeriodActive
        // become "Invalid".
        var status = coordinator.GetBindingStatus(binding.IdSubscription);
        return new LicensingBindingListItemResponse
        {
            IdSubscription = binding.IdSubscription,
            ProductSlug = binding.ProductSlug,
            DisplayName = AlreLioProductSlugs.DisplayLabel(binding.ProductSlug),
            BoundAtUtc = binding.BoundAtUtc,
            ValidityStatus = status?.Phase switch
            {
                null => "Pending",
                HubLicenseOperationalPhase.Active => "Valid",
                HubLicenseOperationalPhase.GracePeriodActive => "Grace",
                _ => "Invalid",
            },
            ValidUntilUtc = status?.ValidUntilUtc,
            LastValidatedUtc = status?.LastValidatedUtc,
        };
    }

    /// <summary>
    /// A null status means no validation result yet, and it is still admitted, so a freshly bound
    /// subscription counts before its first check.
    /// </summary>
    private static bool IsOperational(HubLicenseBindingStatus? status)
        => status is null
           || status.Phase is HubLicenseOperationalPhase.Active or HubLicenseOperationalPhase.GracePeriodActive;

    private static List<SubscriptionLicenseDto?> Entitlements(List<HubBindingState> bindings, string productSlug)
        => bindings
            .Where(b => string.Equals(b.ProductSlug, productSlug, StringComparison.Ordinal))
            .Select(b => b.LicenseAssertion?.Entitlements)
            .ToList();
}
