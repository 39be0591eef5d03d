/*
 * Declares a callback that takes the id of an issued certificate and the id of its request.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence.Certificate;

public interface ICertificateIssuanceCompletionHandler
{
  Task OnCertificateIssuedAsync(Guid certificateId, Guid requestId, CancellationToken ct = default);
}
