using AlreLio.Shared.Certificate;
using Microsoft.Extensions.Logging;

namespace AlreLio.Acme;

/// <summary>Writes PEM material to the same storage layout used by the admin portal (<see cref="AlreLio.Shared.Certificate.CertificateStoragePaths"/>).</summary>
public sealed class AcmeCertificateWriter(IAcmeStoragePaths paths, ILogger<AcmeCertificateWriter> logger)
{
    /// <summary>
    /// Writes cert, chain and full chain under a path built from the primary name and request id,
    /// and writes or removes the private key. Returns true only if fullchain.pem exists afterwards.
    /// </summary>
    public bool Write(
        Guid requestId,
        string primaryDNSName,
        AcmeCertificateBundle bundle,
        string privateKeyPem,
        bool clientSuppliedIssuance)
    {
        // The request id is part of the storage path, so an empty id would collide across
        // requests.
        if (requestId == Guid.Empty)
        {
            throw new ArgumentException("requestId is required.", nameof(requestId));
        }

        var root = paths.GetResolvedStoragePath();
        var relative = CertificateStoragePaths.BuildRelativePath(primaryDNSName, requestId);
        var storageDir = CertificateStoragePaths.ResolveAbsoluteDirectory(root, relative);

        AcmeDirectorySupport.EnsureDirectory(storageDir, logger, $"issued certificate for {primaryDNSName}", paths.ConfigPathForLogging, "ACME issuance");

        File.WriteAllText(Path.Combine(storageDir, "cert.pem"), bundle.CertificatePem);
        File.WriteAllText(Path.Combine(storageDir, "chain.pem"), bundle.ChainPem);
        File.WriteAllText(Path.Combine(storageDir, "fullchain.pem"), bundle.FullChainPem);
        // For client-supplied issuance any earlier privkey.pem in the directory is deleted, even
        // when privateKeyPem is non-empty. Otherwise a blank key leaves any existing file
        // untouched.
        if (clientSuppliedIssuance)
        {
            RemovePrivateKeyIfPresent(storageDir, primaryDNSName);
        }
        else if (!string.IsNullOrWhiteSpace(privateKeyPem))
        {
            // The key gets exactly one trailing newline. File permissions follow the directory
            // only, since no chmod is applied to the file.
            File.WriteAllText(Path.Combine(storageDir, "privkey.pem"), privateKeyPem.TrimEnd() + "\n");
        }

        if (File.Exists(Path.Combine(storageDir, "fullchain.pem")))
        {
            logger.LogInformation("Stored ACME issued certificate for {PrimaryDNSName}.", primaryDNSName);
            return true;
        }

        logger.LogError("ACME issuance did not store fullchain.pem for {PrimaryDNSName}.", primaryDNSName);
        return false;
    }

    /// <summary>
    /// Removes the alrelio-generated key pair when the calling client supplied their own key on the ACME CSR.
    /// The key was never handed back to the agent, so keeping a local copy only wastes space and leaks key
    /// material unnecessarily.
    /// </summary>
    private void RemovePrivateKeyIfPresent(string storageDir, string primaryDNSName)
    {
        var privateKeyPath = Path.Combine(storageDir, "privkey.pem");
        if (!File.Exists(privateKeyPath))
        {
            return;
        }

        File.Delete(privateKeyPath);
        logger.LogInformation(
            "Removed privkey.pem from alrelio storage for client-supplied certificate {PrimaryDNSName}.",
            primaryDNSName);
    }
}
