/*
 * Maps CA provider kinds to provider instances, built once in the constructor. Only the native
 * ACME provider is registered, so lookups for any other kind throw.
 */
using AlreLio.Shared.Persistence.Certificate;

namespace AlreLio.Data.Persistence.Certificate;

/// <summary>Registry of built-in CA providers (native ACME today).</summary>
public sealed class CertificateAuthorityProviderRegistry : ICertificateAuthorityProviderRegistry
{
    private readonly IReadOnlyDictionary<CaProviderKind, ICertificateAuthorityProvider> _providers;

    public CertificateAuthorityProviderRegistry(AcmeNativeProvider acmeNative)
    {
        _providers = new Dictionary<CaProviderKind, ICertificateAuthorityProvider>
        {
            [CaProviderKind.AcmeNative] = acmeNative
        };
    }

    public ICertificateAuthorityProvider Get(CaProviderKind kind)
    {
        // Throwing instead of returning null makes a catalogue entry that names an unregistered
        // kind fail at lookup time.
        if (!_providers.TryGetValue(kind, out var provider))
        {
            throw new InvalidOperationException($"No certificate authority provider registered for {kind}.");
        }

        return provider;
    }
}
