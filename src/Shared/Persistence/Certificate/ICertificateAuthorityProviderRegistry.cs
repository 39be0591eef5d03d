/*
 * Declares lookup of a certificate authority provider by its CaProviderKind.
 */
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence.Certificate;

public interface ICertificateAuthorityProviderRegistry
{
  ICertificateAuthorityProvider Get(CaProviderKind kind);
}
