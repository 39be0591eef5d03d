/*
 * Maps a DNS name and request id to a relative folder under certificates, with the id in
 * hyphenated GUID form. It also resolves such relative paths under a storage root, and
 * FullChainPath appends fullchain.pem to the resolved directory.
 */
namespace AlreLio.Shared.Certificate;

/// <summary>
/// Builds and resolves storage locations of certificate material.
/// </summary>
public static class CertificateStoragePaths
{
    public static string BuildRelativePath(string primaryDNSName, Guid requestId)
    {
        if (string.IsNullOrWhiteSpace(primaryDNSName))
        {
            throw new ArgumentException("primaryDNSName is required.", nameof(primaryDNSName));
        }

        return Path.Combine("certificates", primaryDNSName.Trim(), requestId.ToString("D"));
    }

    public static string ResolveAbsoluteDirectory(string storageRoot, string storageRelativePath)
    {
        if (string.IsNullOrWhiteSpace(storageRoot))
        {
            throw new ArgumentException("storageRoot is required.", nameof(storageRoot));
        }

        if (string.IsNullOrWhiteSpace(storageRelativePath))
        {
            throw new ArgumentException("storageRelativePath is required.", nameof(storageRelativePath));
        }

        // Both slash styles are accepted and edge slashes are dropped, so
        // certificates\example.com\id/ splits into three segments. Any ".." substring, even one
        // inside a name, is rejected.
        string normalizedPath = storageRelativePath.Replace('\\', '/').Trim('/');

        if (normalizedPath.Contains("..", StringComparison.Ordinal))
        {
            throw new ArgumentException("storageRelativePath must not contain parent segments.", nameof(storageRelativePath));
        }

        string[] segments = [storageRoot, .. normalizedPath.Split('/')];

        return Path.Combine(segments);
    }

    public static string FullChainPath(string storageRoot, string storageRelativePath)
    {
        return Path.Combine(ResolveAbsoluteDirectory(storageRoot, storageRelativePath), "fullchain.pem");
    }
}
