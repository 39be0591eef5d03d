/*
 * Turns the certificate, chain and private key files named by a CertificateInfo into downloadable
 * bytes and a file name. ExportAsync is the single entry point. It normalizes the format, rejects
 * format and type pairs that the format rules disallow, and demands a keystore password for
 * PKCS#12 and JKS. It then dispatches to one exporter per format, with PEM as the fallback.
 * Exporters read the stored PEM files from disk on every call, parse keys through LoadPrivateKey
 * (RSA or ECDSA), and apply the shared PBE settings whenever a password encrypts a key.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using AlreLio.Shared.Contracts;

namespace AlreLio.Shared.Certificate;

/// <summary>
/// Exports stored certificate material in the requested download format.
/// </summary>
public static class CertificateDownloadExport
{
    /// <summary>
    /// Checked against string.Length, so it counts UTF-16 characters, spaces included. A password
    /// of only spaces is rejected earlier as blank, whatever its length.
    /// </summary>
    public const int MinimumPrivateKeyExportPasswordLength = 8;

    /// <summary>
    /// PBKDF2 iteration count shared by both encrypted PKCS#8 helpers, paired with AES-256-CBC and
    /// SHA-256. Raising it slows every password-protected key export.
    /// </summary>
    private const int PrivateKeyPbeIterations = 200_000;

    /// <summary>
    /// This member and the next two forward unchanged to CertificateDownloadFormatRules, so callers
    /// can reach the rules through this class.
    /// </summary>
    public static bool TypeIncludesPrivateKey(string downloadType)
    {
        return CertificateDownloadFormatRules.TypeIncludesPrivateKey(downloadType);
    }

    public static string NormalizeFormat(string? format)
    {
        return CertificateDownloadFormatRules.NormalizeFormat(format);
    }

    public static (string ContentType, string Extension) ContentTypeAndExtension(string format)
    {
        return CertificateDownloadFormatRules.ContentTypeAndExtension(format);
    }

    /// <summary>Throws when a required private key export password is missing or too short.</summary>
    public static void ValidatePrivateKeyExportPassword(string? password, bool required)
    {
        // When no password is required, a null or short password passes. A blank one later means
        // the key is left unencrypted.
        if (!required)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            throw new ArgumentException("A password is required to export the private key.");
        }

        if (password.Length < MinimumPrivateKeyExportPasswordLength)
        {
            throw new ArgumentException($"Password must be at least {MinimumPrivateKeyExportPasswordLength} characters.");
        }
    }

    /// <summary>Returns the exported bytes and the download file name.</summary>
    public static async Task<(byte[] Content, string FileName)> ExportAsync(
        CertificateInfo cert,
        string primaryDNSName,
        string downloadType,
        string? format,
        string? password,
        CancellationToken ct = default)
    {
        // Trimmed and lower-cased so that " Cert " matches "cert" in every later type check.
        string type = downloadType.Trim().ToLowerInvariant();
        // Throws ArgumentException for an unknown format before any file is read, and a null
        // format becomes pem.
        string normalizedFormat = NormalizeFormat(format);

        if (!CertificateDownloadFormatRules.IsFormatAllowedForType(normalizedFormat, type))
        {
            throw new ArgumentException(CertificateDownloadFormatRules.FormatNotAllowedMessage(normalizedFormat, type));
        }

        // Only pkcs12 and jks force a password here. PEM, DER and PKCS#8 accept none and then
        // export the key unencrypted.
        if (CertificateDownloadFormatRules.FormatRequiresKeystorePassword(normalizedFormat))
        {
            ValidatePrivateKeyExportPassword(password, true);
        }

        // NormalizeFormat only returns the six known values, so the default arm handles pem.
        return normalizedFormat switch
        {
            CertificateDownloadFormatRules.Pkcs12 => await ExportPkcs12Async(cert, primaryDNSName, type, password, ct).ConfigureAwait(false),
            CertificateDownloadFormatRules.Jks => await ExportJksAsync(cert, primaryDNSName, type, password, ct).ConfigureAwait(false),
            CertificateDownloadFormatRules.Der => await ExportDerAsync(cert, primaryDNSName, type, password, ct).ConfigureAwait(false),
            CertificateDownloadFormatRules.Pkcs7 => await ExportPkcs7Async(cert, primaryDNSName, type, ct).ConfigureAwait(false),
            CertificateDownloadFormatRules.Pkcs8 => await ExportPkcs8Async(cert, primaryDNSName, type, password, ct).ConfigureAwait(false),
            _ => await ExportPemAsync(cert, primaryDNSName, type, password, ct).ConfigureAwait(false)
        };
    }

    private static async Task<(byte[] Content, string FileName)> ExportPemAsync(
        CertificateInfo cert,
        string primaryDNSName,
        string type,
        string? password,
        CancellationToken ct)
    {
        // The bundle is the private key, then the certificate, then the full chain, with each file
        // read whole. A non-blank password replaces the key with encrypted PKCS#8 PEM before
        // joining.
        if (type is "concat" or "pem-bundle")
        {
            string privateKeyPem = await File.ReadAllTextAsync(cert.PrivateKeyPath, ct).ConfigureAwait(false);
            string certificatePem = await File.ReadAllTextAsync(cert.CertificatePath, ct).ConfigureAwait(false);
            string fullChainPem = await File.ReadAllTextAsync(cert.FullChainPath, ct).ConfigureAwait(false);

            if (!string.IsNullOrWhiteSpace(password))
            {
                privateKeyPem = EncryptPrivateKeyPem(privateKeyPem, password);
            }

            string bundle = CertificatePemFormatting.ConcatenatePrivkeyCertFullChain(privateKeyPem, certificatePem, fullChainPem);

            return (Encoding.UTF8.GetBytes(bundle), primaryDNSName + "-bundle.pem");
        }

        // For the remaining types, cert, chain, privkey/key and anything else map to their own
        // files, with unmatched types mapping to the full chain.
        string materialPath = ResolveMaterialPath(cert, type);

        // Only key types with a password are re-encoded. Every other case returns the file's bytes
        // exactly as stored.
        if (type is "privkey" or "key" && !string.IsNullOrWhiteSpace(password))
        {
            string encryptedPem = EncryptPrivateKeyPem(await File.ReadAllTextAsync(materialPath, ct).ConfigureAwait(false), password);

            return (Encoding.UTF8.GetBytes(encryptedPem), primaryDNSName + "-privkey.pem");
        }

        byte[] content = await File.ReadAllBytesAsync(materialPath, ct).ConfigureAwait(false);

        // The bundle types returned above, so the default arm names fullchain downloads.
        string suffix = type switch
        {
            "cert" => "cert",
            "chain" => "chain",
            "privkey" or "key" => "privkey",
            _ => "fullchain"
        };

        return (content, primaryDNSName + "-" + suffix + ".pem");
    }

    private static async Task<(byte[] Content, string FileName)> ExportDerAsync(
        CertificateInfo cert,
        string primaryDNSName,
        string type,
        string? password,
        CancellationToken ct)
    {
        // The allowed-type rules let only cert, privkey and key reach this method, so every type
        // other than cert is exported as a key.
        if (type == "cert")
        {
            using X509Certificate2 certificate = X509Certificate2.CreateFromPem(await File.ReadAllTextAsync(cert.CertificatePath, ct).ConfigureAwait(false));

            // RawData is the DER encoding of the certificate parsed from the PEM file. The private
            // key file is not read for this type.
            return (certificate.RawData, primaryDNSName + "-cert.der");
        }

        string privateKeyPem = await File.ReadAllTextAsync(cert.PrivateKeyPath, ct).ConfigureAwait(false);

        using AsymmetricAlgorithm key = LoadPrivateKey(privateKeyPem);

        // Without a password the key is plain PKCS#8 DER. With one it is encrypted PKCS#8 DER
        // using the shared PBE settings.
        byte[] der = string.IsNullOrWhiteSpace(password) ? ExportPlainPkcs8Der(key) : ExportEncryptedPkcs8Der(key, password);

        return (der, primaryDNSName + "-privkey.der");
    }

    private static async Task<(byte[] Content, string FileName)> ExportPkcs8Async(
        CertificateInfo cert,
        string primaryDNSName,
        string type,
        string? password,
        CancellationToken ct)
    {
        // Every allowed type, including the bundle types, yields only the private key here.
        string privateKeyPem = await File.ReadAllTextAsync(cert.PrivateKeyPath, ct).ConfigureAwait(false);

        // With a password the .p8 result is encrypted PEM text; without one it is unencrypted DER.
        // The encoding of the bytes therefore depends on whether a password was given.
        if (!string.IsNullOrWhiteSpace(password))
        {
            string encryptedPem = EncryptPrivateKeyPem(privateKeyPem, password);

            return (Encoding.UTF8.GetBytes(encryptedPem), primaryDNSName + "-privkey.p8");
        }

        using AsymmetricAlgorithm key = LoadPrivateKey(privateKeyPem);

        return (ExportPlainPkcs8Der(key), primaryDNSName + "-privkey.p8");
    }

    private static async Task<(byte[] Content, string FileName)> ExportPkcs7Async(
        CertificateInfo cert,
        string primaryDNSName,
        string type,
        CancellationToken ct)
    {
        // From here this method owns the returned certificates, which is why the finally block
        // disposes them.
        X509Certificate2Collection certificates = await BuildPublicCertificateCollectionAsync(cert, type, ct).ConfigureAwait(false);

        try
        {
            // An empty chain file, or a full chain holding only the leaf, leaves the collection
            // empty.
            if (certificates.Count == 0)
            {
                throw new ArgumentException("No certificates are available for PKCS#7 export.");
            }

            byte[] content = certificates.Export(X509ContentType.Pkcs7) ?? throw new InvalidOperationException("PKCS#7 export returned no data.");

            string suffix = type switch
            {
                "cert" => "cert",
                "chain" => "chain",
                _ => "fullchain"
            };

            return (content, primaryDNSName + "-" + suffix + ".p7b");
        }
        finally
        {
            foreach (X509Certificate2 certificate in certificates)
            {
                certificate.Dispose();
            }
        }
    }

    private static async Task<(byte[] Content, string FileName)> ExportPkcs12Async(
        CertificateInfo cert,
        string primaryDNSName,
        string type,
        string? password,
        CancellationToken ct)
    {
        // Bundle types put the full chain into the keystore and use the bundle file suffix.
        // Key-only types store just the leaf with its key.
        bool isBundle = type is "concat" or "pem-bundle";

        return await ExportKeystoreAsync(cert, primaryDNSName, type, password, isBundle, isBundle ? "bundle" : "pkcs12", ".p12", ct).ConfigureAwait(false);
    }

    private static async Task<(byte[] Content, string FileName)> ExportJksAsync(
        CertificateInfo cert,
        string primaryDNSName,
        string type,
        string? password,
        CancellationToken ct)
    {
        bool isBundle = type is "concat" or "pem-bundle";

        // JKS goes through the same PFX export as PKCS#12 and differs only in the file suffix and
        // the .jks extension.
        return await ExportKeystoreAsync(cert, primaryDNSName, type, password, isBundle, isBundle ? "bundle" : "keystore", ".jks", ct).ConfigureAwait(false);
    }

    private static async Task<(byte[] Content, string FileName)> ExportKeystoreAsync(
        CertificateInfo cert,
        string primaryDNSName,
        string type,
        string? password,
        bool includeFullChain,
        string fileSuffix,
        string extension,
        CancellationToken ct)
    {
        string certPem = await File.ReadAllTextAsync(cert.CertificatePath, ct).ConfigureAwait(false);
        string privateKeyPem = await File.ReadAllTextAsync(cert.PrivateKeyPath, ct).ConfigureAwait(false);

        X509Certificate2Collection collection = [];

        try
        {
            // Pairs the parsed private key with the leaf certificate. The key must match the
            // certificate's public key for this to succeed.
            X509Certificate2 leafWithKey = X509Certificate2.CreateFromPem(certPem, privateKeyPem);
            collection.Add(leafWithKey);

            // Chain entries are matched by thumbprint so that a full chain which repeats the leaf
            // does not add it a second time without its key.
            if (includeFullChain)
            {
                foreach (string block in SplitCertificatePemBlocks(await File.ReadAllTextAsync(cert.FullChainPath, ct).ConfigureAwait(false)))
                {
                    X509Certificate2 chainCertificate = X509Certificate2.CreateFromPem(block);

                    if (!string.Equals(chainCertificate.Thumbprint, leafWithKey.Thumbprint, StringComparison.OrdinalIgnoreCase))
                    {
                        collection.Add(chainCertificate);
                    }
                }
            }

            // The password was already validated as required for both keystore formats, and it
            // protects the whole PFX.
            byte[] content = collection.Export(X509ContentType.Pfx, password) ?? throw new InvalidOperationException("Keystore export returned no data.");

            return (content, primaryDNSName + "-" + fileSuffix + extension);
        }
        finally
        {
            // Disposes every certificate that was added, also when the export throws.
            foreach (X509Certificate2 certificate in collection)
            {
                certificate.Dispose();
            }
        }
    }

    /// <summary>
    /// On success the caller owns the returned certificates and must dispose them. On any failure,
    /// the certificates already added are disposed before the exception is rethrown.
    /// </summary>
    private static async Task<X509Certificate2Collection> BuildPublicCertificateCollectionAsync(
        CertificateInfo cert,
        string type,
        CancellationToken ct)
    {
        X509Certificate2Collection collection = [];

        try
        {
            if (type == "cert")
            {
                string certificatePem = await File.ReadAllTextAsync(cert.CertificatePath, ct).ConfigureAwait(false);
                collection.Add(X509Certificate2.CreateFromPem(certificatePem));

                return collection;
            }

            if (type == "chain")
            {
                // A present, non-empty chain file wins. Otherwise the chain is rebuilt as the full
                // chain minus any certificate whose thumbprint equals the leaf's. Example: a full
                // chain of leaf, intermediate and root with no chain file gives intermediate and
                // root.
                if (File.Exists(cert.ChainPath) && new FileInfo(cert.ChainPath).Length > 0)
                {
                    string chainPem = await File.ReadAllTextAsync(cert.ChainPath, ct).ConfigureAwait(false);
                    AddPemCertificates(collection, chainPem);

                    return collection;
                }

                string leafPem = await File.ReadAllTextAsync(cert.CertificatePath, ct).ConfigureAwait(false);

                using X509Certificate2 leaf = X509Certificate2.CreateFromPem(leafPem);

                foreach (string block in SplitCertificatePemBlocks(await File.ReadAllTextAsync(cert.FullChainPath, ct).ConfigureAwait(false)))
                {
                    X509Certificate2 chainCertificate = X509Certificate2.CreateFromPem(block);

                    if (!string.Equals(chainCertificate.Thumbprint, leaf.Thumbprint, StringComparison.OrdinalIgnoreCase))
                    {
                        collection.Add(chainCertificate);
                    }
                }

                return collection;
            }

            // Every other type, which in practice is fullchain, exports the full chain file as is,
            // leaf included.
            string fullChainPem = await File.ReadAllTextAsync(cert.FullChainPath, ct).ConfigureAwait(false);
            AddPemCertificates(collection, fullChainPem);

            return collection;
        }
        catch
        {
            foreach (X509Certificate2 certificate in collection)
            {
                certificate.Dispose();
            }

            throw;
        }
    }

    /// <summary>
    /// Each certificate block becomes one certificate, kept in file order. Text with no certificate
    /// blocks adds nothing.
    /// </summary>
    private static void AddPemCertificates(X509Certificate2Collection collection, string pemText)
    {
        foreach (string block in SplitCertificatePemBlocks(pemText))
        {
            collection.Add(X509Certificate2.CreateFromPem(block));
        }
    }

    private static string ResolveMaterialPath(CertificateInfo cert, string type)
    {
        return type switch
        {
            "cert" => cert.CertificatePath,
            "privkey" or "key" => cert.PrivateKeyPath,
            "chain" => cert.ChainPath,
            _ => cert.FullChainPath
        };
    }

    /// <summary>
    /// Yields each BEGIN/END CERTIFICATE block in order, markers included, and skips text between
    /// blocks such as private key PEM. A BEGIN with no later END stops the scan, so that trailing
    /// block is dropped. Example: junk, block A, junk, block B yields A then B.
    /// </summary>
    private static IEnumerable<string> SplitCertificatePemBlocks(string pemText)
    {
        const string beginMarker = "-----BEGIN CERTIFICATE-----";
        const string endMarker = "-----END CERTIFICATE-----";

        int searchIndex = 0;

        while (true)
        {
            int beginIndex = pemText.IndexOf(beginMarker, searchIndex, StringComparison.Ordinal);

            if (beginIndex < 0)
            {
                yield break;
            }

            int endIndex = pemText.IndexOf(endMarker, beginIndex, StringComparison.Ordinal);

            if (endIndex < 0)
            {
                yield break;
            }

            endIndex += endMarker.Length;

            yield return pemText[beginIndex..endIndex];

            // Resuming after the END marker keeps the same block from being found again.
            searchIndex = endIndex;
        }
    }

    /// <summary>
    /// Re-encodes the stored key PEM as encrypted PKCS#8 PEM with the shared PBE settings. Only RSA
    /// and ECDSA keys are supported.
    /// </summary>
    private static string EncryptPrivateKeyPem(string privateKeyPem, string password)
    {
        using AsymmetricAlgorithm key = LoadPrivateKey(privateKeyPem);

        PbeParameters pbeParameters = new(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, PrivateKeyPbeIterations);

        return key switch
        {
            RSA rsa => rsa.ExportEncryptedPkcs8PrivateKeyPem(password, pbeParameters),
            ECDsa ecdsa => ecdsa.ExportEncryptedPkcs8PrivateKeyPem(password, pbeParameters),
            _ => throw new InvalidOperationException("Unsupported private key algorithm.")
        };
    }

    private static byte[] ExportPlainPkcs8Der(AsymmetricAlgorithm key)
    {
        return key switch
        {
            RSA rsa => rsa.ExportPkcs8PrivateKey(),
            ECDsa ecdsa => ecdsa.ExportPkcs8PrivateKey(),
            _ => throw new InvalidOperationException("Unsupported private key algorithm.")
        };
    }

    private static byte[] ExportEncryptedPkcs8Der(AsymmetricAlgorithm key, string password)
    {
        PbeParameters pbeParameters = new(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, PrivateKeyPbeIterations);

        return key switch
        {
            RSA rsa => rsa.ExportEncryptedPkcs8PrivateKey(password, pbeParameters),
            ECDsa ecdsa => ecdsa.ExportEncryptedPkcs8PrivateKey(password, pbeParameters),
            _ => throw new InvalidOperationException("Unsupported private key algorithm.")
        };
    }

    /// <summary>
    /// Tries RSA first and falls back to ECDSA when the RSA import rejects the PEM. The failed RSA
    /// instance is disposed, so the caller disposes only the returned key. If the ECDSA import also
    /// fails, its exception reaches the caller.
    /// </summary>
    private static AsymmetricAlgorithm LoadPrivateKey(string privateKeyPem)
    {
        RSA rsa = RSA.Create();

        try
        {
            rsa.ImportFromPem(privateKeyPem);

            return rsa;
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            rsa.Dispose();

            ECDsa ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(privateKeyPem);

            return ecdsa;
        }
    }
}
