/*
 * Async create, update and delete for catalogue certificates; update and delete find the
 * certificate by its primary DNS name.
 */
using System.Threading;
using System.Threading.Tasks;
using AlreLio.Shared.Persistence.Requests;

namespace AlreLio.Shared.Persistence;

public interface ICatalogueCertificateMutationService
{
  Task CreateAsync(CreateCertificateRequest request, CancellationToken ct = default);

  Task UpdateAsync(string primaryDNSName, UpdateCertificateRequest request, CancellationToken ct = default);

  Task DeleteAsync(string primaryDNSName, CancellationToken ct = default);
}
