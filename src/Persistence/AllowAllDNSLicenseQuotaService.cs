/*
 * DNS quota service with no limits: the snapshot always has enforcement off, and zone and provider
 * creation are never refused.
 */
using AlreLio.Api.Licensing;

namespace AlreLio.Persistence;

/// <summary>Quota service that never enforces limits.</summary>
public sealed class AllowAllDNSLicenseQuotaService : IDNSLicenseQuotaService
{
    private static readonly DNSLicenseQuotaSnapshot Unenforced = new() { Enforced = false };

    public Task<DNSLicenseQuotaSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(Unenforced);

    /// <summary>
    /// Returning null means the zone may be created.
    /// </summary>
    public Task<string?> GetZoneCreateDenialReasonAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<string?>(null);

    public Task<string?> GetProviderCreateDenialReasonAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<string?>(null);
}
