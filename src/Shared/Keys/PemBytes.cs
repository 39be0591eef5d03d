/*
 * Extracts the DER bytes of the first private key PEM block by joining the Base64 lines between
 * its BEGIN and END markers and decoding them. Lines before the BEGIN marker are skipped, and both
 * plain and RSA-labelled markers are accepted.
 */
namespace AlreLio.Shared.Keys;

public static class PemBytes
{
    public static byte[] FromPkcs8PrivateKey(string pem)
    {
        if (string.IsNullOrWhiteSpace(pem))
        {
            throw new ArgumentException("PEM is required.", nameof(pem));
        }

        var lines = pem.Replace("\r", string.Empty, StringComparison.Ordinal)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var builder = new System.Text.StringBuilder();
        var inside = false;
        foreach (var line in lines)
        {
            if (line.Contains("BEGIN PRIVATE KEY", StringComparison.OrdinalIgnoreCase)
                || line.Contains("BEGIN RSA PRIVATE KEY", StringComparison.OrdinalIgnoreCase))
            {
                inside = true;
                continue;
            }

            if (line.Contains("END PRIVATE KEY", StringComparison.OrdinalIgnoreCase)
                || line.Contains("END RSA PRIVATE KEY", StringComparison.OrdinalIgnoreCase))
            {
                // Stops at the first END marker, so any later blocks are ignored; without an END
                // marker, every line after BEGIN is decoded.
                break;
            }

            if (inside)
            {
                builder.Append(line.Trim());
            }
        }

        if (builder.Length == 0)
        {
            // Thrown when no BEGIN marker is found or the block has no content.
            throw new ArgumentException("PEM must contain a PRIVATE KEY block.", nameof(pem));
        }

        return Convert.FromBase64String(builder.ToString());
    }
}
