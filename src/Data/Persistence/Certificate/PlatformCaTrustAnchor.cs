/*
 * Keeps the platform CA certificate in memory after loading it once through the CA service.
 * EnsureLoadedAsync must finish before PlatformCa is read, because until then the property throws.
 */
using AlreLio.Shared.Persistence.Certificate;
using System.Security.Cryptography.X509Certificates;

namespace AlreLio.Data.Persistence.Certificate;

/// <summary>
/// Platform CA trust anchor; lazy-loads the platform CA certificate on first use.
/// </summary>
public sealed class PlatformCaTrustAnchor : IPlatformCaTrustAnchor
{
    private readonly IPlatformCaService _platformCaService;
    private X509Certificate2? _platformCa;
    private readonly SemaphoreSlim _loadLock = new(1, 1);

    public PlatformCaTrustAnchor(IPlatformCaService platformCa)
    {
        _platformCaService = platformCa;
    }

    public X509Certificate2 PlatformCa =>
        _platformCa ?? throw new InvalidOperationException("Platform CA trust anchor is not loaded yet.");

    public async Task EnsureLoadedAsync(CancellationToken ct = default)
    {
        // This fast path avoids the lock once the certificate is loaded. The repeated check inside
        // the lock handles a load that another caller completed while this one waited.
        if (_platformCa is not null)
            return;

        await _loadLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_platformCa is not null)
                return;

            // Creation runs before the fetch, so a fresh database gets a CA instead of the fetch
            // throwing.
            await _platformCaService.EnsurePlatformCaExistsAsync(ct).ConfigureAwait(false);
            var caDer = await _platformCaService.GetCaCertificateDerAsync(ct).ConfigureAwait(false);
            _platformCa = X509CertificateLoader.LoadCertificate(caDer);
        }
        finally
        {
            _loadLock.Release();
        }
    }
}
