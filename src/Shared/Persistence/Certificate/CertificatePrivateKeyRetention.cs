/*
 * Derives private-key handling from the key source. The server holds a key only after issuance and
 * never for ClientSupplied, and ClientSupplied also blocks key-bearing downloads.
 */
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence.Certificate;

public static class CertificatePrivateKeyRetention
{
    public static bool ServerRetainsPrivateKey(
        CertificateKeySourceKind keySource,
        bool hasIssuedCertificate) =>
        hasIssuedCertificate && keySource != CertificateKeySourceKind.ClientSupplied;

    public static bool DeniesPrivateKeyDownload(CertificateKeySourceKind keySource, string downloadType)
    {
        if (keySource != CertificateKeySourceKind.ClientSupplied)
        {
            return false;
        }

        // downloadType must be non-null. Trimming and lowercasing let " PrivKey " match "privkey".
        var normalized = downloadType.Trim().ToLowerInvariant();
        return normalized is "privkey" or "key" or "concat" or "pem-bundle";
    }

    public static bool AllowsServerSideRenewal(CertificateKeySourceKind keySource) =>
        keySource == CertificateKeySourceKind.ServerGenerated;

    /// <summary>
    /// Whitespace-only strings count as absent for both arguments.
    /// </summary>
    public static bool IsClientSuppliedIssuance(string csrPem, string? privateKeyPemOnServer = null) =>
        !string.IsNullOrWhiteSpace(csrPem) && string.IsNullOrWhiteSpace(privateKeyPemOnServer);
}
