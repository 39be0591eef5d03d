/*
 * Holds DNS zone and provider counts against licensed limits and derives the remaining capacity
 * and whether one more of each may be added.
 */
namespace AlreLio.Api.Licensing;

public sealed class DNSLicenseQuotaSnapshot
{
    public bool Enforced { get; init; }

    public int MaxDNSZones { get; init; }
    public int MaxDNSProviders { get; init; }
    public int UsedDNSZones { get; init; }
    public int UsedDNSProviders { get; init; }

    /// <summary>
    /// Clamped at zero, so Max 3 with Used 5 gives 0; when not enforced this reports int.MaxValue.
    /// </summary>
    public int RemainingDNSZones =>
        Enforced
            ? Math.Max(0, MaxDNSZones - UsedDNSZones)
            : int.MaxValue;

    public int RemainingDNSProviders =>
        Enforced
            ? Math.Max(0, MaxDNSProviders - UsedDNSProviders)
            : int.MaxValue;

    public bool CanAddDNSZone =>
        !Enforced || UsedDNSZones < MaxDNSZones;

    public bool CanAddDNSProvider =>
        !Enforced || UsedDNSProviders < MaxDNSProviders;
}
