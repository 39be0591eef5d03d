/*
 * Creates, stores and serves the CA that signs agent identity certificates.
 * EnsureAgentIdentityCaExistsAsync first ensures the platform CA exists. If no agent identity CA
 * row is present, it has the platform CA sign a new one, encrypts the private key through the key
 * management core and saves the key and the certificate. Both read methods call it first and then
 * use the newest row by creation time: one returns certificates, the other decrypts the private
 * key for signing.
 */
using AlreLio.Kmc;
using Microsoft.EntityFrameworkCore;
using AlreLio.Data.Persistence.Dns;
using AlreLio.Shared.Crypto;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using System.Security.Cryptography.X509Certificates;

namespace AlreLio.Data.Persistence.Certificate;

public sealed class AgentIdentityCaService : IAgentIdentityCaService
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly IPlatformCaService _platformCa;
    private readonly PlatformCaKeyMaterial _platformCaKeyMaterial;
    private readonly IKeyManagementCore _kmc;
    private const string DefaultDn = "CN=AlreLio Agent Identity CA";

    public AgentIdentityCaService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IPlatformCaService platformCa,
        PlatformCaKeyMaterial platformCaKeyMaterial,
        IKeyManagementCore kmc)
    {
        _dbFactory = dbFactory;
        _platformCa = platformCa;
        _platformCaKeyMaterial = platformCaKeyMaterial;
        _kmc = kmc;
    }

    public async Task EnsureAgentIdentityCaExistsAsync(CancellationToken ct = default)
    {
        await _platformCa.EnsurePlatformCaExistsAsync(ct).ConfigureAwait(false);

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // An existing row of any age or validity leaves the store unchanged.
        var hasRow = await db.AgentIdentityCertificateAuthorities.AnyAsync(ct).ConfigureAwait(false);
        if (hasRow)
            return;

        var (platformPkcs8, platformCertDer) = await _platformCaKeyMaterial.LoadAsync(ct).ConfigureAwait(false);
        // The newest platform CA row supplies the parent id stored on the new CA.
        var platformCa = await db.PlatformCertificateAuthorities
            .AsNoTracking()
            .OrderByDescending(x => x.CreatedAtUtc)
            .FirstAsync(ct)
            .ConfigureAwait(false);

        var (pkcs8, certDer) = PlatformCaCrypto.CreateAgentIdentityCa(
            platformPkcs8,
            platformCertDer,
            DefaultDn,
            10);

        // The certificate is parsed only to read its SHA-256 thumbprint and validity dates;
        // NotBefore and NotAfter come back in local time and are converted to UTC.
        using var cert = X509CertificateLoader.LoadCertificate(certDer);
        // The id is generated up front so the same value goes into the secret and the CA row's
        // foreign key; one SaveChangesAsync then writes both together.
        var keySecretId = Guid.NewGuid();
        var keySecret = EncryptedSecretFactory.CreateSecret(
            _kmc,
            "system",
            "agent-identity-ca-key",
            keySecretId,
            pkcs8);
        db.EncryptedSecrets.Add(keySecret);

        db.AgentIdentityCertificateAuthorities.Add(new AgentIdentityCertificateAuthorityEntity
        {
            Id = Guid.NewGuid(),
            DistinguishedName = DefaultDn,
            ThumbprintSha256 = PlatformCaCrypto.ComputeThumbprintSha256(cert),
            CertificateDer = certDer,
            NotBeforeUtc = cert.NotBefore.ToUniversalTime(),
            NotAfterUtc = cert.NotAfter.ToUniversalTime(),
            IdCaKeySecret = keySecretId,
            CaKeySecret = keySecret,
            IdPlatformCa = platformCa.Id,
            CreatedAtUtc = DateTime.UtcNow
        });

        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task<(byte[] RootCaDer, byte[] ChainDer)> GetTrustChainDerAsync(
        CancellationToken ct = default)
    {
        await EnsureAgentIdentityCaExistsAsync(ct).ConfigureAwait(false);
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Include loads the signing platform CA, whose certificate is returned second, after the
        // agent identity CA certificate.
        var row = await db.AgentIdentityCertificateAuthorities
            .AsNoTracking()
            .Include(x => x.PlatformCa)
            .OrderByDescending(x => x.CreatedAtUtc)
            .FirstAsync(ct)
            .ConfigureAwait(false);
        return (row.CertificateDer, row.PlatformCa.CertificateDer);
    }

    public async Task<(byte[] RootCaDer, byte[] ChainDer)> LoadSigningMaterialAsync(
        CancellationToken ct = default)
    {
        await EnsureAgentIdentityCaExistsAsync(ct).ConfigureAwait(false);
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var row = await db.AgentIdentityCertificateAuthorities
            .Include(x => x.CaKeySecret)
            .OrderByDescending(x => x.CreatedAtUtc)
            .FirstAsync(ct)
            .ConfigureAwait(false);

        var secret = row.CaKeySecret;
        // The stored fields are copied back into an EncryptedBlob to recover the PKCS#8 private
        // key. That key is returned first and the CA certificate DER second.
        var pkcs8 = _kmc.Decrypt(new EncryptedBlob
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

        return (pkcs8, row.CertificateDer);
    }
}
