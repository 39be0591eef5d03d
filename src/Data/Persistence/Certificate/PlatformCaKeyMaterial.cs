/*
 * Reads the newest platform CA row with its linked encrypted key secret, rebuilds a KMC blob from
 * the stored fields and decrypts it. It returns the private key DER together with the CA
 * certificate DER, and each call opens its own short-lived database context.
 */
using AlreLio.Kmc;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Certificate;

/// <summary>
/// Loads and decrypts the platform CA private key DER from PostgreSQL using sealed KMC envelope storage.
/// </summary>
public sealed class PlatformCaKeyMaterial
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly IKeyManagementCore _kmc;

    public PlatformCaKeyMaterial(IDbContextFactory<AlreLioDbContext> dbFactory, IKeyManagementCore kmc)
    {
        _dbFactory = dbFactory;
        _kmc = kmc;
    }

    public async Task<(byte[] CaPrivateDer, byte[] CaDer)> LoadAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The most recently created CA row wins when several exist. No row at all throws instead
        // of returning empty arrays.
        var ca = await db.PlatformCertificateAuthorities
            .Include(x => x.CaKeySecret)
            .OrderByDescending(x => x.CreatedAtUtc)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException("Platform CA is not configured.");

        var secret = ca.CaKeySecret;
        // Each blob field comes straight from the stored secret, with AlgorithmVersion supplying
        // Version.
        var caPrivateDer = _kmc.Decrypt(new EncryptedBlob
        {
            TenantId = secret.TenantId,
            SecretType = secret.SecretType,
            KeyReference = secret.KeyReference,
            Version = secret.AlgorithmVersion,
            Nonce = secret.Nonce,
            Aad = secret.Aad,
            Ciphertext = secret.Ciphertext,
            Tag = secret.Tag
        });

        return (caPrivateDer, ca.CertificateDer);
    }
}
