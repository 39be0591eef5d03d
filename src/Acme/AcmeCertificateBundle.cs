/*
 * Splits a PEM chain from an ACME response into the leaf certificate, the issuer chain and the
 * full chain. SplitPemCertificates scans the text for BEGIN/END CERTIFICATE pairs in order and
 * ignores any text around them. ParsePemChain treats the first block as the leaf and the rest as
 * the chain.
 */
namespace AlreLio.Acme;

public sealed class AcmeCertificateBundle
{
    public required string CertificatePem { get; init; }
    public required string ChainPem { get; init; }
    public required string FullChainPem { get; init; }

    public static AcmeCertificateBundle ParsePemChain(string pemChain)
    {
        var certificates = SplitPemCertificates(pemChain);
        if (certificates.Count == 0)
        {
            throw new ArgumentException("ACME response did not contain a certificate.", nameof(pemChain));
        }

        var certificatePem = certificates[0];
        // For blocks A, B and C, Join gives "B\n\nC\n", with a blank line between the chain
        // certificates, and the full chain becomes "A\nB\n\nC\n".
        var chainPem = certificates.Count > 1 ? string.Join("\n", certificates.Skip(1).Select(static c => c.TrimEnd() + "\n")) : "";
        var fullChainPem = string.IsNullOrWhiteSpace(chainPem)
            ? certificatePem
            : certificatePem.TrimEnd() + "\n" + chainPem.TrimEnd() + "\n";

        return new AcmeCertificateBundle
        {
            CertificatePem = certificatePem,
            ChainPem = string.IsNullOrWhiteSpace(chainPem) ? certificatePem : chainPem,
            FullChainPem = fullChainPem,
        };
    }

    private static List<string> SplitPemCertificates(string pemChain)
    {
        const string beginMarker = "-----BEGIN CERTIFICATE-----";
        const string endMarker = "-----END CERTIFICATE-----";
        var result = new List<string>();
        var searchStart = 0;
        while (true)
        {
            var start = pemChain.IndexOf(beginMarker, searchStart, StringComparison.Ordinal);
            if (start < 0)
            {
                break;
            }

            // The END search starts at this BEGIN, so it finds that block's own end marker. A
            // BEGIN with no later END stops the scan.
            var end = pemChain.IndexOf(endMarker, start, StringComparison.Ordinal);
            if (end < 0)
            {
                break;
            }

            end += endMarker.Length;
            // Each block is trimmed at the end and given exactly one trailing newline.
            result.Add(pemChain[start..end].TrimEnd() + "\n");
            searchStart = end;
        }

        return result;
    }
}
