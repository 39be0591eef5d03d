/*
 * Builds a CertificateInfo from one issuance directory, resolved from its relative path under the
 * configured storage root. Only cert.pem is read: its SAN DNS names and its NotAfter date give the
 * names, the expiry and the day count. The chain, full chain and key paths are composed without
 * checking that those files exist.
 */
using System.Security.Cryptography.X509Certificates;
using AlreLio.Acme;
using AlreLio.Core.Storage;
using AlreLio.Shared.Certificate;
using AlreLio.Shared.Contracts;

namespace AlreLio.Data.Persistence.Certificate;

/// <summary>
/// Reads the PEM files of one stored issuance (cert.pem, chain.pem, fullchain.pem, privkey.pem
/// under the storage root). Returns null when cert.pem is not there; callers answer 404 then.
/// </summary>
public sealed class CertificateStorageMaterialLoader(IAcmeStoragePaths storagePaths) : ICertificateStorageMaterialLoader
{
    /// <summary>Same window as the certificate list's ExpiringSoon flag.</summary>
    private const int ExpiringSoonDays = 30;

    public async Task<CertificateInfo> LoadFromStorageRelativePathAsync(
        string primaryDNSName,
        string storageRelativePath,
        CancellationToken ct = default)
    {
        var directory = CertificateStoragePaths.ResolveAbsoluteDirectory(
            storagePaths.GetResolvedStoragePath(),
            storageRelativePath);
        var certificatePath = Path.Combine(directory, "cert.pem");
        // The null result goes out through a non-nullable return type, so callers have to test for
        // null themselves.
        if (!File.Exists(certificatePath))
        {
            return null!;
        }

        using var certificate = X509Certificate2.CreateFromPem(
            await File.ReadAllTextAsync(certificatePath, ct).ConfigureAwait(false));
        // Collects DNS names from every SAN extension and ignores other SAN entry types; a
        // certificate with no SAN gives an empty list.
        var dnsNames = certificate.Extensions
            .OfType<X509SubjectAlternativeNameExtension>()
            .SelectMany(san => san.EnumerateDnsNames())
            .ToList();
        var expiry = certificate.NotAfter.ToUniversalTime();
        // Days are rounded down: 30.5 days left gives 30, which is still expiring soon, and an
        // expired certificate gives a negative count that also counts as expiring soon.
        var days = (int)Math.Floor((expiry - DateTime.UtcNow).TotalDays);
        return new CertificateInfo
        {
            DNSNames = dnsNames,
            PrimaryDNSName = primaryDNSName,
            ExpiryDate = expiry,
            CertificatePath = certificatePath,
            PrivateKeyPath = Path.Combine(directory, "privkey.pem"),
            ChainPath = Path.Combine(directory, "chain.pem"),
            FullChainPath = Path.Combine(directory, "fullchain.pem"),
            IsExpiringSoon = days <= ExpiringSoonDays,
            DaysUntilExpiry = days
        };
    }
}
