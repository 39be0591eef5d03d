/*
 * Reads numeric limits by key from a subscription's custom limits, with fixed keys for DNS zones,
 * DNS providers, certificates and client seats.
 */
using Models;

namespace AlreLio.Data.Persistence.Host;

public static class LicensingEntitlementLimits
{
    /// <summary>
    /// Null entitlements, a missing dictionary or an absent key all give 0, and negative values are
    /// clamped, so -3 becomes 0 while 5 stays 5.
    /// </summary>
    public static int GetCustomLimit(SubscriptionLicenseDto? entitlements, string key)
    {
        if (entitlements?.CustomLimits is null)
            return 0;
        return entitlements.CustomLimits.TryGetValue(key, out var value)
            ? Math.Max(0, value)
            : 0;
    }

    public static int DNSZones(SubscriptionLicenseDto? entitlements) =>
        GetCustomLimit(entitlements, "dns_zones");

    public static int DNSProviders(SubscriptionLicenseDto? entitlements) =>
        GetCustomLimit(entitlements, "dns_providers");

    public static int CertificateCount(SubscriptionLicenseDto? entitlements) =>
        GetCustomLimit(entitlements, "certificate_count");

    public static int ClientSeats(SubscriptionLicenseDto? entitlements) =>
        GetCustomLimit(entitlements, "client_seats");
}
