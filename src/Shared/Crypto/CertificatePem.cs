/*
 * Joins certificates into one PEM string, each block trimmed and ending in a newline; the params
 * overload forwards to the list overload.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace AlreLio.Shared.Crypto;

public static class CertificatePem
{
    public static string Combine(IReadOnlyList<X509Certificate2> certificates)
    {
        // Null or empty input returns an empty string instead of throwing.
        if (certificates == null || certificates.Count == 0)
        {
            return "";
        }

        var sb = new StringBuilder();
        foreach (var cert in certificates)
        {
            ArgumentNullException.ThrowIfNull(cert);
            // The separator goes before each later block, so two certificates give "A\n\nB\n".
            if (sb.Length > 0)
            {
                sb.Append('\n');
            }

            sb.Append(cert.ExportCertificatePem().TrimEnd());
            sb.Append('\n');
        }

        return sb.ToString();
    }

    public static string Combine(params X509Certificate2[] certificates) =>
        Combine((IReadOnlyList<X509Certificate2>)certificates);
}
