/*
 * Creates the platform CA once and serves its certificate. EnsurePlatformCaExistsAsync returns at
 * once when any CA row exists. Otherwise it generates a CA key and certificate, seals the key
 * through KMC as an encrypted secret, and stores that secret with a CA row holding the certificate
 * and its metadata. GetCaCertificateDerAsync returns the certificate of the newest CA row and
 * throws when none exists, so creation has to happen first.
 */
using AlreLio.Data.Persistence.Dns;
using AlreLio.Kmc;
using AlreLio.Shared.Crypto;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography.X509Certificates;

namespace AlreLio.Data.Persistence.Certificate;

/// <summary>
/// PostgreSQL-backed platform CA lifecycle and CA certificate fetch for intermediate issuance.
/// </summary>
public sealed class PlatformCaService : IPlatformCaService
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly IKeyManagementCore _kmc;
    private const string DefaultCaDn = "CN=AlreLio Platform CA";

    public PlatformCaService(IDbContextFactory<AlreLioDbContext> dbFactory, IKeyManagementCore kmc)
    {
        _dbFactory = dbFactory;
        _kmc = kmc;
    }

    public async Task EnsurePlatformCaExistsAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Creation is skipped when any CA row exists, whatever its validity dates.
        var hasCa = await db.PlatformCertificateAuthorities.AnyAsync(ct).ConfigureAwait(false);
        if (hasCa)
            return;

        var (caPrivateDer, caCertDer) = PlatformCaCrypto.CreateCaKeyAndCertificate(DefaultCaDn, 10);
        using var cert = X509CertificateLoader.LoadCertificate(caCertDer);

        // The id is chosen up front so the secret and the CA row's foreign key agree before
        // anything is saved.
        var caKeySecretId = Guid.NewGuid();
        // The key is sealed under the "system" tenant with secret type "platform-ca-key", and the
        // CA private key DER is what gets encrypted.
        var encrypted = EncryptedSecretFactory.CreateSecret(_kmc, "system", "platform-ca-key", caKeySecretId, caPrivateDer);
        db.EncryptedSecrets.Add(encrypted);

        db.PlatformCertificateAuthorities.Add(new PlatformCertificateAuthorityEntity
        {
            Id = Guid.NewGuid(),
            DistinguishedName = DefaultCaDn,
            ThumbprintSha256 = PlatformCaCrypto.ComputeThumbprintSha256(cert),
            CertificateDer = caCertDer,
            NotBeforeUtc = cert.NotBefore.ToUniversalTime(),
            NotAfterUtc = cert.NotAfter.ToUniversalTime(),
            IdCaKeySecret = caKeySecretId,
            CaKeySecret = encrypted,
            CreatedAtUtc = DateTime.UtcNow
        });

        // A single save writes both the secret and the CA row.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task<byte[]> GetCaCertificateDerAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // This is a read-only query, so nothing is tracked. It uses the same
        // newest-by-CreatedAtUtc rule as the key material loader, so both return the same CA.
        var ca = await db.PlatformCertificateAuthorities.AsNoTracking()
            .OrderByDescending(x => x.CreatedAtUtc)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException("Platform CA is not configured.");
        return ca.CertificateDer;
    }
}
