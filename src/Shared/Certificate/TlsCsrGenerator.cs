/*
 * Builds a PKCS#10 certificate signing request and a new private key for TLS, and returns both as
 * PEM text. Generate cleans the DNS name list and chooses RSA or ECDSA from the requested
 * algorithm kind. It takes the subject distinguished name from ClientCsrSubjectDnBuilder, and
 * AddSanExtension adds every name as a Subject Alternative Name. The request is then signed with
 * SHA-256.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Certificate;

/// <summary>TLS PKCS#10 CSR generation for the client portal.</summary>
public static class TlsCsrGenerator
{
    /// <summary>
    /// Returns the CSR PEM together with the matching PKCS#8 private key PEM, which is exported
    /// without a password.
    /// </summary>
    public static (string csrPem, string privateKeyPkcs8Pem) Generate(
        string primaryDNSName,
        IReadOnlyList<string> DNSNames,
        CertificateKeyAlgorithmKind keyAlgorithm,
        ClientCsrSubjectOptions subject)
    {
        if (string.IsNullOrWhiteSpace(primaryDNSName))
        {
            throw new ArgumentException("Primary DNS name is required.", nameof(primaryDNSName));
        }

        ArgumentNullException.ThrowIfNull(subject);

        // Blank entries are dropped, and the rest are trimmed and deduplicated ignoring case,
        // keeping the first spelling. For example, [" a.com", "A.COM", ""] becomes ["a.com"].
        var names = DNSNames
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The primary name becomes a SAN only when no usable DNS name was given; otherwise it is
        // not added.
        if (names.Count == 0)
        {
            names.Add(primaryDNSName.Trim());
        }

        // Either (no preference) falls back to RSA 2048.
        keyAlgorithm = keyAlgorithm == CertificateKeyAlgorithmKind.Either
            ? CertificateKeyAlgorithmKind.RSA2048
            : keyAlgorithm;

        var distinguishedName = ClientCsrSubjectDnBuilder.Build(subject);

        switch (keyAlgorithm)
        {
            case CertificateKeyAlgorithmKind.RSA2048:
            case CertificateKeyAlgorithmKind.RSA4096:
            {
                // The key is 4096 bits only for RSA4096; RSA2048 and the Either fallback get 2048
                // bits.
                using var rsa = RSA.Create(
                    keyAlgorithm == CertificateKeyAlgorithmKind.RSA4096 ? 4096 : 2048);
                // The request is signed with the new key using SHA-256 and PKCS#1 v1.5 padding.
                var request = new CertificateRequest(
                    distinguishedName,
                    rsa,
                    HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1);
                AddSanExtension(request, names);
                var pem = request.CreateSigningRequestPem();
                var keyPem = rsa.ExportPkcs8PrivateKeyPem();
                return (pem, keyPem);
            }

            // Every non-RSA kind lands here, and any kind other than P384 or P521 uses P-256.
            default:
            {
                var curve = keyAlgorithm switch
                {
                    CertificateKeyAlgorithmKind.ECDSAP384 => ECCurve.NamedCurves.nistP384,
                    CertificateKeyAlgorithmKind.ECDSAP521 => ECCurve.NamedCurves.nistP521,
                    _ => ECCurve.NamedCurves.nistP256,
                };
                using var ec = ECDsa.Create(curve);
                // ECDSA requests are hashed with SHA-256 whatever the curve size.
                var request = new CertificateRequest(distinguishedName, ec, HashAlgorithmName.SHA256);
                AddSanExtension(request, names);
                var pem = request.CreateSigningRequestPem();
                var keyPem = ec.ExportPkcs8PrivateKeyPem();
                return (pem, keyPem);
            }
        }
    }

    /// <summary>
    /// Adds a single SAN extension that lists every name as a DNS entry; Generate always passes at
    /// least one name.
    /// </summary>
    static void AddSanExtension(CertificateRequest req, IReadOnlyList<string> DNSNames)
    {
        var san = new SubjectAlternativeNameBuilder();
        foreach (var d in DNSNames)
        {
            san.AddDnsName(d);
        }

        req.CertificateExtensions.Add(san.Build());
    }
}
