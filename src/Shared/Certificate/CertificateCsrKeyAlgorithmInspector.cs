/*
 * Reads a PEM PKCS#10 request and reports which stored key-algorithm label its public key matches.
 * It returns null for blank input, for requests that cannot be parsed or verified, and for key
 * types outside the RSA and EC branches.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Certificate;

/// <summary>Maps a PEM PKCS#10 CSR to a stored algorithm enum for cert list/detail labels.</summary>
public static class CertificateCsrKeyAlgorithmInspector
{
    public static CertificateKeyAlgorithmKind? TryDetectKeyAlgorithm(string? csrPem)
    {
        if (string.IsNullOrWhiteSpace(csrPem))
            return null;
        try
        {
            // Default load options keep signature checking, so a malformed or badly signed request
            // throws CryptographicException, and the catch turns that into null.
            var request = CertificateRequest.LoadSigningRequestPem(
                csrPem,
                HashAlgorithmName.SHA256,
                CertificateRequestLoadOptions.Default,
                null);

            var oid = request.PublicKey.Oid?.Value;
            if (oid == "1.2.840.113549.1.1.1")
            {
                using var rsa = request.PublicKey.GetRSAPublicKey();
                if (rsa is null)
                    return null;
                // There are only two RSA buckets: 4096 bits or more gives Rsa4096, and anything
                // smaller, such as 3072, gives Rsa2048.
                return rsa.KeySize >= 4096
                    ? CertificateKeyAlgorithmKind.Rsa4096
                    : CertificateKeyAlgorithmKind.Rsa2048;
            }

            if (oid == "1.2.840.10045.2.1")
            {
                using var ecdsa = request.PublicKey.GetECDsaPublicKey();
                if (ecdsa is null)
                    return null;
                // Only public parameters are exported. A curve without an OID, or any curve OID
                // other than the two listed, falls to ECDSAP256.
                var curveOid = ecdsa.ExportParameters(false).Curve.Oid?.Value;
                return curveOid switch
                {
                    "1.3.132.0.35" => CertificateKeyAlgorithmKind.ECDSAP521,
                    "1.3.132.0.34" => CertificateKeyAlgorithmKind.ECDSAP384,
                    _              => CertificateKeyAlgorithmKind.ECDSAP256,
                };
            }
        }
        catch (CryptographicException)
        {
            return null;
        }

        return null;
    }
}
