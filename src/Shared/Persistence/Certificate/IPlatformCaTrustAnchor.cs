/*
 * Declares access to the platform CA certificate and an async call that loads it.
 */
using System.Security.Cryptography.X509Certificates;

namespace AlreLio.Shared.Persistence.Certificate;

public interface IPlatformCaTrustAnchor
{
  X509Certificate2 PlatformCa { get; }

  Task EnsureLoadedAsync(CancellationToken ct = default);
}
