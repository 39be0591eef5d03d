/*
 * Computes a fingerprint of a certificate manifest. The policy version and each item's fields are
 * written out as canonical text, which is then hashed with SHA-256. A change to the version, any
 * field or the set of items changes the result, but the caller's item order does not.
 */
namespace AlreLio.Api.Endpoints;

internal static class CertificateManifestRevisionComputer
{
    internal sealed record ManifestRevisionInput(
        string PrimaryDNSName,
        Guid RequestId,
        bool AllowedDownload,
        bool AllowedIssue,
        bool AllowedRenew,
        bool IssuanceInProgress,
        bool ReplacementRequired,
        bool RekeyRequired,
        bool IsExpiringSoon);

    /// <summary>
    /// Returns 64 uppercase hex characters. Items are sorted case-insensitively by DNS name.
    /// OrderBy is stable, so names that differ only in case keep their input order, and that order
    /// can then affect the hash.
    /// </summary>
    public static string ComputeRevision(int policyVersion, IReadOnlyList<ManifestRevisionInput> items)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("policyVersion=")
            .Append(policyVersion)
            .Append('\n');
        foreach (var i in items.OrderBy(i => i.PrimaryDNSName, StringComparer.OrdinalIgnoreCase))
        {
            // Each item becomes one newline-terminated line of pipe-separated fields: the name,
            // the GUID in hyphenated D form, then seven flags written as 1 or 0, e.g.
            // host|<guid>|1|0|0|0|0|0|1.
            sb.Append(i.PrimaryDNSName)
                .Append('|')
                .Append(i.RequestId.ToString("D"))
                .Append('|')
                .Append(i.AllowedDownload ? '1' : '0')
                .Append('|')
                .Append(i.AllowedIssue ? '1' : '0')
                .Append('|')
                .Append(i.AllowedRenew ? '1' : '0')
                .Append('|')
                .Append(i.IssuanceInProgress ? '1' : '0')
                .Append('|')
                .Append(i.ReplacementRequired ? '1' : '0')
                .Append('|')
                .Append(i.RekeyRequired ? '1' : '0')
                .Append('|')
                .Append(i.IsExpiringSoon ? '1' : '0')
                .Append('\n');
        }

        var utf8 = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
        var hash = System.Security.Cryptography.SHA256.HashData(utf8);
        return Convert.ToHexString(hash);
    }
}
