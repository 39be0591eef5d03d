using AlreLio.Shared.Persistence.Catalogue;
using System.Security.Cryptography.X509Certificates;

namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>Bootstraps and exposes the built-in CA.</summary>
public interface IPlatformCaService
{
  /// <summary>
  /// Ensures the built-in CA exists.
  /// </summary>
  Task EnsurePlatformCaExistsAsync(CancellationToken ct = default);

  /// <summary>
  /// Returns the DER-encoded certificate of the built-in CA.
  /// </summary>
  Task<byte[]> GetCaCertificateDerAsync(CancellationToken ct = default);
}
