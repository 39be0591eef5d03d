/*
 * Async contract with three separate yes-or-no checks for whether the DNS, certificate and Atlas
 * features are licensed.
 */
using System.Threading;
using System.Threading.Tasks;

namespace AlreLio.Api.Licensing;

public interface IAlreLioLicenseChecker
{
  Task<bool> IsDNSLicensedAsync(CancellationToken cancellationToken = default);

  Task<bool> IsCertificateLicensedAsync(CancellationToken cancellationToken = default);

  Task<bool> IsAtlasLicensedAsync(CancellationToken cancellationToken = default);
}
