/*
 * Deletes certificate storage folders on disk, either one resolved version directory or the whole
 * tree under certificates/<name> for a DNS name. Both deletes are recursive, and every exception
 * is swallowed so that callers carry on when removal fails.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using AlreLio.Shared.Certificate;

namespace AlreLio.Data.Persistence.Certificate;

/// <summary>Removes on-disk certificate version folders.</summary>
[SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Best-effort cleanup must not block operations.")]
internal static class CertificateStorageCleanup
{
    public static void TryDeleteVersionDirectory(string storageRoot, string storageRelativePath)
    {
        try
        {
            string absolute = CertificateStoragePaths.ResolveAbsoluteDirectory(storageRoot, storageRelativePath);
            if (Directory.Exists(absolute))
            {
                Directory.Delete(absolute, true);
            }
        }
        catch
        {
            // Best-effort.
        }
    }

    public static void TryDeleteAllForPrimaryDNSName(string storageRoot, string primaryDNSName)
    {
        // An empty name would make Path.Combine return the certificates folder itself, and the
        // recursive delete would then remove the folders of every DNS name.
        if (string.IsNullOrWhiteSpace(primaryDNSName))
        {
            return;
        }

        try
        {
            string primaryRoot = Path.Combine(storageRoot, "certificates", primaryDNSName.Trim());
            if (Directory.Exists(primaryRoot))
            {
                Directory.Delete(primaryRoot, true);
            }
        }
        catch
        {
            // Best-effort.
        }
    }
}
