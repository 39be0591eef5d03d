using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace AlreLio.Shared.Certificate;

/// <summary>
/// Stable fingerprint for the public key inside a PKCS#10 CSR (same SPKI bytes that end up in the signed certificate).
/// Clients use this to prove a live certificate still matches the CSR they queued.
/// </summary>
public static class CsrPublicKeyFingerprint
{
    /// <summary>
    /// Returns null for empty input or any load failure, so a null result cannot tell a bad CSR
    /// from a missing one.
    /// </summary>
    public static string? TryComputeSha256FromCsrPem(string? csrPem)
    {
        if (string.IsNullOrWhiteSpace(csrPem))
            return null;

        try
        {
            var request = CertificateRequest.LoadSigningRequestPem(
                csrPem,
                HashAlgorithmName.SHA256,
                CertificateRequestLoadOptions.Default
            );

            // Hashes the DER SubjectPublicKeyInfo rather than the whole CSR, so re-signing the
            // request with the same key keeps the fingerprint.
            var spki = request.PublicKey.ExportSubjectPublicKeyInfo();
            // Uppercase hex, 64 characters for the 32-byte digest; comparisons against it must
            // match that case.
            return Convert.ToHexString(SHA256.HashData(spki));
        }
        catch
        {
            return null;
        }
    }
}
