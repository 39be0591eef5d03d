/*
 * Loads certificate information for a DNS name from a path relative to storage.
 */
using AlreLio.Shared.Contracts;

namespace AlreLio.Core.Storage;

public interface ICertificateStorageMaterialLoader
{
    Task<CertificateInfo> LoadFromStorageRelativePathAsync(
        string primaryDNSName,
        string storageRelativePath,
        CancellationToken ct = default);
}
