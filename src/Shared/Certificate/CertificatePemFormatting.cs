namespace AlreLio.Shared.Certificate;

/// <summary>
/// Joins PEM material into a single bundle.
/// </summary>
public static class CertificatePemFormatting
{
    public static string ConcatenatePrivkeyCertFullChain(string privateKeyPem, string certificatePem, string fullChainPem)
    {
        // Trailing whitespace is trimmed from each part so exactly one newline separates them and
        // ends the file.
        return string.Join("\n", privateKeyPem.TrimEnd(), certificatePem.TrimEnd(), fullChainPem.TrimEnd()) + "\n";
    }
}
