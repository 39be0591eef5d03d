/*
 * Checks X.509 certificates against a caller-supplied platform CA used as the sole custom trust
 * root, with revocation checking off. Each public method builds a fresh X509Chain and copies
 * candidate intermediates from an optional already-built chain into its extra store. Agent client
 * validation also requires the client-authentication usage, and requires the agent identity CA to
 * sit above the leaf in the result. Server validation runs the generic chain check first, then
 * matches the trimmed host against subject alternative names and the common name.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace AlreLio.Shared.Crypto;

/// <summary>
/// Validates certificates against the AlreLio platform CA (custom trust root for mTLS).
/// </summary>
public static class PlatformCaChainValidator
{
    /// <summary>
    /// Direct leaf-issued-by-CA validation (for callers that already have built chain elements).
    /// </summary>
    public static bool ValidateCertificateChainsToCa(
        X509Certificate2 leaf,
        X509Certificate2 platformCa,
        X509Chain? builtChain = null)
    {
        ArgumentNullException.ThrowIfNull(leaf);
        ArgumentNullException.ThrowIfNull(platformCa);

        // A fresh chain applies this policy; only certificates are taken from builtChain, never
        // its settings.
        using var policyChain = new X509Chain();
        policyChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        policyChain.ChainPolicy.CustomTrustStore.Add(platformCa);
        policyChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        policyChain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

        if (builtChain != null)
        {
            foreach (var element in builtChain.ChainElements)
            {
                // Certificates whose subject equals the CA's are left out, so the CA enters only
                // through the custom trust store. All others become candidate intermediates.
                if (element.Certificate.Subject != platformCa.Subject)
                {
                    policyChain.ChainPolicy.ExtraStore.Add(element.Certificate);
                }
            }
        }

        return policyChain.Build(leaf);
    }

    /// <summary>
    /// Validates an agent mTLS client certificate: leaf chains to agent-identity CA,
    /// which in turn chains to the platform CA custom trust root.
    /// Intermediate is added via <see cref="X509ChainPolicy.ExtraStore"/> and must be accepted despite
    /// non-critical empty BasicConstraints (<see cref="X509VerificationFlags.IgnoreInvalidBasicConstraints"/>).
    /// </summary>
    public static bool ValidateAgentIdentityClientCertificate(
        X509Certificate2 leaf,
        X509Certificate2 platformCa,
        X509Certificate2 agentIdentityCa,
        X509Chain? builtChain = null)
    {
        ArgumentNullException.ThrowIfNull(leaf);
        ArgumentNullException.ThrowIfNull(platformCa);
        ArgumentNullException.ThrowIfNull(agentIdentityCa);

        using var policyChain = new X509Chain();
        policyChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        policyChain.ChainPolicy.CustomTrustStore.Add(platformCa);
        // The agent identity CA is supplied as an intermediate, not a root, so it must itself
        // chain up to platformCa.
        policyChain.ChainPolicy.ExtraStore.Add(agentIdentityCa);
        // Requires the leaf's extended key usage to allow TLS client authentication.
        policyChain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.2"));
        policyChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        policyChain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreInvalidBasicConstraints;

        if (builtChain != null)
        {
            foreach (var element in builtChain.ChainElements)
            {
                var subject = element.Certificate.Subject;
                if (subject == platformCa.Subject || subject == agentIdentityCa.Subject)
                {
                    continue;
                }

                policyChain.ChainPolicy.ExtraStore.Add(element.Certificate);
            }
        }

        if (!policyChain.Build(leaf))
        {
            return false;
        }

        // Index 0 is the leaf. A successful build could reach platformCa through some other
        // intermediate, so the agent identity CA's thumbprint must appear among the higher
        // elements.
        for (var i = 1; i < policyChain.ChainElements.Count; i++)
        {
            if (string.Equals(
                    policyChain.ChainElements[i].Certificate.Thumbprint,
                    agentIdentityCa.Thumbprint,
                    StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Validates a server certificate against the cluster platform CA and the expected HTTPS host.
    /// </summary>
    public static bool ValidateServerCertificate(
        X509Certificate2 serverCert,
        X509Certificate2 platformCa,
        string expectedHost,
        X509Chain? builtChain = null)
    {
        if (string.IsNullOrWhiteSpace(expectedHost))
        {
            throw new ArgumentException("expectedHost is required.", nameof(expectedHost));
        }

        if (!ValidateCertificateChainsToCa(serverCert, platformCa, builtChain))
        {
            return false;
        }

        // Trimming means surrounding whitespace in expectedHost never causes a mismatch. A null
        // serverCert or platformCa has already thrown in the chain check.
        return HostMatchesCertificate(serverCert, expectedHost.Trim());
    }

    private static bool HostMatchesCertificate(X509Certificate2 cert, string expectedHost)
    {
        if (IPAddress.TryParse(expectedHost, out var expectedIp))
        {
            foreach (var ext in cert.Extensions)
            {
                if (ext is not X509SubjectAlternativeNameExtension san) continue;

                foreach (var dns in san.EnumerateDnsNames())
                {
                    if (string.Equals(dns, expectedHost, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                foreach (var ip in san.EnumerateIPAddresses())
                {
                    if (ip.Equals(expectedIp))
                    {
                        return true;
                    }
                }
            }

            return string.Equals(
                cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false),
                expectedHost,
                StringComparison.OrdinalIgnoreCase);
        }

        // A host name is matched only against SAN DNS entries, as whole strings ignoring case.
        foreach (var ext in cert.Extensions)
        {
            if (ext is not X509SubjectAlternativeNameExtension san) continue;

            foreach (var dns in san.EnumerateDnsNames())
            {
                if (string.Equals(dns, expectedHost, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        // When no SAN entry matches, or there is none, the subject's simple name (usually the
        // common name) decides.
        return string.Equals(
            cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false),
            expectedHost,
            StringComparison.OrdinalIgnoreCase);
    }
}
