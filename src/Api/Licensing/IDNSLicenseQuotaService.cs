/*
 * Async contract for the DNS licence quota: one snapshot read, plus separate denial-reason queries
 * for creating zones and for creating providers.
 */
using System.Threading;
using System.Threading.Tasks;

namespace AlreLio.Api.Licensing;

public interface IDNSLicenseQuotaService
{
  Task<DNSLicenseQuotaSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default);

  Task<string?> GetZoneCreateDenialReasonAsync(CancellationToken cancellationToken = default);

  Task<string?> GetProviderCreateDenialReasonAsync(CancellationToken cancellationToken = default);
}
