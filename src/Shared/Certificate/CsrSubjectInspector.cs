/*
 * Turns a PEM signing request into a CsrSubjectInspection by loading it with CertificateRequest,
 * splitting the subject's distinguished-name text into key=value pairs and identifying the key as
 * RSA or ECDSA. A bare subject string, or a resolved ClientCsrSubjectOptions, can also be put into
 * the same CsrSubjectFields shape, so a parsed request and a resolved subject share one record.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace AlreLio.Shared.Certificate;

/// <summary>Parses server PKCS #10 signing requests into structured subject and key metadata.</summary>
public static class CsrSubjectInspector
{
    /// <summary>
    /// Both out values are cleared first. On false, inspection is null and error holds a
    /// user-facing message; on true, error stays null.
    /// </summary>
    public static bool TryInspect(string? csrPem, out CsrSubjectInspection? inspection, out string? error)
    {
        inspection = null;
        error = null;

        if (string.IsNullOrWhiteSpace(csrPem))
        {
            error = "CSR is empty.";
            return false;
        }

        try
        {
            // Default load options keep signature checking on, so a request whose self-signature
            // does not verify also throws and ends in the catch below.
            var request = CertificateRequest.LoadSigningRequestPem(
                csrPem,
                HashAlgorithmName.SHA256,
                CertificateRequestLoadOptions.Default
            );

            inspection = new CsrSubjectInspection(
                Subject: ParseSubjectName(request.SubjectName.Name ?? ""),
                PublicKey: DescribePublicKey(request.PublicKey)
            );
            return true;
        }
        catch (Exception)
        {
            // The exception detail is dropped, and callers only get this fixed text.
            error = "The CSR could not be read. It may be corrupt or use an unsupported format.";
            return false;
        }
    }

    /// <summary>Inspects a subject string alone.</summary>
    public static bool TryInspectFromSubjectName(string? rawSubjectName, out CsrSubjectFields? subject)
    {
        // Never fails: a null or blank subject yields a record with every field null.
        subject = ParseSubjectName(rawSubjectName ?? string.Empty);
        return true;
    }

    public static CsrSubjectFields FromSubjectOptions(ClientCsrSubjectOptions options)
    {
        if (options is null)
            throw new ArgumentNullException(nameof(options));

        // Maps State to StateOrProvince. The options carry no email, so EmailAddress is always
        // null.
        return new CsrSubjectFields(
            CommonName: options.CommonName,
            Organization: options.Organization,
            OrganizationalUnit: options.OrganizationalUnit,
            Locality: options.Locality,
            StateOrProvince: options.State,
            Country: options.Country,
            EmailAddress: null
        );
    }

    private static CsrSubjectFields ParseSubjectName(string raw)
    {
        // Keys compare case-insensitively, so "cn" and "CN" land in one slot, and a repeated key
        // keeps its last value.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (!string.IsNullOrWhiteSpace(raw))
        {
            foreach (var part in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // A part with no '=', or one starting with '=', is skipped. For "CN=web01, O=Acme"
                // the parts are "CN=web01" and "O=Acme", giving CN web01 and O Acme.
                var separator = part.IndexOf('=');
                if (separator <= 0)
                    continue;

                var key = part[..separator].Trim();
                var value = part[(separator + 1)..].Trim();
                if (key.Length == 0 || value.Length == 0)
                    continue;

                map[key] = value;
            }
        }

        map.TryGetValue("CN", out var commonName);
        map.TryGetValue("O", out var organization);
        map.TryGetValue("OU", out var organizationalUnit);
        map.TryGetValue("L", out var locality);

        // ST wins over S, and E wins over emailAddress, when both spellings are present.
        if (!map.TryGetValue("ST", out var stateOrProvince) &&
            map.TryGetValue("S", out var shortState))
        {
            stateOrProvince = shortState;
        }

        map.TryGetValue("C", out var country);
        if (!map.TryGetValue("E", out var emailAddress))
            map.TryGetValue("emailAddress", out emailAddress);

        return new CsrSubjectFields(
            CommonName: commonName,
            Organization: organization,
            OrganizationalUnit: organizationalUnit,
            Locality: locality,
            StateOrProvince: stateOrProvince,
            Country: country,
            EmailAddress: emailAddress
        );
    }

    private static CsrPublicKeyInfo DescribePublicKey(PublicKey publicKey)
    {
        try
        {
            // RSA is tried first, then ECDSA. A failed probe is swallowed so the next one can run,
            // and KeySize for ECDSA is the curve size, such as 256 for P-256.
            using var rsa = publicKey.GetRSAPublicKey();
            if (rsa is not null)
                return new CsrPublicKeyInfo("RSA", rsa.KeySize);
        }
        catch
        {
            // Wrong algorithm — fall through to other key types.
        }

        try
        {
            using var ecdsa = publicKey.GetECDsaPublicKey();
            if (ecdsa is not null)
                return new CsrPublicKeyInfo("ECDSA", ecdsa.KeySize);
        }
        catch
        {
            // Unknown algorithm — leave key size unset.
        }

        return new CsrPublicKeyInfo("unknown", null);
    }
}
