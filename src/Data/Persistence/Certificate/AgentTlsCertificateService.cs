/*
 * Makes sure the agent TLS listener has a certificate and private key file pair, signed by the
 * Platform CA, for the configured agent host. Paths come from AgentTlsCertificatePaths. Existing
 * files are kept when they chain to the current CA and match the host; otherwise a new pair is
 * signed and written as PEM. When both paths are set explicitly in configuration, those files are
 * never written here: missing or mismatching files raise InvalidOperationException instead.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Crypto;
using AlreLio.Shared.Persistence.Certificate;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.Extensions.Logging;

namespace AlreLio.Data.Persistence.Certificate;

/// <summary>File-backed server TLS provisioning on top of the Platform CA key material.</summary>
public sealed class AgentTlsCertificateService(
    PlatformCaKeyMaterial platformCaKeyMaterial,
    ILogger<AgentTlsCertificateService> logger) : IAgentTlsCertificateService
{
    /// <inheritdoc />
    public (string CertPath, string KeyPath) ResolvePaths(
        WebServerConfig webServer,
        string configDirectory,
        string configuredStoragePath)
    {
        return AgentTlsCertificatePaths.Resolve(webServer, configDirectory, configuredStoragePath);
    }

    /// <inheritdoc />
    public async Task EnsureServerCertificateFilesAsync(
        WebServerConfig webServer,
        string configDirectory,
        string configuredStoragePath,
        CancellationToken ct = default)
    {
        (string certPath, string keyPath) = ResolvePaths(webServer, configDirectory, configuredStoragePath);
        // Both paths must be set for the files to count as operator-supplied; with only one set,
        // the pair is treated as managed and may be regenerated.
        bool configuredExplicit = !string.IsNullOrWhiteSpace(webServer.AgentTlsCertificatePath)
                                  && !string.IsNullOrWhiteSpace(webServer.AgentTlsPrivateKeyPath);
        string hostName = webServer.ResolveAgentTlsHost();

        (byte[] platformPkcs8, byte[] platformDer) = await platformCaKeyMaterial
            .LoadAsync(ct)
            .ConfigureAwait(false);

        // Both files must exist to be reused, but only the certificate is validated; the key file
        // is checked for existence only.
        if (File.Exists(certPath) && File.Exists(keyPath))
        {
            if (TryValidateExistingListenerCertificate(certPath, platformDer, hostName, out string mismatchReason))
            {
                logger.LogInformation(
                    "Agent TLS listener: using existing server certificate at {CertificatePath}.",
                    certPath);
                return;
            }

            // Operator-supplied files are never replaced, so a mismatch is fatal, and the reason
            // says whether the host or the CA chain failed.
            if (configuredExplicit)
            {
                throw new InvalidOperationException(
                    $"Agent TLS server certificate at {certPath} is not valid for AgentPublicServerUrl host '{hostName}'. "
                    + mismatchReason);
            }

            logger.LogWarning(
                "Agent TLS listener: regenerating server certificate at {CertificatePath} ({Reason}).",
                certPath,
                mismatchReason);
        }
        else if (configuredExplicit)
        {
            // Explicit paths with a missing file also fail here rather than being filled with a
            // generated pair.
            throw new InvalidOperationException(
                "Agent TLS server certificate files are missing. "
                + $"Expected certificate at {certPath} and private key at {keyPath}.");
        }

        (byte[] serverPkcs8, byte[] serverDer) =
            PlatformCaCrypto.SignTlsServerCertificate(platformPkcs8, platformDer, hostName);

        Directory.CreateDirectory(Path.GetDirectoryName(certPath)!);

        using X509Certificate2 cert = X509CertificateLoader.LoadCertificate(serverDer);
        using RSA rsa = RSA.Create();
        // The signed key arrives as PKCS#8 bytes and is imported into an RSA object only so it can
        // be exported as PEM text; the import requires an RSA key.
        rsa.ImportPkcs8PrivateKey(serverPkcs8, out _);

        // The certificate is written before the key. If the key write fails, the next run finds
        // only one file and, for managed paths, regenerates both.
        await File.WriteAllTextAsync(certPath, cert.ExportCertificatePem(), ct).ConfigureAwait(false);
        await File.WriteAllTextAsync(keyPath, rsa.ExportPkcs8PrivateKeyPem(), ct).ConfigureAwait(false);

        logger.LogInformation(
            "Agent TLS listener: issued platform-CA server certificate for host {HostName} at {CertificatePath}.",
            hostName,
            certPath);
    }

    /// <summary>
    /// Returns true only when the PEM certificate validates against the given Platform CA for the
    /// expected host. Every other outcome, including read or parse errors, returns false with a
    /// readable reason.
    /// </summary>
    private static bool TryValidateExistingListenerCertificate(
        string certPath,
        byte[] platformCaDer,
        string expectedHost,
        out string mismatchReason)
    {
        try
        {
            using X509Certificate2 serverCert = X509Certificate2.CreateFromPem(File.ReadAllText(certPath));
            using X509Certificate2 platformCa = X509CertificateLoader.LoadCertificate(platformCaDer);

            if (PlatformCaChainValidator.ValidateServerCertificate(serverCert, platformCa, expectedHost))
            {
                mismatchReason = string.Empty;
                return true;
            }

            // A second, chain-only check separates the two causes: if the chain alone still
            // validates, the host must be what failed.
            mismatchReason = PlatformCaChainValidator.ValidateCertificateChainsToCa(serverCert, platformCa)
                ? "Its host name or IP does not match AgentPublicServerUrl."
                : "It does not chain to the current Platform CA.";
            return false;
        }
        catch (Exception)
        {
            // Any exception, including one from the validator, becomes a mismatch, so managed
            // files are regenerated instead of the startup failing.
            mismatchReason = "The certificate file could not be read or parsed.";
            return false;
        }
    }
}
